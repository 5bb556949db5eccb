using System;

namespace Cynemex.Comet
{
    /// <summary>
    /// Delegates for the events raised by Client, each carrying the sending client.
    /// </summary>
    public delegate void ClientCometSend(Client sender, String cometAuthenticationString, String channel, String data);
    public delegate void ClientCometConnect(Client sender, String cometAuthenticationString, String channel);
    public delegate void ClientCometDisconnect(Client sender, String cometAuthenticationString, String channel);
    public delegate void ClientClose(Client sender);
    public delegate void ClientLog(Client sender, String text);
}
