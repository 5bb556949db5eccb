/*
 * Accepts TCP connections on a configurable address and port and hands each one to the
 * SynchronizationContext captured at construction. Start opens the listener and runs a blocking
 * accept loop on a thread-pool thread. Each accepted socket is posted to the context, wrapped in a
 * NetClient, tracked in the client list and announced through OnConnect. The listener relays each
 * client's close, write and read notifications through its own events, and drops a client from the
 * list after OnClose fires. Close stops accepting and, by default, closes every tracked client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Cynemex.Comet
{
    public class NetListener : IDisposable
    {
        public const int DEFAULT_PORT = 23;

        /// <summary>
        /// Captured once; every accepted connection is set up on this context rather than on the
        /// accept thread.
        /// </summary>
        private SynchronizationContext context;
        private IPAddress address = IPAddress.Any;
        private int port = DEFAULT_PORT;
        private TcpListener tcpListener;
        /// <summary>
        /// Every access locks the list itself.
        /// </summary>
        protected List<NetClient> clients = new List<NetClient>();
        private NetListenerStatus status = NetListenerStatus.Closed;

        public event NetClientConnect OnConnect;
        public event NetClientClose OnClose;
        public event NetClientWrite OnWrite;
        public event NetClientRead OnRead;

        public NetListener()
        {
            this.context = SynchronizationContext.Current;
            if (context == null)
                throw new InvalidOperationException("No synchronization context");
        }

        public void Dispose()
        {
            this.Close();
        }

        public IPAddress Address
        {
            get
            {
                return this.address;
            }
            set
            {
                this.address = value;
            }
        }

        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }

        public NetClient[] Clients
        {
            get
            {
                // Returns a copy, so callers can iterate while clients are added or removed; Close
                // relies on this.
                lock (this.clients)
                    return this.clients.ToArray();
            }
        }

        private object tag;

        public object Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }

        public NetListenerStatus Status
        {
            get
            {
                lock (this)
                    return this.status;
            }
        }

        public virtual void Start()
        {
            lock (this)
            {
                // Start is refused while started but allowed again after Close, which clears the
                // old TcpListener so a fresh one is created here.
                if (this.status == NetListenerStatus.Started)
                    throw new InvalidOperationException();

                this.tcpListener = new TcpListener(this.address, this.port);
                // If binding fails here, the exception escapes before the accept loop is queued
                // and the status stays Closed.
                this.tcpListener.Start();

                ThreadPool.QueueUserWorkItem(new WaitCallback(ListenCallback));
                this.status = NetListenerStatus.Started;
            }
        }

        public void Close()
        {
            this.Close(true);
        }

        public void Close(bool closeClients)
        {
            lock (this)
            {
                if (this.status == NetListenerStatus.Closed)
                    return;

                // Status switches to Closed before stopping so that the accept loop sees Closed
                // and exits. The loop wakes when Stop makes the blocked accept throw.
                this.status = NetListenerStatus.Closed;

                try
                {
                    this.tcpListener.Stop();
                }
                catch { }
                finally
                {
                    this.tcpListener = null;
                }

                // Iterates the Clients snapshot because closing a client can lead to HandleClose
                // removing it from the list.
                if (closeClients)
                {
                    foreach (NetClient client in this.Clients)
                        client.Close();
                }
            }
        }

        private void ListenCallback(object state)
        {
            do
            {
                TcpClient client = null;

                try
                {
                    // Blocks until a connection arrives. Any exception, including the one raised
                    // when Close stops the listener, leaves client null and falls through to the
                    // status check.
                    client = this.tcpListener.AcceptTcpClient();
                }
                catch(Exception)
                {

                }

                if (client != null)
                    this.context.Post(new SendOrPostCallback(AcceptCallback), client);
            } while (this.status == NetListenerStatus.Started);
        }

        private void AcceptCallback(object state)
        {
            TcpClient tcpClient = (TcpClient)state;
            
            NetClient client = new NetClient(this.context, tcpClient);
            client.OnClose += new NetClientClose(HandleClose);
            client.OnWrite += new NetClientWrite(HandleWrite);
            client.OnRead += new NetClientRead(HandleRead);

            lock(this.clients)
                this.clients.Add(client);

            // Raised only after the client is in the list, so handlers already see it in Clients.
            if (this.OnConnect != null)
                this.OnConnect(client);
        }

        private void HandleClose(NetClient client)
        {
            // Handlers run while the client is still listed; it is removed afterwards.
            if (this.OnClose != null)
                this.OnClose(client);

            lock (this.clients)
                this.clients.Remove(client);
        }

        private void HandleWrite(NetClient client)
        {
            if (this.OnWrite != null)
                this.OnWrite(client);
        }

        private void HandleRead(NetClient client, int length)
        {
            if (this.OnRead != null)
                this.OnRead(client, length);
        }
    }
}
