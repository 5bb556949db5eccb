using System;
using System.Collections.Generic;

namespace Cynemex.Comet
{
    /// <summary>
    /// The server-side state for one accepted connection, which acts either as a publishing client
    /// or as a comet subscriber.
    /// </summary>
    class ServerConnection
    {
        // Associated network client
        public NetClient NetClient;

        // ID provided by client library on connect
        public String ID = Guid.NewGuid().ToString();

        // Time of object construction
        public readonly DateTime Created = DateTime.Now;

        // List of channels a client is subscribed to
        public List<String> Channels = new List<string>();

        // Read buffer for NetClient read callback
        public byte[] ReadBuffer = new byte[16384];

        // Read event buffer  for protocol layer
        public EventBuffer ReadEventBuffer = new EventBuffer();

        // Has this connection initialized successfully?
        public Boolean IsAuthenticated = false;

        // Is this connection a publisher or registrant?
        public readonly Boolean IsClient = false;

        // Is this connection a subscriber or comet?
        public readonly Boolean IsComet = false;

        // Used for both client and subscriber connections
        public String CometAuthenticationString = null;

        // Used for connections of client type only
        public String PublishAuthenticationString = null;

        // Convenience property.  Gets first channel or sets single channel.
        public String Channel
        {
            // Returns null when there are no channels; setting null or empty leaves the connection
            // with no channels.
            get { return (Channels.Count > 0) ? Channels[0] : null; }
            set
            {
                Channels.Clear();
                if (!String.IsNullOrEmpty(value))
                    Channels.Add(value);
            }
        }

        public ServerConnection(NetClient netClient, Boolean isClient)
        {
            this.NetClient = netClient;
            this.IsClient = isClient;
            // Exactly one of the two role flags is true, and both are fixed at construction.
            this.IsComet = !isClient;
        }
    }
}
