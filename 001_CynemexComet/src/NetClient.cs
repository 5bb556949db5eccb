using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace Cynemex.Comet
{
    /// <summary>
    /// NetClientConnect Event Handler
    /// </summary>
    public delegate void NetClientConnect(NetClient sender);

    /// <summary>
    /// NetClientClose Event Handler
    /// </summary>
    public delegate void NetClientClose(NetClient sender);

    /// <summary>
    /// NetClientWrite Event Handler
    /// </summary>
    public delegate void NetClientWrite(NetClient sender);

    /// <summary>
    /// NetClientRead Event Handler
    /// </summary>
    public delegate void NetClientRead(NetClient sender, int length);

    /// <summary>
    /// Represents a NetClient
    /// </summary>
    public class NetClient : IDisposable
    {
        /// <summary>
        /// Connect event.
        /// </summary>
        public event NetClientConnect OnConnect
        {
            // Synchronized instance accessors lock on this, the same monitor the lock(this) blocks
            // below use.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onConnect += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onConnect -= value; }
        }
        private NetClientConnect onConnect;

        /// <summary>
        /// Close event.
        /// </summary>
        public event NetClientClose OnClose
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onClose += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onClose -= value; }
        }
        private NetClientClose onClose;

        /// <summary>
        /// Write event.
        /// </summary>
        public event NetClientWrite OnWrite
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onWrite += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onWrite -= value; }
        }
        private NetClientWrite onWrite;

        /// <summary>
        /// Read event.
        /// </summary>
        public event NetClientRead OnRead
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onRead += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onRead -= value; }
        }
        private NetClientRead onRead;

        private string hostname = null;
        /// <summary>
        /// Int32.MinValue means "no port set"; CheckConnectStatus refuses to connect until one is
        /// given.
        /// </summary>
        private int port = Int32.MinValue;
        private NetClientStatus status = NetClientStatus.Closed;
        /// <summary>
        /// Every event is posted to this context, so handlers run there and not on I/O threads.
        /// </summary>
        private SynchronizationContext context;
        private TcpClient tcpClient;
        private NetworkStream stream;

        private object tag;

        /// <summary>
        /// Gets or sets the hostname.
        /// </summary>
        public string Hostname
        {
            get { return hostname; }
            set { hostname = value; }
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Gets or sets a user tag.
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Gets the NetClient status.
        /// </summary>
        /// <value>NetClient status.</value>
        public NetClientStatus Status
        {
            get
            {
                lock (this)
                    return status;
            }
        }

        /// <summary>
        /// Gets the Stream of the connection.
        /// </summary>
        /// <value>The Stream.</value>
        public Stream Stream
        {
            get
            {
                lock (this)
                    return this.stream;
            }
        }

        /// <summary>
        /// Creates a new NetClient.
        /// </summary>
        public NetClient()
        {
            // Threads without a SynchronizationContext cannot create a NetClient this way.
            context = SynchronizationContext.Current;
            if (context == null)
                throw new InvalidOperationException("No synchronization context");
        }

        /// <summary>
        /// Creates a new NetClient from a connected TcpClient.
        /// </summary>
        public NetClient(SynchronizationContext context, TcpClient tcpClient)
        {
            if (context == null)
                throw new InvalidOperationException("No synchronization context");
            // Wraps an already accepted connection, so the instance starts in the Connected state.
            if (!tcpClient.Connected)
                throw new InvalidOperationException("Not connected");
            this.context = context;
            this.tcpClient = tcpClient;
            status = NetClientStatus.Connected;
            stream = tcpClient.GetStream();
        }

        /// <summary>
        /// Dispose all resources, same as Close().
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Preconditions for connecting: status is Closed and a hostname and port are set. An empty
        /// hostname passes this check.
        /// </summary>
        private void CheckConnectStatus()
        {
            lock (this)
            {
                if (status != NetClientStatus.Closed)
                    throw new InvalidOperationException("Already connected/connecting/closing");
                if (hostname == null || port == Int32.MinValue)
                    throw new ArgumentNullException("Hostname/port not specified");
            }
        }

        #region client

        /// <summary>
        /// Asynchronously connects the NetClient to the hostname/port.
        /// </summary>
        public void BeginConnect()
        {
            CheckConnectStatus();
            // Connecting is set before the socket call, so a second connect attempt throws.
            lock (this)
                status = NetClientStatus.Connecting;
            tcpClient = new TcpClient();
            // Completion runs in ConnectCallback on a thread-pool thread.
            tcpClient.BeginConnect(hostname, port, new AsyncCallback(ConnectCallback), null);
        }

        /// <summary>
        /// Asynchronously connects the NetClient to the hostname/port.
        /// </summary>
        public void BeginConnect(string hostname, int port)
        {
            this.hostname = hostname;
            this.port = port;
            BeginConnect();
        }

        /// <summary>
        /// Synchronously connects the NetClient to the hostname/port.
        /// </summary>
        public void Connect()
        {
            CheckConnectStatus();
            lock (this)
                status = NetClientStatus.Connecting;
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(hostname, port);
                lock (this)
                    status = NetClientStatus.Connected;
                stream = tcpClient.GetStream();
            }
            catch (Exception e)
            {
                // Resets the status to Closed so the connect can be retried. No OnClose is raised
                // for a failed synchronous connect.
                Close();
                throw e;
            }
        }
        

        /// <summary>
        /// Synchronously connects the NetClient to the hostname/port.
        /// </summary>
        public void Connect(string hostname, int port)
        {
            this.hostname = hostname;
            this.port = port;
            Connect();
        }

        #endregion

        #region both


        private void Close(bool raiseEvent)
        {
            lock (this)
            {
                // The Closing state makes concurrent or nested calls return, so the socket is
                // closed once and OnClose is posted at most once.
                if (status == NetClientStatus.Closed || status == NetClientStatus.Closing)
                    return;
                status = NetClientStatus.Closing;
            }
            // Shutdown errors are swallowed, and the fields are nulled whether or not closing
            // succeeds.
            try { if (stream != null) stream.Close(); } catch { } finally { stream = null; }
            try { if (tcpClient != null) tcpClient.Close(); } catch { } finally { tcpClient = null; }
            lock (this)
                status = NetClientStatus.Closed;
            // OnClose is posted, not invoked, so handlers run on the context after this returns.
            if (raiseEvent && onClose != null)
                context.Post(new SendOrPostCallback(HandleClose), null);
        }

        /// <summary>
        /// Closes the NetClient.
        /// </summary>
        public void Close()
        {
            Close(false);
        }

        private void CheckReadWriteStatus()
        {
            lock (this)
            {
                if (status != NetClientStatus.Connected)
                    throw new InvalidOperationException("Not connected");
            }
        }

        /// <summary>
        /// Asynchronously writes the contents of the buffer to the stream.
        /// </summary>
        public void BeginWrite(Byte[] buffer)
        {
            // Empty buffers are rejected.
            if (buffer == null || buffer.Length <= 0)
                throw new ArgumentException();
            CheckReadWriteStatus();

            // Writes a copy, so the caller may reuse its buffer while the write is in flight.
            Byte[] copy = new Byte[buffer.Length];
            Array.Copy(buffer, copy, buffer.Length);
            stream.BeginWrite(copy, 0, copy.Length, new AsyncCallback(WriteCallback), null);
        }

        /// <summary>
        /// Synchronously writes the contents of the buffer to the stream.
        /// </summary>
        public void Write(Byte[] buffer)
        {
            if (buffer == null || buffer.Length <= 0)
                throw new ArgumentException();
            CheckReadWriteStatus();
            try
            {
                // Only an IOException closes the connection; the caller sees the exception in
                // every case.
                stream.Write(buffer, 0, buffer.Length);
            }
            catch (IOException e)
            {
                Close();
                throw e;
            }
        }

        /// <summary>
        /// Asynchronously reads a sequence of bytes from the stream 
        /// and advances the position within the stream by the number 
        /// of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the stream.</param>
        /// <param name="size">The maximum number of bytes to read.</param>
        public void BeginRead(Byte[] buffer, int offset, int size)
        {
            // When not connected, no read is started and no callback ever follows, so the caller's
            // read loop simply stops.
            try
            {
                CheckReadWriteStatus();
            }
            catch
            {
                // might be not connected yet
                return;
            }
            try
            {
                // The buffer is filled asynchronously. It must not be reused until OnRead has been
                // handled.
                stream.BeginRead(buffer, offset, size, new AsyncCallback(ReadCallback), null);
            }
            catch (IOException)
            {
                // May occure if stream already closed, can be ignored
            }
        }

        /// <summary>
        /// Synchronously reads a sequence of bytes from the stream 
        /// and advances the position within the stream by the number 
        /// of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the stream.</param>
        /// <param name="size">The maximum number of bytes to read.</param>
        /// <returns>The total number of bytes read into the buffer. The result will be zero only if no bytes is read.</returns>
        public int Read(Byte[] buffer, int offset, int size)
        {
            CheckReadWriteStatus();
            // Requires offset < buffer.Length and offset + size <= buffer.Length. For example,
            // buffer 16, offset 10 allows size up to 6.
            if
            (
                buffer == null || buffer.Length <= 0 ||
                offset < 0 || offset >= buffer.Length ||
                size <= 0 || offset + size > buffer.Length
            )
                throw new ArgumentException();
            try
            {
                return stream.Read(buffer, offset, size);
            }
            catch (IOException e)
            {
                Close();
                throw e;
            }
        }

        #endregion

        #region callback

        private void ConnectCallback(IAsyncResult asyncResult)
        {
            try
            {
                // Runs on an I/O thread. On failure OnClose is raised instead of OnConnect.
                tcpClient.EndConnect(asyncResult);
                stream = tcpClient.GetStream();
            }
            catch
            {
                Close(true);
                return;
            }
            lock (this)
                status = NetClientStatus.Connected;
            if (onConnect != null)
                context.Post(new SendOrPostCallback(HandleConnect), null);
        }

        private void WriteCallback(IAsyncResult asyncResult)
        {
            try
            {
                stream.EndWrite(asyncResult);
            }
            catch
            {
                Close(true);
                return;
            }
            if (onWrite != null)
                context.Post(new SendOrPostCallback(HandleWrite), null);
        }

        private void ReadCallback(IAsyncResult asyncResult)
        {
            int numberOfBytesRead = 0;

            try
            {
                // If the stream can no longer read, the count stays 0 and is treated like a close
                // by the server.
                if (stream.CanRead)
                    numberOfBytesRead = stream.EndRead(asyncResult);
                if (numberOfBytesRead <= 0)
                // zero bytes read from the server. The server must have closed the connection.
                    throw new IOException();
            }
            catch
            {
                Close(true);
                return;
            }

            // The byte count travels boxed as the post state and is unboxed in HandleRead.
            if (onRead != null)
                context.Post(new SendOrPostCallback(HandleRead), numberOfBytesRead);
        }

        #endregion

        #region async handles

        /// <summary>
        /// Runs on the context. The handler is checked again because it may have been removed after
        /// the post.
        /// </summary>
        private void HandleWrite(object state)
        {
            if (onWrite != null)
                onWrite(this);
        }

        private void HandleRead(object state)
        {
            if (onRead != null)
                onRead(this, (int)state);
        }

        private void HandleClose(object state)
        {
            if (onClose != null)
                onClose(this);
        }

        private void HandleConnect(object state)
        {
            if (onConnect != null)
                onConnect(this);
        }

        #endregion
    }
}
