/*
 * Two connection states a client can be in, Closed or Connected.
 */
namespace Cynemex.Comet
{
    public enum ClientStatus
    {
        Closed,
        Connected,
    };
}
