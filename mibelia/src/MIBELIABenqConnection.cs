/*
 * Wraps a projector control link that runs either over a serial port or over a TCP connection to a
 * serial bridge. The constructor used fixes the path, and Open, Close, Write and Read each route
 * through a switch on that choice. These calls take one shared lock and return early unless Open
 * has marked the link connected, so callers must Open before writing or reading. A stopwatch
 * shared by all instances, set through SetStopWatch, lets network writes and reads record elapsed
 * milliseconds, which GetTimeElapsed reports.
 */
using mibelia.LogBase;
using System;
using System.Diagnostics;
using System.IO.Ports;
using static mibelia.CommonTypes;

namespace mibelia
{
    public class MIBELIABenqConnection
    {
        // com serial port
        private MIBELIAComConnection _comConnection;
        private string _comPort;
        private int _baudrate;
        private Parity _parity;
        private int _databits;
        private StopBits _stopBits;

        // network 
        private MIBELIANetworkConnection _netConnection;
        private string _ip;
        private int _tcpPort;

        // common
        private int _readTimeout;    // milisec
        /// <summary>
        /// Holds a ConnectionMethod value as an int; it is set by whichever constructor ran and
        /// compared against the enum cast in every switch.
        /// </summary>
        private int _communicationMethod;
        /// <summary>
        /// Only Open sets this true and only Close sets it false; the I/O methods, Open, Close and
        /// the finalizer all check it first.
        /// </summary>
        private bool _isConnected;
        private bool _synced;

        /// <summary>
        /// Guards connection state and I/O: the constructors, Open, Close, CheckIfConnectedToBenq,
        /// Write and Read all take it, so a blocking Read holds off Writes on the same instance
        /// until it returns.
        /// </summary>
        private readonly object _locker = new object();
        private mibelia.LogBase.Logger logger;
        /// <summary>
        /// Static, so a stopwatch set through any instance is seen by every instance.
        /// </summary>
        private static Stopwatch sw;
        /// <summary>
        /// Milliseconds read from the stopwatch just after the last network write or read; it stays
        /// 0 until then and is not updated on the serial path.
        /// </summary>
        private long te = 0L;

        public string Peer { get; }
        /// <summary>
        /// Gives the serial port name when one was set, otherwise the IP address, so it works for
        /// objects built by either constructor.
        /// </summary>
        public string port { get { if (string.IsNullOrEmpty(_comPort)) return _ip; else return _comPort; } }
        public bool IsConnected()
        {
            return _isConnected;
        }

        public bool DataAvailable()
        {
            var res = false;
            // Any exception from the network query is swallowed, leaving the result false; this
            // method does not take the lock.
            try
            {
                switch (_communicationMethod)
                {
                    // This branch does no check, so serial links report false here.
                    case (int)ConnectionMethod.CommunicationMethodSerial: 
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        res = (_netConnection.DataAvailable());
                        break;
                    default:
                        logger.Error(string.Format("Error reading from Benq projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
            catch (Exception) {}
            finally { }

            return res;
        }

        /// <summary>
        /// For network links this only reaches the network connection if set before Open, since
        /// Open hands it over there; Write and Read read it at the time they run.
        /// </summary>
        public void SetStopWatch(Stopwatch stopwatch)
        {
            sw = stopwatch;
        }

        public long GetTimeElapsed()
        {
            return te;
        }

        /// <summary>
        /// Defaults give 19200 baud, 8 data bits, no parity, one stop bit and a 3000 ms read
        /// timeout; the port object is built here but not opened.
        /// </summary>
        public MIBELIABenqConnection(mibelia.LogBase.Logger extlogger, string comPort, int timeout = 3000, bool synced = true, int baudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                // COM
                Peer = comPort;
                _comPort = comPort;
                _synced = synced;
                _baudrate = baudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _readTimeout = timeout;
                _communicationMethod = (int)ConnectionMethod.CommunicationMethodSerial;
                _comConnection = new MIBELIAComConnection(_comPort, _baudrate, _readTimeout, _parity, _databits, stopbits);
                _isConnected = false;

                logger.Info(string.Format("   + using port {0}\n", _comPort));
            }
        }

        /// <summary>
        /// Builds the network connection without connecting and without logging; connecting happens
        /// in Open.
        /// </summary>
        public MIBELIABenqConnection(mibelia.LogBase.Logger extlogger, int tcpPort, string ip, int readTimeout, bool synced = true)
        {
            lock (_locker)
            {
                logger = extlogger;
                // NET
                Peer = ip;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _readTimeout = readTimeout;
                _communicationMethod = (int)ConnectionMethod.CommunicationMethodNetworkToSerial;
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, _readTimeout);
                _isConnected = false;
            }
        }

        /// <summary>
        /// Closes a link that is still open when the object is finalized without an explicit Close.
        /// </summary>
        ~MIBELIABenqConnection()
        {
            if (this == null) return;
            if (_isConnected) Close();
        }

        public void Open()
        {
            lock (_locker)
            {
                if (this == null) return;
                // Repeated Open calls are no-ops once connected.
                if (_isConnected == true) return;

                switch (_communicationMethod)
                {
                    case (int)ConnectionMethod.CommunicationMethodSerial:
                        // If opening the port throws, the flag stays false and the exception
                        // reaches the caller.
                        _comConnection.Open();
                        _isConnected = true;
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        _netConnection.Connect(1);
                        // On failure the method logs and returns with the flag still false, so a
                        // later Open tries the connection again.
                        if (!_netConnection.isConnected())
                        {
                            logger.Error(string.Format("Failed to connect to {0}:{1}", _ip, _tcpPort));
                            return;
                        }

                        _isConnected = true;
                        if (sw != null) _netConnection.SetStopWatch(sw);

                        break;

                    default:
                        logger.Error(string.Format("Error connecting to Benq/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (_isConnected == false) return;

                switch (_communicationMethod)
                {
                    case (int)ConnectionMethod.CommunicationMethodSerial:
                        _comConnection.Close();
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        _netConnection.Disconnect();
                        break;
                    default:
                        logger.Error(string.Format("Error disconnecting from Benq/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }

                // Cleared whichever branch ran, so a following Open goes through the full connect
                // path again.
                _isConnected = false;
            }
        }

        public bool CheckIfConnectedToBenq()
        {
            lock (_locker)
            {
                if (this == null) return false;
                if (_isConnected == false) return false;

                var receivedMsg = string.Empty;

                // The double negation reads as: true when the message equals any of the listed
                // two-character codes or "81", false otherwise.
                if (!(!receivedMsg.Equals("80") && !receivedMsg.Equals("00") && !receivedMsg.Equals("40") && !receivedMsg.Equals("20") && !receivedMsg.Equals("10") && !receivedMsg.Equals("28") && !receivedMsg.Equals("88") && !receivedMsg.Equals("24") && !receivedMsg.Equals("04") && !receivedMsg.Equals("21")) || receivedMsg.Equals("81"))
                    return true;

                else return false;
            }
        }
        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null) return;
                if (_isConnected == false) return;

                // A null or empty string is logged as an unknown command and nothing is sent.
                if (command != null && command != string.Empty)
                {
                    switch (_communicationMethod)
                    {
                        case (int)ConnectionMethod.CommunicationMethodSerial:
                            _comConnection.Write(command);
                            break;
                        case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                            _netConnection.Write(command);
                            if (sw != null)
                            {
                                // Timestamp taken right after sending, so it marks when the
                                // command left, not when any reply arrives.
                                te = sw.ElapsedMilliseconds;
                            }
                            break;
                        default:
                            logger.Error(string.Format("Error writing to Benq projector due to wrong CommunicationMethod.\n"));
                            break;
                    }

                }
                else
                {
                    logger.Error(string.Format("Error: Unknown command specified: {0}.\n", command));
                }
            }
        }

        public void Write(byte[] command)
        {
            lock (_locker)
            {
                if (this == null) return;
                if (_isConnected == false) return;

                // Unlike the string overload, an empty array is not rejected here and is passed on
                // to the connection.
                if (command != null)
                {
                    switch (_communicationMethod)
                    {
                        case (int)ConnectionMethod.CommunicationMethodSerial:
                            _comConnection.Write(command);
                            break;
                        case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                            _netConnection.Write(command);
                            if (sw != null)
                            {
                                te = sw.ElapsedMilliseconds;
                            }
                            break;
                        default:
                            logger.Error(string.Format("Error writing to Benq projector due to wrong CommunicationMethod.\n"));
                            break;
                    }

                }
                else
                {
                    logger.Error(string.Format("Error: Unknown command specified: {0}.\n", command));
                }
            }
        }

        /// <summary>
        /// Returns one reply as text, or an empty string when not connected.
        /// </summary>
        public string Read()
        {
            string message = string.Empty;
            lock (_locker)
            {
                if (this == null) return message;
                if (_isConnected == false) return message;

                try
                {
                    switch (_communicationMethod)
                    {
                        case (int)ConnectionMethod.CommunicationMethodSerial:
                            // Serial reads stop at a carriage return, which marks the end of each
                            // reply.
                            message += _comConnection.ReadTo("\r");
                            break;
                        case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                            message += _netConnection.Read();
                            if (sw != null)
                            {
                                te = sw.ElapsedMilliseconds;
                            }
                            break;
                        default:
                            logger.Error(string.Format("Error reading from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                    // TrimEnd strips every trailing carriage return, so "OK\r\r" becomes "OK".
                    if (message.EndsWith("\r")) message = message.TrimEnd(new char[] { '\r' });
                }
                catch (Exception)
                {
                    // Any read failure yields an empty string rather than an exception, so callers
                    // cannot tell an error from an empty reply.
                    message = string.Empty;
                }
            }
            return message;
        }
    }
}
