/*
 * Kinds of protocol event, with None fixed at zero as the default.
 */
namespace Cynemex.Comet
{
    public enum EventType
    {
        None = 0,
        Register,
        Publish,
        Subscribe,
        Connect,
        Disconnect,
        Send
    };
}
