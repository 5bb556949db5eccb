/*
 * Checks that a CometControl registered with the real server sends its data to the comet end that
 * presents its authentication string. It also checks that a second control on the same channel
 * publishes to that end.
 */
using System;
using System.Net.Sockets;
using Cynemex.Comet;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// CometControl against the real server.
    /// </summary>
    public class CometControlTests : IDisposable
    {
        private ServerHost host = new ServerHost();

        [Fact]
        public void RegisteredControlsCometGetsItsDataAndAnotherControlsPublish()
        {
            CometControl control = new CometControl();
            control.Channel = "news";
            control.Data = "hello";
            host.Invoke(delegate { control.Register(); });
            // Waits for the server to log the registration before the comet end connects, so the
            // string is known when it arrives.
            host.Expect("log Event");
            using (TcpClient comet = ServerHost.Comet(control.CometAuthenticationString))
            {
                Assert.Equal("hello", ServerHost.Read(comet));
                CometControl publisher = new CometControl();
                publisher.Channel = "news";
                publisher.Data = "breaking";
                host.Invoke(delegate { publisher.Publish(); });
                Assert.Equal("breaking", ServerHost.Read(comet));
            }
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }
}
