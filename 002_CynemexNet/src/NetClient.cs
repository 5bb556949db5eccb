using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Cynemex.Net {
    public delegate void NetClientConnect(NetClient client);
    public delegate void NetClientClose(NetClient client);
    public delegate void NetClientWrite(NetClient client);
    public delegate void NetClientRead(NetClient client, int length);

    public enum NetClientStatus {
        Closed, Closing, Connecting, Connected
    }

    // NetClient corresponds to a connection (stream) that is either initiated by the "local" endpoint
    // or "remote" peer (read: server). Either listener endpoints accept clients or the client endpoint can
    // initiate a connection to a remote "server".
    //
    // BeginConnect, BeginWrite and BeginRead are asynchronous calls with success or error callback
    // Connect and Write are synchronous calls that may raise an exception if the connection/write fails
    // Read is a synchronous interface that can *block* until data is pulled from the stream
    //
    // A NetClient will produce several events corresponding to a state change
    // NetClient(TcpClient) -> Connected
    // BeginConnect() -> Connect or Close
    // Connect() -> no event or (exception from Connect())
    // Close() -> no event
    // BeginWrite() -> Write or Close
    // Write() -> no event or (exception from Write())
    // BeginRead() -> Read or Close
    // Read() -> no event or (exception from Read())
    //
    // NetClient is a state machine; that is, Connect/Write/Read are not necessarily well-defined
    // at a given point of time for a given instance of NetClient. This is why the Status API
    // is necessary. More significantly, all calls tend to fail (and raise an exception) or dispatch an event
    // in one of the callback methods if the state of its connection is not correct.

    // XXX: NetClient designed with single-threaded message pump in mind; if the context allows for multiple
    // threads the status is limited in its applicability (e.g. a Connect followed by blocking sequence - Write
    // followed by BeginRead - may cause the read to fail, if by the time the Connect succeeds the BeginRead has
    // executed and failed, it will not be retried)

    public class NetClient : IDisposable {
        private string hostname = null;
        private int port = Int32.MinValue;
        private NetClientStatus status = NetClientStatus.Closed;
        private SynchronizationContext context;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private event NetClientConnect _OnConnect;
        private event NetClientClose _OnClose;
        private event NetClientWrite _OnWrite;
        private event NetClientRead _OnRead;
        private object tag;

        public string Hostname {
            get { return hostname; }
            set { hostname = value; }
        }

        public int Port {
            get { return port; }
            set { port = value; }
        }

        public NetClientStatus Status {
            get {
                lock (this) { return status; }
            }
        }

        public Stream Stream {
            get {
                lock (this) { return stream; }
            }
        }

        public object Tag {
            get { return tag; }
            set { tag = value; }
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

        public NetClient() {
            // Both constructors capture the creating thread's context, so every event is posted
            // back to it; construct on the thread that should receive the events.
            context = SynchronizationContext.Current;
            if (context == null)
                throw new InvalidOperationException("No synchronization context");
        }

        public NetClient(TcpClient tcpClient) : this() {
            if (!tcpClient.Connected)
                throw new InvalidOperationException("Not connected");
            // The status is Connected from the start, so no OnConnect event is ever raised for an
            // accepted connection.
            status = NetClientStatus.Connected;
            stream = tcpClient.GetStream();
        }

        public void Dispose() {
            Close();
        }

        private void CheckConnectStatus() {
            lock (this) {
                // Only a Closed client may connect; a client that was closed can connect again
                // with the same hostname and port.
                if (!(status == NetClientStatus.Closed))
                    throw new InvalidOperationException("Already connected/connecting/closing");
                // Int32.MinValue marks a port that was never set, so it must be assigned before
                // any connect.
                if (!(hostname != null && port != Int32.MinValue))
                    throw new ArgumentNullException("Hostname/port not specified");
            }
        }

        public void BeginConnect() {
            CheckConnectStatus();
            // Connecting while the connect is pending, so Close can release it and a failure
            // raises OnClose.
            lock (this) { status = NetClientStatus.Connecting; }
            tcpClient = new TcpClient();
            tcpClient.BeginConnect(hostname, port, ConnectCallback, null);
        }

        public void BeginConnect(string hostname, int port) {
            this.hostname = hostname;
            this.port = port;
            BeginConnect();
        }

        public void Connect() {
            CheckConnectStatus();
            lock (this) { status = NetClientStatus.Connecting; }
            try {
                tcpClient = new TcpClient();
                tcpClient.Connect(hostname, port);
                // The status is set before the stream exists; a read or write on another thread in
                // this gap would pass CheckReadWriteStatus while the stream is still null.
                lock (this) { status = NetClientStatus.Connected; }
                stream = tcpClient.GetStream();
            } catch (Exception e) {
                Close();
                throw e;
            }
        }

        public void Connect(string hostname, int port) {
            this.hostname = hostname;
            this.port = port;
            Connect();
        }

        private void Close(bool raiseEvent) {
            lock (this) {
                // Closing and Closed both return here, so closing twice is harmless and only the
                // first call can post OnClose.
                if (status == NetClientStatus.Closed || status == NetClientStatus.Closing)
                    return;
                // Closing is set under the lock and the sockets are released outside it, so a
                // concurrent close returns at once instead of waiting.
                status = NetClientStatus.Closing;
            }
            try {
                // Close errors are swallowed so the socket is still closed and the status still
                // reaches Closed.
                if (stream != null) stream.Close();
            } catch {
            } finally {
                stream = null;
            }
            try {
                if (tcpClient != null) tcpClient.Close();
            } catch {
            } finally {
                tcpClient = null;
            }
            lock (this) { status = NetClientStatus.Closed; }
            // Only closes caused by an asynchronous failure raise OnClose; the public Close never
            // does.
            if (raiseEvent) context.Post(HandleClose, null);
        }

        public void Close() {
            Close(false);
        }

        private void CheckReadWriteStatus() {
            lock (this) {
                if (!(status == NetClientStatus.Connected))
                    throw new InvalidOperationException("Not connected");
            }
        }

        public void BeginWrite(byte[] buffer) {
            if (!(buffer != null && buffer.Length > 0))
                throw new ArgumentException();

            CheckReadWriteStatus();

            // clone buffer since it will be accessed after we return
            byte[] dup = new byte[buffer.Length];
            // The copy lets the caller reuse or change its buffer right after the call without
            // altering the bytes in flight.
            Array.Copy(buffer, dup, buffer.Length);

            // Completion arrives as OnWrite on success, or as OnClose if EndWrite fails.
            stream.BeginWrite(dup, 0, dup.Length, WriteCallback, null);
        }

        public void Write(byte[] buffer) {
            if (!(buffer != null && buffer.Length > 0))
                throw new ArgumentException();

            CheckReadWriteStatus();

            try {
                // Only IOException closes the connection; other exceptions leave it open.
                stream.Write(buffer, 0, buffer.Length);
            } catch (IOException e) {
                Close();
                throw e;
            }
        }

        public void BeginRead(byte[] buffer, int offset, int size) {
            try {
                // A failed status check is ignored, so BeginRead on a closed client does nothing
                // and raises no event.
                CheckReadWriteStatus();
            } catch {
                // connection is closed between since first I/O initiation
                return;
            }
            // The buffer is not copied; the caller must keep it untouched until OnRead or OnClose.
            stream.BeginRead(buffer, offset, size, ReadCallback, null);
        }

        public int Read(byte[] buffer, int offset, int size) {
            CheckReadWriteStatus();

            // For example, a 10-byte buffer accepts offset 4 with size up to 6; size 0 is
            // rejected.
            if (!(buffer != null && buffer.Length > 0 &&
                  offset >= 0 && offset < buffer.Length &&
                  size > 0 && offset + size <= buffer.Length))
                throw new ArgumentException();

            try {
                // Blocks until at least one byte arrives, and may return fewer bytes than size.
                return stream.Read(buffer, offset, size);
            } catch (IOException e) {
                Close();
                throw e;
            }
        }

        private void ConnectCallback(IAsyncResult asyncResult) {
            try {
                tcpClient.EndConnect(asyncResult);
                // XXX: because the state is Connecting, GetStream is accessed asynchronously
                stream = tcpClient.GetStream();
            } catch {
                // A failed connect posts OnClose, not OnConnect.
                Close(true);
                return;
            }
            lock (this) { status = NetClientStatus.Connected; }
            context.Post(HandleConnect, null);
        }

        private void WriteCallback(IAsyncResult asyncResult) {
            try {
                stream.EndWrite(asyncResult);
            } catch {
                Close(true);
                return;
            }
            context.Post(HandleWrite, null);
        }

        private void ReadCallback(IAsyncResult asyncResult) {
            int length = 0;
            try {
                if (stream.CanRead)
                    length = stream.EndRead(asyncResult);
                // A zero-length read means the peer closed the stream, so it is handled like an
                // error and raises OnClose.
                if (length <= 0)
                    throw new IOException();
            } catch {
                // XXX: there might be a race condition here, it seems that a read event is immediately raised upon
                // connection close, in which case Close will set Closing state, while the distribution to the other
                // thread (callbacks context) of HandleClose will be delayed
                Close(true);
                return;
            }
            // The byte count is boxed into the post state and unboxed to int in HandleRead.
            context.Post(HandleRead, length);
        }

        private void HandleWrite(Object state) {
            // The handlers run on the captured context; with no subscriber nothing is called.
            if (_OnWrite != null) _OnWrite(this);
        }

        private void HandleRead(Object state) {
            if (_OnRead != null) _OnRead(this, (int)state);
        }

        private void HandleClose(Object state) {
            if (_OnClose != null) _OnClose(this);
        }

        private void HandleConnect(Object state) {
            if (_OnConnect != null) _OnConnect(this);
        }
    }
}
