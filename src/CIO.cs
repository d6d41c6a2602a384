using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace LANNOTRA
{
    /// <summary>
    /// The connection to the I/O module: ASCII request and reply lines over TCP, each ended by CR.
    /// </summary>
    public class CIO
    {
        // Statuses of SendCommand besides 0.
        public const short NoConnection = 1;
        public const short NoReply = 2;

        public CModule module = new CModule();
        // true until a connection to the module is open
        public bool isOffline = true;
        // 0 writes all outputs at once, any other value one output at a time
        public int useProtocol = 0;
        NetworkStream stream;

        public short Open(string host, int port)
        {
            short status = 0;
            try
            {
                TcpClient client = new TcpClient(host, port);
                client.ReceiveTimeout = 1000;
                stream = client.GetStream();
                isOffline = false;
            }
            catch (SocketException)
            {
                status = NoConnection;
            }
            return status;
        }

        /// <summary>
        /// Sends one request line and reads the reply line, without its CR.
        /// </summary>
        public short SendCommand(string request, ref string reply)
        {
            short status = 0;
            if (isOffline)
                return NoConnection;
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(request + "\r");
                stream.Write(data, 0, data.Length);
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != '\r')
                {
                    // the module closed the connection
                    if (b < 0)
                        return NoReply;
                    line.Append((char)b);
                }
                reply = line.ToString();
            }
            catch (IOException)
            {
                status = NoReply;
            }
            return status;
        }
    }
}
