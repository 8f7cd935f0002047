using System;
using System.IO.Ports;
using static mibelia.CommonTypes;

namespace mibelia
{
    /// <summary>
    /// One Sanyo projector, on a COM port or through a network-to-serial bridge. Each reply ends in
    /// a carriage return.
    /// </summary>
    public class MIBELIASanyoConnection
    {
        // com serial port
        private MIBELIAComConnection _comConnection;
        private string _comPort;

        // network
        private MIBELIANetworkConnection _netConnection;
        private string _ip;
        private int _tcpPort;

        // common
        private int _communicationMethod;
        private bool _isConnected;
        private bool _synced;

        private readonly object _locker = new object();
        private mibelia.LogBase.Logger logger;

        public string port { get { if (string.IsNullOrEmpty(_comPort)) return _ip; else return _comPort; } }

        public MIBELIASanyoConnection(mibelia.LogBase.Logger extlogger, string comPort, int timeout = 3000, bool synced = true, int boudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                _comPort = comPort;
                _synced = synced;
                _communicationMethod = (int)ConnectionMethod.CommunicationMethodSerial;
                _comConnection = new MIBELIAComConnection(comPort, boudrate, timeout, parity, databits, stopbits);
                _isConnected = false;

                logger.Info(string.Format("   + using port {0}\n", _comPort));
            }
        }

        public MIBELIASanyoConnection(mibelia.LogBase.Logger extlogger, int tcpPort, string ip, bool synced = true)
        {
            lock (_locker)
            {
                logger = extlogger;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _communicationMethod = (int)ConnectionMethod.CommunicationMethodNetworkToSerial;
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, 3000);
                _isConnected = false;
            }
        }

        ~MIBELIASanyoConnection()
        {
            if (_isConnected) Close();
        }

        public void Open()
        {
            lock (_locker)
            {
                if (_isConnected) return;

                switch (_communicationMethod)
                {
                    case (int)ConnectionMethod.CommunicationMethodSerial:
                        _comConnection.Open();
                        _isConnected = true;
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        _netConnection.Connect(1);
                        if (!_netConnection.isConnected())
                        {
                            logger.Error(string.Format("Failed to connect to {0}:{1}\n", _ip, _tcpPort));
                            return;
                        }
                        _isConnected = true;
                        break;
                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (!_isConnected) return;

                switch (_communicationMethod)
                {
                    case (int)ConnectionMethod.CommunicationMethodSerial:
                        _comConnection.Close();
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        _netConnection.Disconnect();
                        break;
                }

                _isConnected = false;
            }
        }

        /// <summary>
        /// While disconnected, commands are dropped.
        /// </summary>
        public void Write(string command)
        {
            lock (_locker)
            {
                if (!_isConnected) return;

                switch (_communicationMethod)
                {
                    case (int)ConnectionMethod.CommunicationMethodSerial:
                        _comConnection.Write(command);
                        break;
                    case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                        _netConnection.Write(command);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns one reply without its carriage return, or an empty string when the link is
        /// closed or the read fails.
        /// </summary>
        public string Read()
        {
            string message = string.Empty;
            lock (_locker)
            {
                if (!_isConnected) return message;

                try
                {
                    switch (_communicationMethod)
                    {
                        case (int)ConnectionMethod.CommunicationMethodSerial:
                            message = _comConnection.ReadTo("\r");
                            break;
                        case (int)ConnectionMethod.CommunicationMethodNetworkToSerial:
                            message = _netConnection.Read();
                            break;
                    }
                    message = message.TrimEnd('\r');
                }
                catch (Exception)
                {
                    message = string.Empty;
                }
            }
            return message;
        }
    }
}
