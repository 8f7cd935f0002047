/*
 * Bridges a TCP command port to projectors reached over serial ports or TCP. The constructor
 * builds the connection list from the configured communication method and creates a TcpServer,
 * which only StartTCPServer starts. The handler gathers a request until it contains "!" or is one
 * character long. processCommand turns a one-byte code into a space-separated sequence of
 * configured commands and runs it on one thread per projector. Each thread sends the commands one
 * at a time, opening and closing the connection around each one, and records every (port, reply)
 * pair in the shared answer list, which the handler sends back with a count prefix.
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
    public class MIBELIAToSanyo
    {
        /// <summary>
        /// Static and shared by all instances; it guards _connections, _currentBeamerSerialPorts
        /// and _answers across the command path, the worker threads and port updates.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Static list holding the worker threads of the latest processCommand call; Stop and
        /// Disconnect abort the threads in it.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();
        private List<string> _currentBeamerSerialPorts;
        private List<MIBELIASanyoConnection> _connections = new List<MIBELIASanyoConnection>();
        /// <summary>
        /// True for serial (method 0) and for method 2, false for method 1, where each projector
        /// thread runs without waiting for the others.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Rebuilt per processCommand with one participant per connection; workers meet here before
        /// each single command and at _barrierEnd after it, so all projectors step through a
        /// sequence together.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        /// <summary>
        /// One (port, reply) entry per command per connection, with "ERR" when the command failed
        /// or got no reply.
        /// </summary>
        List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        private Logger logger;

        TcpServer _tcpServer;
        TCPHandler _tcpHandler;
        /// <summary>
        /// Source of serial speed, server address and port, and the command lists that the byte
        /// codes map to.
        /// </summary>
        private MIBELIAConfiguration _mibeliaConfig;

        /// <summary>
        /// Per-client handler built like the AVR one, but it ends requests on "!" and prefixes the
        /// reply with its count.
        /// </summary>
        class TCPHandler : TcpConnectionHandler
        {
            string _receivedStr;
            List<string> _answers;
            int _bufferSize = 1024;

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
                Logger logger)
            {
                byte[] buffer = new byte[_bufferSize];

                // data available
                while (conn.AvailableData > 0)
                {
                    int bytesRead = conn.Read(buffer, 0, _bufferSize);
                    if (bytesRead > 0)
                    {
                        // Code page 28591 (ISO-8859-1) maps each byte to one char, so a raw code
                        // byte such as 200 arrives as a one-character string with that value.
                        _receivedStr += Encoding.GetEncoding(28591).GetString(buffer, 0, bytesRead);

                        // A request is processed when it is one character long or contains "!";
                        // the "!" stays in the text passed to processCommand.
                        if ((_receivedStr.Length == 1) || (_receivedStr.IndexOf("!") >= 0) )
                        {
                            // process the received command
                            processFunc(_receivedStr);

                            // get the answers from it
                            List<Tuple<string, string>> answers = getAnswersFunc();
                            if (answers.Count > 0)
                            {
                                // send answers to requesting client
                                try
                                {
                                    logger.Info(string.Format("sending {0} answers: ", answers.Count));
                                    // The count is written first as decimal text, e.g. 3 replies
                                    // give "3" and 12 give "12".
                                    byte s = (byte)answers.Count;

                                    conn.Write(Encoding.UTF8.GetBytes(s.ToString()), 0, s.ToString().Length);

                                    foreach (var a in answers)
                                    {
                                        // Each reply goes out as "port:reply " with a trailing
                                        // space, e.g. "COM3:OK COM4:ERR " after the count.
                                        string answ = string.Format( "{0}:{1} ", a.Item1, a.Item2);
                                        logger.Info(answ);
                                        char[] chars = answ.ToCharArray();
                                        conn.Write(Encoding.UTF8.GetBytes(chars), 0, chars.Length);
                                    }
                                    logger.Info(string.Format("\n"));
                                    // LF then CR closes the reply block.
                                    conn.WriteByte(10);
                                    conn.WriteByte(13);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(string.Format("TCP server is unable to write to stream {0}:{1} --> {2}\n", conn._server.LocalIPAddress, conn._server.LocalPort, ex.Message));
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
        /// Creates one serial connection per current port with the configured speed, 8 data bits,
        /// no parity and one stop bit.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIASanyoConnection>();

                foreach (String portName in _currentBeamerSerialPorts)
                    _connections.Add(new MIBELIASanyoConnection(logger, portName, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One));

                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Method 0 uses autodetected serial ports. Methods 1 and 2 create one TCP connection per
        /// configured BeamerIP on BeamerTCPPort, with barrier sync only for 2, and other values
        /// leave the connection list empty. The TCP server is created with processCommand and
        /// getAnswers as callbacks but is not started here.
        /// </summary>
        public MIBELIAToSanyo(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;

            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 0:
                    logger.Info("Initializing the communication to VRWall projectors ...\n");
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info("\tCommunicationMethod = 0 --> using autodetected projector port(s): ", _currentBeamerSerialPorts);
                    setupConnections();
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                    _syncOnBarriers = true;
                    break;
                case 1:
                case 2:
                    logger.Info("Initializing the IP communication to VRWall version 1 projectors...\n");
                    _connections = new List<MIBELIASanyoConnection>();
                    foreach (string BeamerIP in mibeliaConfig.BeamerIPs)
                        _connections.Add(new MIBELIASanyoConnection(logger, _mibeliaConfig.BeamerTCPPort, BeamerIP, true));

                    // Reset to false first, then set from the method, so that 2 synchronises and 1
                    // does not.
                    _syncOnBarriers = false;
                    if (_mibeliaConfig.CommunicationMethod == 1)
                        _syncOnBarriers = false;
                    else
                        _syncOnBarriers = true;
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                    break;
                default:
                    logger.Info("The projector communication module is disabled.\n");
                    break;
            }

            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, _mibeliaConfig.LocalIP, _mibeliaConfig.LocalPort, 100, processCommand, getAnswers, null, logger);
        }



        /// <summary>
        /// Starts listening on LocalIP and LocalPort and returns the result of the server's Start.
        /// </summary>
        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        /// <summary>
        /// Aborts the worker threads of the last command and closes every connection.
        /// </summary>
        public void Stop()
        {
            foreach (Thread t in threadList)
                t.Abort();
            foreach (MIBELIASanyoConnection conn in _connections)
                conn.Close();
        }

        ~MIBELIAToSanyo()
        {
        }

        /// <summary>
        /// Applies a new port list by set difference: with current [A, B] and new [B, C], A is
        /// closed and removed, C is opened and added, and B stays. Only serial-port connections are
        /// created here, and exceptions from Open are not caught.
        /// </summary>
        public void UpdateSanyoPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info("\t --> new autodetected projector port(s): ", newPortList);

                List<string> portsToClose = _currentBeamerSerialPorts.Except(newPortList).ToList();

                foreach (string p in portsToClose)
                {
                    logger.Info(string.Format("\t - {0}\n", p));
                    _currentBeamerSerialPorts.Remove(p);
                    // If several connections share the port name, the one at the last matching
                    // index is closed.
                    int el = -1;
                    for(int i=0;i< _connections.Count;i++)
                        if (_connections[i].port == p)
                            el = i;
                    if (el >= 0)
                    {
                        _connections[el].Close();
                        _connections.Remove(_connections[el]);
                    }
                }

                // Computed after the removals, so ports that are already present are not opened
                // twice.
                List<string> portsToOpen = newPortList.Except(_currentBeamerSerialPorts).ToList();

                foreach (string p in portsToOpen)
                {
                    logger.Info(string.Format("\t + {0}\n", p));
                    _currentBeamerSerialPorts.Add(p);
                    MIBELIASanyoConnection conn = new MIBELIASanyoConnection(logger, p, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One);
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens every connection; an exception from Open is not caught here and leaves the later
        /// connections unopened.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIASanyoConnection conn in _connections)
                conn.Open();
        }


        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                    t.Abort();
            }

            foreach (MIBELIASanyoConnection conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Removes CR and LF from both ends, e.g. "\r\nOK\r\n" becomes "OK"; null or empty input
        /// gives an empty string.
        /// </summary>
        private string TrimNewLine(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            char[] ct = { '\r', '\n' };
            s = s.Trim(ct);
            return s;
        }
        /// <summary>
        /// Gives the same result as TrimNewLine, with null or empty input becoming an empty string.
        /// </summary>
        private string TrimAnswer(string s)
        {
            s = TrimNewLine(s);

            if (string.IsNullOrEmpty(s))
                return string.Empty;

            char[] ct = { '\r', '\n' };
            s = s.TrimEnd(ct);

            return s;
        }

        /// <summary>
        /// Splits the sequence on single spaces and runs each part in order on this connection;
        /// empty parts from doubled spaces are skipped. An exception that escapes one command ends
        /// the rest of this connection's sequence and is logged.
        /// </summary>
        private void processCommandSequenceSingle(MIBELIASanyoConnection conn, string commandSequence)
        {
            if (conn == null || string.IsNullOrEmpty(commandSequence))
                return;

            try
            {
                char[] sep = new char[1] { ' ' };
                string[] commands = commandSequence.Split(sep);
                foreach(var command in commands)
                {
                    if (!string.IsNullOrEmpty(command))
                    {
                        processSingleCommandSingleConnection(conn, command);
                    }
                }
            }
            catch (Exception ex) { logger.Error(string.Format("{0}: Exception: {1}\n", conn.port, ex.Message)); };
        }

        /// <summary>
        /// Sends one command to one projector: it waits on the start barrier when syncing, opens
        /// the connection, appends CR LF if missing, writes the command and reads the reply. The
        /// (port, reply) pair is added in finally, so a failure still records "ERR" for that port,
        /// and the connection is closed after every command.
        /// </summary>
        private void processSingleCommandSingleConnection(MIBELIASanyoConnection conn, string command)
        {

                string answer = "ERR";

                string dbg = string.Empty;

                if (conn == null || string.IsNullOrEmpty(command))
                    return;

            try
                {
                    dbg = string.Format("\t{0}: {1} -->  ", conn.port, command);

                    // synchronize here to start the different threads at the (almost) same time
                    if (_syncOnBarriers)
                        _barrierStart.SignalAndWait();

                    // The connection is opened for each command and closed in finally, so the port
                    // is held only for one exchange.
                    conn.Open();

                    // Sanyo projector needs a return after a command
                    if (!command.EndsWith("\r\n"))
                        command += "\r\n";

                    conn.Write(command);
                    answer = conn.Read();
                    if (string.IsNullOrEmpty(answer))
                        answer = "ERR";
                    else
                        answer = TrimAnswer(answer);

                    dbg += string.Format("{0}\n", answer);
                }
                catch (Exception ex)
                {
                    dbg += string.Format("\tException: {0}\n", ex.Message);
                }
                finally
                {
                    lock (_locker)
                    {
                        Tuple<string, string> a = new Tuple<string, string>(conn.port, answer);
                        _answers.Add(a);
                    }
                    conn.Close();
                }

                logger.Info(dbg);

                // Every thread passes the end barrier once per command, so the next command of a
                // sequence starts only after all projectors have finished the previous one.
                if (_syncOnBarriers)
                    _barrierEnd.SignalAndWait();
        }

        /// <summary>
        /// Runs an executable hidden if the file exists, waits in one-second steps for up to 30
        /// waits, and kills the process if it is still running after that.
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
                while ((!cmd.WaitForExit(1000)) && i<30) i++;

                if (!cmd.HasExited)
                    cmd.Kill();
                cmd.Close();        // cleanup resources
            }
        }

        /// <summary>
        /// Entry point for one request. It clears the answers, trims CR and LF from multi-character
        /// input and maps a one-character code to a configured command list, then starts one thread
        /// per connection and joins them all.
        /// </summary>
        public void processCommand(string command)
        {
            lock (_locker)
            {
                _answers.Clear();

                // One-character input is not trimmed, so code 13, which is CR, still reaches the
                // switch and maps to the unblank list.
                if (command?.Length > 1)
                    command = TrimNewLine(command);

                if (string.IsNullOrEmpty(command))
                    return;

                // Each configured list is joined with single spaces, e.g. ["A", "B"] becomes "A
                // B", which processCommandSequenceSingle later splits back into two commands.
                // Codes 1 and 14 both map to the power-off list, while 2, 204 and unlisted codes
                // keep their one-character text. Aggregate without a seed throws on an empty list,
                // and the exception propagates out of this method.
                if (command.Length == 1)
                {
                    byte b = (byte)command[0];

                    switch (b)
                    {
                        case 0:
                            command = _mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);
                            break;
                        case 1:
                            command = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                            break;
                        case 2:
                            break;
                        case 4:
                            command = _mibeliaConfig.CmdsHDMI.Aggregate((a, b) => a + " " + b);
                            break;
                        case 12:
                            command = _mibeliaConfig.CmdsBLANK.Aggregate((a, b) => a + " " + b);
                            break;
                        case 13:
                            command = _mibeliaConfig.CmdsUNBLANK.Aggregate((a, b) => a + " " + b);
                            break;
                        case 14:
                            command = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                            break;

                        case 18:
                            command = _mibeliaConfig.CmdsIMAGEREAL.Aggregate((a, b) => a + " " + b);
                            break;
                        case 60:
                            command = _mibeliaConfig.CmdsSTATUSREAD.Aggregate((a, b) => a + " " + b);
                            break;

                        case 160:
                            command = _mibeliaConfig.CmdsLAMPMODENORMAL.Aggregate((a, b) => a + " " + b);
                            break;

                        case 170:
                            command = _mibeliaConfig.Cmds3DON.Aggregate((a, b) => a + " " + b);
                            break;
                        case 171:
                            command = _mibeliaConfig.Cmds3DNVIDIA.Aggregate((a, b) => a + " " + b);
                            break;
                        case 172:
                            command = _mibeliaConfig.Cmds3DOFF.Aggregate((a, b) => a + " " + b);
                            break;

                        case 200:
                            command = _mibeliaConfig.CmdsMONODYNAMIC.Aggregate((a, b) => a + " " + b);
                            break;
                        case 201:
                            command = _mibeliaConfig.CmdsSTEREOREAL.Aggregate((a, b) => a + " " + b);
                            break;
                        case 202:
                            command = _mibeliaConfig.CmdsSTEREODYNAMIC.Aggregate((a, b) => a + " " + b);
                            break;
                        case 203:
                            command = _mibeliaConfig.CmdsMONOREAL.Aggregate((a, b) => a + " " + b);
                            break;

                        case 204:
                            break;
                    }
                }

                logger.Info(string.Format("Received command: {0}\n", command));

                // The thread list and barriers are replaced before any worker starts, so the
                // workers of this command only meet each other.
                threadList = new List<Thread>();
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                int cnt = 0;
                foreach (MIBELIASanyoConnection conn in _connections)
                {
                    try
                    {
                        MIBELIASanyoConnection localConn = conn;
                        // localConn gives each lambda its own connection; command is captured
                        // after mapping and is the same for every thread.
                        Thread t = new Thread(() => processCommandSequenceSingle(localConn, command));
                        threadList.Add(t);
                        threadList[cnt].Start();

                        cnt++;
                    }
                    catch (Exception ex)
                    {
                        // A thread that cannot be created or started is logged with its port, and
                        // the loop moves on to the next connection.
                        logger.Error(string.Format("FAILED with "));
                        logger.Error(string.Format("{0}: Exception: {1}\n", conn.port, ex.Message));
                    }
                }
            }


            // Joined outside the lock because each worker takes _locker in its finally block to
            // store a reply.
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
