/*
 * Feeds hand-written XML sections to the client and server configuration section handlers. It
 * checks that each element comes back as a typed property, with the port and timeout texts parsed
 * into integers.
 */
using System;
using System.Xml;
using Cynemex.Comet;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// The configuration section handlers that read the settings of the control and the server.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Parses the text and returns its root element, which is the node that the handlers'
        /// Create receives as the section.
        /// </summary>
        private static XmlNode Section(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void ClientSectionGivesItsValues()
        {
            // Null is passed for the parent and context arguments, so only the section node
            // supplies the values being checked.
            ClientConfiguration configuration = (ClientConfiguration)new ClientConfigurationSectionHandler().Create(null, null, Section(
                "<CometControlConfiguration><CometHostname>comet.example</CometHostname><ClientPort>6001</ClientPort>"
                + "<CometPort>6002</CometPort><ClientAuthenticationString>secret</ClientAuthenticationString></CometControlConfiguration>"));
            Assert.Equal("comet.example", configuration.CometHostname);
            Assert.Equal(6001, configuration.ClientPort);
            Assert.Equal(6002, configuration.CometPort);
            Assert.Equal("secret", configuration.ClientAuthenticationString);
        }

        [Fact]
        public void ServerSectionGivesItsValues()
        {
            // Unlike the client section, the server section also carries a policy file name and an
            // authentication timeout.
            ServerConfiguration configuration = (ServerConfiguration)new ServerConfigurationSectionHandler().Create(null, null, Section(
                "<ServerConfiguration><ClientPort>6001</ClientPort><CometPort>6002</CometPort><PolicyFileName>policy.xml</PolicyFileName>"
                + "<ClientAuthenticationString>secret</ClientAuthenticationString><AuthenticationTimeout>500</AuthenticationTimeout></ServerConfiguration>"));
            Assert.Equal(6001, configuration.ClientPort);
            Assert.Equal(6002, configuration.CometPort);
            Assert.Equal("policy.xml", configuration.PolicyFileName);
            Assert.Equal("secret", configuration.ClientAuthenticationString);
            Assert.Equal(500, configuration.AuthenticationTimeout);
        }
    }
}
