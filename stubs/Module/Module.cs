// A stand-in for the I/O module, which is a device and is not here. It answers the module
// protocol that src/AIProtocol.cs speaks from its own state, on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModuleStandIn
{
    public static class Program
    {
        // Module.exe <port> <aiCh> <doCh> [alarm ...]
        public static void Main(string[] args)
        {
            ModuleServer server = new ModuleServer(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
            for (int i = 3; i < args.Length; i++)
                server.AddAlarm(args[i]);
            server.Run();
        }
    }

    public class ModuleServer
    {
        class Alarm
        {
            public bool high;
            public int aiCh;
            public char mode;
            public int doCh;
            public bool on;
        }

        readonly int port;
        readonly int aiCh;
        readonly int doCh;
        readonly List<Alarm> alarms = new List<Alarm>();
        // the outputs last written, and the power-on and safe masks
        int written = 0;
        int powerOn = 0;
        int safe = 0;

        public ModuleServer(int port, int aiCh, int doCh)
        {
            this.port = port;
            this.aiCh = aiCh;
            this.doCh = doCh;
        }

        /// <summary>
        /// "H0:L:1*" is AI 0's high alarm, latched, driving DO 1, and on; "L1:M:1" is AI 1's low
        /// alarm, momentary, driving DO 1, and off. A D (disabled) alarm is never on.
        /// </summary>
        public void AddAlarm(string word)
        {
            string[] parts = word.TrimEnd('*').Split(':');
            Alarm alarm = new Alarm();
            alarm.high = parts[0][0] == 'H';
            alarm.aiCh = int.Parse(parts[0].Substring(1));
            alarm.mode = parts[1][0];
            alarm.doCh = int.Parse(parts[2]);
            alarm.on = word.EndsWith("*") && alarm.mode != 'D';
            alarms.Add(alarm);
        }

        /// <summary>
        /// Serves the connections in turn: when one closes, it takes the next.
        /// </summary>
        public void Run()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                        // the client went away
                    }
                }
            }
        }

        void Serve(NetworkStream stream)
        {
            StringBuilder request = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                    continue;
                if (b != '\r')
                {
                    request.Append((char)b);
                    continue;
                }
                string reply = Answer(request.ToString());
                Console.WriteLine(request + " -> " + reply);
                byte[] data = Encoding.ASCII.GetBytes(reply + "\r");
                stream.Write(data, 0, data.Length);
                request.Clear();
            }
        }

        string Answer(string request)
        {
            if (request.Length < 3)
                return "?";
            string args = request.Substring(3);
            int[] f;
            switch (request.Substring(0, 3))
            {
                case "$DI":
                    if (Fields(args) != null)
                        return "!" + Outputs().ToString("X4");
                    break;
                case "$DO":
                    if ((f = Fields(args, 4)) != null)
                    {
                        written = f[0] & ((1 << doCh) - 1);
                        return "!";
                    }
                    break;
                case "$DC":
                    if ((f = Fields(args, 2, 1)) != null && f[0] < doCh && f[1] <= 1)
                    {
                        written = written & ~(1 << f[0]) | f[1] << f[0];
                        return "!";
                    }
                    break;
                case "$PR":
                    if (Fields(args) != null)
                        return "!" + powerOn.ToString("X4") + safe.ToString("X4");
                    break;
                case "$PW":
                    if ((f = Fields(args, 4, 4)) != null)
                    {
                        powerOn = f[0];
                        safe = f[1];
                        return "!";
                    }
                    break;
                case "$AM":
                case "$AO":
                    if ((f = Fields(args, 2)) != null && f[0] < doCh)
                        return "!" + Masks(f[0], request[2] == 'O');
                    break;
                case "$CL":
                    if ((f = Fields(args, 1, 2)) != null && f[0] <= 1 && f[1] < aiCh)
                    {
                        foreach (Alarm alarm in alarms)
                        {
                            if (alarm.high == (f[0] == 1) && alarm.aiCh == f[1] && alarm.mode == 'L')
                                alarm.on = false;
                        }
                        return "!";
                    }
                    break;
            }
            return "?";
        }

        // An output that an M or L alarm drives is on while any of them is on; the others are as
        // last written.
        int Outputs()
        {
            int value = written;
            for (int d = 0; d < doCh; d++)
            {
                if (alarms.Exists(a => a.doCh == d && a.mode != 'D'))
                {
                    value &= ~(1 << d);
                    if (alarms.Exists(a => a.doCh == d && a.on))
                        value |= 1 << d;
                }
            }
            return value;
        }

        // The high and low AI masks of the alarms that drive output d, or only of those on now.
        string Masks(int d, bool onOnly)
        {
            int hi = 0, lo = 0;
            foreach (Alarm alarm in alarms)
            {
                if (alarm.doCh == d && (alarm.on || !onOnly))
                {
                    if (alarm.high)
                        hi |= 1 << alarm.aiCh;
                    else
                        lo |= 1 << alarm.aiCh;
                }
            }
            return hi.ToString("X4") + lo.ToString("X4");
        }

        // Splits args into hex fields of these widths; null when they don't fit.
        static int[] Fields(string args, params int[] widths)
        {
            int[] values = new int[widths.Length];
            int at = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                if (at + widths[i] > args.Length
                    || !int.TryParse(args.Substring(at, widths[i]), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out values[i]))
                    return null;
                at += widths[i];
            }
            return at == args.Length ? values : null;
        }
    }
}
