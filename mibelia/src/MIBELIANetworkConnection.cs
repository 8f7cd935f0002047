/*
 * Wraps a TCP client that sends ASCII text or raw bytes to one host and port and reads back
 * whatever data has arrived. Connect must succeed before Write, Read or ReadBytes do anything,
 * because each of them returns early or returns an empty result while _isConnected is false. Every
 * I/O method holds _locker for its work. Any exception during I/O calls Disconnect, so after a
 * failed write or read the object is disconnected until Connect is called again. Writes record the
 * shared stopwatch's elapsed milliseconds, which GetTimeElapsed returns.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace mibelia
{
    public class MIBELIANetworkConnection
    {
        private string _ip;
        private int _port;
        public int _readTimeOut;
        private bool _isConnected;
        TcpClient _client;
        NetworkStream _stream;
        /// <summary>
        /// Serializes connect, disconnect, write and read on one instance; Write and Read call
        /// Disconnect while holding it, which a C# lock allows on the same thread.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Static, so a stopwatch set through any instance is read by writes on every instance.
        /// </summary>
        private static Stopwatch sw;

        public void SetStopWatch(Stopwatch stopwatch)
        {
            sw = stopwatch;
        }

        /// <summary>
        /// Elapsed milliseconds of sw at the end of the last successful write; it stays 0 until a
        /// write completes while sw is set.
        /// </summary>
        private long te = 0;
        public long GetTimeElapsed()
        {
            return te;
        }

        /// <summary>
        /// Only stores settings and opens no socket. readTimeout is later given to
        /// NetworkStream.ReadTimeout, which counts milliseconds.
        /// </summary>
        public MIBELIANetworkConnection(string IP, int port, int readTimeout)
        {
            lock (_locker)
            {
                _ip = IP;
                _port = port;
                _isConnected = false;
                _client = null;
                _readTimeOut = readTimeout;
            }
        }

        ~MIBELIANetworkConnection()
        {
            if (_isConnected) Disconnect();
        }

        /// <summary>
        /// BeginConnect requires a callback, but Connect detects completion through the wait handle
        /// instead.
        /// </summary>
        void _connectCallback(IAsyncResult ar)
        {
            // nothing to do here except to clean it up by the async caller method
        }

        /// <summary>
        /// connectTimeout counts seconds, unlike the read timeout. A call made while already
        /// connected does nothing.
        /// </summary>
        public void Connect(int connectTimeout)
        {
            if (_isConnected) return;
            lock (_locker)
            {
                try
                {
                    _client = new TcpClient();
                    // Turns off Nagle's algorithm, so small writes are sent at once instead of
                    // being combined.
                    _client.NoDelay = true;
                    IAsyncResult r = _client.BeginConnect(_ip, _port, _connectCallback, _client);
                    // An attempt that has not finished within connectTimeout seconds fails; any throw
                    // closes the client and leaves _isConnected false.
                    if (!r.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(connectTimeout)))
                        throw new TimeoutException();
                    // Rethrows any connect error, such as a refused connection, which then reaches
                    // the catch.
                    _client.EndConnect(r);
                    _stream = _client.GetStream();
                    _stream.ReadTimeout = _readTimeOut;
                    _isConnected = true;
                }
                catch (Exception)
                {
                    // The error is not rethrown; the caller learns of it only when isConnected()
                    // returns false.
                    _client.Close();
                }
            }
        }
    
        public void Disconnect()
        {
            // Returns at once when not connected, so repeated calls and the finalizer's call do
            // nothing.
            if (!_isConnected) return;
            lock (_locker)
            {
                try
                {
                    _stream.Close();
                    _client.Close();
                    _isConnected = false;
                }
                catch (Exception)
                {
                }
            }
        }
        public bool isConnected()
        {
            return _isConnected;
        }

        public void Write(string s)
        {
            if (!_isConnected) return;
            lock (_locker)
            {
                try
                {
                    // Encoding.ASCII turns characters outside ASCII into '?'.
                    byte[] bytes = Encoding.ASCII.GetBytes(s);
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();

                    if (sw != null)
                    {
                        te = sw.ElapsedMilliseconds;
                    }
                }
                catch (Exception)
                {
                    Disconnect();
                }
            }
        }

        public void Write(byte[] data)
        {
            if (!_isConnected) return;
            if (data == null) return;
            lock (_locker)
            {
                try
                {
                    _stream.Write(data, 0, data.Length);
                    _stream.Flush();

                    if (sw != null)
                    {
                        te = sw.ElapsedMilliseconds;
                    }
                }
                catch (Exception)
                {
                    Disconnect();
                }
            }
        }


        /// <summary>
        /// The first Read blocks until data arrives or ReadTimeout expires. After that, 1024-byte
        /// chunks are read only while more bytes are already buffered, so one call returns the
        /// burst that has arrived, not a framed message. For example, 2500 waiting bytes are
        /// returned after three reads of 1024, 1024 and 452 bytes.
        /// </summary>
        public string Read()
        {
            if (!_isConnected) return string.Empty;
            StringBuilder myCompleteMessage = new StringBuilder();

            lock (_locker)
            {
                try
                {
                    // Incoming message may be larger than the buffer size.
                    if (_stream.CanRead)
                    {
                        byte[] buffer = new byte[1024];
                        int numberOfBytesRead = 0;
                        do
                        {
                            numberOfBytesRead = _stream.Read(buffer, 0, buffer.Length);
                            // No byte read: the peer has closed the connection.
                            if (numberOfBytesRead == 0) { Disconnect(); break; }
                            myCompleteMessage.AppendFormat("{0}", Encoding.ASCII.GetString(buffer, 0, numberOfBytesRead));
                        } while (_stream.DataAvailable);
                    }
                }
                catch (Exception)
                {
                    // On a timeout or socket error, partial text is dropped and the connection is
                    // closed. The caller then gets an empty string, the same as when not
                    // connected.
                    myCompleteMessage.Clear();
                    Disconnect();
                }
            }
            return myCompleteMessage.ToString();
        }

        /// <summary>
        /// Uses the same chunked loop as Read but returns raw bytes. An empty array means not
        /// connected, closed by the peer with no data, or an error.
        /// </summary>
        public byte[] ReadBytes()
        {
            byte[] buffer_accumulator = new byte[0];
            if (!_isConnected) return buffer_accumulator;

            lock (_locker)
            {
                try
                {
                    // Incoming message may be larger than the buffer size.
                    if (_stream.CanRead)
                    {
                        byte[] buffer = new byte[1024]; // chunk
                        int numberOfBytesRead = 0;
                        do
                        {
                            numberOfBytesRead = _stream.Read(buffer, 0, buffer.Length);
                            if (numberOfBytesRead == 0) { Disconnect(); break; }
                            // Grows the result by copying the old contents and the new chunk into
                            // a fresh array; for example, 1024 accumulated bytes plus 300 read
                            // gives 1324.
                            byte[] new_buffer = new byte[buffer_accumulator.Length + numberOfBytesRead];
                            Buffer.BlockCopy(buffer_accumulator, 0, new_buffer, 0, buffer_accumulator.Length);
                            Buffer.BlockCopy(buffer, 0, new_buffer, buffer_accumulator.Length, numberOfBytesRead);
                            buffer_accumulator = new_buffer;
                        } while (_stream.DataAvailable);
                    }
                }
                catch (Exception)
                {
                    buffer_accumulator = new byte[0];
                    Disconnect();
                }
            }
            return buffer_accumulator;
        }

        /// <summary>
        /// Checks for buffered bytes without blocking. It uses _stream directly, so it needs a
        /// prior successful Connect.
        /// </summary>
        public bool DataAvailable()
        {
            return _stream.DataAvailable;
        }
    }

}
