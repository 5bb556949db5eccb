/*
 * Two states a server can be in, Closed or Started.
 */
namespace Cynemex.Comet
{
    public enum ServerStatus
    {
        Closed,
        Started
    };
}
