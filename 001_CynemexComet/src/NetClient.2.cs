namespace Cynemex.Comet
{
    public delegate void NetClientConnect(NetClient client);
    public delegate void NetClientClose(NetClient client);
    public delegate void NetClientWrite(NetClient client);
    public delegate void NetClientRead(NetClient client, int length);

    /// <summary>
    /// Lifecycle states that a NetClient reports.
    /// </summary>
    public enum NetClientStatus
    {
        Closed,
        Closing,
        Connecting,
        Connected
    };
}
