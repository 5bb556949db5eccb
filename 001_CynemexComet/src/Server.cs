/*
 * Runs the comet server: one listener accepts clients that publish and subscribe, another accepts
 * comets, and both feed listener_OnRead, which splits each connection's bytes into messages with
 * an EventBuffer. Clients send JSON events carrying the shared client authentication string, and a
 * Register event stores a one-time registration keyed by a comet authentication string that
 * buffers data published meanwhile. A comet authenticates by sending that string as its first
 * message. Its connect, its later messages and its disconnect then reach clients subscribed to its
 * channel as Connect, Send and Disconnect events. A periodic timer, marshalled onto the
 * SynchronizationContext captured in the constructor, closes connections and drops registrations
 * that stay unauthenticated longer than AuthenticationTimeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Threading;

namespace Cynemex.Comet
{
    /// <summary>
    /// ServerLog Event Handler
    /// </summary>
    public delegate void ServerLog(Server sender, string text);

    /// <summary>
    /// Represents a Server
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Log event.
        /// </summary>
        public event ServerLog OnLog
        {
            // Synchronized add and remove lock on the Server instance, so handlers subscribed from
            // several threads at once are not lost.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onLog += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onLog -= value; }
        }
        private ServerLog onLog;
        private void Log(string text)
        {
            if (onLog != null)
                onLog(this, text);
        }

        private ServerStatus status = ServerStatus.Closed;
        private NetListener clientListener = new NetListener();
        private NetListener cometListener = new NetListener();
        /// <summary>
        /// Shared by both listeners so every connection in the one dictionary gets a distinct ID;
        /// the first connection is "0" and the next "1", whichever port each came in on.
        /// </summary>
        private long connectionCount = 0;
        /// <summary>
        /// Every open client and comet connection, keyed by its ID string.
        /// </summary>
        private Dictionary<string, ServerConnection> connections = new Dictionary<string, ServerConnection>();
        /// <summary>
        /// Pending comet registrations keyed by their comet authentication string; an entry leaves
        /// when its comet authenticates or when it outlives AuthenticationTimeout.
        /// </summary>
        private Dictionary<string, ServerRegistration> registrations = new Dictionary<string, ServerRegistration>();
        private SynchronizationContext context;
        private Timer connectionTimer;

        /// <summary>
        /// Server
        /// </summary>
        public Server()
        {
            context = SynchronizationContext.Current;
            if (context == null)
                throw new InvalidOperationException("No synchronization context");

            // This constructor leaves the timer unscheduled, so it does not fire until Start sets
            // its due time and period.
            connectionTimer = new Timer(new TimerCallback(connectionTimerCallback));

            clientListener.Port = ServerConfiguration.Instance.ClientPort;
            clientListener.OnConnect += new NetClientConnect(clientListener_OnConnect);
            clientListener.OnClose += new NetClientClose(clientListener_OnClose);
            // Both listeners share one read handler; the connection's client or comet flag decides
            // how each message is parsed.
            clientListener.OnRead += new NetClientRead(listener_OnRead);

            cometListener.Port = ServerConfiguration.Instance.CometPort;
            cometListener.OnConnect += new NetClientConnect(cometListener_OnConnect);
            cometListener.OnClose += new NetClientClose(cometListener_OnClose);
            cometListener.OnRead += new NetClientRead(listener_OnRead);
        }

        /// <summary>
        /// Dispose all resources: closes the server and releases its timer.
        /// </summary>
        public void Dispose()
        {
            Close();
            connectionTimer.Dispose();
        }

        #region Server

        /// <summary>
        /// Starts the server.
        /// </summary>
        public void Start()
        {
            if (status == ServerStatus.Started)
                return;
            status = ServerStatus.Started;
            clientListener.Start();
            cometListener.Start();
            // The sweep first runs after one period and then every AuthenticationTimeout
            // milliseconds, once a minute with the default 60000.
            connectionTimer.Change(ServerConfiguration.Instance.AuthenticationTimeout, ServerConfiguration.Instance.AuthenticationTimeout);
            Log("Start");
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Close()
        {
            if (status == ServerStatus.Closed)
                return;
            status = ServerStatus.Closed;
            // Timeout.Infinite for both values stops the sweep without disposing the timer, so a
            // later Start can schedule it again.
            connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            clientListener.Close(true);
            cometListener.Close(true);
            registrations.Clear();
            Log("Stop");
        }

        private void clientListener_OnConnect(NetClient sender)
        {
            ServerConnection connection = new ServerConnection(sender, true);
            connection.ID = (connectionCount++).ToString();
            // The Tag links the NetClient back to its connection, which the close and read
            // handlers recover by casting.
            sender.Tag = connection;
            connections.Add(connection.ID, connection);
            // Reading starts at once into the connection's own buffer, and listener_OnRead re-arms
            // it after each batch.
            sender.BeginRead(connection.ReadBuffer, 0, connection.ReadBuffer.Length);
            Log("Client OnConnect: " + connection.ID);
        }

        private void clientListener_OnClose(NetClient sender)
        {
            ServerConnection connection = (ServerConnection)sender.Tag;
            // A departing client notifies no one; only its entry is removed.
            connections.Remove(connection.ID);
            Log("Client OnClose: " + connection.ID);
        }

        private void cometListener_OnConnect(NetClient sender)
        {
            ServerConnection connection = new ServerConnection(sender, false);
            connection.ID = (connectionCount++).ToString();
            sender.Tag = connection;
            connections.Add(connection.ID, connection);
            sender.BeginRead(connection.ReadBuffer, 0, connection.ReadBuffer.Length);
            Log("Comet OnConnect: " + connection.ID);
        }

        private void cometListener_OnClose(NetClient sender)
        {
            ServerConnection connection = (ServerConnection)sender.Tag;
            connections.Remove(connection.ID);
            // Only an authenticated comet has a channel and string to report, so an
            // unauthenticated one leaves without an event.
            if (connection.IsAuthenticated)
            {
                // send a disconnect event
                Event ev = new Event();
                ev.EventType = EventType.Disconnect;
                ev.Channel = connection.Channel;
                ev.CometAuthenticationString = connection.CometAuthenticationString;
                // Serialized once with the same trailing zero byte as every other event, and
                // shared by all recipients, since BeginWrite copies the bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0");
                foreach (ServerConnection c in connections.Values)
                    if (c.IsAuthenticated && c.IsClient && c.Channels.IndexOf(connection.Channel) != -1)
                        c.NetClient.BeginWrite(bytes);
            }
            Log("Comet OnClose: " + connection.ID);
        }

        private void listener_OnRead(NetClient sender, int length)
        {
            ServerConnection connection = (ServerConnection)sender.Tag;
            // Appends only the length bytes just read, then the loop pops messages until PopString
            // returns null.
            connection.ReadEventBuffer.PushBytes(connection.ReadBuffer, length);
            try
            {
                while (true)
                {
                    string s = connection.ReadEventBuffer.PopString();
                    if (s == null)
                        break;
                    if (connection.IsComet)
                    {
                        // Before authenticating, a comet may ask for the policy file by sending
                        // exactly this tag, compared after trimming and lower-casing; the file's
                        // XML goes back zero-terminated and the connection stays unauthenticated.
                        if (!connection.IsAuthenticated && s.Trim().ToLower() == "<policy-file-request/>")
                        {
                            // return policy file
                            XmlDocument doc = new XmlDocument();
                            // With a null XmlResolver, Load does not fetch external resources the
                            // file refers to.
                            doc.XmlResolver = null;
                            doc.Load(ServerConfiguration.Instance.PolicyFileName);
                            sender.BeginWrite(Encoding.UTF8.GetBytes(doc.OuterXml + "\0"));
                        }
                        else
                            HandleCometEvent(connection, s);
                    }
                    else
                    {
                        // Client messages are JSON events; a malformed one throws and closes the
                        // connection through the catch below.
                        Event ev = Event.Deserialize(s);
                        HandleClientEvent(connection, ev);
                        // Cleared after handling so the shared client string does not appear in
                        // the log line.
                        ev.ClientAuthenticationString = null;
                        Log("Event: " + connection.ID + "\n" + Event.Serialize(ev));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a rejected authentication string, closes this connection
                // and returns without starting another read.
                sender.Close();
                Log("OnRead Error: " + e.Message);
                return;
            }
            // Reading resumes only after every message popped in this batch was handled.
            sender.BeginRead(connection.ReadBuffer, 0, connection.ReadBuffer.Length);
        }

        /// <summary>
        /// Because the sweep runs once per period, a connection can stay unauthenticated for almost
        /// two periods: with 60000 ms, one created 1 s after a sweep is 59 s old at the next and
        /// 119 s old, and closed, at the one after.
        /// </summary>
        private void connectionTimerCallback(object state)
        {
            // Timer callbacks arrive on a pool thread; this reposts the same method to the
            // captured context, where the second call takes the else branch.
            if (SynchronizationContext.Current != context)
                context.Post(new SendOrPostCallback(connectionTimerCallback), null);
            else
            {
                // close old connections
                foreach (ServerConnection connection in connections.Values)
                    if (!connection.IsAuthenticated && (DateTime.Now - connection.Created).TotalMilliseconds > ServerConfiguration.Instance.AuthenticationTimeout)
                        connection.NetClient.Close();
                // remove old registrations
                List<string> expired = new List<string>();
                // Expired keys are collected first and removed afterwards because a Dictionary
                // cannot change while its Values are enumerated; registrations expire by age
                // alone.
                foreach (ServerRegistration registration in registrations.Values)
                    if ((DateTime.Now - registration.Created).TotalMilliseconds > ServerConfiguration.Instance.AuthenticationTimeout)
                        expired.Add(registration.CometAuthenticationString);
                foreach (string key in expired)
                    registrations.Remove(key);
            }
        }

        /// <summary>
        /// An unauthenticated comet whose message matches no registration gets an exception, which
        /// makes listener_OnRead close it.
        /// </summary>
        private void HandleCometEvent(ServerConnection connection, string s)
        {
            // An unauthenticated comet's message is compared as a raw string, not JSON, with the
            // registration keys; a match consumes the registration, so each string authenticates
            // one comet.
            if (!connection.IsAuthenticated && registrations.ContainsKey(s))
            {
                // authenticate
                ServerRegistration registration = registrations[s];
                registrations.Remove(s);
                connection.IsAuthenticated = true;
                connection.Channel = registration.Channel;
                connection.CometAuthenticationString = registration.CometAuthenticationString;
                // send a connect event
                Event ev = new Event();
                ev.EventType = EventType.Connect;
                ev.Channel = connection.Channel;
                ev.CometAuthenticationString = s;
                ev.Data = s;
                byte[] bytes = Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0");
                // Subscribed clients learn of the connection first, then whatever Register and
                // Publish queued in the registration while it was pending goes to the comet in a
                // single write.
                foreach (ServerConnection c in connections.Values)
                    if (c.IsAuthenticated && c.IsClient && c.Channels.IndexOf(connection.Channel) != -1)
                        c.NetClient.BeginWrite(bytes);
                // any buffered events?
                if (!String.IsNullOrEmpty(registration.WriteEventBuffer.Data))
                    connection.NetClient.BeginWrite(Encoding.UTF8.GetBytes(registration.WriteEventBuffer.Data));
            }
            else if (connection.IsAuthenticated)
            {
                // send a send event
                Event ev = new Event();
                ev.EventType = EventType.Send;
                ev.Channel = connection.Channel;
                ev.CometAuthenticationString = connection.CometAuthenticationString;
                // Each later comet message is passed on unchanged as the Data of a Send event to
                // clients subscribed to the comet's channel.
                ev.Data = s;
                byte[] bytes = Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0");
                foreach (ServerConnection c in connections.Values)
                    if (c.IsAuthenticated && c.IsClient && c.Channels.IndexOf(connection.Channel) != -1)
                        c.NetClient.BeginWrite(bytes);
            }
            else
                throw new Exception("Unhandled Event");
        }

        private void HandleClientEvent(ServerConnection connection, Event ev)
        {
            // Every client event must carry the configured string; with the server's default
            // random GUID no client string matches until the setting is configured.
            if (ev.ClientAuthenticationString != ServerConfiguration.Instance.ClientAuthenticationString)
                throw new Exception("Invalid Client Authentication String");
            // Set as soon as the string matches, before the channel check, which also makes the
            // timer leave this connection open.
            connection.IsAuthenticated = true;
            if (String.IsNullOrEmpty(ev.Channel))
                throw new Exception("Invalid Client Event");
            // When the comet string is already a key of connections or registrations, Register
            // changes nothing, so a repeated Register does not reset a pending registration or its
            // buffered data.
            if (ev.EventType == EventType.Register)
            {
                if (String.IsNullOrEmpty(ev.CometAuthenticationString))
                    throw new Exception("Invalid Client Event");
                // already connected or a registration?
                if (!connections.ContainsKey(ev.CometAuthenticationString)
                    && !registrations.ContainsKey(ev.CometAuthenticationString))
                {
                    // create new registration
                    ServerRegistration registration = new ServerRegistration();
                    registration.CometAuthenticationString = ev.CometAuthenticationString;
                    registration.Channel = ev.Channel;
                    // Register's own data becomes the first buffered message for the comet.
                    if (!String.IsNullOrEmpty(ev.Data))
                        registration.WriteEventBuffer.PushString(ev.Data);
                    registrations.Add(registration.CometAuthenticationString, registration);
                }
            }
            else if (ev.EventType == EventType.Publish)
            {
                // Empty data is ignored; an empty CometAuthenticationString reaches every comet on
                // the channel, a given one only the comet holding it, and matching pending
                // registrations buffer the data until their comet authenticates.
                if (!String.IsNullOrEmpty(ev.Data))
                {
                    // add to incoming comets
                    foreach (ServerConnection c in connections.Values)
                        if (c.IsAuthenticated && c.IsComet && c.Channel == ev.Channel)
                            if (String.IsNullOrEmpty(ev.CometAuthenticationString) || ev.CometAuthenticationString == c.CometAuthenticationString)
                                c.NetClient.BeginWrite(Encoding.UTF8.GetBytes(ev.Data + "\0"));
                    // add to registrations
                    foreach (ServerRegistration r in registrations.Values)
                        if (r.Channel == ev.Channel
                            && (String.IsNullOrEmpty(ev.CometAuthenticationString) || ev.CometAuthenticationString == r.CometAuthenticationString))
                            r.WriteEventBuffer.PushString(ev.Data);
                }
            }
            else if (ev.EventType == EventType.Subscribe)
            {
                // A repeated Subscribe keeps one entry, so the client gets one copy of each event
                // on that channel.
                if (connection.Channels.IndexOf(ev.Channel) == -1)
                    connection.Channels.Add(ev.Channel);
            }
            else
                throw new Exception("Unhandled Event");
        }

        #endregion
    }
}
