using System;
using System.Text;
using Cynemex.Net;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// The second copy of the networking layer, Cynemex.Net.
    /// </summary>
    public class NetTests : IDisposable
    {
        private PumpThread pump = new PumpThread();
        private NetListener listener;
        private NetClient client;
        private NetClient accepted;
        private byte[] clientBuffer = new byte[1024];
        private byte[] acceptedBuffer = new byte[1024];

        [Fact]
        public void ListenerAndClientExchangeDataAndClose()
        {
            pump.Invoke(delegate
            {
                listener = new NetListener();
                listener.Port = 5010;
                listener.OnConnect += new NetClientConnect(listener_OnConnect);
                listener.OnRead += new NetClientRead(listener_OnRead);
                listener.OnClose += new NetClientClose(listener_OnClose);
                listener.Start();
                client = new NetClient();
                client.OnRead += new NetClientRead(client_OnRead);
                client.Connect("localhost", 5010);
                client.BeginRead(clientBuffer, 0, clientBuffer.Length);
            });
            pump.Expect("accepted");
            pump.Invoke(delegate { client.Write(Encoding.UTF8.GetBytes("ping")); });
            pump.Expect("listener read ping");
            pump.Invoke(delegate { accepted.Write(Encoding.UTF8.GetBytes("pong")); });
            pump.Expect("client read pong");
            pump.Invoke(delegate { client.Close(); });
            pump.Expect("listener close");
        }

        private void listener_OnConnect(NetClient sender)
        {
            accepted = sender;
            sender.BeginRead(acceptedBuffer, 0, acceptedBuffer.Length);
            pump.Record("accepted");
        }

        private void listener_OnRead(NetClient sender, int length)
        {
            pump.Record("listener read " + Encoding.UTF8.GetString(acceptedBuffer, 0, length));
            sender.BeginRead(acceptedBuffer, 0, acceptedBuffer.Length);
        }

        private void listener_OnClose(NetClient sender)
        {
            pump.Record("listener close");
        }

        private void client_OnRead(NetClient sender, int length)
        {
            pump.Record("client read " + Encoding.UTF8.GetString(clientBuffer, 0, length));
            sender.BeginRead(clientBuffer, 0, clientBuffer.Length);
        }

        public void Dispose()
        {
            pump.Invoke(delegate { listener.Close(); });
            pump.Dispose();
        }
    }
}
