using System;
using System.Xml;
using System.Configuration;
using System.Xml.Serialization;

namespace Cynemex.Comet
{
    /// <summary>
    /// Represents the comet server configuration.
    /// </summary>
    public class ServerConfiguration
    {
        private static ServerConfiguration instance;
        public static ServerConfiguration Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        // The section name matches the class name, which is also the root element
                        // XmlSerializer expects.
                        instance = (ServerConfiguration)System.Configuration.ConfigurationManager.GetSection("ServerConfiguration");
                    }
                    catch (Exception)
                    {
                    }
                }
                if (instance == null)
                    instance = new ServerConfiguration();
                return instance;
            }
        }
        
        /// <summary>
        /// Clients connect on ClientPort and comets on CometPort. These defaults match
        /// ClientConfiguration's.
        /// </summary>
        public int ClientPort = 5001;
        public int CometPort = 5002;
        /// <summary>
        /// Loaded again on every policy request, so edits apply without restarting the server.
        /// </summary>
        public string PolicyFileName = "policyfile.xml";
        // Unknown until the configuration sets it, so no client authenticates without it.
        public string ClientAuthenticationString = Guid.NewGuid().ToString();
        /// <summary>
        /// In milliseconds. This is both the sweep period and the age limit for unauthenticated
        /// connections and registrations.
        /// </summary>
        public int AuthenticationTimeout = 60000;
    }

    /// <summary>
    /// Represents a ServerConfiguration configuration section handler.
    /// </summary>
    public class ServerConfigurationSectionHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Creates a configuration section handler.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            return new XmlSerializer(typeof(ServerConfiguration)).Deserialize(new XmlNodeReader(section));
        }
    }
}
