using System;
using System.Windows.Forms;
using LANNOTRA;

namespace Example
{
    /// <summary>
    /// Does the host program's part for MultiDOAlarmCtrl:
    /// Example.exe &lt;host:port | offline&gt; &lt;aiCh&gt; &lt;doCh&gt; &lt;useProtocol&gt; [auto] [alarm ...]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            bool offline = args[0] == "offline";
            CIO io = new CIO();
            io.module.aiCh = short.Parse(args[1]);
            io.module.doCh = short.Parse(args[2]);
            io.useProtocol = int.Parse(args[3]);
            int next = 4;
            if (next < args.Length && args[next] == "auto")
            {
                io.module.autoConfig = true;
                next++;
            }
            if (!offline)
            {
                short status = 0;
                string[] hostPort = args[0].Split(':');
                status = io.Open(hostPort[0], int.Parse(hostPort[1]));
                if (status != 0)
                {
                    Console.Error.WriteLine("Cannot connect to the module at " + args[0]);
                    return 1;
                }
            }

            MultiDOAlarmCtrl control = new MultiDOAlarmCtrl(io, offline);
            Form form = new Form();
            form.Text = "MultiDOAlarmCtrl";
            form.ClientSize = control.Size;
            form.Controls.Add(control);

            // The host's AI alarm settings, from words such as H0:L:1: AI 0's high alarm, latched,
            // driving DO 1. A trailing * is for the module stand-in and is ignored here.
            AI_AlarmStruc[] hiAI = new AI_AlarmStruc[io.module.aiCh];
            AI_AlarmStruc[] loAI = new AI_AlarmStruc[io.module.aiCh];
            for (; next < args.Length; next++)
            {
                string[] parts = args[next].TrimEnd('*').Split(':');
                AI_AlarmStruc[] alarms = parts[0][0] == 'H' ? hiAI : loAI;
                int aiIndex = int.Parse(parts[0].Substring(1));
                alarms[aiIndex].alarmMode = parts[1];
                alarms[aiIndex].alarmDOCh = short.Parse(parts[2]);
            }
            control.UpdateAlarmMap(hiAI, loAI);

            // The channel type codes are kept by the control and not used.
            Timer timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += delegate { control.UpdateMultiDOAlarmStatus(new byte[io.module.aiCh]); };
            timer.Start();
            Application.Run(form);
            return 0;
        }
    }
}
