/*
 * Connects a TCP command server to a group of projectors reached either over serial ports or over
 * TCP. Each text command goes to every selected projector in parallel, and one (port, answer) pair
 * is collected per projector. Incoming TCP data reaches TCPHandler.OnReceiveData, which turns
 * single-byte opcodes or raw text into command strings and hands them to processCommand; that
 * method either runs a 3D synchronisation routine itself or calls processCommandInternal, which
 * starts one thread per selected connection. Each thread splits the command sequence on spaces and
 * sends every command through processSingleCommandSingleConnection, where two shared Barrier
 * objects keep all threads on the same command. Answers collect in the shared _answers list under
 * the static _locker and are read back through getAnswers after processCommand returns, while the
 * 3D resync path also queries MibeliaToAVR for sync signal, stability and brightness readings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// Holds the projector connection list, the TCP server that feeds it commands, and the
    /// per-command thread and barrier state; index i of any selection collection passed to
    /// processCommand refers to _connections[i].
    /// </summary>
    public class MIBELIAToViewsonic
    {
        /// <summary>
        /// Serial port names that currently have a connection; filled only for CommunicationMethod
        /// 6 and compared against new lists in UpdateViewsonicPortList.
        /// </summary>
        private List<string> _currentBeamerSerialPorts;
        /// <summary>
        /// The order of this list defines the indices used by selection collections and by the
        /// brightness array in doLS8313DResync, so adding or removing entries shifts which
        /// projector each index means.
        /// </summary>
        private List<MIBELIAViewsonicConnection> _connections = new List<MIBELIAViewsonicConnection>();
        /// <summary>
        /// When true, every per-connection command step waits on _barrierStart and _barrierEnd, so
        /// both barriers must exist with a matching participant count before any worker thread
        /// runs.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Static and recreated by processCommandInternal for each command, with one participant
        /// per selected connection; every worker must call SignalAndWait on both barriers for the
        /// others to move on.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        private LogBase.Logger logger;
        private TcpServer _tcpServer;
        private readonly TCPHandler _tcpHandler;
        private MIBELIAConfiguration _mibeliaConfig;
        /// <summary>
        /// Needed by the 3D sync, stability and brightness queries; avrGet3DBrightness checks it
        /// for null and then returns an empty array.
        /// </summary>
        public MIBELIAToAVR MibeliaToAVR;
        /// <summary>
        /// Last brightness values read in doLS8313DResync, one per connection index.
        /// </summary>
        private int[] _3dBrightness;
        /// <summary>
        /// Static, so it is shared by every instance; it guards _answers and keeps port list
        /// updates apart from connection setup.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Static list holding the worker threads of the latest command; processCommandInternal
        /// replaces it, and Stop and Disconnect abort its entries.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();

        /// <summary>
        /// Rebuilds _connections from _currentBeamerSerialPorts with 8 data bits, no parity and one
        /// stop bit at the configured speed; the connections are not opened here, so they open on
        /// first use in processSingleCommandSingleConnection or through Connect.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAViewsonicConnection>();
                foreach (var port in _currentBeamerSerialPorts)
                    _connections.Add(new MIBELIAViewsonicConnection(logger, port, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8,
                        StopBits.One) { ViewsonicCMDs = _mibeliaConfig.ViewsonicCMDs });
                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Per-client TCP handler: bytes read from a client become a command string, which is run
        /// through the processFunc callback; for some commands a single status byte is written back
        /// to the client.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            private int _bufferSize = 1024;

            /// <summary>
            /// Text collected from multi-byte reads; reset when a client connects and after each
            /// read chunk.
            /// </summary>
            private string _receivedStr;
            private List<string> _answers;

            /// <summary>
            /// Static so that the handler copies made by Clone see the configuration set once
            /// through SetMIBELIAConfig.
            /// </summary>
            private static MIBELIAConfiguration _mibeliaConfig;
            /// <summary>
            /// Static lock, so command handling is serialised across all client connections, not
            /// only within one.
            /// </summary>
            private static readonly object locker = new object();

            public void SetMIBELIAConfig(MIBELIAConfiguration mibeliaConfig)
            {
                _mibeliaConfig = mibeliaConfig;
            }

            /// <summary>
            /// Returns a fresh handler with empty state; it still has the configuration because
            /// _mibeliaConfig is static.
            /// </summary>
            public override object Clone()
            {
                return new TCPHandler();
            }

            /// <summary>
            /// Resets the per-connection text buffer and answer list when a client connects.
            /// </summary>
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers = new List<string>();
                _receivedStr = "";
            }

            /// <summary>
            /// Returns true when every answer whose text contains refString's text equals that text
            /// exactly, and false for a null list or a null reference. Answers that do not contain
            /// the text are not checked. For example, with reference "6500", the answers "6500" and
            /// "6500" give true, while "6500" and "16500" give false because the second contains
            /// but does not equal the reference.
            /// </summary>
            public bool isGood(List<Tuple<string, string>> answers, Tuple<string, string> refString)
            {
                if (answers == null)
                    return false;
                if (refString == null)
                    return false;

                var actual = answers.FindAll(s => s.Item2.Contains(refString.Item2));
                for (var i = 0; i < actual.Count; i++)
                {
                    if (!actual[i].Item2.Equals(refString.Item2))
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Reads all data currently available and treats each read chunk as one request: a
            /// chunk longer than one byte is command text, and a single byte is an opcode looked up
            /// in the switch below. Depending on the opcode, the client gets a view-mode byte, a
            /// stereo-mode byte, a resync result byte or nothing. A read of zero bytes ends the
            /// connection.
            /// </summary>
            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, getViewModeDelegate getViewModeFunc,
                LogBase.Logger logger)
            {
                // Declared outside the read loop, so a value set for one chunk stays until a later
                // chunk assigns it again.
                byte answer = 0;
                var buffer = new byte[_bufferSize];
                while (conn.AvailableData > 0)
                {
                    var readBytes = conn.Read(buffer, 0, _bufferSize);
                    if (readBytes > 0)
                    {
                        lock (locker)
                        {
                            var setView = false;
                            var setStereo = false;
                            var setReSync = false;
                            // A chunk of two or more bytes is appended as UTF-8 text, so a text
                            // command arriving in one read is run as it is.
                            if (readBytes > 1)
                            {
                                _receivedStr += System.Text.Encoding.UTF8.GetString(buffer, 0, readBytes);
                                logger.Info($"readBytes: {readBytes}\n");
                            }
                            else
                            {
                                // A single byte is an opcode: the text buffer is cleared and
                                // replaced by the configured command list for that opcode, joined
                                // with spaces so that processCommandSequenceSingle can split it
                                // again.
                                _receivedStr = string.Empty;

                                switch (buffer[0])
                                {
                                    case 0x00:
                                        // Aggregate throws on an empty sequence, so each
                                        // configured command list used here needs at least one
                                        // entry.
                                        _receivedStr = _mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x01:
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        // The operating system shutdown is scheduled here with a
                                        // five-second delay, before the power-off commands are
                                        // sent further down, so those commands go out during that
                                        // delay.
                                        Thread.Sleep(1000);
                                        // A failure to start the optional script is ignored, so
                                        // the shutdown still goes ahead.
                                        if (File.Exists("shutdownscript.bat")) {
                                            try {
                                                System.Diagnostics.Process.Start("shutdownscript.bat", "");
                                            }
                                            catch {
                                                //CONTINUE REGARDLESS
                                            }
                                                
                                        }
                                        System.Diagnostics.Process.Start("Shutdown", "-s -t 5");
                                        break;
                                    case 0x02:
                                        // Replies 1 if the shutdown script file exists in the
                                        // current directory and 0 if not; no command reaches the
                                        // projectors because _receivedStr stays empty.
                                        if (File.Exists("shutdownscript.bat")) conn.WriteByte(1);
                                        else conn.WriteByte(0);
                                        break;
                                    case 0x04:
                                        _receivedStr = _mibeliaConfig.CmdsHDMI.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x0c:
                                        _receivedStr = _mibeliaConfig.CmdsBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x0d:
                                        _receivedStr = _mibeliaConfig.CmdsUNBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x0e:
                                        // Same as 0x01, but without the one-second pause before
                                        // the script.
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);

                                        if (File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                System.Diagnostics.Process.Start("shutdownscript.bat", "");
                                            }
                                            catch
                                            {
                                                //CONTINUE REGARDLESS
                                            }

                                        }
                                        System.Diagnostics.Process.Start("Shutdown", "-s -t 5");
                                        break;
                                    case 0x12:
                                        _receivedStr = _mibeliaConfig.CmdsIMAGEREAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x3C:
                                        _receivedStr = _mibeliaConfig.CmdsSTATUSREAD.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0x64:
                                        // Both 0x64 and 0xcc put a query text in _receivedStr only
                                        // so the length check below passes; setView then runs its
                                        // own fixed queries instead of sending that text.
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        setView = true;
                                        break;
                                    case 0xa0:
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODENORMAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0xa1:
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODEECO.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0xaa:
                                        _receivedStr = _mibeliaConfig.Cmds3DON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0xab:
                                        _receivedStr = _mibeliaConfig.Cmds3DNVIDIA.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0xac:
                                        _receivedStr = _mibeliaConfig.Cmds3DOFF.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 0xc8:
                                        // Stereo and mono opcodes send their configured commands
                                        // and answer with a fixed code per opcode: 0 here, 1 for
                                        // 0xc9, 2 for 0xca, 3 for 0xcb, and 5 to 7 for 0xcd to
                                        // 0xcf.
                                        _receivedStr = _mibeliaConfig.CmdsSTEREOREAL.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 0;
                                        break;
                                    case 0xc9:
                                        _receivedStr = _mibeliaConfig.CmdsSTEREODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 1;
                                        break;
                                    case 0xca:
                                        _receivedStr = _mibeliaConfig.CmdsMONOREAL.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 2;
                                        break;
                                    case 0xcb:
                                        _receivedStr = _mibeliaConfig.CmdsMONODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 3;
                                        break;
                                    case 0xcc:
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        setView = true;
                                        break;
                                    case 0xcd:
                                        _receivedStr = _mibeliaConfig.CmdsMONODEFAULT.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 5;
                                        break;
                                    case 0xce:
                                        _receivedStr = _mibeliaConfig.CmdsMONOPHOTO.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 6;
                                        break;
                                    case 0xcf:
                                        _receivedStr = _mibeliaConfig.CmdsMONOPRESENTATION.Aggregate((a, b) => a + " " + b);
                                        setStereo = true;
                                        answer = 7;
                                        break;
                                    case 0xfa:
                                        // The four sync opcodes map to the text commands that
                                        // processCommand handles itself instead of sending them to
                                        // projectors.
                                        _receivedStr = "3D_WAIT_FOR_SYNC";
                                        setReSync = true;
                                        break;
                                    case 0xfb:
                                        _receivedStr = "3D_PREPARE_SYNC";
                                        setReSync = true;
                                        break;
                                    case 0xfc:
                                        _receivedStr = "3D_RESYNC";
                                        setReSync = true;
                                        break;
                                    case 0xfd:
                                        _receivedStr = "3D_SYNC";
                                        setReSync = true;
                                        break;
                                    // 0xfe leaves _receivedStr empty, so nothing is sent or
                                    // answered.
                                    case 0xfe:
                                        break;
                                    // Any other byte is logged and the method returns at once, so
                                    // data still waiting on the connection is not read in this
                                    // call.
                                    default:
                                        logger.Info($"Received an invalid _receivedStr: {buffer[0]}\n");
                                        return;
                                }
                            }

                            // Only text longer than one character, or text containing "!", is
                            // processed; the empty buffer left by 0x02 or 0xfe skips all of it.
                            if ( _receivedStr.Length > 1 || _receivedStr.IndexOf("!") >= 0)
                            {
                                var answers = new List<Tuple<string, string>>();
                                if (setView)
                                {
                                    // 0xff is the reply when all four checks pass but none of the
                                    // mode rules below matches.
                                    answer = 0xff;
                                    processFunc("CTEMP?");
                                    answers = getAnswersFunc();
                                    // The port of the first answer is the reference; each check
                                    // finds that port's answer and requires every answer
                                    // containing the same text to match it exactly.
                                    var refPort = answers[0].Item1;
                                    var t6500 = answers.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("6500"));
                                    // is6500 is false when the reference projector does not report
                                    // 6500, because Find then returns null and isGood rejects a
                                    // null reference.
                                    var is6500 = isGood(answers, t6500);

                                    processFunc("BCOLR?");
                                    answers = getAnswersFunc();
                                    // Accepted blank-colour answers are those containing "5",
                                    // "OFF" or "10".
                                    var tBlank = answers.Find(s => s.Item1.Equals(refPort) &&
                                        (s.Item2.Contains("5") || s.Item2.Contains("OFF") || s.Item2.Contains("10")));
                                    var isBlank = isGood(answers, tBlank);

                                    processFunc("3D?");
                                    answers = getAnswersFunc();
                                    var t3d = answers.Find(s => s.Item1.Equals(refPort) &&
                                        (s.Item2.Contains("OFF") || s.Item2.Contains("FS")));
                                    var is3dValid = isGood(answers, t3d);

                                    processFunc("CMODE?");
                                    answers = getAnswersFunc();
                                    var tMode = answers.Find(s => s.Item1.Equals(refPort) &&
                                        (s.Item2.Contains("USR1") || s.Item2.Contains("MOV") || s.Item2.Contains("BRGT") || s.Item2.Contains("STD") ||
                                         s.Item2.Contains("PHOTO") || s.Item2.Contains("N/A")));
                                    var isModeValid = isGood(answers, tMode);

                                    var mixed = false;
                                    // A failed check means the projectors disagree or are in an
                                    // unexpected state; they are then reset with the configured
                                    // default-mode commands and the client gets 2.
                                    mixed = !(isModeValid & is6500 & isBlank & is3dValid);

                                    if (mixed)
                                    {
                                        processFunc(_mibeliaConfig.CmdsDEFAULTMODE.Aggregate((a, b) => a + " " + b));
                                        answers = getAnswersFunc();
                                        answer = 0x02;
                                    }
                                    else
                                    {
                                        // The rules run in order, and a later match overwrites an
                                        // earlier one. For example, 3D "FS" gives 0, 3D "OFF" with
                                        // mode "STD" gives 5, "OFF" with "PHOTO" gives 4, and
                                        // "OFF" with "MOV" keeps 0xff.
                                        if (t3d.Item2.Contains("FS"))
                                        {
                                            answer = 0x00;
                                            logger.Info($"ViewMode: {answer} --> Stereo.\n");
                                        }

                                        if (t3d.Item2.Contains("OFF") && tMode.Item2.Contains("STD"))
                                        {
                                            answer = 0x05;
                                            logger.Info($"ViewMode: {answer} --> Mono Dynamic (STD).\n");
                                        }

                                        if (t3d.Item2.Contains("OFF") && tMode.Item2.Contains("PHOTO"))
                                        {
                                            answer = 0x04;
                                            logger.Info($"ViewMode: {answer} --> Mono Dynamic (PHOTO).\n");
                                        }
                                    }

                                    // Exactly one reply byte goes back per view-mode request,
                                    // whichever branch set it.
                                    conn.WriteByte(answer);
                                }
                                else if (setStereo)
                                {
                                    try
                                    {
                                        // The opcode's code is sent back only after the commands
                                        // have run; an exception while sending or reading answers
                                        // sends 0 instead.
                                        processFunc(_receivedStr);
                                        answers = getAnswersFunc();
                                        conn.WriteByte(answer);
                                    }
                                    catch
                                    {
                                        conn.WriteByte(0);
                                    }
                                }
                                else if (setReSync)
                                {
                                    try
                                    {
                                        // processCommand stores the sync result as the first
                                        // answer text, which is parsed into the reply byte. For
                                        // example, a do3DSync sum of 3 is sent as 3, while a
                                        // non-numeric text or one outside 0 to 255 goes to the
                                        // catch and sends 0.
                                        processFunc(_receivedStr);
                                        answers = getAnswersFunc();
                                        var answerText = answers.First().Item2;
                                        byte answerByte = byte.Parse(answerText);
                                        logger.Info($"3DReSync {_receivedStr} --> {answerText}\n");
                                        conn.WriteByte(answerByte);
                                    }
                                    catch
                                    {
                                        conn.WriteByte(0);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Plain commands get no reply to the client; only failures
                                        // are logged.
                                        processFunc(_receivedStr);
                                        answers = getAnswersFunc();
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Info($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {e.Message}\n");
                                    }
                                }
                            }
                        }

                        // Cleared after every chunk, so each read is handled as a whole request on
                        // its own.
                        _receivedStr = "";
                    }
                    else
                        conn.EndConnection();
                }
            }

            public override void OnDropConnection(TCPConnectionState conn)
            {
            }
        }

        /// <summary>
        /// Builds the connection list from CommunicationMethod: 6 uses autodetected serial ports, 7
        /// uses one TCP connection per configured projector IP, and any other value leaves the list
        /// empty. The TCP server is created in every case but not started; StartTCPServer does
        /// that.
        /// </summary>
        public MIBELIAToViewsonic(MIBELIAConfiguration mibeliaConfig, LogBase.Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;
            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 6:

                    logger.Info("Initializing the communication to VRWall projectors ...\n");
                    // A copy of the configured port list, so later edits in
                    // UpdateViewsonicPortList leave the configuration's list unchanged.
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info("\tCommunicationMethod = 6 --> using autodetected projector port(s): ",
                        _currentBeamerSerialPorts);
                    setupConnections();
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                    _syncOnBarriers = true;

                    break;
                case 7:

                    logger.Info("Initiate the IP communication with the VRWall V3 projectors...\n");
                    _connections = new List<MIBELIAViewsonicConnection>();
                    foreach (var beamerIP in mibeliaConfig.BeamerIPs)
                    {
                        // TCP connections use the configured projector port and read timeout; with
                        // KeepAlive 1 each one is opened at once below.
                        var conn = new MIBELIAViewsonicConnection(logger, _mibeliaConfig.BeamerTCPPort, beamerIP, _mibeliaConfig.ReadTimeout, true);
                        conn.ViewsonicCMDs = _mibeliaConfig.ViewsonicCMDs;
                        _connections.Add(conn);

                        //this way, we can make sure that communication works right away 
                        if (1 == _mibeliaConfig.KeepAlive)
                            conn.Open();
                    }

                    _syncOnBarriers = true;
                    logger.Info($"The initialisation of the communication to the VRWall is completed.\n");
                    break;
                default:
                    logger.Info($"The projector communication module is disabled.\n");
                    break;
            }

            // processCommand and getAnswers are handed to the server as callbacks, and the
            // handler's static configuration is set afterwards.
            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, _mibeliaConfig.LocalIP, _mibeliaConfig.LocalPort, 100, processCommand, getAnswers, null, logger);
            _tcpHandler.SetMIBELIAConfig(_mibeliaConfig);
        }

        /// <summary>
        /// This count is also the number of entries that selection collections must have.
        /// </summary>
        public int GetNumConnections()
        {
            return _connections.Count;
        }

        /// <summary>
        /// Starts listening and returns whatever TcpServer.Start reports.
        /// </summary>
        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        /// <summary>
        /// Aborts the workers of the last command, then closes every connection; the finalizer
        /// calls this too.
        /// </summary>
        public void Stop()
        {
            foreach (var entry in threadList)
                entry.Abort();

            foreach (var conn in _connections)
                conn.Close();
        }

        ~MIBELIAToViewsonic()
        {
            Stop();
        }

        /// <summary>
        /// Brings the serial connection list in line with a new set of detected ports. Connections
        /// for ports no longer present are closed and removed, and each new port gets a connection
        /// that is opened at once and appended. For example, current [COM3, COM4] and new [COM4,
        /// COM5] closes COM3 and opens COM5, leaving COM4's connection untouched. The index of
        /// every later connection shifts when one is removed.
        /// </summary>
        public void UpdateViewsonicPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info($"Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info($"\t --> new autodetected projector port(s): ", newPortList);

                // Except also drops duplicates, so a port listed twice is handled only once.
                var disConnectedPorts = _currentBeamerSerialPorts.Except(newPortList).ToList();

                foreach (var port in disConnectedPorts)
                {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);
                    var index = -1;

                    // When several connections share a port, the last match is the one removed.
                    for (var index2 = 0; index2 < _connections.Count; index2++)
                        if (_connections[index2].port == port)
                            index = index2;

                    // A port without a connection is still dropped from the port list.
                    if (index < 0) continue;
                    _connections[index].Close();
                    _connections.Remove(_connections[index]);
                }

                var connectedPorts = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (var port in connectedPorts)
                {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    var conn = new MIBELIAViewsonicConnection(logger, port, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8,
                        StopBits.One) { ViewsonicCMDs = _mibeliaConfig.ViewsonicCMDs };

                    // Unlike setupConnections, new connections are opened right away, while
                    // _locker is still held.
                    conn.Open();
                    _connections.Add(conn);
                }

                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens every connection in list order.
        /// </summary>
        public void Connect()
        {
            foreach (var conn in _connections)
                conn.Open();
        }

        /// <summary>
        /// Same effect as Stop: aborts the last command's workers, then closes all connections.
        /// </summary>
        public void Disconnect()
        {
            if (threadList.Count > 0)
                foreach (var entry in threadList)
                    entry.Abort();
            foreach (var conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Strips CR and LF from both ends, and returns an empty string for null or empty input;
        /// for example, "PWR?\r\n" becomes "PWR?".
        /// </summary>
        private string TrimNewLine(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            s = s.Trim('\r', '\n');
            return s;
        }

        /// <summary>
        /// Returns the CR/LF-trimmed text from TrimNewLine, with null or empty input mapped to an
        /// empty string.
        /// </summary>
        private string TrimAnswer(string s)
        {
            s = TrimNewLine(s);

            if (string.IsNullOrEmpty(s))
                return string.Empty;

            s = s.TrimEnd('\r', '\n');
            return s;
        }

        /// <summary>
        /// Runs one thread's share of a command. The sequence is split on single spaces, and each
        /// non-empty token is sent to this connection in order, with CommandDelay milliseconds
        /// between tokens. For "A B C" that is A, delay, B, delay, C. Any exception ends the
        /// sequence silently, so the remaining tokens are not sent.
        /// </summary>
        private void processCommandSequenceSingle(MIBELIAViewsonicConnection conn, string commandSequence)
        {
            if (conn == null || string.IsNullOrEmpty(commandSequence))
                return;

            try
            {
                const char delimiter = ' ';
                var commands = commandSequence.Split(delimiter);

                for (var i = 0; i < commands.Length; i++)
                {
                    if (!string.IsNullOrEmpty(commands[i]))
                    {
                        processSingleCommandSingleConnection(conn, commands[i]);

                        // The delay is skipped only after the last token by position, so a
                        // trailing space such as "A " still adds one delay after A, while the
                        // empty tokens from double spaces get neither a send nor a delay.
                        if (i < commands.Length - 1)
                        {
                            Thread.Sleep(_mibeliaConfig.CommandDelay);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only for a six-byte response whose first byte is 0, the same shape that
        /// mapByteResponseToString reports as not available.
        /// </summary>
        private bool checkNotAvailable(byte[] answer)
        {
            if (answer == null)
                return false;

            if (answer.Length == 6 && answer[0] == 0x00)
                return true;

            return false;
        }

        /// <summary>
        /// Turns a raw response into text, using the caller's table for nine-byte responses, whose
        /// byte at index 7 holds the value. Null input gives "ERR (general)" and empty input "ERR
        /// (timeout)". Six-byte responses starting with 0 or 1 give the not-available and
        /// invalid-command texts, and a nine-byte value missing from the table gives "ERR (unknown
        /// error)". Any other length returns an empty string.
        /// </summary>
        private string mapByteResponseToString(byte[] response, Dictionary<byte, string> responseTable)
        {
            var answerString = string.Empty;

            if (response == null || responseTable == null)
                return "ERR (general)";

            if (response.Length == 0)
                return "ERR (timeout)";

            if (response.Length == 6 && response[0] == 0x00) //not available in this mode
                return "N/A (unavailable)";

            if (response.Length == 6 && response[0] == 0x01) //invalid command
                return "ERR (invalid command)";

            if (response.Length == 9)
            {
                string value;
                // With the CTEMP? table, for example, a nine-byte response with 0x01 at index 7
                // gives "6500".
                answerString = responseTable.TryGetValue(response[7], out value) ? responseTable[response[7]] : "ERR (unknown error)";
            }

            return answerString;
        }

        /// <summary>
        /// Numeric variant used for the integer queries: the value starts at byte index 7, and its
        /// width follows from the response length. Null input, or a length that matches no rule,
        /// keeps "ERR (timeout)", which the retry loop treats as a timeout.
        /// </summary>
        private string mapByteResponseToString(byte[] response)
        {
            var answerString = "ERR (timeout)";

            if (response == null)
                return answerString;

            if (response.Length == 6 && response[0] == 0x00) //not available in this mode
                return "N/A";

            if (response.Length == 6 && response[0] == 0x01) //invalid command
                return "ERR (invalid command)";

            if (response.Length == 6 && response[0] == 0x03) //no answer requested
                return "OK";

            // Nine bytes hold one unsigned byte; for example, 0x32 gives "50".
            if (response.Length == 9)
                answerString = response[7].ToString();

            // Ten bytes: bytes 7 and 8 are read as a signed 16-bit value in machine byte order. On
            // a little-endian machine, 0x2C, 0x01 gives 300 and 0xFF, 0xFF gives -1.
            if (response.Length == 10)
            {
                var bytes = new byte[2];
                bytes[0] = response[7];
                bytes[1] = response[8];
                answerString = BitConverter.ToInt16(bytes, 0).ToString();
            }

            // Twelve bytes: bytes 7 to 10 form an unsigned 32-bit value, low byte first on a
            // little-endian machine.
            if (response.Length == 12)
            {
                var bytes = new byte[4];
                bytes[3] = response[10];
                bytes[2] = response[9];
                bytes[1] = response[8];
                bytes[0] = response[7];
                answerString = BitConverter.ToUInt32(bytes, 0).ToString();
            }

            //Specific handling for int/10
            if (response.Length == 16)
            {
                // Sixteen bytes: bytes 7 to 9 form the value, because byte 10 is overwritten with
                // zero below, and the result is divided by 10. For example, 0xE5, 0x00, 0x00 gives
                // 229 and the text "22.9", with the decimal separator taken from the current
                // culture.
                var bytes = new byte[4];
                bytes[3] = response[10];
                bytes[2] = response[9];
                bytes[1] = response[8];
                bytes[0] = response[7];
                bytes[3] = 0x00;
                var intVal = BitConverter.ToUInt32(bytes, 0);
                var floatVal = intVal / 10.0f;
                answerString = floatVal.ToString();
            }

            return answerString;
        }

        /// <summary>
        /// Sends one command to one projector and records its answer. The configured ViewsonicCMDs
        /// table converts the command text to bytes, which are written out; for query commands the
        /// reply is read and mapped to text through that query's table, and power on and off are
        /// confirmed with a follow-up PWR? query. Timeouts and unknown values cause a reconnect
        /// and, within Repetitions attempts, a resend. Once the connection is open, the (port,
        /// answer) pair is added in the finally block, so it is recorded even when sending throws.
        /// </summary>
        private void processSingleCommandSingleConnection(MIBELIAViewsonicConnection conn, string command)
        {
            if (conn == null || string.IsNullOrEmpty(command))
                return;

            var data = new byte[1];
            var answerString = "NO DATA";
            var logString = string.Empty;

            //make the connection if not already opened
            if (!conn.IsConnected())
                try { conn.Open(); } catch (Exception e) { logger.Error($"Cannot open {conn.port}: ", e.Message + "\n"); }

            // An unreachable projector still passes both barriers, so the other threads are not
            // left waiting; it adds no answer.
            if (!conn.IsConnected())
            {
                logString += "(Failed to connect to " + conn.Peer + ")";
                if (_syncOnBarriers) { _barrierStart.SignalAndWait(); _barrierEnd.SignalAndWait(); }
            }

            else
            {
                try
                {
                    // A null result means the table does not know the command, and nothing is
                    // written; the finally block still records "NO DATA" for this port.
                    var bytes = _mibeliaConfig.ViewsonicCMDs.ToHexCommand(command);

                    if (bytes == null)
                        return;

                    logString += $"\t{conn.port}: {command} ({BitConverter.ToString(bytes)}) --> ";

                    // All threads meet here, so every selected projector gets the command at about
                    // the same moment.
                    if (_syncOnBarriers) _barrierStart.SignalAndWait();

                    // Counts failed attempts. With Repetitions 3, the command is written at most
                    // three times; with Repetitions 0 or 1, it is written once.
                    var repetitionCounter = 0;

                    do
                    {
                        conn.Write(bytes);

                        switch (command)
                        {
                            case "PWR_ON":
                                // The first reply to the power command is read and discarded;
                                // after 500 ms, PWR? is sent, and its status byte decides the
                                // answer through the table below.
                                conn.Read();

                                Thread.Sleep(500);
                                //Query Power Status
                                conn.Write("PWR?");
                                data = conn.Read();

                                var PWRONAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "ERR"},
                                    {0x01, "ON"},
                                    {0x02, "ON"},
                                    {0x03, "ERR"}
                                };

                                answerString = mapByteResponseToString(data, PWRONAnswerMap);
                                break;
                            case "PWR_OFF":
                                conn.Read();

                                //Query Power Status
                                conn.Write("PWR?");
                                Thread.Sleep(100);
                                data = conn.Read();

                                var PWROFFAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "ERR"},
                                    {0x02, "ERR"},
                                    {0x03, "OFF"}
                                };

                                answerString = mapByteResponseToString(data, PWROFFAnswerMap);
                                break;
                            case "PWR?":
                                data = conn.Read();

                                var PWRAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "ON"},
                                    {0x02, "Warm up"},
                                    {0x03, "Cool down"}
                                };

                                answerString = mapByteResponseToString(data, PWRAnswerMap);
                                break;
                            case "LAMP?":
                                data = conn.Read();

                                var LAMPAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "NRM"},
                                    {0x01, "ECO"},
                                    {0x02, "DYN"},
                                    {0x04, "20"},
                                    {0x05, "40"},
                                    {0x06, "60"},
                                    {0x07, "80"},
                                    {0x08, "100"},
                                };

                                answerString = mapByteResponseToString(data, LAMPAnswerMap);
                                break;
                            case "CMODE?":
                                data = conn.Read();

                                var CMODEAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "BRGT"},
                                    {0x01, "MOV"},
                                    {0x04, "STD"},
                                    {0x13, "PHOTO"},
                                    {0x14, "PRST"},
                                    {0x18, "USR1"},
                                    {0x19, "USR2"}
                                };

                                answerString = mapByteResponseToString(data, CMODEAnswerMap);
                                break;
                            case "CTEMP?":
                                data = conn.Read();

                                var CTEMPAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "5600"},
                                    {0x01, "6500"},
                                    {0x04, "9000"}
                                };

                                answerString = mapByteResponseToString(data, CTEMPAnswerMap);
                                break;
                            case "3D?":
                                data = conn.Read();

                                var THREEDAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "AUTO"},
                                    {0x02, "FS"},
                                    {0x03, "FP"},
                                    {0x04, "TB"},
                                    {0x05, "SBS"}
                                };

                                answerString = mapByteResponseToString(data, THREEDAnswerMap);
                                break;
                            case "LOGO?":
                                data = conn.Read();

                                var LOGOAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "BLACK"},
                                    {0x01, "BLUE"},
                                    {0x02, "VIEWS"}
                                };

                                answerString = mapByteResponseToString(data, LOGOAnswerMap);
                                break;
                            case "FAN?":
                                data = conn.Read();

                                var FANAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "LOW"},
                                    {0x01, "HIGH"}
                                };

                                answerString = mapByteResponseToString(data, FANAnswerMap);
                                break;
                            case "POS?":
                                data = conn.Read();

                                var POSAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "FRONT"},
                                    {0x01, "BACK"},
                                    {0x02, "CBACK"},
                                    {0x03, "CFRONT"}
                                };

                                answerString = mapByteResponseToString(data, POSAnswerMap);
                                break;
                            case "ASPECT?":
                                data = conn.Read();

                                var ASPECTAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "AUTO"},
                                    {0x02, "4_3"},
                                    {0x03, "16_9"},
                                    {0x04, "16_10"},
                                    {0x09, "NAT"},
                                    {0x0a, "21_9"}
                                };

                                answerString = mapByteResponseToString(data, ASPECTAnswerMap);
                                break;
                            case "SRC?":
                                data = conn.Read();

                                var SRCAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "COMP"},
                                    {0x03, "HDMI1"},
                                    {0x05, "CVID"},
                                    {0x06, "SVID"},
                                    {0x07, "HDMI2"},
                                    {0x0c, "LAN"}
                                };

                                answerString = mapByteResponseToString(data, SRCAnswerMap);
                                break;
                            case "LANG?":
                                data = conn.Read();

                                var LANGAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "EN"},
                                    {0x01, "FR"},
                                    {0x02, "DE"},
                                    {0x03, "IT"},
                                    {0x04, "ES"}
                                };

                                answerString = mapByteResponseToString(data, LANGAnswerMap);
                                break;
                            case "HDMI?":
                                data = conn.Read();

                                var HDMIAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "RGB"},
                                    {0x01, "YUV"},
                                    {0x02, "AUTO"}
                                };

                                answerString = mapByteResponseToString(data, HDMIAnswerMap);
                                break;
                            case "HDMIR?":
                                data = conn.Read();

                                var HDMIRAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "FULL"},
                                    {0x01, "NRM"},
                                    {0x02, "AUTO"}
                                };

                                answerString = mapByteResponseToString(data, HDMIRAnswerMap);
                                break;
                            case "BCOLR?":
                                data = conn.Read();

                                var BCOLRAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "1"},
                                    {0x02, "2"},
                                    {0x03, "3"},
                                    {0x04, "4"},
                                    {0x05, "5"},
                                    {0x06, "6"},
                                    {0x07, "7"},
                                    {0x08, "8"},
                                    {0x09, "9"},
                                    {0x0a, "10"}
                                };

                                answerString = mapByteResponseToString(data, BCOLRAnswerMap);
                                break;
                            case "REM?":
                                data = conn.Read();

                                var REMAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "1"},
                                    {0x01, "2"},
                                    {0x02, "3"},
                                    {0x03, "4"},
                                    {0x04, "5"},
                                    {0x05, "6"},
                                    {0x06, "7"},
                                    {0x07, "8"}
                                };

                                answerString = mapByteResponseToString(data, REMAnswerMap);
                                break;
                            case "OVSCN?":
                                data = conn.Read();

                                var OVSCNAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "1"},
                                    {0x02, "2"},
                                    {0x03, "3"},
                                    {0x04, "4"},
                                    {0x05, "5"}
                                };

                                answerString = mapByteResponseToString(data, OVSCNAnswerMap);
                                break;
                            case "GAMMA?":
                                data = conn.Read();

                                var GAMMAAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "18"},
                                    {0x01, "20"},
                                    {0x02, "22"},
                                    {0x03, "235"},
                                    {0x04, "25"},
                                    {0x05, "SRGB"},
                                    {0x06, "CUB"}
                                };

                                answerString = mapByteResponseToString(data, GAMMAAnswerMap);
                                break;
                            case "AUDIO?":
                                data = conn.Read();

                                var AUDIOAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x01, "SPK"},
                                    {0x04, "MOV"},
                                    {0x05, "MUS"}
                                };

                                answerString = mapByteResponseToString(data, AUDIOAnswerMap);
                                break;
                            case "HDR?":
                                data = conn.Read();

                                var HDRAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "AUTO"},
                                    {0x01, "SDR"}
                                };

                                answerString = mapByteResponseToString(data, HDRAnswerMap);
                                break;
                            case "EOTF?":
                                data = conn.Read();

                                var EOTFAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "LOW"},
                                    {0x01, "MID"},
                                    {0x02, "HIGH"}
                                };

                                answerString = mapByteResponseToString(data, EOTFAnswerMap);
                                break;
                            //OFF / ON values
                            case "BLANK?":
                            case "3D_SWAP?":
                            case "FREEZE?":
                            case "MSG?":
                            case "SEARCH?":
                            case "MUTE?":
                            case "CEC?":
                            case "M360?":
                                data = conn.Read();

                                var blankAnswerMap = new Dictionary<byte, string>
                                {
                                    {0x00, "OFF"},
                                    {0x01, "ON"}
                                };

                                answerString = mapByteResponseToString(data, blankAnswerMap);
                                break;
                            //int/float values
                            case "HPOS?":
                            case "VPOS?":
                            case "VOL?":
                            case "KEYST_H?":
                            case "KEYST_V?":
                            case "CONT?":
                            case "BRGT?":
                            case "RED?":
                            case "GREEN?":
                            case "BLUE?":
                            case "RED_S?":
                            case "GREEN_S?":
                            case "BLUE_S?":
                            case "HUE?":
                            case "GAIN?":
                            case "SAT?":
                            case "SHARP?":
                                data = conn.Read();
                                answerString = mapByteResponseToString(data);
                                break;
                            // Commands that are not listed queries get no read; data is set to a
                            // one-byte array so that the empty-reply reconnect below does not
                            // fire, and the answer is "OK (N/A)".
                            default:
                                data = new byte[1];
                                answerString = "OK (N/A)";
                                break;
                        }

                        // A reconnect, with 200 ms plus RepetitionDelay of waiting, happens on a
                        // timeout, an unknown table value or an empty reply; the loop itself
                        // repeats only for the timeout and unknown texts.
                        if (answerString.Contains("timeout") || answerString.Contains("unknown") || data.Length == 0)
                        {
                            logString += " ~";
                            repetitionCounter++;
                            conn.Close();
                            Thread.Sleep(200);
                            conn.Open();
                            Thread.Sleep(_mibeliaConfig.RepetitionDelay);
                        }
                    } while (repetitionCounter < _mibeliaConfig.Repetitions &&
                             (answerString.Contains("timeout") || answerString.Contains("unknown")));
                }
                catch (Exception e)
                {
                    logString += $"\tException: {e.Message}";
                }
                finally
                {
                    // The shared lock is needed because all worker threads add to the same
                    // _answers list at the same time.
                    lock (_locker)
                    {
                        var tempTuple = new Tuple<string, string>(conn.port, answerString);
                        _answers.Add(tempTuple);
                    }

                    // With KeepAlive 0, the connection is closed after every command and reopened
                    // by the next call at the top of this method.
                    if (_mibeliaConfig.KeepAlive == 0)
                        conn.Close();
                }

                logString += " (" + answerString + ")";

                if (data.Length != 0)
                    logString += " (" + BitConverter.ToString(data) + ")";

                logString += "\n";
                logger.Info(logString);

                // Second meeting point: no thread starts its next command until every thread has
                // logged this one.
                if (_syncOnBarriers) _barrierEnd.SignalAndWait();
            }
        }

        /// <summary>
        /// Runs a file hidden if it exists and waits for it in one-second steps. The loop makes at
        /// most 31 waits, about 31 seconds, after which a process that is still running is killed.
        /// </summary>
        private void StartProcess(string fn, string args)
        {
            if (File.Exists(fn))
            {
                var proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = fn;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                proc.Start();

                var counter = 0;

                while (false == proc.WaitForExit(1000) && counter < 30)
                    counter++;

                if (!proc.HasExited)
                    proc.Kill();
                proc.Close();
            }
        }

        /// <summary>
        /// (port, answer) pairs from the latest command, filled by the worker threads and read
        /// through getAnswers; cleared at the start of each processCommand and
        /// processCommandInternal call.
        /// </summary>
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        /// <summary>
        /// Reported as text by the getviewmode commands; starts at -1.
        /// </summary>
        private sbyte _viewMode = -1;

        /// <summary>
        /// Sends a command sequence to each selected connection on its own thread and waits for all
        /// of them. selectedConnections[i] refers to _connections[i], so it must hold at least as
        /// many entries as there are connections. The barriers are sized to the number selected;
        /// for example, three connections with selection [true, false, true] give two threads and
        /// barriers of two participants.
        /// </summary>
        private void processCommandInternal(string command, ObservableCollection<bool> selectedConnections)
        {
            lock (_locker)
            {
                _answers.Clear();
            }

            var activeConnections = 0;

            for (var i = 0; i < _connections.Count; i++)
                if (selectedConnections[i])
                    activeConnections++;

            // With nothing selected, no barriers or threads are created and _answers stays empty.
            if (activeConnections == 0)
                return;

            logger.Info($"Processing command: {command}\n");

            // The static thread list is replaced, so Stop only reaches the threads of the most
            // recent command.
            threadList = new List<Thread>();
            _barrierStart = new Barrier(activeConnections);
            _barrierEnd = new Barrier(activeConnections);
            var threadIndex = 0;

            for (var i = 0; i < _connections.Count; i++)
                if (selectedConnections[i])
                {
                    var conn = _connections[i];

                    try
                    {
                        // conn is a fresh variable in each iteration, so each lambda keeps its own
                        // connection.
                        var t = new Thread(() => processCommandSequenceSingle(conn, command));
                        threadList.Add(t);
                        threadList[threadIndex].Start();
                        threadIndex++;
                    }
                    catch (Exception e)
                    {
                        logger.Error($"FAILED with ");
                        logger.Error($"{conn.port}: Exception: {e.Message}\n");
                    }
                }

            // Returns only when every worker has finished its whole sequence.
            foreach (var entry in threadList)
                entry.Join();
        }

        /// <summary>
        /// Four bytes in machine byte order, written as one word of the controller message.
        /// </summary>
        private static byte[] UIntToBytes(uint value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Four-byte float in machine byte order, used for the colour components.
        /// </summary>
        private static byte[] FloatToBytes(float value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Performs a full 3D resync with the help of a stereo controller reached over TCP. It
        /// sends a configuration message, runs the wait-for-signal, stability and brightness-based
        /// swap steps, then sends a closing message before disconnecting. The result is the sum of
        /// the three step results; for example, 1 + 1 + 1 gives 3, and a failed brightness reading
        /// contributes 0.
        /// </summary>
        private int do3DSync(ObservableCollection<bool> selectedConnections)
        {
            // using disposes the client at the end of the method, including when a step throws.
            using var tcpClient = new TcpClient();
            tcpClient.Connect(_mibeliaConfig.StereoControllerIP, _mibeliaConfig.StereoControllerPort);
            var stream = tcpClient.GetStream();

            var color_neutral = new[] {0f, 0f, 0f, 1f};
            var color_3dsync = new[] {1f, 1f, 1f, 1f};

            //this is a NVIDIA StereoController message to change the configuration, first 3 floats are the neutral color with the last one as alpha
            stream.Write(UIntToBytes(2), 0, 4);
            stream.Write(UIntToBytes(5), 0, 4);
            stream.Write(UIntToBytes(53), 0, 4);
            stream.Write(UIntToBytes(2), 0, 4);

            for (var i = 0; i < 4; i++)
            {
                var rgba = FloatToBytes(color_neutral[i]);
                stream.Write(rgba, 0, 4);
            }

            for (var i = 0; i < 4; i++)
                stream.Write(FloatToBytes(color_3dsync[i]), 0, 4);

            // Fixed pauses of 3.5 s and 0.5 s separate the three steps.
            var answ = -1;
            answ = waitFor3DSync();
            Thread.Sleep(3500);
            answ += prepare3DSync();
            Thread.Sleep(500);
            answ += doLS8313DResync(selectedConnections);

            // After the steps, the neutral colour values and closing words are sent before the
            // connection closes.
            stream.Write(UIntToBytes(53), 0, 4);
            stream.Write(UIntToBytes(0), 0, 4);

            for (var i = 0; i < 4; i++)
            {
                var rgba = FloatToBytes(color_neutral[i]);
                stream.Write(rgba, 0, 4);
            }

            stream.Write(UIntToBytes(2), 0, 4);
            stream.Write(UIntToBytes(1), 0, 4);
            tcpClient.Close();

            return answ;
        }

        /// <summary>
        /// Times the AVR sync-signal query and logs its result with the Seconds component of the
        /// elapsed time.
        /// </summary>
        private int waitFor3DSync()
        {
            var start = DateTime.Now;
            var answ = waitFor3DSyncignal();
            var duration = DateTime.Now - start;
            logger.Info($"3DSync (wait for sync signal): result {answ}, Time {duration.Seconds}s.\n");
            return answ;
        }

        /// <summary>
        /// Same timing and logging, wrapped around the AVR stability query.
        /// </summary>
        private int prepare3DSync()
        {
            var start = DateTime.Now;
            var answ = waitFor3DStability();
            var duration = DateTime.Now - start;
            logger.Info($"3DSync (wait for stable signal): result {answ}, Time {duration.Seconds}s.\n");
            return answ;
        }

        /// <summary>
        /// Switches 3D swap off on all selected projectors and reads one brightness value per
        /// connection from the AVR. It then switches swap back on only for the selected projectors
        /// at or below Threshold. For brightness [120, 40], Threshold 100 and both selected, only
        /// the second gets 3D_SWAP_ON. Returns 1 when brightness was read and 0 when the reading
        /// came back empty, in which case swap stays off.
        /// </summary>
        private int doLS8313DResync(ObservableCollection<bool> selectedConnections)
        {
            var answ = 0;
            // A copy of the selection, so deselecting bright projectors does not change the
            // caller's collection.
            var observableCollection = new ObservableCollection<bool>();

            for (var i = 0; i < selectedConnections.Count; i++)
                observableCollection.Add(selectedConnections[i]);

            processCommandInternal("3D_SWAP_OFF", selectedConnections);
            _answers.Clear();

            // The array needs at least one entry per connection, since the loop below indexes it
            // by connection position.
            _3dBrightness = avrGet3DBrightness();

            if (_3dBrightness.Length != 0)
            {
                var brightnessLog = "Measured brightness: ";

                for (var i = 0; i < _connections.Count; i++)
                {
                    brightnessLog += $"{_3dBrightness[i]} ";

                    if (_3dBrightness[i] > _mibeliaConfig.Threshold && selectedConnections[i])
                        observableCollection[i] = false;
                }

                logger.Info(brightnessLog);
                logger.Info("\n");
                processCommandInternal("3D_SWAP_ON", observableCollection);
                _answers.Clear();
                answ = 1;
            }
            else
                logger.Error("Error while measuring brightness. Check light meter!\n");

            return answ;
        }

        /// <summary>
        /// Entry point for one command to the selected projectors. It clears _answers and returns
        /// early when nothing is selected or the command is empty after trimming CR/LF. The sync
        /// and view-mode commands are handled here with a single answer under port "0"; everything
        /// else goes to the projectors through processCommandInternal.
        /// </summary>
        public void processCommand(string command,
            ObservableCollection<bool> selectedConnections)
        {
            lock (_locker)
            {
                _answers.Clear();
            }

            var activeConnections = 0;

            for (var i = 0; i < _connections.Count; i++)
                if (selectedConnections[i])
                    activeConnections++;

            if (activeConnections == 0)
                return;

            // Trimming lets commands that arrive with line endings match the case labels below.
            command = TrimNewLine(command);
            if (string.IsNullOrEmpty(command))
                return;

            logger.Info($"Received command: {command}\n");

            var data = string.Empty;
            switch (command)
            {
                case "3D_WAIT_FOR_SYNC":
                    data = waitFor3DSync().ToString();
                    // Special commands put their result under port "0", and the handler's resync
                    // branch reads it as the first answer.
                    var tempTuple = new Tuple<string, string>("0", data);
                    _answers.Add(tempTuple);
                    break;
                case "3D_PREPARE_SYNC":
                    data = prepare3DSync().ToString();
                    tempTuple = new Tuple<string, string>("0", data);
                    _answers.Add(tempTuple);
                    break;
                // Only these listed spellings are accepted, because string switch matching is case
                // sensitive.
                case "3d_resync":
                case "3D_RESYNC":
                case "3drs":
                case "3DRS":
                    tempTuple = new Tuple<string, string>("0", doLS8313DResync(selectedConnections).ToString());
                    _answers.Add(tempTuple);
                    break;
                case "3D_SYNC":
                    tempTuple = new Tuple<string, string>("0", do3DSync(selectedConnections).ToString());
                    _answers.Add(tempTuple);
                    break;
                case "getviewmode":
                case "getViewMode":
                case "GetViewMode":
                case "GETVIEWMODE":
                    tempTuple = new Tuple<string, string>("0", _viewMode.ToString());
                    _answers.Add(tempTuple);
                    break;
                // processCommandInternal clears _answers again before sending.
                default:
                    processCommandInternal(command, selectedConnections);
                    break;
            }
        }

        /// <summary>
        /// Selects every connection and forwards to the two-argument overload; does nothing when
        /// there are no connections.
        /// </summary>
        public void processCommand(string command)
        {
            if (_connections.Count == 0)
                return;

            var tempObservable = new ObservableCollection<bool>();

            for (var i = 0; i < _connections.Count; i++) tempObservable.Add(true);

            if (tempObservable.Count > 0)
                processCommand(command, tempObservable);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so its contents change when the next command
        /// runs.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }

        /// <summary>
        /// Runs the AVR sync-signal command on a separate thread, waits for it, and parses the
        /// first AVR answer as an int. With no answers the result is 0; a parse failure is logged
        /// and also gives 0.
        /// </summary>
        private int waitFor3DSyncignal()
        {
            var answer = 0;
            Thread thread = null;
            try
            {
                thread = new Thread(() => MibeliaToAVR.processCommand("3DSYNCSIGNAL\r\n"));
                thread.Start();
                thread.Join();
                
                var threadAnswers = MibeliaToAVR.getAnswers();

                if (threadAnswers.Count > 0)
                {
                    var strAnswer = threadAnswers[0].Item2;
                    answer = int.Parse(strAnswer);
                }
            }
            catch
            {
                logger.Error("Error checking 3D sync signal: check AVR configuration!\n");
            }

            return answer;
        }

        /// <summary>
        /// Same pattern as waitFor3DSyncignal, but for the AVR stability command.
        /// </summary>
        private int waitFor3DStability()
        {
            var answer = 0;
            Thread thread = null;
            try
            {
                thread = new Thread(() => MibeliaToAVR.processCommand("3DSTABILITY\r\n"));
                thread.Start();
                thread.Join();
                
                var threadAnswers = MibeliaToAVR.getAnswers();

                if (threadAnswers.Count > 0)
                {
                    var strAnswer = threadAnswers[0].Item2;
                    answer = int.Parse(strAnswer);
                }
            }
            catch
            {
                logger.Error("Error in 3dsync: check AVR configuration!\n");
            }

            return answer;
        }

        /// <summary>
        /// Asks the AVR for average values and parses its first answer as space-separated integers;
        /// for example, "120 40" gives [120, 40]. No AVR or no answer gives an empty array, and a
        /// non-numeric value makes int.Parse throw to the caller.
        /// </summary>
        private int[] avrGet3DBrightness()
        {
            var res = new int[0];

            if (MibeliaToAVR == null)
                return res;
            Thread thread = null;
            
            thread = new Thread(() => MibeliaToAVR.processCommand("get avgvalues\r\n"));
            thread.Start();
            thread.Join();

            var threadAnswers = MibeliaToAVR.getAnswers();

            if (threadAnswers.Count > 0)
            {
                var strValues = threadAnswers[0].Item2;
                var valStr = strValues.Split(' ');
                res = new int[valStr.Length];

                for (var i = 0; i < res.Length; i++)
                    res[i] = int.Parse(valStr[i]);
            }

            return res;
        }
    }
}
