/*
 * Runs the real Server inside a ServerHost and drives it from both sides. A Client created on the
 * pump thread subscribes, registers, publishes and pushes, while raw TcpClients act as comet ends
 * on the comet port. Client events and server log lines become records, and each step waits on a
 * record before the next because the server works on the pump thread. Dispose closes the client
 * through the pump before disposing the host.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using Cynemex.Comet;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// The comet server, with Client as the publisher and raw sockets as comet ends.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private ServerHost host = new ServerHost();
        private Client client;

        /// <summary>
        /// Creates the Client on the pump thread, wires its four events to recording handlers,
        /// connects and subscribes. It then waits for a server log line starting with Event, so
        /// later steps find the subscription in place.
        /// </summary>
        private void ConnectClient(string channel)
        {
            host.Invoke(delegate
            {
                client = new Client();
                client.OnCometConnect += new ClientCometConnect(client_OnCometConnect);
                client.OnCometSend += new ClientCometSend(client_OnCometSend);
                client.OnCometDisconnect += new ClientCometDisconnect(client_OnCometDisconnect);
                client.OnClose += new ClientClose(client_OnClose);
                client.Connect();
                client.Subscribe(channel);
            });
            host.Expect("log Event");
        }

        /// <summary>
        /// Each registration is awaited the same way, so a comet end that connects afterwards
        /// presents a string the server already holds.
        /// </summary>
        private void Register(string cometAuthenticationString, string channel, string data)
        {
            host.Invoke(delegate { client.Register(cometAuthenticationString, channel, data); });
            host.Expect("log Event");
        }

        [Fact]
        public void RegisteredCometGetsItsDataAndSubscribersSeeItConnectSendAndClose()
        {
            ConnectClient("news");
            Register("abc", "news", "hello");
            // The comet end sends abc with its terminator and must first receive the data given at
            // registration, hello.
            using (TcpClient comet = ServerHost.Comet("abc"))
            {
                Assert.Equal("hello", ServerHost.Read(comet));
                host.Expect("connect abc news");
                ServerHost.Send(comet, "hi");
                host.Expect("send abc news hi");
            }
            // Leaving the using block closes the socket, which the subscriber sees as a disconnect
            // of abc on news.
            host.Expect("disconnect abc news");
        }

        [Fact]
        public void PublishReachesTheChannelPushOnlyTheNamedCometAndPendingRegistrationsBuffer()
        {
            ConnectClient("news");
            // These registrations pass null data, and each comet end's first read is a published
            // or pushed message.
            Register("a", "news", null);
            Register("b", "news", null);
            Register("c", "news", null);
            Register("s", "sports", null);
            TcpClient a = ServerHost.Comet("a");
            host.Expect("connect a news");
            TcpClient b = ServerHost.Comet("b");
            host.Expect("connect b news");
            TcpClient s = ServerHost.Comet("s");
            // s is on sports, a channel this client never subscribed to, so no connect record
            // comes; the server's log line is awaited instead.
            host.Expect("log Comet OnConnect");
            host.Invoke(delegate
            {
                client.Publish("news", "all");
                client.Push("a", "news", "one");
                // Push names comet a, so only a reads one between the two news publishes, while b
                // reads just all and end.
                client.Publish("news", "end");
                client.Publish("sports", "score");
            });
            Assert.Equal("all", ServerHost.Read(a));
            Assert.Equal("one", ServerHost.Read(a));
            Assert.Equal("end", ServerHost.Read(a));
            Assert.Equal("all", ServerHost.Read(b));
            Assert.Equal("end", ServerHost.Read(b));
            Assert.Equal("score", ServerHost.Read(s));
            // c registered earlier but connects only now, after the publishes. It still reads both
            // news messages in order, so they were kept for the pending registration.
            using (TcpClient c = ServerHost.Comet("c"))
            {
                Assert.Equal("all", ServerHost.Read(c));
                Assert.Equal("end", ServerHost.Read(c));
            }
            a.Close();
            host.Expect("disconnect a news");
            b.Close();
            host.Expect("disconnect b news");
            s.Close();
        }

        [Fact]
        public void ClientRejectsEmptyArguments()
        {
            ConnectClient("news");
            // Each empty argument must throw ArgumentNullException on the pump thread, which
            // Invoke rethrows on the test thread.
            Assert.Throws<ArgumentNullException>(delegate { host.Invoke(delegate { client.Register("", "news", "data"); }); });
            Assert.Throws<ArgumentNullException>(delegate { host.Invoke(delegate { client.Push("", "news", "data"); }); });
            Assert.Throws<ArgumentNullException>(delegate { host.Invoke(delegate { client.Publish("news", ""); }); });
            Assert.Throws<ArgumentNullException>(delegate { host.Invoke(delegate { client.Subscribe(""); }); });
        }

        [Fact]
        public void ClientIsToldWhenTheServerCloses()
        {
            ConnectClient("news");
            // Closing the server on the pump must reach the client as its OnClose.
            host.Invoke(delegate { host.Server.Close(); });
            host.Expect("close");
        }

        [Fact]
        public void PolicyFileRequestGetsThePolicyFile()
        {
            XmlDocument policy = new XmlDocument();
            // The expected reply is the policy file from the working directory, reserialized
            // through OuterXml, so the comparison is against that compact form.
            policy.Load("policyfile.xml");
            using (TcpClient comet = ServerHost.Comet("<policy-file-request/>"))
                Assert.Equal(policy.OuterXml, ServerHost.Read(comet));
        }

        [Fact]
        public void WrongClientAuthenticationAndUnknownCometAreClosed()
        {
            // A server whose configuration sets no string refuses the client's default one.
            ServerConfiguration.Instance.ClientAuthenticationString = new ServerConfiguration().ClientAuthenticationString;
            Event ev = new Event();
            ev.EventType = EventType.Subscribe;
            ev.Channel = "news";
            ev.ClientAuthenticationString = ClientConfiguration.Instance.ClientAuthenticationString;
            // A subscribe event carrying the client's default string reaches a server now set to a
            // different one. The server closes the connection, so Read returns null.
            using (TcpClient publisher = new TcpClient("localhost", ServerConfiguration.Instance.ClientPort))
            {
                publisher.GetStream().ReadTimeout = 10000;
                ServerHost.Send(publisher, Event.Serialize(ev));
                Assert.Null(ServerHost.Read(publisher));
            }
            // A comet string that was never registered is likewise answered by closing.
            using (TcpClient comet = ServerHost.Comet("unknown"))
                Assert.Null(ServerHost.Read(comet));
        }

        [Fact]
        public void IdleConnectionsCloseAndRegistrationsExpireAfterTheAuthenticationTimeout()
        {
            ConnectClient("news");
            Register("late", "news", "hello");
            // A comet connection that sends nothing is closed once the 2000 ms timeout set by
            // ServerHost runs out.
            using (TcpClient idle = new TcpClient("localhost", ServerConfiguration.Instance.CometPort))
                Assert.Null(ServerHost.Read(idle));
            // By then the same timeout has also expired the registration of late, so presenting it
            // gets a close instead of hello.
            using (TcpClient comet = ServerHost.Comet("late"))
                Assert.Null(ServerHost.Read(comet));
        }

        private void client_OnCometConnect(Client sender, string cometAuthenticationString, string channel)
        {
            host.Record("connect " + cometAuthenticationString + " " + channel);
        }

        private void client_OnCometSend(Client sender, string cometAuthenticationString, string channel, string data)
        {
            host.Record("send " + cometAuthenticationString + " " + channel + " " + data);
        }

        private void client_OnCometDisconnect(Client sender, string cometAuthenticationString, string channel)
        {
            host.Record("disconnect " + cometAuthenticationString + " " + channel);
        }

        private void client_OnClose(Client sender)
        {
            host.Record("close");
        }

        public void Dispose()
        {
            if (client != null)
                host.Invoke(delegate { client.Close(); });
            host.Dispose();
        }
    }
}
