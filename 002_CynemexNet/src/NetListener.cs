using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cynemex.Net {
    public enum NetListenerStatus {
        Closed, Started
    }

    // NetListener implements a simple server socket and a collection of NetClient instances.
    // An attempt of NetListener to accept a connection results in an instance of NetClient
    // that is returned in an event raised and is automatically assigned
    // to the collection. The presence of the event allows the user to provide additional configuration
    // of the client specifically.
    //
    // When a NetClient raises its close event it notifies NetListener of a close callback, which will dispose
    // the corresponding object (remove from the collection, proceed to garbage collection).
    //
    // NetClient instances are not aware of the NetListener where they originate,
    // they only notify it through their events.
    //
    // Design note. NetListener should not implement write/read functions for client objects it manages,
    // especially by location (index). The proposed alternative is to obtain the collection of clients
    // and use client-specific calls.

    // XXX: NetListener designed with single-threaded message pump in mind; if the context allows for multiple
    // threads the event handlers and method calls may be executed in interleaved way, the status is limited in
    // its applicability

    public class NetListener : IDisposable {
        /// <summary>
        /// The port used when Port is never assigned.
        /// </summary>
        public const int DEFAULT_PORT = 23;

        private IPAddress address = IPAddress.Any;
        private int port = NetListener.DEFAULT_PORT;
        /// <summary>
        /// Locked on its own, not on this, so Clients can be read while the listener holds its
        /// lock.
        /// </summary>
        protected List<NetClient> clients = new List<NetClient>();
        private NetListenerStatus status = NetListenerStatus.Closed;
        private SynchronizationContext context;
        private TcpListener tcpListener;
        private event NetClientConnect _OnConnect;
        private event NetClientClose _OnClose;
        private event NetClientWrite _OnWrite;
        private event NetClientRead _OnRead;
        private object tag;

        public IPAddress Address {
            get { return address; }
            set { address = value; }
        }

        public int Port {
            get { return port; }
            set { port = value; }
        }

        public NetClient[] Clients {
            get {
                // Returns a copy, so callers can close clients while iterating without changing
                // the live list.
                lock (clients) { return clients.ToArray(); }
            }
        }

        public object Tag {
            get { return tag; }
            set { tag = value; }
        }

        public NetListenerStatus Status {
            get {
                lock (this) { return status; }
            }
        }

        public event NetClientConnect OnConnect {
            add { lock (this) { _OnConnect += value; } }
            remove { lock (this) { _OnConnect -= value; } }
        }

        public event NetClientClose OnClose {
            add { lock (this) { _OnClose += value; } }
            remove { lock (this) { _OnClose -= value; } }
        }

        public event NetClientWrite OnWrite {
            add { lock (this) { _OnWrite += value; } }
            remove { lock (this) { _OnWrite -= value; } }
        }

        public event NetClientRead OnRead {
            add { lock (this) { _OnRead += value; } }
            remove { lock (this) { _OnRead -= value; } }
        }

        public NetListener() {
            context = SynchronizationContext.Current;
            if (context == null)
                throw new InvalidOperationException("No synchronization context");
        }

        public void Dispose() {
            Close();
        }

        public virtual void Start() {
            lock (this) {
                if (status == NetListenerStatus.Started)
                    throw new InvalidOperationException();

                tcpListener = new TcpListener(address, port);
                tcpListener.Start();

                // Accepting blocks, so it runs on a pool thread and never on the context thread.
                ThreadPool.QueueUserWorkItem(ListenCallback);
                // Set while the lock is still held, so the loop's status check only sees Closed
                // after Close.
                status = NetListenerStatus.Started;
            }
        }

        public void Close() {
            Close(true);
        }

        public void Close(bool closeClients) {
            lock (this) {
                if (status == NetListenerStatus.Closed)
                    return;
                status = NetListenerStatus.Closed;
                try {
                    // This will cause a SocketException that terminates the thread callback thread, hedge with try-catch
                    tcpListener.Stop();
                } catch {
                } finally {
                    tcpListener = null;
                }
                if (closeClients)
                    foreach (var client in Clients)
                        client.Close();
            }
        }

        private void ListenCallback(Object state) {
            TcpClient tcpClient;
            do {
                tcpClient = null;
                try {
                    // Accept errors are swallowed and the loop keeps going while the status is
                    // Started.
                    tcpClient = tcpListener.AcceptTcpClient();
                } catch (Exception) { }
                if (tcpClient != null)
                    context.Post(AcceptCallback, tcpClient);
            } while (status == NetListenerStatus.Started);
        }

        private void AcceptCallback(Object state) {
            TcpClient tcpClient = (TcpClient) state;
            NetClient client = new NetClient(tcpClient);
            client.OnClose += HandleClose;
            client.OnWrite += HandleWrite;
            client.OnRead += HandleRead;
            // The client is added before OnConnect, so Clients already contains it inside the
            // handler.
            lock (clients) {
                clients.Add(client);
            }
            // OnConnect runs on the context thread right after acceptance; handlers usually start
            // reading here.
            if (_OnConnect != null) _OnConnect(client);
        }

        private void HandleClose(NetClient client) {
            // The handler still sees the closing client in Clients; it is removed only afterwards.
            if (_OnClose != null) _OnClose(client);
            lock (clients) {
                clients.Remove(client);
            }
        }

        private void HandleWrite(NetClient client) {
            if (_OnWrite != null) _OnWrite(client);
        }

        private void HandleRead(NetClient client, int length) {
            if (_OnRead != null) _OnRead(client, length);
        }
    }
}
