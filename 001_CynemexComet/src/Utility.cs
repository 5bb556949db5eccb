using System;
using System.Web.Script.Serialization;

namespace Cynemex.Comet
{
    /// <summary>
    /// Utility methods.
    /// </summary>
    public sealed class Utility
    {
        /// <summary>
        /// Serializes an object to JSON.
        /// </summary>
        public static string SerializeJSON(Object o)
        {
            // A new serializer per call, with default limits. An event over the default length
            // fails to deserialize, and its connection is closed.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(o);
        }

        /// <summary>
        /// Derserializes an object from JSON.
        /// </summary>
        public static T DeserializeJSON<T>(string s)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Members found in the JSON are set by name. Members that are absent keep their
            // initializers.
            return serializer.Deserialize<T>(s);
        }
    }
}
