using System.Linq;
using System.Windows.Forms;
using LANNOTRA;
using Xunit;

// The control's alarm arrays are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each output line ends with its image index: 1 for an output shown ON, 0 for one shown OFF.
/// </summary>
public class ControlTests
{
    // the online host's view after its first refresh
    static readonly string[] OnlineView =
    {
        "DO_0 Normal DO OFF 0",
        "DO_1 Alarm DO ON 1",
        "  AI_10_High_Alarm(Latch) 1",
        "  AI_10_Low_Alarm(Momentary) 0",
        "DO_2 Normal DO ON 1",
        "DO_3 Alarm DO OFF 0",
        "  AI_1_High_Alarm(Momentary) 0",
    };

    [Fact]
    public void OfflineToggleIsShownOnTheNextRefresh()
    {
        CIO io = new CIO();
        io.module.aiCh = 2;
        io.module.doCh = 11;
        using (Host host = new Host(io, true, new AI_AlarmStruc[2], new AI_AlarmStruc[2]))
        {
            Assert.Equal("DO_10 Normal DO OFF", host.Output(10).Text);

            host.Select(host.Output(10));
            host.Refresh();
            // Every other output still ends in OFF 0, so only DO_10 passes the filter.
            Assert.Equal(new[] { "DO_10 Normal DO ON 1" }, host.Tree().Where(line => !line.Contains("OFF 0")));
        }
    }

    [Fact]
    public void ReadDOShowsOutputsAndTheirAlarms()
    {
        using (Host host = new Host(0, false))
        {
            Assert.Equal(OnlineView, host.Tree());
        }
    }

    [Theory]
    [InlineData(0, "$DO0000")]
    [InlineData(1, "$DC020")]
    public void SelectingANormalOutputTogglesItAtTheModule(int useProtocol, string write)
    {
        using (Host host = new Host(useProtocol, false))
        {
            host.Select(host.Output(2));
            host.Select(host.Output(1));
            host.Refresh();

            Assert.Equal("DO_2 Normal DO OFF", host.Output(2).Text);
            // The first entry is Host's own $DC021, which turns DO 2 on; selecting the alarm
            // output DO_1 adds no write. Protocol 0 writes mask 0000 to all outputs, protocol 1
            // sets output 02 to 0.
            Assert.Equal(new[] { "$DC021", write }, host.Requests().Where(r => r.StartsWith("$DC") || r.StartsWith("$DO")));
        }
    }

    [Theory]
    [InlineData("btnSetPowerOn", "rdoPO", "_Power On Value", "!00040008")]
    [InlineData("btnSetSafeValue", "rdoSA", "_Safe Value", "!00080004")]
    public void SetValueIsReadBackInItsView(string button, string view, string text, string masks)
    {
        using (Host host = new Host(0, false))
        {
            // the other mask, stored before, stays
            host.Send("$PW00080008");
            host.Child<Button>(button).PerformClick();
            // DO 2 is on, which is bit 2, so the clicked mask becomes 0004 while the other keeps
            // 0008; $PR answers power-on first, then safe.
            Assert.Equal(masks, host.Send("$PR"));

            host.Child<RadioButton>(view).Checked = true;
            host.Refresh();
            Assert.Equal(new[] { "DO_0_Not_Defined 0", "DO_1_Not_Defined 0", "DO_2" + text + " 2", "DO_3_Not_Defined 0" },
                host.Tree().Where(line => line.StartsWith("DO")));
            Assert.False(host.Child<Button>("btnSetPowerOn").Enabled || host.Child<Button>("btnSetSafeValue").Enabled);
        }
    }

    [Fact]
    public void SelectingALatchedAlarmClearsIt()
    {
        using (Host host = new Host(0, false))
        using (Timer dismiss = new Timer())
        {
            // closes the message that the control shows before it clears the latch
            dismiss.Interval = 100;
            // Closes the last open form, which is the message, while Select waits on it.
            dismiss.Tick += (s, e) => Application.OpenForms.Cast<Form>().Last().Close();
            dismiss.Start();
            host.Select(host.Output(1).Nodes[0]);
            dismiss.Stop();
            // No alarm driving DO 1 is on now, so both masks are zero.
            Assert.Equal("!00000000", host.Send("$AO01"));

            host.Refresh();
            Assert.Equal("DO_1 Alarm DO OFF 0", host.Tree()[1]);
        }
    }

    [Fact]
    public void AnOutputNoAlarmNamesTurnsNormal()
    {
        using (Host host = new Host(0, false))
        {
            // AI 10's alarms become disabled, so no alarm names DO 1; DO 2 stays on as Host wrote
            // it.
            host.control.UpdateAlarmMap(Host.Alarms(Host.Alarm("M", 3), Host.Alarm("D", 1)), Host.Alarms(Host.Alarm("D", 0), Host.Alarm("D", 1)));
            host.Refresh();
            Assert.Equal(new[] { "DO_1 Normal DO ON 1", "DO_2 Normal DO ON 1" }, host.Tree().Skip(1).Take(2));
        }
    }

    [Fact]
    public void AnAutoConfiguredModuleOnlineCannotBeSet()
    {
        using (Host host = new Host(0, true))
        {
            Assert.False(host.Child<Button>("btnSetPowerOn").Enabled || host.Child<Button>("btnSetSafeValue").Enabled);
        }
    }

    [Theory]
    [InlineData(true, AIProtocol.Refused)]
    [InlineData(false, CIO.NoConnection)]
    public void AFailedRequestLeavesItsOutputsAsTheyWere(bool connected, short expected)
    {
        using (Host host = new Host(0, false))
        {
            CIO io = connected ? host.io : new CIO();
            CmdDebug cmd = new CmdDebug("GetAIAlarmDOCh_HiLo");
            short hi = 7, lo = 7;
            byte[] hiAICh = { 7, 7 }, loAICh = { 7, 7 };
            Assert.Equal(expected, AIProtocol.GetAIAlarmDOCh_HiLo(io, ref cmd, 9, ref hi, ref lo, hiAICh, loAICh));
            Assert.True(hi == 7 && lo == 7 && hiAICh.Concat(loAICh).All(b => b == 7));
        }
    }

    [Fact]
    public void TheControlKeepsItsOutputsAndAlarmMappingWhenItsReadsFail()
    {
        using (Host host = new Host(0, false))
        {
            host.StopModule();
            host.control.UpdateAlarmMap(host.hiAI, host.loAI);
            host.Refresh();
            Assert.Equal(OnlineView, host.Tree());
        }
    }
}
