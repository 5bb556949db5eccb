using System;

namespace Cynemex.Comet
{
    /// <summary>
    /// Represents an event.
    /// </summary>
    public class Event
    {
        /// <summary>
        /// Type of event.
        /// </summary>
        public EventType EventType = EventType.None;

        /// <summary>
        /// The corresponding channel name.
        /// </summary>
        public string Channel = null;

        /// <summary>
        /// The corresponding channel-specific authentication string.
        /// </summary>
        public string CometAuthenticationString = null;

        /// <summary>
        /// The client-specific authentication string.
        /// </summary>
        public string ClientAuthenticationString = null;

        /// <summary>
        /// Data part of the event.
        /// </summary>
        public string Data = null;

        /// <summary>
        /// Serialize to JSON string.
        /// </summary>
        public static string Serialize(Event ev)
        {
            if (ev == null)
                throw new ArgumentNullException();
            // JavaScriptSerializer writes enums as numbers, so EventType values must agree on both
            // ends.
            return Utility.SerializeJSON(ev);
        }

        /// <summary>
        /// Deserialize from JSON string.
        /// </summary>
        public static Event Deserialize(string s)
        {
            // An empty string is rejected too. The read loops treat this like any bad event and
            // close the connection.
            if (String.IsNullOrEmpty(s))
                throw new ArgumentNullException();
            return Utility.DeserializeJSON<Event>(s);
        }
    }
}
