/*
 * Bridges a TCP command port to one or more AVR boards on serial ports. The constructor builds
 * serial connections from the configured or autodetected port list and starts a TcpServer with
 * processCommand and getAnswers as its callbacks. The handler passes each complete request to the
 * command callback, which maps one-byte codes to text commands and runs the command on one thread
 * per port. Each thread writes the command, reads a reply and adds a (port, reply) pair to the
 * shared answer list under _locker. After all threads are joined, the handler fetches that list
 * and writes the replies back, while UpdateAVRPortList swaps serial connections in and out under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

using mibelia.LogBase;

namespace mibelia
{
    public class MIBELIAToAVR
    {
        /// <summary>
        /// Selects the port source in the constructor: 1 uses the configured AVRPorts, 2 the
        /// autodetected DynamicAVRPorts, and any other value creates no serial connections.
        /// </summary>
        private int _communicationMethod;
        /// <summary>
        /// Static, so every instance shares it; it guards _connections, _currentAVRPorts and
        /// _answers between the command path, the worker threads and port list updates.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Static list holding the worker threads of the latest processCommand call; Stop and
        /// Disconnect abort whatever threads are in it.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();
        private List<string> _currentAVRPorts;
        private int _portSpeed;
        private int _timeout;
        private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();
        /// <summary>
        /// Stays false unless setupConnections ran, so with a disabled module the workers never
        /// touch the barriers.
        /// </summary>
        private bool _syncOnBarriers = false;
        /// <summary>
        /// Recreated by every processCommand with one participant per connection, so each worker
        /// waits here until all workers have arrived, and again at _barrierEnd after logging.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        /// <summary>
        /// Replies of the current command as (port name, trimmed reply); cleared at the start of
        /// each processCommand and handed out as the same list object by getAnswers.
        /// </summary>
        List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        private Logger logger;

        private string _localIP;
        private int _localTCPPort;

        TcpServer _tcpServer;
        TCPHandler _tcpHandler;

        /// <summary>
        /// Per-client protocol handler: gathers bytes until a request is complete, runs it through
        /// the supplied delegates and writes the replies back.
        /// </summary>
        class TCPHandler : TcpConnectionHandler
        {
            /// <summary>
            /// Text received so far for the current request; reset on accept and after each
            /// processed request.
            /// </summary>
            string _receivedStr;
            List<string> _answers;
            int _bufferSize = 1024;

            /// <summary>
            /// A fresh instance keeps the partially received text of one client apart from that of
            /// another.
            /// </summary>
            public override Object Clone()
            {
                // new instance of this Handler --> dont hide common objects
                TCPHandler newHandler = new TCPHandler();

                return newHandler;
            }

            // read-in
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers = new List<string>();
                _receivedStr = "";
            }

            public override void OnReceiveData(
                TCPConnectionState conn,
                 processCommandDelegate processFunc,
                getAnswersDelegate getAnswersFunc,
                getViewModeDelegate getViewModeFunc,
                Logger extlogger)
            {
                byte[] buffer = new byte[_bufferSize];

                // data available
                while (conn.AvailableData > 0)
                {
                    // Reads at most 1024 bytes per pass; the loop repeats while the connection
                    // reports pending data, so a longer request arrives in pieces that are
                    // appended.
                    int bytesRead = conn.Read(buffer, 0, _bufferSize);
                    if (bytesRead > 0)
                    {
                        _receivedStr += Encoding.UTF8.GetString(buffer, 0, bytesRead);

                        // A request is complete when it is a single character, such as a raw
                        // command byte, or contains CR or LF; e.g. "get ID\r\n" is processed as
                        // one command, while "get" alone waits for more data.
                        if (_receivedStr.Length == 1 || 
                            (_receivedStr.IndexOf("\r") >= 0) ||
                            (_receivedStr.IndexOf("\n") >= 0) )
                        {
                            // process the received command
                            processFunc(_receivedStr);

                            // get the answers from it
                            List<Tuple<string, string>> answers = getAnswersFunc();
                            // Nothing is written back when no port produced a reply.
                            if (answers.Count > 0)
                            {
                                // send answers to requesting client
                                try
                                {
                                    extlogger.Info(string.Format("sending {0} answers: ", answers.Count));

                                    string sep = " ";
                                    char[] sep_chars = sep.ToCharArray();

                                    foreach (var a in answers)
                                    {
                                        // Only the reply text is sent, without the port name, and
                                        // the replies of several ports follow each other directly.
                                        string answ = a.Item2;
                                        extlogger.Info(answ);
                                        byte[] bytes = Encoding.UTF8.GetBytes(answ);
                                        conn.Write(bytes, 0, bytes.Length);
                                    }
                                    extlogger.Info(string.Format("\n"));
                                    // The reply block ends with LF then CR, which marks the end of
                                    // the answer for the client.
                                    conn.WriteByte(10);
                                    conn.WriteByte(13);
                                }
                                catch (Exception ex)
                                {
                                    extlogger.Error(string.Format("TCP server is unable to write to stream {0}:{1} --> {2}\n", conn._server.LocalIPAddress, conn._server.LocalPort, ex.Message));
                                }
                            }
                            // Clearing here starts the next request fresh, whether or not replies
                            // were sent.
                            _receivedStr = "";
                        }
                    }
                    else
                    {
                        // no data --> something is wrong, end the connettion
                        conn.EndConnection();
                    }
                }
            }

            // write-out
            public override void OnDropConnection(TCPConnectionState conn)
            {
            }

        }

        /// <summary>
        /// Rebuilds the connection list from _currentAVRPorts with 8 data bits, no parity and one
        /// stop bit; the connections are created here and opened later by Connect.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAComConnection>();

                for (int i = 0; i < _currentAVRPorts.Count; i++)
                    _connections.Add(new MIBELIAComConnection(_currentAVRPorts[i], _portSpeed, _timeout, Parity.None, 8, StopBits.One));

                // Enables barrier synchronisation for the worker threads once serial connections
                // exist.
                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Reads speed, timeout and method from the configuration and builds the serial connections
        /// for method 1 or 2. It then starts the TCP server on LocalIP and LocalArduinoPort; if
        /// Start reports failure, Stop aborts threads and closes the connections.
        /// </summary>
        public MIBELIAToAVR(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;

            _portSpeed = mibeliaConfig.AVRPortSpeed;
            _timeout = mibeliaConfig.AVRTimeOut;
            _communicationMethod = mibeliaConfig.AVRCommunicationMethod;

            _localIP = mibeliaConfig.LocalIP;
            _localTCPPort = mibeliaConfig.LocalArduinoPort;

            switch (_communicationMethod)
            {
                case 1:
                    logger.Info("Initializing the AVR communication to VRWall projectors ...\n");
                    _currentAVRPorts = new List<string>(mibeliaConfig.AVRPorts);
                    logger.Info("\tAVRCommunicationMethod = 1 --> using AVR port(s) from config file: ", _currentAVRPorts);
                    setupConnections();
                    logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                    break;
                case 2:
                    logger.Info("Initializing the AVR communication to VRWall projectors ...\n");
                    _currentAVRPorts = new List<string>(mibeliaConfig.DynamicAVRPorts);
                    logger.Info("\tAVRCommunication Method = 2 --> using autodetected AVR port(s): ", _currentAVRPorts);
                    setupConnections();
                    logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                    break;
                default:
                    logger.Error("The AVR communication module is disabled.\n");
                    break;
            }

            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, _localIP, _localTCPPort, 100, processCommand, getAnswers, null, logger);
            if (!_tcpServer.Start())
                Stop();
        }

        /// <summary>
        /// Aborts the worker threads of the last command and closes every serial connection.
        /// </summary>
        public void Stop()
        {
            foreach (Thread t in threadList)
                t.Abort();
            foreach (MIBELIAComConnection conn in _connections)
                conn.Close();
        }

        ~MIBELIAToAVR()
        {
        }

        /// <summary>
        /// Applies a new autodetected port list by set difference: with current [A, B] and new [B,
        /// C], A is closed and removed, C is created, opened and added, and B is left untouched.
        /// Exceptions from opening a new port are not caught here.
        /// </summary>
        public void UpdateAVRPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)\n\t --> current port(s): ", _currentAVRPorts);
                logger.Info("\t --> new autodetected AVR port(s): ", newPortList);

                List<string> portsToClose = _currentAVRPorts.Except(newPortList).ToList();

                foreach (string p in portsToClose)
                {
                    logger.Info(string.Format("\t - {0}\n", p));
                    _currentAVRPorts.Remove(p);
                    // If several connections share the port name, the one at the last matching
                    // index is closed.
                    int el = -1;
                    for (int i = 0; i < _connections.Count; i++)
                        if (_connections[i].port == p)
                            el = i;
                    if (el >= 0)
                    {
                        _connections[el].Close();
                        _connections.Remove(_connections[el]);
                    }
                }

                // Computed after the removals, so ports that are already present are not opened a
                // second time.
                List<string> portsToOpen = newPortList.Except(_currentAVRPorts).ToList();

                foreach (string p in portsToOpen)
                {
                    logger.Info(string.Format("\t + {0}\n", p));
                    _currentAVRPorts.Add(p);
                    MIBELIAComConnection conn = new MIBELIAComConnection(p, _portSpeed, _timeout, Parity.None, 8, StopBits.One);
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens each connection; a port that cannot be opened is logged, and the remaining ports
        /// are still tried.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIAComConnection conn in _connections)
                try { conn.Open(); }
                catch (Exception e) { logger.Error(string.Format("Cannot open the AVR port {0}: ", conn.port), e.Message + "\n"); }
        }


        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                    t.Abort();
            }

            foreach (MIBELIAComConnection conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Removes trailing CR and LF only, e.g. "OK\r\n" becomes "OK"; null or empty input gives
        /// an empty string.
        /// </summary>
        private string TrimString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            char[] ct = { '\r', '\n' };
            s = s.TrimEnd(ct);
            return s;
        }

        /// <summary>
        /// Runs on a worker thread for one port. It waits on the start barrier, sends the command
        /// with a trailing CR and reads a reply line; a reply containing "|" is dropped and the
        /// next line is used instead. An empty reply is stored as "ERR". The pair is added only
        /// when no exception occurs, so on an exception that port has no entry in the answers.
        /// </summary>
        private void processCommandSingle(MIBELIAComConnection conn, string command)
        {
            if (conn == null || string.IsNullOrEmpty(command))
                return;

            string answer = "ERR";

            string dbg = string.Empty;

            try
            {
                // Log text is collected and written once, so the output of parallel threads does
                // not interleave within one entry.
                dbg += string.Format("\t{0}: {1} -->  ", conn.port, command);

                // synchronize here to start the different threads at the (almost) same time
                if (_syncOnBarriers)
                    _barrierStart.SignalAndWait();

                // AVR needs a return after a command
                command += "\r";
                conn.WriteLine(command);
                answer = conn.ReadLine();
                if (answer.Contains("|"))
                {
                    answer = conn.ReadLine();
                }
                if (string.IsNullOrEmpty(answer))
                    answer = "ERR";
                else
                    answer = TrimString(answer);

                dbg += string.Format("{0}\n", answer);
                lock (_locker)
                {
                    Tuple<string, string> a = new Tuple<string, string>(conn.port, answer);
                    _answers.Add(a);
                }
            }
            catch (Exception ex)
            {
                dbg += string.Format("\tException: {0}\n", ex.Message);
            }
            finally
            {
            }

            logger.Info(dbg);

            // The end barrier holds every worker until all ports have finished, so no thread
            // returns before the others.
            if (_syncOnBarriers)
                _barrierEnd.SignalAndWait();
        }

        /// <summary>
        /// Runs an executable hidden if the file exists. Each WaitForExit(1000) waits up to one
        /// second, and the loop stops on exit or after 30 waits, after which a process that is
        /// still running is killed.
        /// </summary>
        private void StartProcess(string fn, string args)
        {
            if (File.Exists(fn))
            {
                Process cmd = new Process();
                cmd.StartInfo.FileName = fn;
                cmd.StartInfo.Arguments = args;
                cmd.StartInfo.CreateNoWindow = true;
                cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                cmd.Start();

                // wait at most 30 seconds
                int i = 0;
                while ((!cmd.WaitForExit(1000)) && i < 30) i++;

                if (!cmd.HasExited)
                    cmd.Kill();
                cmd.Close();        // cleanup resources
            }
        }

        /// <summary>
        /// Entry point for one request. It clears the answers, trims multi-character input and maps
        /// a one-character code to a text command, then starts one thread per connection and joins
        /// them all.
        /// </summary>
        public void processCommand(string command)
        {
            lock (_locker)
            {
                _answers.Clear();

                // One-character input is not trimmed, so codes 10 and 13, which are LF and CR,
                // still reach the switch as commands.
                if (command?.Length > 1)
                    command = TrimString(command);

                if (string.IsNullOrEmpty(command))
                    return;

                // A single character is read as a byte code: e.g. byte 3 becomes "get GREEN", and
                // 0 and 32 (space) both become "get ID"; codes that are not listed keep their
                // one-character text.
                if (command.Length == 1)
                {
                    byte b = (byte)command[0];

                    switch (b)
                    {
                        case 0:
                        case 32:
                            command = "get ID";
                            break;
                        case 1:
                            command = "get COLORS";
                            break;
                        case 2:
                            command = "get RED";
                            break;
                        case 3:
                            command = "get GREEN";
                            break;
                        case 4:
                            command = "get BLUE";
                            break;
                        case 5:
                            command = "get WHITE";
                            break;

                        case 6:
                            command = "LED on";
                            break;
                        case 7:
                            command = "LED off";
                            break;
                        case 8:
                            command = "LED status";
                            break;

                        case 9:
                            command = "LAMP on";
                            break;
                        case 10:
                            command = "LAMP off";
                            break;
                        case 11:
                            command = "LAMP status";
                            break;
                        case 12:
                            command = "LAMP timer";
                            break;

                        case 13:
                            break;
                    }
                }

                logger.Info(string.Format("Received command: {0}\n", command));

                // The thread list and both barriers are replaced before any worker starts, so the
                // workers of this command only meet each other.
                threadList = new List<Thread>();
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                int cnt = 0;
                foreach (MIBELIAComConnection conn in _connections)
                {
                    try
                    {
                        MIBELIAComConnection localConn = conn;
                        // localConn gives each lambda its own connection; command is captured
                        // after mapping and is the same for every thread.
                        Thread t = new Thread(() => processCommandSingle(localConn, command));
                        threadList.Add(t);
                        threadList[cnt].Start();

                        cnt++;
                    }
                    catch (Exception ex)
                    {
                        // If a thread cannot be created or started, the port is logged and the
                        // loop moves on to the next connection.
                        logger.Error(string.Format("FAILED with {0}: ", conn.port), ex.Message);
                    }
                }
            }

            // Joining happens outside the lock because each worker takes _locker to store its
            // reply; waiting inside the lock would block them.
            foreach (Thread t in threadList)
                t.Join();
        }

        /// <summary>
        /// Returns the live list, so the caller sees the replies of the most recent processCommand.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }
    }
}
