/*
 * Sends text commands to a group of devices, either over serial ports in BINDING mode or over TCP
 * to configured addresses in IP mode, and runs each command on every selected connection at once,
 * with one thread per connection. A Barrier lines those threads up so their writes start together.
 * Set commands are checked by reading the value back and are resent on mismatch, and every thread
 * appends a (port, answer) pair to a shared list under one static lock. A nested TCP handler turns
 * text or one-byte codes from a network client into command lists and hands them on through
 * delegates. GetViewMode derives a mode number by querying settings, using the first connection as
 * reference.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Collections.ObjectModel;
using System;
using System.Text;
using mibelia.LogBase;
using System.IO;
using System.Diagnostics;

namespace mibelia
{

    /// <summary>
    /// Connections are addressed by index: entry j of a selectedConnections collection chooses
    /// _connections[j], so any change to the list order changes which flag picks which device.
    /// </summary>
    public class MIBELIAToBenq
    {
        /// <summary>
        /// Port names behind the serial connections, kept in step with _connections by
        /// UpdateBenqPortList; only assigned in BINDING mode, so it stays null otherwise.
        /// </summary>
        private List<string> _currentBeamerSerialPorts;
        /// <summary>
        /// Starts empty so that, with a disabled communication method, every count and loop sees
        /// zero connections and command handling returns early.
        /// </summary>
        private List<MIBELIABenqConnection> _connections
          = new List<MIBELIABenqConnection>();
        /// <summary>
        /// When true, each ProcessCommand thread meets the others at the barrier; both active modes
        /// set it.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Static, so all instances share this one lock; it guards rebuilding and editing
        /// _connections and every change to _answers.
        /// </summary>
        private static readonly object _locker = new object();

        Logger logger;
        private TcpServer _tcpServer;
        private TCPHandler _tcpHandler;
        private MIBELIAConfiguration _mibeliaConfig;
        public MIBELIAToAVR MibeliaToAVR;
        /// <summary>
        /// Holds only the threads of the command currently being sent, since
        /// HandleCommandListInternal replaces the list for each command; Stop and Disconnect abort
        /// these.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();

        /// <summary>
        /// Builds one connection per current port without opening it; ProcessCommand opens a closed
        /// connection when a command arrives, or Connect opens them all.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIABenqConnection>();
                foreach (string port in _currentBeamerSerialPorts)
                {
                    // Serial framing is fixed at 8 data bits, no parity and one stop bit; only the
                    // speed comes from the configuration.
                    _connections.Add(new MIBELIABenqConnection(logger, port, 8000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One));
                }
                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Strips CR and LF from both ends and turns null into an empty string, so "\r\n3d=fs\r\n"
        /// becomes "3d=fs".
        /// </summary>
        private string TrimNewLine(string s)
        {
            // we need to remove the \n from the newly typed command
            if (String.IsNullOrEmpty(s))
                return String.Empty;
            else
                s = s.Trim(new char[] { '\r', '\n' });
            return s;
        }

        /// <summary>
        /// Answers pass through TrimNewLine first; a null or empty reply comes back as an empty
        /// string, never null.
        /// </summary>
        private string TrimAnswer(string s)
        {
            // we need to remove the \n
            s = TrimNewLine(s);

            if (String.IsNullOrEmpty(s))
                return String.Empty;
            else
                s = s.TrimEnd(new char[] { '\r', '\n' });
            return s;
        }

        /// <summary>
        /// One (port, answer) tuple per connection per sent command; cleared at the start of each
        /// HandleCommandList call and handed out by GetAnswers without copying.
        /// </summary>
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        private sbyte _viewMode = -1;


        // class constuctor
        public MIBELIAToBenq(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;

            // The communication method decides how connections are built; any value other than
            // BINDING and IP only logs, leaving _connections empty.
            switch (_mibeliaConfig.CommunicationMethod)
            {
                default:
                    logger.Info("The projector communication module is disabled.\n");
                    break;
                case CyrotixCommunication.BINDING:
                    {
                        // CYROTIX BINDING PROTOCOL
                        logger.Info("Initializing the communication to VRWall projectors ...\n");

                        // A new list, so later adds and removes in UpdateBenqPortList do not
                        // change the configuration's own port list.
                        _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                        logger.Info("\tCommunicationMethod = 3 --> using autodetected projector port(s): ", _currentBeamerSerialPorts);
                        setupConnections();
                        logger.Info("Initializing the communication to VRWall projectors is complete.\n");

                        _syncOnBarriers = true;
                        break;
                    }

                case CyrotixCommunication.IP:
                    {
                        logger.Info("Initiate the IP communication with the VRWall V3 projectors...\n");


                        _connections = new List<MIBELIABenqConnection>();
                        foreach (string beamerIP in mibeliaConfig.BeamerIPs)
                        {
                            // One TCP connection per configured address, all using the same
                            // configured port and read timeout.
                            MIBELIABenqConnection conn = new MIBELIABenqConnection(logger, mibeliaConfig.BeamerTCPPort, beamerIP, mibeliaConfig.ReadTimeout, true);
                            _connections.Add(conn);
                            // With KeepAlive 1 the connection opens now and stays open; with 0,
                            // ProcessCommand opens it per command and closes it afterwards.
                            if (mibeliaConfig.KeepAlive == 1)
                                conn.Open();

                            // The connection gets the shared static stopwatch, so its elapsed
                            // times run on the same clock that HandleCommandListInternal restarts
                            // for each command.
                            if (mibeliaConfig.Timekeeping > 0)
                                conn.SetStopWatch(sw);
                        }
                        _syncOnBarriers = true;

                        logger.Info("The initialisation of the communication to the VRWall is completed.\n");
                        break;
                    }
            }
            // HandleCommandList, GetAnswers and GetViewMode are handed to the server as delegates;
            // OnReceiveData takes delegates for processing a list, fetching answers and reading
            // the view mode.
            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, mibeliaConfig.LocalIP, mibeliaConfig.LocalPort,
                100, HandleCommandList, GetAnswers, GetViewMode, logger);
            // Stored in a static field of TCPHandler, so handler instances made by Clone, which
            // copies nothing, still see this configuration.
            _tcpHandler.SetMIBELIAConfig(mibeliaConfig);
        }

        public int GetNumConnections()
        {
            return _connections.Count;
        }

        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        /// <summary>
        /// Aborts the threads of the command in progress, then closes every connection; the
        /// finalizer calls this too.
        /// </summary>
        public void Stop()
        {
            foreach (Thread aThread in threadList)
                aThread.Abort();

            foreach (MIBELIABenqConnection conn in _connections)
                conn.Close();
        }

        ~MIBELIAToBenq()
        {
            Stop();
        }


        /// <summary>
        /// Reconciles the serial connections with a freshly detected port list: connections whose
        /// port vanished are closed and removed, new ports get a connection that is opened at once,
        /// and ports in both lists keep theirs. Example: current [COM3, COM4] and new [COM4, COM5]
        /// closes COM3 and opens COM5, giving [COM4, COM5]; indices in _connections shift
        /// accordingly.
        /// </summary>
        public void UpdateBenqPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info("\t --> new autodetected projector port(s): ", newPortList);

                // Ports held now but absent from the new list.
                List<String> oldPorts = _currentBeamerSerialPorts.Except(newPortList).ToList();
                foreach (string port in oldPorts)
                {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);

                    // find port in _connections
                    int id = -1;
                    // Scans the whole list, so if several connections share the port, the last one
                    // found is the one closed.
                    for (int q = 0; q < _connections.Count; q++)
                    {
                        if (_connections[q].port == port)
                            id = q;
                    }
                    // A port with no matching connection is still dropped from the port list.
                    if (id >= 0)
                    {
                        _connections[id].Close();
                        _connections.Remove(_connections[id]);
                    }
                }

                // Ports in the new list with no connection yet; Except also drops duplicates
                // within newPortList.
                List<String> newPorts = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (string port in newPorts)
                {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    MIBELIABenqConnection conn = new MIBELIABenqConnection(logger, port, 5000, true,
                        _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One);
                    // Unlike setupConnections, connections added here are opened immediately.
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        


        /// <summary>
        /// Opens every connection, whatever the KeepAlive setting.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIABenqConnection conn in _connections)
                conn.Open();
        }

        /// <summary>
        /// Same effect as Stop: aborts the current command's threads and closes all connections.
        /// </summary>
        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread aThread in threadList)
                    aThread.Abort();
            }

            foreach (MIBELIABenqConnection conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Static and started when the type is initialised; it is restarted per command only when
        /// Timekeeping is positive.
        /// </summary>
        private static readonly Stopwatch sw = Stopwatch.StartNew();

        /// <summary>
        /// Runs on its own thread for one connection and one command. With barrier sync on, a
        /// thread signals the barrier twice. One that cannot connect signals twice at once. A
        /// connected one signals once before its first write and once after logging. This keeps all
        /// participants in the same phase, so the writes of a command start together.
        /// </summary>
        private void ProcessCommand(MIBELIABenqConnection conn, string command, Barrier barrier)
        {
            if (conn == null || string.IsNullOrEmpty(command))
                return;

            string answer = string.Empty;
            string info = string.Empty;

            string outString = string.Empty;
            long elapsedTime = 0;


            // Lazy open; a failure is logged and then handled by the not-connected branch below.
            if (!conn.IsConnected())
                try { conn.Open(); } catch (Exception ex) { logger.Error($"Cannot open {conn.port}: ", ex.Message + "\n"); }

            if (!conn.IsConnected())
            {
                // No answer tuple is stored for a connection that could not be opened, so _answers
                // can hold fewer entries than there are selected connections.
                info += "(Failed to connect to " + conn.Peer + ")\n";
                if (_syncOnBarriers) { barrier.SignalAndWait(); barrier.SignalAndWait(); }
            }
            else
            {
                if (_mibeliaConfig.Timekeeping > 0)
                {
                    outString += "\t Timekeeping for " + conn.Peer + ": Sync -> Send -> Reveive [ms]: ";
                }

                try
                {
                    if (command == null) return;
                    info += string.Format("\t{0}: {1} --> ", conn.port, command);

                    if (_syncOnBarriers)
                    {
                        // First barrier phase: no thread writes until every selected thread has
                        // either connected or given up.
                        barrier.SignalAndWait();

                        if (_mibeliaConfig.Timekeeping > 0)
                        {
                            elapsedTime = sw.ElapsedMilliseconds;
                            outString += elapsedTime.ToString() + " --> ";
                        }
                    }

                    // The loop runs once for queries and unverified answers; for a set command it
                    // repeats while the read-back value differs and the repetition count allows.
                    int numRepetitions = 0;
                    var isEqual = true;
                    do // read until the expected answer is received and check again
                    {
                        isEqual = true;

                        // Commands are framed as CR LF, '*', command, '#', CR LF, so "3d=fs" is
                        // written as "\r\n*3d=fs#\r\n".
                        conn.Write("\r\n*" + command + "#\r\n");

                        if (_mibeliaConfig.Timekeeping > 0)
                        {
                            elapsedTime = conn.GetTimeElapsed();
                            outString += elapsedTime.ToString() + " --> ";
                        }
                        // A command starting with the first configured power-on command, ignoring
                        // case, is not read back: the thread waits PowerONDelay milliseconds and
                        // records a fixed "*POW=ON#" answer.
                        if (command.StartsWith(_mibeliaConfig.CmdsPOWERON[0], StringComparison.InvariantCultureIgnoreCase))
                        {
                            Thread.Sleep((int)_mibeliaConfig.PowerONDelay);
                            answer = "*POW=ON#";
                        }
                        else
                        {
                            answer = conn.Read();

                            if (_mibeliaConfig.Timekeeping > 0)
                            {
                                elapsedTime = conn.GetTimeElapsed();
                                outString += elapsedTime.ToString() + "\n";
                            }

                            if (!String.IsNullOrEmpty(answer))
                            {
                                // Cleanup example: "*3D=FS#\r\n" becomes "3D=FS".
                                answer = TrimAnswer(answer);
                                answer = answer.Replace("*", "").Replace("#", "");
                                // An "illegal format" reply skips verification, so the loop ends
                                // with isEqual still true.
                                if (answer.Equals("illegal format", StringComparison.InvariantCultureIgnoreCase))
                                {
                                }
                                else
                                {
                                    // Set commands are verified by asking for the same key with
                                    // "=?" and comparing the value after '=' with the sent one,
                                    // ignoring case. Example: "lampm=custom" leads to "*lampm=?#";
                                    // a reply of "*LAMPM=CUSTOM#" reduces to "CUSTOM", which
                                    // matches "custom".
                                    if (!command.Contains("?"))
                                    {
                                        try
                                        {
                                            string[] arrcommand = command.Split('=');

                                            string key = arrcommand[0];
                                            string val = arrcommand[1];

                                            string getComm = key + "=?";
                                            conn.Write("\r\n*" + getComm + "#\r\n");
                                            string resString = conn.Read();


                                            // An empty read-back leaves isEqual true, so the
                                            // command counts as confirmed.
                                            if (!String.IsNullOrEmpty(resString))
                                            {
                                                resString = TrimAnswer(resString);
                                                resString = resString.Replace("*", "").Replace("#", "");
                                                resString = resString.Split('=')[1];

                                                if (resString.Equals(val, StringComparison.InvariantCultureIgnoreCase))
                                                    isEqual = true;
                                                else
                                                {
                                                    isEqual = false;
                                                    // Each retry closes the connection, waits
                                                    // RepetitionDelay milliseconds, reopens it, and the
                                                    // loop resends. With Repetitions = 2 a set command
                                                    // is sent at most twice; with 0 it is sent once.
                                                    if (numRepetitions < _mibeliaConfig.Repetitions)
                                                    {
                                                        numRepetitions++;
                                                        info += " ~";
                                                        conn.Close();
                                                        Thread.Sleep((int)_mibeliaConfig.RepetitionDelay);
                                                        conn.Open();
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A command or read-back without '=' cannot be verified: a mismatch.
                                            info += $" ~ ({ex.Message})";
                                            isEqual = false;
                                            numRepetitions++;
                                        }

                                    }
                                }
                            }
                        }
                    } while (!isEqual && numRepetitions < _mibeliaConfig.Repetitions);

                    // The stored and logged answer is the reply to the command itself, not to the
                    // read-back query.
                    info += $"{answer}";
                }
                catch (Exception ex)
                {
                    // The exception text goes into the log line; the answer keeps whatever value
                    // it had and is still stored below.
                    info += $"\tException: {ex.Message}";
                }
                finally
                {
                    // store
                    lock (_locker)
                    {
                        // Stored in finally, so every thread that reaches the try adds exactly one
                        // tuple per command, even after an exception.
                        Tuple<string, string> anAnswer = new Tuple<string, string>(conn.port, answer);
                        lock (_locker)
                        {
                            _answers.Add(anAnswer);
                        }
                    }

                    // KeepAlive 0 means one open and one close per command.
                    if (_mibeliaConfig.KeepAlive == 0)
                        conn.Close();
                }

                logger.Info(outString);
                info += "\n";

                logger.Info(info);

                // Second barrier phase: a thread leaves only when all threads have stored and
                // logged their answers.
                if (_syncOnBarriers)
                    barrier.SignalAndWait();
            }
        }

        /// <summary>
        /// Splits the list on single spaces and sends the commands one after another. Each command
        /// goes to all selected connections in parallel, and the next one starts only after every
        /// thread has joined and a delay has passed. _answers is cleared once at the start, so it
        /// collects the answers of the whole list: two commands on three connections give up to six
        /// tuples.
        /// </summary>
        private void HandleCommandListInternal(string commandList, ObservableCollection<bool> selectedConnections)
        {
            lock (_locker)
            {
                _answers.Clear();
            }

            // Counts characters, so only an empty string returns here.
            if (Enumerable.Count(commandList) == 0) return;

            // selectedConnections needs at least as many entries as _connections, since it is
            // indexed up to _connections.Count - 1.
            int numConnections = 0;
            for (int q = 0; q < _connections.Count; q++)
                if (selectedConnections[q])
                {
                    numConnections++;
                }
            if (numConnections == 0) return;

            logger.Info($"Processing command(s): {commandList}\n");

            try
            {
                char separator = ' ';
                string[] substrings = commandList.Split(separator);

                // One barrier participant per selected connection, matching the one thread started
                // for each; the same barrier serves every command in the list.
                Barrier barrier = new Barrier(numConnections);

                for (int qq = 0; qq < substrings.Length; qq++)
                {
                    var commandToSend = substrings[qq];

                    if (_mibeliaConfig.Timekeeping > 0)
                    {
                        // Restarted per command, so timekeeping figures count from the start of
                        // that command.
                        sw.Restart();
                        logger.Info($"Timekeeping: Restarting stopwatch ...\n");
                    }
                    threadList = new List<Thread>();
                    int i = 0;
                    for (var j = 0; j < _connections.Count; j++)
                    {
                        if (selectedConnections[j])
                        {
                            // Copied into a loop-local variable so each thread's lambda captures
                            // its own connection rather than a shared loop variable.
                            MIBELIABenqConnection conn = _connections[j];
                            try
                            {
                                Thread aThread = new Thread(() => ProcessCommand(conn, commandToSend, barrier));
                                threadList.Add(aThread);
                                threadList[i].Start();
                                i++;
                            }
                            catch (Exception e)
                            {
                                logger.Error($"FAILED with ");
                                logger.Error($"{conn.port}: Exception: {e.Message}\n");
                            }
                        }
                    }

                    // wait until all threads are finished
                    foreach (Thread aThread in threadList)
                        aThread.Join();

                    // No delay follows the last command; after "3d=fs" or "3d=off" the longer
                    // CommandDelay3D applies, otherwise CommandDelay.
                    if (qq < substrings.Length - 1)
                    {
                        if (substrings[qq].Equals("3d=fs", StringComparison.InvariantCultureIgnoreCase) ||
                            substrings[qq].Equals("3d=off", StringComparison.InvariantCultureIgnoreCase))
                            Thread.Sleep((int)_mibeliaConfig.CommandDelay3D);
                        else
                            Thread.Sleep((int)_mibeliaConfig.CommandDelay);
                    }
                }

                barrier.Dispose();
                barrier = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Public entry for a command list: it trims CR and LF, answers the view-mode word itself,
        /// and sends anything else to the devices. That word, in any of the four listed spellings,
        /// is never sent. Instead GetViewMode runs its own command rounds, which clear _answers,
        /// and its result is appended after them as a ("0", mode) tuple.
        /// </summary>
        public void HandleCommandList(string commandList,
                                        ObservableCollection<bool> selectedConnections)
        {
            lock (_locker)
            {
                _answers.Clear();
            }


            int numConnections = 0;
            for (var j = 0; j < _connections.Count; j++)
                if (selectedConnections[j]) numConnections++;

            // With no connection selected, the call returns with _answers already cleared.
            if (numConnections == 0) return;

            commandList = TrimNewLine(commandList);

            if (String.IsNullOrEmpty(commandList)) return;

            logger.Info($"Received command: {commandList}\n");


            switch (commandList)
            {
                case "getviewmode":
                case "getViewMode":
                case "GetViewMode":
                case "GETVIEWMODE":
                    {
                        Tuple<string, string> anAnswer = new Tuple<string, string>("0", GetViewMode().ToString());
                        lock (_locker)
                        {
                            _answers.Add(anAnswer);
                        }
                        break;
                    }
                default:
                    {
                        HandleCommandListInternal(commandList, selectedConnections);
                        break;
                    }
            }
        }

        /// <summary>
        /// Selects every connection and delegates to the two-argument overload; with no connections
        /// nothing is sent and _answers is left as it was.
        /// </summary>
        public void HandleCommandList(string commandList)
        {
            if (_connections.Count == 0) return;

            ObservableCollection<bool> selectedConnections = new ObservableCollection<bool>();
            for (int q = 0; q < _connections.Count; q++)
            {
                selectedConnections.Add(true);
            }

            if (selectedConnections.Count > 0)
                HandleCommandList(commandList, selectedConnections);
        }

        /// <summary>
        /// Returns the live list, not a copy; the next HandleCommandList call clears it, and worker
        /// threads add to it while a command runs.
        /// </summary>
        public List<Tuple<string, string>> GetAnswers()
        {
            return _answers;
        }

        /// <summary>
        /// True when every answer contains the reference answer's text; an empty list counts as
        /// good and a null argument as not good. Example: reference "3D=FS" against "3D=FS" and
        /// "3D=OFF" gives one match out of two, so the result is false. Matching is by substring,
        /// so "LAMPCUSTOM=100" passes against a reference of "LAMPCUSTOM=10".
        /// </summary>
        public bool isGood(List<Tuple<string, string>> answers, Tuple<string, string> refString)
        {
            if (answers == null) return false;
            if (refString == null) return false;

            List<Tuple<string, string>> goodAnswers = answers.FindAll(s =>
                s.Item2.Contains(refString.Item2)
                );
            if (goodAnswers.Count < answers.Count) return false;

            return true;
        }

        /// <summary>
        /// The first connection's port value identifies the reference answer. Each setting is
        /// queried on all connections; when they disagree, or the reference has an unwanted value,
        /// a correction is sent to all of them and the query repeats. Any exception, including one
        /// raised when there are no connections or no reference answer, gives 255.
        /// </summary>
        public byte GetViewMode() // 0: 3D; 2: Video mode; 3: Moving pictures; 255: failed
        {
            byte viewMode = 255;
            try
            {
                string _refIP = _connections[0].port;

                // 3d?
                List<Tuple<string, string>> ans = new List<Tuple<string, string>>();
                bool success = false;
                int count = 0;
                // Runs at least once. After a failed check, the reference's own answer, such as
                // "3D=FS", is sent back as a command to all connections. With Repetitions = N at
                // most N corrections go out (one when N is 0), and the last correction is not
                // queried again.
                do
                {
                    HandleCommandList("3d=?");
                    ans = GetAnswers();
                    Tuple<string, string> ref07 = ans.Find(s => s.Item1.Equals(_refIP));
                    success = isGood(ans, ref07);
                    if (success == false)
                    {
                        count++;
                        HandleCommandList(ref07.Item2);
                    }
                } while (success == false && count < _mibeliaConfig.Repetitions);

                Tuple<string, string> refAnswer = ans.Find(s => s.Item1.Equals(_refIP));

                // Only the reference's 3D answer decides between mode 0 and the checks below.
                if (refAnswer.Item2.Equals("3D=FS", StringComparison.InvariantCultureIgnoreCase))
                {
                    viewMode = 0;
                }
                else // appmod?
                {
                    // Forces APPMOD=BRIGHT on every connection unless the reference already
                    // reports it and all answers agree.
                    count = 0;
                    do
                    {
                        HandleCommandList("appmod=?");
                        ans = GetAnswers();
                        refAnswer = ans.Find(s => s.Item1.Equals(_refIP));
                        success =
                            refAnswer.Item2.Equals("APPMOD=BRIGHT", StringComparison.InvariantCultureIgnoreCase)
                            && isGood(ans, refAnswer);
                        if (!success)
                        {
                            count++;
                            HandleCommandList("APPMOD=BRIGHT");
                        }
                    } while (!success && count < _mibeliaConfig.Repetitions);

                    // lampm?
                    count = 0;
                    // Same pattern, forcing LAMPM=CUSTOM.
                    do
                    {
                        HandleCommandList("lampm=?");
                        ans = GetAnswers();
                        refAnswer = ans.Find(s => s.Item1.Equals(_refIP));
                        success =
                            refAnswer.Item2.Equals("LAMPM=CUSTOM", StringComparison.InvariantCultureIgnoreCase)
                            && isGood(ans, refAnswer);
                        if (!success)
                        {
                            count++;
                            HandleCommandList("LAMPM=CUSTOM");
                        }
                    } while (!success && count < _mibeliaConfig.Repetitions);

                    // lampcustom?
                    count = 0;
                    // No fixed target here: connections that disagree are set to the reference's
                    // lampcustom answer.
                    do
                    {
                        HandleCommandList("lampcustom=?");
                        ans = GetAnswers();
                        refAnswer = ans.Find(s => s.Item1.Equals(_refIP));
                        success = isGood(ans, refAnswer);
                        if (!success)
                        {
                            count++;
                            HandleCommandList(refAnswer.Item2);
                        }
                    } while (!success && count < _mibeliaConfig.Repetitions);

                    // now that we have lampcustom
                    if (refAnswer.Item2.Equals("LAMPCUSTOM=100", StringComparison.InvariantCultureIgnoreCase))
                        viewMode = 3;
                    else
                    {
                        // Reached when lampcustom is not 100, which gives mode 3; an empty
                        // reference answer gives 255, and any other value gives 2.
                        if (String.IsNullOrEmpty(refAnswer.Item2))
                            viewMode = 255;
                        else
                            viewMode = 2;
                    }
                }
            }
            catch
            {
                viewMode = 255;
            }
            return viewMode;
        }

        /// <summary>
        /// Handles bytes from one network client. Text longer than one byte is taken as a command
        /// list, while a single byte is a code mapped to a configured command list. Everything
        /// after reading runs under a static lock shared by all handler instances, so commands from
        /// different clients are processed one at a time.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            /// <summary>
            /// Text to send for the current read; reset after each read, so every chunk is handled
            /// on its own.
            /// </summary>
            private string _receivedStr;
            private List<string> _answers;
            private static readonly object locker = new object();
            /// <summary>
            /// A single read takes at most this many bytes; longer input is processed in several
            /// chunks.
            /// </summary>
            private int _bufferSize = 1024;
            /// <summary>
            /// Static so that clones share it; set through SetMIBELIAConfig.
            /// </summary>
            private static MIBELIAConfiguration _mibeliaConfig;

            public void SetMIBELIAConfig(MIBELIAConfiguration mibeliaConfig)
            {
                _mibeliaConfig = mibeliaConfig;
            }

            /// <summary>
            /// Creates a fresh handler with empty buffers; no per-connection state is copied.
            /// </summary>
            public override object Clone()
            {
                TCPHandler cloned = new TCPHandler();
                return cloned;
            }
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                // Called when we accept a new connection
                _answers = new List<string> { };
                // Each accepted client starts with an empty text buffer.
                _receivedStr = "";
            }
            /// <summary>
            /// Drains the available data chunk by chunk. Query codes 100 and 204 and mode codes 200
            /// to 207 reply with a mode byte, and code 2 replies with 1 or 0; plain command lists
            /// get no reply.
            /// </summary>
            public override void OnReceiveData(TCPConnectionState conn,
                                                processCommandDelegate processFunc,
                                                getAnswersDelegate getAnswersFunc,
                                                getViewModeDelegate getViewModeFunc,
                                                Logger logger)  // logger from mibelia
            {
                // Expected mode byte for codes 200 to 207; it is also the reply byte written in
                // the query and mode branches.
                byte viewMode = 0;

                byte[] buf = new byte[_bufferSize];
                while (conn.AvailableData > 0)
                {
                    int numOfReceivedBytes = conn.Read(buf, 0, _bufferSize);

                    if (numOfReceivedBytes > 0)
                    {
                        lock (locker)
                        {
                            Boolean isQuery = false;
                            Boolean doSomething = false;

                            if (numOfReceivedBytes > 1)
                            {
                                // Multi-byte input is UTF-8 text appended to the buffer, so "3d=fs
                                // lampm=custom" is sent as two commands.
                                _receivedStr += System.Text.Encoding.UTF8.GetString(buf, 0, numOfReceivedBytes);
                                logger.Info(string.Format("readBytes: {0}\n", numOfReceivedBytes));
                            }
                            else // one byte command
                            {
                                // Each configured list is joined with spaces, so ["pow=on",
                                // "3d=off"] becomes "pow=on 3d=off"; Aggregate without a seed
                                // throws on an empty list.
                                _receivedStr = String.Empty;
                                switch (buf[0])
                                {
                                    case 0: // power on
                                        _receivedStr = _mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);

                                        break;
                                    // The script and the operating-system shutdown, with its
                                    // five-second delay, are started before the power-off list is
                                    // sent below, so the sending happens inside that delay.
                                    case 1: // power off
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        Thread.Sleep(1000);
                                        if (File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                System.Diagnostics.Process.Start("shutdownscript.bat", "");
                                            }
                                            catch { }
                                        }

                                        Process.Start("Shutdown", "-s -t 5");
                                        
                                        break;
                                    // Answers with a byte only; the buffer stays empty, so no
                                    // command is sent.
                                    case 2: // query postshutdown script exists?
                                        if (File.Exists("shutdownscript.bat"))
                                            conn.WriteByte(1);
                                        else
                                            conn.WriteByte(0);

                                        break;
                                    case 4: // change to HDMI input
                                        _receivedStr = _mibeliaConfig.CmdsHDMI.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 12: // set image to plain black
                                        _receivedStr = _mibeliaConfig.CmdsBLANK.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 13: // unblack
                                        _receivedStr = _mibeliaConfig.CmdsUNBLANK.Aggregate((a, b) => a + " " + b);

                                        break;
                                    // Like code 1, but without the one-second wait.
                                    case 14: // power off and shutdown pc
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        if (File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                Process.Start("shutdownscript.bat", "");
                                            }
                                            catch { }
                                        }
                                        Process.Start("Shutdown", "-s -t 5");
                                        
                                        break;
            
                                    case 18: // IMAGE REAL: Enable image reality after the video wall is set up correctly
                                        _receivedStr = _mibeliaConfig.CmdsIMAGEREAL.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 60: // STATUS READ: Read and store beamer status
                                        _receivedStr = _mibeliaConfig.CmdsSTATUSREAD.Aggregate((a, b) => a + " " + b);

                                        break;
                                    // The configured query string is not sent; it only has to pass
                                    // the length check below, after which GetViewMode supplies the
                                    // answer.
                                    case 100: // VIEW Query
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        isQuery = true;
                                        break;
                                    case 160: // LAMP MODE NORMAL 
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODENORMAL.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 161: // LAMP MODE ECO
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODEECO.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 170: // 3D
                                        _receivedStr = _mibeliaConfig.Cmds3DON.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 171: // 3D NVIDIA
                                        _receivedStr = _mibeliaConfig.Cmds3DNVIDIA.Aggregate((a, b) => a + " " + b);

                                        break;
                                    case 172: // 3D OFF
                                        _receivedStr = _mibeliaConfig.Cmds3DOFF.Aggregate((a, b) => a + " " + b);

                                        break;
                                    // Mode codes: the list is sent, then GetViewMode is read back
                                    // and any mismatch is logged; the reply byte is the requested
                                    // mode, not the measured one.
                                    case 200: // STEREO REAL
                                        _receivedStr = _mibeliaConfig.CmdsSTEREOREAL.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 0;
                                        break;
                                    case 201: // STEREO DYNAMIC
                                        _receivedStr = _mibeliaConfig.CmdsSTEREODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 1;
                                        break;
                                    case 202: // MONO REAL
                                        _receivedStr = _mibeliaConfig.CmdsMONOREAL.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 2;
                                        break;
                                    case 203: // MONO DYNAMIC
                                        _receivedStr = _mibeliaConfig.CmdsMONODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 3;
                                        break;
                                    case 204: // QUERY
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        isQuery = true;
                                        break;
                                    case 205: // MONO DEFAULT
                                        _receivedStr = _mibeliaConfig.CmdsMONODEFAULT.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 5;
                                        break;
                                    case 206: // MONO PHOTO
                                        _receivedStr = _mibeliaConfig.CmdsMONOPHOTO.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 6;
                                        break;
                                    case 207: // MONO PRESENTATION
                                        _receivedStr = _mibeliaConfig.CmdsMONOPRESENTATION.Aggregate((a, b) => a + " " + b);
                                        doSomething = true;
                                        viewMode = 7;
                                        break;
                                    // Accepted and ignored: nothing is sent and nothing is
                                    // replied.
                                    case 254:
                                        break;
                                    // Unknown code: it is logged, and the method returns without
                                    // reading the rest of the available data.
                                    default:
                                        logger.Info(string.Format("Received an invalid _receivedStr: {0}\n", buf[0]));
                                        return;
                                }

                            }
                            // do something with the results
                            // the rest of the string is a command list
                            if (_receivedStr.Length > 1 || _receivedStr.IndexOf("!") >= 0)
                            {
                                List<Tuple<string, string>> theseAnswers = new List<Tuple<string, string>> { };
                                if (isQuery)
                                {
                                    // GetViewMode runs its own command rounds on the devices, and
                                    // its result byte is the reply.
                                    viewMode = getViewModeFunc();
                                    conn.WriteByte(viewMode);
                                }
                                else if (doSomething)
                                {
                                    try
                                    {
                                        processFunc(_receivedStr);
                                        
                                        theseAnswers = getAnswersFunc();
                                        byte viewModeAfterCommandExecution = getViewModeFunc();
                                        if (viewMode != viewModeAfterCommandExecution)
                                        {
                                            logger.Error(String.Format("Switching ViewMode failed: {0} --> {1}\n", viewMode, viewModeAfterCommandExecution));
                                        }
                                    }
                                    catch
                                    {
                                        viewMode = 0;  // process a request with unknown / unsupported timing structure as 3D
                                    }
                                    finally
                                    {
                                        // Written in finally so the client gets a byte even when
                                        // processing fails, in which case the byte is 0.
                                        conn.WriteByte(viewMode);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Plain command list: the answers are fetched, but no
                                        // reply is written to the client.
                                        processFunc(_receivedStr);

                                        theseAnswers = getAnswersFunc();
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Info(string.Format("TCP server is unable to write to stream {0}:{1} --> {2}\n",
                                                                                    conn._server.LocalIPAddress,
                                                                                    conn._server.LocalPort,
                                                                                    e.Message));
                                    }
                                }
                            }
                        }
                        // Cleared after each chunk, outside the lock.
                        _receivedStr = String.Empty;
                    }
                    else
                    {
                        // Client closed
                        conn.EndConnection();
                    }
                }
            }
            /// <summary>
            /// Nothing is released when a client drops.
            /// </summary>
            public override void OnDropConnection(TCPConnectionState conn)
            {
                // Called when a connection is dropped
            }
        }


    }
}
