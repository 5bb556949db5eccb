using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Cynemex.Comet;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// The real Server, started on the server program's pump, with raw comet ends beside it.
    /// </summary>
    public class ServerHost : PumpThread
    {
        public Server Server;

        public ServerHost()
        {
            ServerConfiguration.Instance.AuthenticationTimeout = 2000;
            ServerConfiguration.Instance.ClientAuthenticationString = ClientConfiguration.Instance.ClientAuthenticationString;
            Invoke(delegate
            {
                Server = new Server();
                Server.OnLog += new ServerLog(Server_OnLog);
                Server.Start();
            });
        }

        private void Server_OnLog(Server sender, string text)
        {
            Record("log " + text);
        }

        /// <summary>
        /// Connects a comet end to the comet port and sends the text with its terminator.
        /// </summary>
        public static TcpClient Comet(string text)
        {
            TcpClient comet = new TcpClient("localhost", ServerConfiguration.Instance.CometPort);
            comet.GetStream().ReadTimeout = 10000;
            Send(comet, text);
            return comet;
        }

        /// <summary>
        /// Sends the text with its null terminator.
        /// </summary>
        public static void Send(TcpClient tcpClient, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            tcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads up to the next null terminator; null when the other side closed the connection.
        /// </summary>
        public static string Read(TcpClient tcpClient)
        {
            MemoryStream text = new MemoryStream();
            while (true)
            {
                int b = tcpClient.GetStream().ReadByte();
                if (b == -1)
                    return null;
                if (b == 0)
                    return Encoding.UTF8.GetString(text.ToArray());
                text.WriteByte((byte)b);
            }
        }

        public override void Dispose()
        {
            Invoke(delegate { Server.Close(); });
            base.Dispose();
        }
    }
}
