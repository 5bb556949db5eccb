using System;

namespace Cynemex.Comet
{
    public delegate void ServerLog(Server sender, String text);

    /// <summary>
    /// Closed is the first member, so it is the default value.
    /// </summary>
    public enum ServerStatus
    {
        Closed,
        Started
    };
}
