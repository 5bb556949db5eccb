/*
 * Names four states, from Closed through Connected, for a client's status.
 */
namespace Cynemex.Comet
{
    public enum NetClientStatus
    {
        Closed,
        Closing,
        Connecting,
        Connected
    };
}
