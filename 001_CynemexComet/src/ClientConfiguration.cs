/*
 * Supplies the settings the comet client connects with. It keeps one lazily created shared
 * instance, read from the CometControlConfiguration section of the application configuration
 * through the section handler below, which rebuilds the object with XmlSerializer. When the
 * section is missing or fails to load, the field defaults are used.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Xml.Serialization;

namespace Cynemex.Comet
{
    [XmlRoot("CometControlConfiguration")]
    public class ClientConfiguration
    {
        private static ClientConfiguration instance;
        public static ClientConfiguration Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        instance = (ClientConfiguration)System.Configuration.ConfigurationManager.GetSection("CometControlConfiguration");
                    }
                    catch (Exception)
                    {
                    }
                }
                if (instance == null)
                    instance = new ClientConfiguration();
                return instance;
            }
        }
        
        public string CometHostname = "localhost";
        /// <summary>
        /// Matches the server's default client port, which Client connects to; Client never reads
        /// CometPort.
        /// </summary>
        public int ClientPort = 5001;
        public int CometPort = 5002;
        /// <summary>
        /// Must equal the server's configured ClientAuthenticationString, because the server
        /// rejects every client event whose string differs.
        /// </summary>
        public string ClientAuthenticationString = "CLIENT_AUTHENTICATION_STRING";
    }

    /// <summary>
    /// Represents a ClientConfiguration configuration section handler.
    /// </summary>
    public class ClientConfigurationSectionHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Creates a configuration section handler.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            return new XmlSerializer(typeof(ClientConfiguration)).Deserialize(new XmlNodeReader(section));
        }
    }
}
