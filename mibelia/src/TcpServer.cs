/*
 * A threaded TCP server. Start opens the listener and runs an accept loop on a background thread.
 * An accepted socket beyond _maxConnections is closed at once; otherwise it gets its own
 * background thread, which clones the prototype handler and wraps the socket in a
 * TCPConnectionState. That thread polls the socket every 100 ms and passes readable data to the
 * handler, with the server's three delegates, until the handler calls EndConnection or the client
 * closes. The connection counter is shared by the accept thread and all serving threads and
 * changes only through Interlocked.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// Each client gets its own clone of the handler, which reads and answers through its
    /// TCPConnectionState.
    /// </summary>
    public abstract class TcpConnectionHandler : ICloneable
    {
        /// <summary>
        /// Called once per connection, so per-client state in a handler instance is never shared
        /// between clients.
        /// </summary>
        public abstract object Clone();
        public abstract void OnAcceptConnection(TCPConnectionState conn);
        /// <summary>
        /// Called only when data is waiting. Calling EndConnection on conn makes the server finish
        /// this client after the call returns.
        /// </summary>
        public abstract void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, getViewModeDelegate getViewModeFunc, Logger logger);
        /// <summary>
        /// Called after the loop ends normally; skipped when a handler method threw.
        /// </summary>
        public abstract void OnDropConnection(TCPConnectionState conn);
    }

    public class TCPConnectionState
    {
        public TcpServer _server;
        private readonly Socket _socket;
        /// <summary>
        /// volatile, so the serving loop reads the latest value even if EndConnection is called
        /// from another thread.
        /// </summary>
        private volatile bool _ended;

        public TCPConnectionState(TcpServer server, Socket socket)
        {
            _server = server;
            _socket = socket;
        }

        public bool Ended => _ended;

        /// <summary>
        /// Reports 0 after EndConnection, so a handler loop driven by AvailableData stops reading.
        /// </summary>
        public int AvailableData => _ended ? 0 : _socket.Available;

        /// <summary>
        /// Blocking receive; it can return fewer than count bytes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return _socket.Receive(buffer, offset, count, SocketFlags.None);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _socket.Send(buffer, offset, count, SocketFlags.None);
        }

        public void WriteByte(byte value)
        {
            _socket.Send(new[] { value });
        }

        public void EndConnection()
        {
            _ended = true;
        }
    }

    /// <summary>
    /// Listens on LocalIPAddress:LocalPort and serves every client on a thread of its own. An
    /// exception from a handler is logged and drops that client only.
    /// </summary>
    public class TcpServer
    {
        private readonly TcpConnectionHandler _handler;
        private readonly int _maxConnections;
        private readonly processCommandDelegate _processFunc;
        private readonly getAnswersDelegate _getAnswersFunc;
        private readonly getViewModeDelegate _getViewModeFunc;
        private readonly Logger logger;
        private TcpListener _listener;
        private int _connections;

        public string LocalIPAddress { get; }
        public int LocalPort { get; }

        public TcpServer(TcpConnectionHandler handler, string localIP, int localPort, int maxConnections,
            processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, getViewModeDelegate getViewModeFunc, Logger logger)
        {
            _handler = handler;
            LocalIPAddress = localIP;
            LocalPort = localPort;
            _maxConnections = maxConnections;
            _processFunc = processFunc;
            _getAnswersFunc = getAnswersFunc;
            _getViewModeFunc = getViewModeFunc;
            this.logger = logger;
        }

        /// <summary>
        /// Returns false instead of throwing when the address cannot be parsed or the port cannot
        /// be bound.
        /// </summary>
        public bool Start()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Parse(LocalIPAddress), LocalPort);
                _listener.Start();
            }
            catch (Exception e)
            {
                logger.Error($"TCP server cannot listen on {LocalIPAddress}:{LocalPort} --> ", e.Message + "\n");
                return false;
            }
            logger.Info($"TCP server listening on {LocalIPAddress}:{LocalPort}\n");
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    // An accept failure ends the loop, and the server takes no more clients.
                    socket = _listener.AcceptSocket();
                }
                catch (Exception e)
                {
                    logger.Error($"TCP server {LocalIPAddress}:{LocalPort} stopped accepting --> ", e.Message + "\n");
                    return;
                }
                // The slot is reserved atomically before the client thread starts. With
                // _maxConnections 2, a third client sees 3; the counter is decremented back to 2
                // and the socket is closed.
                if (Interlocked.Increment(ref _connections) > _maxConnections)
                {
                    Interlocked.Decrement(ref _connections);
                    socket.Close();
                    continue;
                }
                new Thread(() => Serve(socket)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket socket)
        {
            // Cloned on the client's own thread, so the prototype handler never serves a
            // connection itself.
            TcpConnectionHandler handler = (TcpConnectionHandler)_handler.Clone();
            TCPConnectionState state = new TCPConnectionState(this, socket);
            try
            {
                handler.OnAcceptConnection(state);
                while (!state.Ended)
                {
                    // Poll waits 100000 µs (100 ms), so an idle loop rechecks Ended at least that
                    // often.
                    if (!socket.Poll(100000, SelectMode.SelectRead))
                        continue;
                    // Readable with nothing to read: the client has closed.
                    if (socket.Available == 0)
                        break;
                    handler.OnReceiveData(state, _processFunc, _getAnswersFunc, _getViewModeFunc, logger);
                }
                handler.OnDropConnection(state);
            }
            catch (Exception e)
            {
                logger.Error($"TCP server {LocalIPAddress}:{LocalPort} dropped a client --> ", e.Message + "\n");
            }
            finally
            {
                // Releases the socket and the connection slot on every exit, including after
                // handler exceptions.
                socket.Close();
                Interlocked.Decrement(ref _connections);
            }
        }
    }
}
