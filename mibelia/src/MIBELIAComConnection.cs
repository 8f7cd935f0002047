using System;
using System.IO.Ports;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// All port access is serialised on _locker. Monitor locks are re-entrant, so the probes and
    /// catch blocks can call Open, Close, WriteLine and ReadLine while already holding the lock.
    /// </summary>
    public class MIBELIAComConnection
    {
        private readonly object _locker = new object();
        private SerialPort _port;

        private bool _isAVRConnection = false;
        private bool _isSanyoConnection = false;
        private bool _isVivitekConnection = false;
        private bool _isCyrotixConnection = false;
        private bool _isViewsonicConnection = false;
        private int _timeOut;

        public bool IsOpen => _port == null ? false : _port.IsOpen;
        public bool IsAVRConnection => _isAVRConnection;
        public bool IsSanyoConnection => _isSanyoConnection;
        public bool IsVivitekConnection => _isVivitekConnection;
        public bool IsCyrotixConnection => _isCyrotixConnection;
        public bool IsViewsonicConnection => _isViewsonicConnection;
        public string port => _port != null ? _port.PortName : string.Empty;

        /// <summary>
        /// Instantiates a SerialPort object based on the supplied parameters
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudrate"></param>
        /// <param name="par"></param>
        /// <param name="dbits"></param>
        /// <param name="sbits"></param>
        /// <param name="timeOut"></param>
        public MIBELIAComConnection(string portName, int baudrate, int timeOut, 
            Parity par = Parity.None,
            int dbits = 8,
            StopBits sbits = StopBits.One)
        {
            try
            {
                _timeOut = timeOut;
                // Constructing a SerialPort does not open it. The timeout is kept here and only
                // applied in Open, because SetTimeouts does nothing on a closed port.
                _port = new SerialPort(portName, baudrate, par, dbits, sbits);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Destroys a SerialPort object
        /// </summary>
        ~MIBELIAComConnection()
        {
            lock (_locker)
            {
                if (_port == null) return;

                if (_port.IsOpen) _port.Close();
            }
        }

        /// <summary>
        /// Opens the port
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                // Opening an already open port returns without re-applying timeouts or discarding
                // buffers.
                if (_port.IsOpen) return;

                try
                {
                    // SetTimeouts must come after Open, since it returns early while the port is
                    // closed. Every reopen restores _timeOut and overrides earlier SetTimeouts
                    // values.
                    _port.Open();

                    //set port timeout(s)
                    SetTimeouts(_timeOut, _timeOut);

                    //discard buffers
                    DiscardBuffers();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the port
        /// </summary>
        public void Close()
        {
            lock (_locker)
            {
                if (_port == null) return;

                if (!_port.IsOpen) return;

                try
                {
                    _port.Close();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets read and write timeouts
        /// </summary>
        /// <param name="readTimeout"></param>
        /// <param name="WriteTimeout"></param>
        public void SetTimeouts(int readTimeout, int WriteTimeout)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;

                try
                {
                    _port.ReadTimeout = readTimeout;
                    _port.WriteTimeout = WriteTimeout;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Triggers the DTR line on the port
        /// </summary>
        public void Reset()
        {
            lock (_locker)
            {
                // DTR is driven high, then low, then back to its previous value, with no delay
                // between steps. The caller's DTR setting is preserved.
                bool e = _port.DtrEnable;

                // Set the DTR line on the port to high
                _port.DtrEnable = true;

                // Set the DTR line on the port to low
                _port.DtrEnable = false;

                // Set whatever it was originally.
                _port.DtrEnable = e;
            }
        }

        /// <summary>
        /// Discard input and output buffers
        /// </summary>
        public void DiscardBuffers()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;

                try
                {
                    _port.DiscardInBuffer();

                    _port.DiscardOutBuffer();
                }
                catch (Exception e)
                {
                    // On a failure the port is closed, so later calls see IsOpen false and return
                    // early or return an empty value instead of throwing.
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes a string to the port
        /// </summary>
        /// <param name="message"></param>
        public void Write(string message)
        {
            lock (_locker)
            {
                // Writing to a closed port silently does nothing.
                if (!_port.IsOpen) return;

                try
                {
                    _port.Write(message);

                    _port.BaseStream.Flush();

                    // After Flush, any bytes still queued count as a failed write. The exception
                    // is caught below, which closes the port and rethrows.
                    if (_port.BytesToWrite > 0)
                    {
                        throw new Exception(String.Format("SerPort: Error writing message {0} to port {1}\n",
                             message, _port.PortName));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes a byte array to the port
        /// </summary>
        /// <param name="message"></param>
        public void Write(byte[] message)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;

                try
                {
                    _port.Write(message, 0, message.Length);

                    _port.BaseStream.Flush();

                    if (_port.BytesToWrite > 0)
                    {
                        throw new Exception(String.Format("SerPort: Error writing message {0} to port {1}\n",
                             message, _port.PortName));
                    }

                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes a string to the port, appending a new line terminator
        /// </summary>
        /// <param name="message"></param>
        public void WriteLine(string message)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;

                try
                {
                    // SerialPort.WriteLine appends the port's NewLine after the message.
                    _port.WriteLine(message);

                    _port.BaseStream.Flush();

                    if (_port.BytesToWrite > 0)
                    {
                        throw new Exception(String.Format("SerPort: Error writing message {0} to port {1}\n",
                             message, _port.PortName));
                    }
                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Return the number of bytes available in the input buffer
        /// </summary>
        /// <returns></returns>
        public int Available()
        {
            lock (_locker)
            {
                // -1 distinguishes a closed port from an open port with 0 bytes waiting.
                if (!_port.IsOpen) return -1;

                return _port.BytesToRead;
            }
        }

        /// <summary>
        /// Returns all input as a string until the provided string is encountered
        /// </summary>
        /// <param name="stopValue"></param>
        /// <returns></returns>
        public string ReadTo(string stopValue)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return string.Empty;

                try
                {
                    // This blocks until stopValue arrives or the read timeout expires. A timeout
                    // closes the port.
                    return _port.ReadTo(stopValue);
                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the first line of previously received serial data
        /// </summary>
        /// <returns></returns>
        public string ReadLine()
        {
            string result = string.Empty;
            lock (_locker)
            {
                if (_port.IsOpen)
                {
                    try
                    {
                        result = _port.ReadLine();
                    }
                    catch (Exception e)
                    {
                        Close();
                        throw;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the next byte received on the port
        /// </summary>
        /// <returns></returns>
        public int ReadByte()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return -1;

                try
                {
                    return _port.ReadByte();
                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the buffered port input as a string
        /// </summary>
        /// <returns></returns>
        public string ReadExisting()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return string.Empty;

                try
                {
                    return _port.ReadExisting();
                }
                catch (Exception e)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Probes for AVR device on port
        /// </summary>
        /// <returns></returns>
        public void checkForAVRConnection()
        {
            lock (_locker)
            {
                // The flag is cleared first, so every early return or exception leaves the probe
                // result false.
                _isAVRConnection = false;

                // This remembers whether the caller had the port open, so the probe restores that
                // state on every path.
                bool connState = IsOpen;
                try
                {
                    if (!connState)
                    {
                        Open();
                        if (!IsOpen){ return; }

                        // The board gets 5 s after opening before the first command. The reply to
                        // that first exchange is discarded and its errors are ignored before the
                        // real query.
                        Thread.Sleep(5000);

                        try
                        {
                            WriteLine("get ID\r");
                            string tmp = ReadLine();
                        }
                        catch (Exception e) { }
                    }

                    // With the default NewLine this sends "get ID\r\n".
                    WriteLine("get ID\r");

                    string eid = ReadLine();
                    // A reply containing "|" is skipped and the following line is taken as the ID.
                    if (eid.Contains("|"))
                    {
                        eid = ReadLine();
                    }
                    if (!connState) Close();

                    // A non-numeric reply throws here and is caught, so the result stays false. If
                    // an earlier failure closed the port, ReadLine returns "" and fails the same
                    // way. Only IDs from 1 to 10000 count as a match.
                    int id = int.Parse(eid);
                    if (id <= 0 || id > 10000) { return; }
                }
                catch (Exception e)
                {
                    if (!connState) Close();
                    return;
                }
                _isAVRConnection = true;
            }
        }

        /// <summary>
        /// Probes for Sanyo device on port
        /// </summary>
        public void checkForSanyoConnection()
        {
            lock (_locker)
            {
                _isSanyoConnection = false;

                bool connState = IsOpen;
                try
                {
                    if (!connState)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }

                    // The status read answers one status code, ended by a carriage return.
                    Write("CR0\r");

                    Thread.Sleep(100);

                    string resp = ReadExisting().Trim('\r', '\n');

                    if (!connState) Close();

                    string[] statusCodes = { "00", "80", "40", "20", "10", "28", "88", "24", "04", "21", "81" };
                    if (Array.IndexOf(statusCodes, resp) < 0) return;
                }
                catch (Exception e)
                {
                    if (!connState) Close();
                    return;
                }
                _isSanyoConnection = true;
            }
        }


        /// <summary>
        /// Probes for Vivitek device on port
        /// </summary>
        public void checkForVivitekConnection()
        {

        }

        /// <summary>
        /// Probes for Cyrotix device on port
        /// </summary>
        public void checkForCyrotixConnection(string command)
        {
            lock (_locker)
            {
                _isCyrotixConnection = false;

                bool connState = IsOpen;
                try
                {
                    if (!connState)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }

                    // The command is sent as given with no terminator appended, so the caller must
                    // include one if the device needs it.
                    Write(command);

                    // Only what arrives within 100 ms is examined. A slower reply is missed and
                    // the probe reports false.
                    Thread.Sleep(100);

                    string resp = ReadExisting();

                    if (!connState) Close();

                    // The match is case-sensitive: "pow" or "PWR" anywhere in the reply counts as
                    // a match.
                    if (!resp.Contains("pow") && !resp.Contains("PWR")) return;
                }
                catch (Exception e)
                {
                    if (!connState) Close();
                    return;
                }
                _isCyrotixConnection = true;
            }
        }

        /// <summary>
        /// Probes for Viewsonic device on port
        /// </summary>
        public void checkForViewsonicConnection(string command)
        {
            lock (_locker)
            {
                _isViewsonicConnection = false;

                bool connState = IsOpen;
                try
                {
                    if (!connState)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }

                    // Send, wait 100 ms and match on the binary frame a Viewsonic answers a read with
                    // (05 14 00 03 ..., as MIBELIAToViewsonic reads the PWR? reply).
                    Write(command);

                    Thread.Sleep(100);

                    string resp = ReadExisting();

                    if (!connState) Close();

                    if (!resp.Contains("\u0005\u0014\u0000\u0003")) return;
                }
                catch (Exception e)
                {
                    if (!connState) Close();
                    return;
                }
                _isViewsonicConnection = true;
            }
        }
    }
}
