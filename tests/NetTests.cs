/*
 * Exercises the listener and client of the Cynemex.Net namespace over loopback. Every call runs on
 * a PumpThread, so handlers fire on the pump thread and record lines that the test thread waits
 * for with Expect. All tests reuse port 5010, which works because PumpThread's assembly attribute
 * turns off parallel test runs. Dispose closes any listener on the pump thread before stopping the
 * pump.
 */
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
        /// <summary>
        /// Each read handler decodes only the first length bytes of its buffer, then starts a new
        /// read into the same buffer, so later data still reaches a handler.
        /// </summary>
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
                // Starting a read right after Connect lets the client's OnRead record the pong
                // later.
                client.BeginRead(clientBuffer, 0, clientBuffer.Length);
            });
            // The listener's OnConnect stores the accepted end in a field. Writing to it before
            // this record appears would find that field still null.
            pump.Expect("accepted");
            pump.Invoke(delegate { client.Write(Encoding.UTF8.GetBytes("ping")); });
            pump.Expect("listener read ping");
            pump.Invoke(delegate { accepted.Write(Encoding.UTF8.GetBytes("pong")); });
            pump.Expect("client read pong");
            pump.Invoke(delegate { client.Close(); });
            // Closing the client end must raise the close handler on the accepted side.
            pump.Expect("listener close");
        }

        [Fact]
        public void ListenerAndClientWithoutHandlersServeAndDropTheClosedClient()
        {
            NetClient[] clients = null;
            pump.Invoke(delegate
            {
                listener = new NetListener();
                listener.Port = 5010;
                listener.Start();
                client = new NetClient();
                client.Connect("localhost", 5010);
                client.BeginRead(clientBuffer, 0, clientBuffer.Length);
            });
            // No OnConnect handler is attached in this test, so the client list is polled through
            // the pump until the accepted connection shows up.
            do
                pump.Invoke(delegate { clients = listener.Clients; });
            while (clients.Length == 0);
            pump.Invoke(delegate
            {
                accepted = clients[0];
                accepted.OnRead += new NetClientRead(listener_OnRead);
                accepted.OnClose += new NetClientClose(listener_OnClose);
                accepted.BeginRead(acceptedBuffer, 0, acceptedBuffer.Length);
                // Only the ping is awaited. The client attaches no OnRead handler, so nothing
                // records the pong.
                accepted.BeginWrite(Encoding.UTF8.GetBytes("pong"));
                client.BeginWrite(Encoding.UTF8.GetBytes("ping"));
            });
            pump.Expect("listener read ping");
            pump.Invoke(delegate { client.Close(); });
            pump.Expect("listener close");
            // After the close, the listener's client list must no longer hold the accepted end.
            pump.Invoke(delegate { Assert.Empty(listener.Clients); });
        }

        [Fact]
        public void FailedAsynchronousConnectRaisesCloseInBothCopies()
        {
            pump.Invoke(delegate
            {
                client = new NetClient();
                client.OnClose += new NetClientClose(client_OnClose);
                // The test expects nothing to be listening on port 5019, so the asynchronous
                // connect fails and must surface as OnClose.
                client.BeginConnect("localhost", 5019);
            });
            pump.Expect("client close");
            pump.Invoke(delegate
            {
                // The same failure is then checked on the NetClient of the Cynemex.Comet
                // namespace, which has its own close delegate type.
                Cynemex.Comet.NetClient comet = new Cynemex.Comet.NetClient();
                comet.OnClose += new Cynemex.Comet.NetClientClose(comet_OnClose);
                comet.BeginConnect("localhost", 5019);
            });
            pump.Expect("comet close");
        }

        private void client_OnClose(NetClient sender)
        {
            pump.Record("client close");
        }

        private void comet_OnClose(Cynemex.Comet.NetClient sender)
        {
            pump.Record("comet close");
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
            if (listener != null)
                pump.Invoke(delegate { listener.Close(); });
            pump.Dispose();
        }
    }
}
