using System;

namespace Cynemex.Comet
{
    /// <summary>
    /// The server's record of a registered channel, holding the shared secret and any pending
    /// outgoing events.
    /// </summary>
    class ServerRegistration
    {
        // Authentication string the client instance shares with the comet instances
        public String CometAuthenticationString;

        // Registration channel single flat string of form: "name"
        public String Channel = null;

        // Single write event buffer to be passed to protocols
        public EventBuffer WriteEventBuffer = new EventBuffer();

        // Time of object construction
        public readonly DateTime Created = DateTime.Now;
    }
}
