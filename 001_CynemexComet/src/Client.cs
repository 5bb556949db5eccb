using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace Cynemex.Comet
{
    /// <summary>
    /// ClientCometConnect Event Handler
    /// </summary>
    public delegate void ClientCometConnect(Client sender, string cometAuthenticationString, string channel);

    /// <summary>
    /// ClientCometDisconnect Event Handler
    /// </summary>
    public delegate void ClientCometDisconnect(Client sender, string cometAuthenticationString, string channel);

    /// <summary>
    /// ClientCometSend Event Handler
    /// </summary>
    public delegate void ClientCometSend(Client sender, string cometAuthenticationString, string channel, string data);

    /// <summary>
    /// ClientClose Event Handler
    /// </summary>
    public delegate void ClientClose(Client sender);

    /// <summary>
    /// ClientLog Event Handler
    /// </summary>
    public delegate void ClientLog(Client sender, string text);    
    
    /// <summary>
    /// Represents a Client
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// Comet Connect event. This will be raised if a comet has connected.
        /// </summary>
        public event ClientCometConnect OnCometConnect
        {
            // Synchronized accessors lock the whole Client instance, so handlers can be added or
            // removed from several threads without losing one.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onCometConnect += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onCometConnect -= value; }
        }
        private ClientCometConnect onCometConnect;

        /// <summary>
        /// Comet Disconnect event. This will be raised if a comet has disconnected.
        /// </summary>
        public event ClientCometDisconnect OnCometDisconnect
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onCometDisconnect += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onCometDisconnect -= value; }
        }
        private ClientCometDisconnect onCometDisconnect;

        /// <summary>
        /// Comet Send event. This will be raised if a comet has send a data event.
        /// </summary>
        public event ClientCometSend OnCometSend
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onCometSend += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onCometSend -= value; }
        }
        private ClientCometSend onCometSend;

        /// <summary>
        /// Client Close event. This will be raised after the server has unexpectedly closed the connection.
        /// </summary>
        public event ClientClose OnClose
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onClose += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onClose -= value; }
        }
        private ClientClose onClose;

        /// <summary>
        /// Client Log event.
        /// </summary>
        public event ClientLog OnLog
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onLog += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onLog -= value; }
        }
        private ClientLog onLog;
        private void Log(string text)
        {
            if (onLog != null)
                onLog(this, text);
        }

        /// <summary>
        /// NetClient's constructor throws when the current thread has no SynchronizationContext, so
        /// a Client can only be created on such a thread.
        /// </summary>
        private NetClient netClient = new NetClient();
        private ClientStatus status = ClientStatus.Closed;
        /// <summary>
        /// Each read delivers at most 16384 bytes. EventBuffer joins events that arrive split
        /// across reads.
        /// </summary>
        private byte[] readBuffer = new byte[1024 * 16];
        private EventBuffer readEventBuffer = new EventBuffer();
        /// <summary>
        /// Also tells whether the read loop is running: it is started only when the first channel
        /// is added.
        /// </summary>
        private List<string> Channels = new List<string>();

        #region Client Operations

        #region main

        /// <summary>
        /// Creates a new Client. You must set all delegates for the events you want to receive in the corresponding events.
        /// </summary>
        public Client()
        {
            netClient.Hostname = ClientConfiguration.Instance.CometHostname;
            netClient.Port = ClientConfiguration.Instance.ClientPort;
            // A connection the server drops reaches netClient_OnClose and raises OnClose.
            netClient.OnClose += new NetClientClose(netClient_OnClose);
            netClient.OnRead += new NetClientRead(netClient_OnRead);
        }

        /// <summary>
        /// Dispose all resources, same as Close().
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Connects to the comet server.
        /// </summary>
        public void Connect()
        {
            // Close resets the status to Closed, so a closed Client can connect again.
            if (status != ClientStatus.Closed)
                throw new InvalidOperationException("Already connected");
            Log("Connecting");
            // If this throws, status stays Closed and Connect can be retried.
            netClient.Connect();
            status = ClientStatus.Connected;
        }

        /// <summary>
        /// Closes the connection with the server.
        /// </summary>
        private void Close(bool raiseEvent)
        {
            // A second Close is a no-op, so OnClose is raised at most once per connection.
            if (status == ClientStatus.Closed)
                return;
            Log("Closing");
            // The status is set first so that a nested Close during the steps below returns early.
            status = ClientStatus.Closed;
            netClient.Close();
            // Clearing the list means the first Subscribe after a reconnect starts the read loop
            // again.
            Channels.Clear();
            // The public Close passes false, so OnClose only reports closes the caller did not
            // request.
            if (raiseEvent && onClose != null)
                onClose(this);
        }

        /// <summary>
        /// Closes the connection with the server.
        /// </summary>
        public void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Throws an exception if not connected to the server.
        /// </summary>
        private void CheckConnectStatus()
        {
            if (status == ClientStatus.Closed)
                throw new InvalidOperationException("Not connected");
        }

        #endregion

        #region events

        /// <summary>
        /// Registers a comet client with the server before it makes its comet connection.
        /// </summary>
        public void Register(string cometAuthenticationString, string channel, string data)
        {
            // Empty strings are rejected as well, although the exception type says null.
            if (String.IsNullOrEmpty(cometAuthenticationString)
                || String.IsNullOrEmpty(channel))
                throw new ArgumentNullException();
            CheckConnectStatus();
            Event ev = new Event();
            ev.EventType = EventType.Register;
            ev.Channel = channel;
            ev.CometAuthenticationString = cometAuthenticationString;
            ev.ClientAuthenticationString = ClientConfiguration.Instance.ClientAuthenticationString;
            ev.Data = data;
            // Every message is UTF-8 JSON followed by a \0 terminator.
            netClient.Write(Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0"));
        }

        /// <summary>
        /// Pushes the specified data to comet(s) in the specified channel.
        /// Use an empty cometAuthenticationString to push it to all comet clients in the channel.
        /// </summary>
        private void PushPublish(string cometAuthenticationString, string channel, string data)
        {
            if (String.IsNullOrEmpty(channel)
                || String.IsNullOrEmpty(data))
                throw new ArgumentNullException();
            CheckConnectStatus();
            Event ev = new Event();
            ev.EventType = EventType.Publish;
            ev.Channel = channel;
            // A null or empty value targets every comet in the channel; anything else targets only
            // the comet with that string.
            ev.CometAuthenticationString = cometAuthenticationString;
            ev.ClientAuthenticationString = ClientConfiguration.Instance.ClientAuthenticationString;
            ev.Data = data;
            netClient.Write(Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0"));
        }

        /// <summary>
        /// Pushes the specified data to comet(s) in the specified channel.
        /// </summary>
        public void Push(string cometAuthenticationString, string channel, string data)
        {
            // Push needs a target comet; Publish is the broadcast path.
            if (String.IsNullOrEmpty(cometAuthenticationString))
                throw new ArgumentNullException();
            PushPublish(cometAuthenticationString, channel, data);
        }

        /// <summary>
        /// Pushes the specified data to comet(s) in the specified channel.
        /// </summary>
        public void Publish(string channel, string data)
        {
            PushPublish(null, channel, data);
        }

        /// <summary>
        /// Subscribes to the specified channel.
        /// </summary>
        public void Subscribe(string channel)
        {
            if (String.IsNullOrEmpty(channel))
                throw new ArgumentNullException();
            CheckConnectStatus();
            // A duplicate subscription sends nothing to the server.
            if (Channels.IndexOf(channel) != -1)
                return;
            Event ev = new Event();
            ev.EventType = EventType.Subscribe;
            ev.Channel = channel;
            ev.ClientAuthenticationString = ClientConfiguration.Instance.ClientAuthenticationString;
            netClient.Write(Encoding.UTF8.GetBytes(Event.Serialize(ev) + "\0"));
            // This check has to come before Add. No server events are read until the first
            // subscription.
            if (Channels.Count == 0)
                netClient.BeginRead(readBuffer, 0, readBuffer.Length);
            Channels.Add(channel);
        }

        #endregion

        #region events receive

        private void netClient_OnClose(NetClient client)
        {
            Close(true);
        }

        private void netClient_OnRead(NetClient client, int length)
        {
            // Bytes are appended before parsing, so an event split across two reads completes on
            // the later one.
            readEventBuffer.PushBytes(readBuffer, length);
            try
            {
                // Drains every complete event. An incomplete tail stays buffered for the next
                // read.
                while (true)
                {
                    string s = readEventBuffer.PopString();
                    if (s == null)
                        break;
                    Log("Event: \n" + s);
                    Event ev = Event.Deserialize(s);
                    // Any other event type is ignored.
                    if (ev.EventType == EventType.Connect)
                    {
                        if (onCometConnect != null)
                            onCometConnect(this, ev.CometAuthenticationString, ev.Channel);
                    }
                    else if (ev.EventType == EventType.Disconnect)
                    {
                        if (onCometDisconnect != null)
                            onCometDisconnect(this, ev.CometAuthenticationString, ev.Channel);
                    }
                    else if (ev.EventType == EventType.Send)
                    {
                        if (onCometSend != null)
                            onCometSend(this, ev.CometAuthenticationString, ev.Channel, ev.Data);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception closes the connection and raises OnClose, including one thrown by
                // a user handler. The return means the read is not re-armed.
                Close(true);
                Log("OnRead Error: " + e.Message);
                return;
            }
            // The read is re-armed only after the buffer is consumed, because the next read
            // overwrites readBuffer.
            netClient.BeginRead(readBuffer, 0, readBuffer.Length);
        }

        #endregion

        #endregion
    }
}
