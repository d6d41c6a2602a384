using System.Linq;
using System.Windows.Forms;
using LANNOTRA;
using Xunit;

// The control's alarm arrays are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ControlTests
{
    static T Child<T>(Control control, string name) where T : Control
    {
        return (T)control.Controls.Find(name, true).Single();
    }

    static TreeNode Output(MultiDOAlarmCtrl control, int doIndex)
    {
        return Child<TreeView>(control, "doAlarmView").Nodes[0].Nodes[doIndex];
    }

    [Fact]
    public void OfflineToggleIsShownOnTheNextRefresh()
    {
        CIO io = new CIO();
        io.module.aiCh = 2;
        io.module.doCh = 3;
        MultiDOAlarmCtrl control = new MultiDOAlarmCtrl(io, true);
        using (Form form = new Form())
        {
            form.Controls.Add(control);
            form.Show();
            control.UpdateMultiDOAlarmStatus(new byte[2]);
            Assert.Equal("DO_1 Normal DO OFF", Output(control, 1).Text);

            Child<TreeView>(control, "doAlarmView").SelectedNode = Output(control, 1);
            control.UpdateMultiDOAlarmStatus(new byte[2]);
            Assert.Equal(new[] { "DO_0 Normal DO OFF", "DO_1 Normal DO ON", "DO_2 Normal DO OFF" },
                Enumerable.Range(0, 3).Select(i => Output(control, i).Text));
        }
    }
}
