using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LANNOTRA;

/// <summary>
/// Does the host program's part as the example does, against the module stand-in started in its
/// own process: 11 AI and 4 DO, AI 10's high alarm latched on DO 1 and on, AI 10's low alarm
/// momentary on DO 1, AI 1's high alarm momentary on DO 3; DO 2 is written on.
/// </summary>
sealed class Host : IDisposable
{
    public readonly CIO io;
    public MultiDOAlarmCtrl control;
    // the online host's alarm settings
    public readonly AI_AlarmStruc[] hiAI = Alarms(Alarm("M", 3), Alarm("L", 1));
    public readonly AI_AlarmStruc[] loAI = Alarms(Alarm("D", 0), Alarm("M", 1));
    readonly Form form = new Form();
    readonly Process module;
    readonly List<string> log = new List<string>();
    int marks = 0;

    public Host(int useProtocol, bool autoConfig)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module.exe");
        ProcessStartInfo start = new ProcessStartInfo("mono", exe + " " + port + " 11 4 H10:L:1* L10:M:1 H1:M:3");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        module = Process.Start(start);
        module.OutputDataReceived += (s, e) => { lock (log) log.Add(e.Data); };
        module.BeginOutputReadLine();

        io = new CIO();
        io.module.aiCh = 11;
        io.module.doCh = 4;
        io.module.autoConfig = autoConfig;
        io.useProtocol = useProtocol;
        for (int i = 0; i < 100 && io.Open("127.0.0.1", port) != 0; i++)
            Thread.Sleep(100);
        Send("$DC021");
        Start(false, hiAI, loAI);
    }

    public Host(CIO io, bool offline, AI_AlarmStruc[] hiAI, AI_AlarmStruc[] loAI)
    {
        this.io = io;
        Start(offline, hiAI, loAI);
    }

    void Start(bool offline, AI_AlarmStruc[] hiAI, AI_AlarmStruc[] loAI)
    {
        control = new MultiDOAlarmCtrl(io, offline);
        form.Controls.Add(control);
        form.Show();
        control.UpdateAlarmMap(hiAI, loAI);
        Refresh();
    }

    public static AI_AlarmStruc Alarm(string mode, short doCh)
    {
        AI_AlarmStruc alarm = new AI_AlarmStruc();
        alarm.alarmMode = mode;
        alarm.alarmDOCh = doCh;
        return alarm;
    }

    /// <summary>
    /// The online host's 11 AI channels: ai1 for AI 1, ai10 for AI 10, the others disabled.
    /// </summary>
    public static AI_AlarmStruc[] Alarms(AI_AlarmStruc ai1, AI_AlarmStruc ai10)
    {
        AI_AlarmStruc[] alarms = Enumerable.Repeat(Alarm("D", 0), 11).ToArray();
        alarms[1] = ai1;
        alarms[10] = ai10;
        return alarms;
    }

    public void Refresh()
    {
        control.UpdateMultiDOAlarmStatus(new byte[io.module.aiCh]);
    }

    public T Child<T>(string name) where T : Control
    {
        return (T)control.Controls.Find(name, true).Single();
    }

    public TreeNode Output(int doIndex)
    {
        return Child<TreeView>("doAlarmView").Nodes[0].Nodes[doIndex];
    }

    public void Select(TreeNode node)
    {
        Child<TreeView>("doAlarmView").SelectedNode = node;
    }

    /// <summary>
    /// Each output's text and image, then its alarm children's, indented.
    /// </summary>
    public string[] Tree()
    {
        return Child<TreeView>("doAlarmView").Nodes[0].Nodes.Cast<TreeNode>()
            .SelectMany(o => new[] { o.Text + " " + o.ImageIndex }
                .Concat(o.Nodes.Cast<TreeNode>().Select(a => "  " + a.Text + " " + a.ImageIndex)))
            .ToArray();
    }

    /// <summary>
    /// Sends a request to the stand-in through the control's connection and returns the reply.
    /// </summary>
    public string Send(string request)
    {
        string reply = String.Empty;
        io.SendCommand(request, ref reply);
        return reply;
    }

    /// <summary>
    /// The requests that reached the stand-in so far, once a mark sent now is printed.
    /// </summary>
    public string[] Requests()
    {
        string mark = "$XX" + ++marks;
        Send(mark);
        for (int i = 0; i < 100 && !Logged(mark + " -> ?"); i++)
            Thread.Sleep(50);
        lock (log)
            return log.Select(line => line.Split(' ')[0]).ToArray();
    }

    bool Logged(string line)
    {
        lock (log)
            return log.Contains(line);
    }

    public void StopModule()
    {
        if (!module.HasExited)
            module.Kill();
        module.WaitForExit();
    }

    public void Dispose()
    {
        form.Dispose();
        if (module != null)
            StopModule();
    }
}
