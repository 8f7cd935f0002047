using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace mibelia
{
    public class MIBELIAViewsonicConnection
    {
        private MIBELIAComConnection _comConnection;
        private string _comPort;
        private int _baudrate;
        private Parity _parity;
        private int _databits;
        private StopBits _stopBits;
        private MIBELIANetworkConnection _netConnection;
        private string _ip;
        private int _tcpPort;
        private int _readTimeout;
        /// <summary>
        /// Holds a MIBELIAConnectionType value and is fixed by the constructor, so only one of
        /// _comConnection or _netConnection is ever created.
        /// </summary>
        private int _communicationMethod;
        private bool _isConnected;
        private bool _synced;
        private MIBELIAViewsonicCMDs _viewsonicCMDs;
        private mibelia.LogBase.Logger logger = null;
        public string Peer { get; }
        public MIBELIAViewsonicCMDs ViewsonicCMDs
        {
            set
            {
                lock (_locker)
                {
                    _viewsonicCMDs = value;
                }
            }
        }
        public string port
        {
            // Returns the COM port name when one was given, otherwise the IP, so a network
            // instance reports its address here.
            get // THIS is not thread safe but we don't want the whole application to hang
            {
                if (string.IsNullOrEmpty(_comPort)) return _ip;
                else return _comPort;
            }
        }

        public bool IsConnected()
        {
            // Reads the flag without the lock; the value may be stale while Open or Close runs on
            // another thread.
            return _isConnected; // no locking used by intention: must be callable outside. Kind of properry.
        }

        public bool DataAvailable()
        {
            bool found = false;
            try
            {
                // Over COM availability is never queried, so this reports false for serial links.
                switch (_communicationMethod)
                {
                    case (int)MIBELIAConnectionType.ConnectionViaCOM:
                        break;
                    case (int)MIBELIAConnectionType.ConnectionViaNetwork:
                        // Any exception from the network check is swallowed and reported as false.
                        found = _netConnection.DataAvailable();
                        break;
                    default:
                        logger.Error(String.Format("Error reading from Viewsonic projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
            catch (Exception e)
            { 
            }
            finally { }
            return found;
        }

        /// <summary>
        /// Guards the connection state and both links; every public operation except IsConnected,
        /// DataAvailable and port takes it.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Serial constructor: only builds the COM object; the port is not opened until Open is
        /// called. timeout is passed to the COM link as its read timeout.
        /// </summary>
        public MIBELIAViewsonicConnection(mibelia.LogBase.Logger extlogger, string comPort, int timeout = 3000, bool synced = true, int baudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = comPort;
                _comPort = comPort;
                _synced = synced;
                _baudrate = baudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _readTimeout = timeout;
                _communicationMethod = (int)MIBELIAConnectionType.ConnectionViaCOM;
                _comConnection = new MIBELIAComConnection(_comPort, _baudrate, _readTimeout, _parity, _databits, stopbits);
                _isConnected = false;

                logger.Info(String.Format("   + using port {0}\n", _comPort));
            }
        }

        /// <summary>
        /// Network constructor: only builds the TCP object; Connect happens in Open. readTimeout is
        /// in milliseconds and Read truncates it to whole seconds.
        /// </summary>
        public MIBELIAViewsonicConnection(mibelia.LogBase.Logger extlogger, int tcpPort, string ip, int readTimeout, bool synced = true)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = ip;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _readTimeout = readTimeout;
                _communicationMethod = (int)MIBELIAConnectionType.ConnectionViaNetwork;
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, _readTimeout);
                _isConnected = false;
            }
        }
        #region --- Destructor ---
        ~MIBELIAViewsonicConnection()
        {
            if (this == null) return; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
            // Close takes _locker, so finalization may wait on a thread still holding the lock.
            if (_isConnected) this.Close();
        }
        #endregion
        #region --- Connection Management ---
        /// <summary>
        /// Open connection to projector.
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                if (this == null) return; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...

                // Open is a no-op while connected, so repeated calls never reopen the port or
                // socket.
                if (_isConnected) return;

                switch (_communicationMethod)
                {
                    case (int)MIBELIAConnectionType.ConnectionViaCOM: // COM
                        // A COM open is assumed to succeed; any exception from Open leaves
                        // _isConnected false and reaches the caller.
                        _comConnection.Open();
                        _isConnected = true;
                        break;
                    case (int)MIBELIAConnectionType.ConnectionViaNetwork: // NET
                        // After Connect the link state is checked, and on failure _isConnected
                        // stays false so a later Open retries.
                        _netConnection.Connect(1);
                        if (!(_netConnection.isConnected()))
                        {
                            logger.Error(String.Format("Failed to connect to {0}:{1}", _ip, _tcpPort));
                            return;
                        }
                        _isConnected = true;
                        break;
                    default:
                        logger.Error(String.Format("Error connecting to Viewsonic/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
        }
        /// <summary>
        /// Close connection to projector.
        /// </summary>
        public void Close()
        {
            lock (_locker)
            {
                if (this == null) return; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
                if (!_isConnected) return; // no need to close for multiple times

                switch (_communicationMethod)
                {
                    case (int)MIBELIAConnectionType.ConnectionViaCOM: // COM
                        _comConnection.Close();
                        break;
                    case (int)MIBELIAConnectionType.ConnectionViaNetwork: // NET
                        _netConnection.Disconnect();
                        break;
                    default:
                        logger.Error(String.Format("Error disconnecting from Viewsonic/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }

                // Cleared even for an unknown method, so a second Close always returns early.
                _isConnected = false;
            }
        }

        public bool CheckIfConnectedToViewsonic()
        {
            lock (_locker)
            {
                if (this == null) return false; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
                if (!_isConnected) { return false; } // cannot detect without connection
                  
                // response is never filled in, so none of the code comparisons below can match and
                // a connected instance always returns false here.
                string response = string.Empty;
                if (response.Equals("80") || response.Equals("00") || response.Equals("40") || response.Equals("20") ||
                    response.Equals("10") || response.Equals("28") ||
                    response.Equals("88") || response.Equals("24") || response.Equals("04")
                    || response.Equals("21"))
                {
                    return true;
                }
                else if (response.Equals("81"))
                {
                    return true;
                }
                return false;
            }
        }
        
        #endregion

        #region --- Read ---
        /// <summary>
        /// Sends 'command' to the projector after translating it into its byte sequence.
        /// </summary>
        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null) return; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
                // Writes on a closed link are dropped without a log entry.
                if (!_isConnected) return;

                // _viewsonicCMDs is only set through the ViewsonicCMDs setter; it must be set
                // before the first string Write on an open link. A null result means the name is
                // unknown and nothing is sent.
                byte[] hexCommand = _viewsonicCMDs.ToHexCommand(command);
                if(hexCommand != null)
                {
                    switch (_communicationMethod)
                    {
                        case (int)MIBELIAConnectionType.ConnectionViaCOM:
                            _comConnection.Write(hexCommand);
                            break;
                        case (int)MIBELIAConnectionType.ConnectionViaNetwork:
                            _netConnection.Write(hexCommand);
                            break;
                        default:
                            logger.Error(String.Format("Error writing to Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                else
                {
                    logger.Error(String.Format("Error: Unknown command specified: {0}.\n",command));
                }
            }
        }

        public void Write(byte[] command)
        {
            lock (_locker)
            {
                if (this == null) return; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
                // Same as the string overload but the bytes are sent unchanged.
                if (!_isConnected) return;

                if (command != null)
                {
                    switch (_communicationMethod)
                    {
                        case (int)MIBELIAConnectionType.ConnectionViaCOM:
                            _comConnection.Write(command);
                            break;
                        case (int)MIBELIAConnectionType.ConnectionViaNetwork:
                            _netConnection.Write(command);
                            break;
                        default:
                            logger.Error(String.Format("Error writing to Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                else
                {
                    logger.Error(String.Format("Error: Unknown command specified: {0}.\n", command));
                }
            }
        }

        /// <summary>
        /// Reads 'response' from the projector.
        /// </summary>

        public byte[] Read()
        {
            // The empty array is the result for every non-data case: not connected, unknown
            // method, timeout or exception.
            byte[] result = new byte[] { };
            lock (_locker)
            {
                if (this == null) return result; // HACK: Fix but in MIBELIAViewsonicConnection, no clue why this gets invoked but this==null...
                if (!_isConnected) return result;

                try
                {
                    switch (_communicationMethod)
                    {
                        // Over COM, as over the network: wait up to the read timeout for a
                        // reply, then take the bytes that have arrived.
                        case (int)MIBELIAConnectionType.ConnectionViaCOM:
                            DateTime comDeadline = DateTime.Now.AddMilliseconds(_readTimeout);
                            while (DateTime.Now < comDeadline && _comConnection.Available() == 0) { }
                            Thread.Sleep(50);
                            List<byte> reply = new List<byte>();
                            while (_comConnection.Available() > 0)
                                reply.Add((byte)_comConnection.ReadByte());
                            result = reply.ToArray();
                            break;
                        case (int)MIBELIAConnectionType.ConnectionViaNetwork:
                            DateTime deadline = DateTime.Now.AddMilliseconds(_readTimeout);
                            // Busy-waits while holding _locker, so Write, Open and Close from
                            // other threads block until data arrives or the deadline passes.
                            while (DateTime.Now < deadline && !_netConnection.DataAvailable()) { }
                            // Availability is checked again after the loop, so reaching the
                            // deadline with nothing buffered returns the empty array rather than
                            // blocking in ReadBytes.
                            if(_netConnection.DataAvailable()) result = _netConnection.ReadBytes();
                            break;
                        default:
                            logger.Error(String.Format("Error reading from Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failed read is logged and closes the link, so the next Open connects again.
                    logger.Error(String.Format("Error reading from {0}: ", port), e.Message + "\n");
                    result = new byte[] { };
                    Close();
                }
                finally { }
            }
            return result;
        }
        #endregion
    }
}
