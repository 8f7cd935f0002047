/*
 * Drives a set of serial projector connections from text commands received over TCP. The
 * constructor builds connections only for communication methods 4 (ports from the config) and 5
 * (autodetected ports), and gives processCommand and getAnswers to a TcpServer. processCommand
 * starts one thread per connection, and each thread sends the space-separated tokens in turn. With
 * barrier sync on, all ports send each token together and wait for one another before the next
 * token. Every reply is stored as a (port, answer) pair in a shared list that getAnswers returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Management;
using mibelia.ViewModels;
using WPFApplication = System.Windows.Application;
using Snake;
using Snakes.ImageHandling;
using WPoint = System.Windows.Point;
using System.Runtime.Remoting;
using System.Windows.Controls;

namespace mibelia;

public partial class MIBELIAToCyrotix
{
    private int _communicationMethod;
    private List<string> _currentBeamerSerialPorts;
    private int _portSpeed;
    private int _timeout;
    /// <summary>
    /// Static, so one lock is shared by every instance. It guards _connections,
    /// _currentBeamerSerialPorts and _answers.
    /// </summary>
    private static readonly object _locker = new object();
    private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();
    /// <summary>
    /// Both barriers are recreated for each command with one participant per connection. The start
    /// barrier lines up the send of each token, and the end barrier stops a fast port from moving
    /// on to its next token early.
    /// </summary>
    private static Barrier _barrierStart;
    private static Barrier _barrierEnd;

    private LogBase.Logger logger;
    /// <summary>
    /// Static; holds the worker threads of the latest command, which Stop and Disconnect abort.
    /// </summary>
    private static List<Thread> threadList = new List<Thread>();

    /* TCP connection */
    private string _localIP;
    private int _localTCPPort;

    private TcpServer _tcpServer;


    /* Projection Stuff*/
    private bool _syncOnBarriers = false;
    /// <summary>
    /// Holds the (port, answer) pairs of the latest command; processCommand clears it at its start.
    /// </summary>
    private List<Tuple<string, string>> _answers = new List<Tuple<string,string>>();


    public MIBELIAToCyrotix(MIBELIAConfiguration mibeliaConfig, LogBase.Logger extlogger)
    {
        logger = extlogger;
        _portSpeed = mibeliaConfig.SerialSpeed;
        _timeout = mibeliaConfig.SerialTimeout;
        _communicationMethod = mibeliaConfig.CommunicationMethod;
        _localIP = mibeliaConfig.LocalIP;
        _localTCPPort = mibeliaConfig.LocalPort;
        _mibeliaConfig = mibeliaConfig;

    // Only methods 4 and 5 create connections and turn on barrier sync. Any other value leaves
    // _connections empty, so commands start no threads.
    switch (_communicationMethod)
        {
            case 4:
            case 5:
                logger.Info("Initializing the communication to VRWall projectors ...\n"); 
                if (_communicationMethod == 4)
                {
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.BeamerSerialPorts);
                    logger.Info("\tCommunicationMethod = 4 --> using projector port(s) from config file: ", _currentBeamerSerialPorts);
                    setupConnections();
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n"); 
                }
                else
                {
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info("\tCyrotixCommunication Method = 2 --> using autodetected projector port(s): ", _currentBeamerSerialPorts);
                    setupConnections();
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n"); 
                }
                break;
            default:
                logger.Info("The projector communication module is disabled.\n"); 
                break;
        }

        _tcpHandler = new TCPHandler();
        _tcpHandler.SetMIBELIAConfig(_mibeliaConfig);
        _tcpServer = new TcpServer(_tcpHandler, _localIP, _localTCPPort, 100, processCommand, getAnswers,null,logger);
    }




    private void setupConnections()
    {
        lock (_locker)
        {
            _connections = new List<MIBELIAComConnection>();

            foreach (string port in _currentBeamerSerialPorts)
                _connections.Add(new MIBELIAComConnection(port, _portSpeed, _timeout,_mibeliaConfig.SerialParity,_mibeliaConfig.SerialDataBits,_mibeliaConfig.SerialStopBits));

            _syncOnBarriers = true;
           
        }
    }

    public bool StartTCPServer()
    {
        return _tcpServer.Start(); 
    }

    public void Stop()
    {
        foreach (var th in threadList)
            th.Abort();

        foreach (MIBELIAComConnection conn in _connections)
            conn.Close();
    }

    ~MIBELIAToCyrotix()
    {
        try
        {
            Stop();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    // if projektor serial ports changed in running mode
    public void UpdateCyrotixPortList(List<string> newPortList)
    {
        lock (_locker)
        {
            logger.Info("Updating the serial connection(s)\n\t --> current port(s): ",_currentBeamerSerialPorts );
            logger.Info("\t --> new autodetected projector port(s): ", newPortList);
            // remove disconnected
            List<string> removeList = _currentBeamerSerialPorts.Except(newPortList).ToList();
            // The removal list is materialised with ToList because this loop removes from
            // _currentBeamerSerialPorts, which a deferred Except would still be enumerating.
            // Example: current [COM3, COM4] and new [COM4, COM5] remove COM3 here, and COM5 is
            // added below.
            foreach (string port in removeList)
            {
                logger.Info($"\t - {port}\n");
                _currentBeamerSerialPorts.Remove(port);

                // Close connection in the connections list and remove it
                int index = -1;
                // If several connections share the port, the last match is the one closed and
                // removed.
                for (int i = 0; i < _connections.Count; i++)
                    if (_connections[i].port == port)
                        index = i;

                if (index >= 0)
                {
                    _connections[index].Close();
                    _connections.Remove(_connections[index]);
                }  
            }

             
            // add new
            List<string> newList = newPortList.Except(_currentBeamerSerialPorts).ToList();
            // Connections added here are opened at once, unlike those built by setupConnections.
            foreach (string port in newList)
            {
                logger.Info($"\t + {port}\n"); 
                _currentBeamerSerialPorts.Add(port);
                MIBELIAComConnection newconn = new MIBELIAComConnection(port, _portSpeed, _timeout, _mibeliaConfig.SerialParity, _mibeliaConfig.SerialDataBits, _mibeliaConfig.SerialStopBits);
                newconn.Open();
                _connections.Add(newconn);
            }
            logger.Info("Updating the serial connection(s) ist complete.\n");
            
        }
    }

    public void Connect()
    {
        foreach (MIBELIAComConnection conn in _connections)
            conn.Open();
    }

    public void Disconnect()
    {
        if (threadList.Count > 0)
        {
            foreach (var th in threadList)
                th.Abort();
        }

        foreach (MIBELIAComConnection conn in _connections)
            conn.Close();
    }

    public int GetConnectionCount
    {
        get { return _connections.Count; }
    }

    /// <summary>
    /// Strips one trailing NUL and any CR or LF at either end; null or empty input gives an empty
    /// string.
    /// </summary>
    private string TrimNewLine(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        if (s.EndsWith("\0"))
            s = s.Remove(s.Length - 1);
        s = s.Trim('\r', '\n');
        return s;
    }

    /// <summary>
    /// Example: "OK!" followed by CR LF becomes "OK!" after TrimNewLine, then "OK". A reply of only
    /// "?" ends up empty, which the caller turns into "ERR".
    /// </summary>
    private string TrimAnswer(string s)
    {
        s = TrimNewLine(s);
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        s = s.TrimEnd('\r', '?');
        s = s.TrimEnd('!');

        return s;
    }

    private void processCommandSequenceSingle(MIBELIAComConnection conn, string commandSequence)
    {
        if (conn == null || String.IsNullOrEmpty(commandSequence))
            return;

        try
        {
            char delimiter = ' ';
            // Splitting on single spaces yields empty tokens for repeated spaces, and these are
            // skipped. The configured delay follows every sent token, including the last.
            string[] substrings = commandSequence.Split(delimiter);

            foreach (var c in substrings)
            {
                if (!string.IsNullOrEmpty(c))
                {
                    processSingleCommandSingleConnection(conn,c);
                    Thread.Sleep(_mibeliaConfig.CommandDelay);
                }
            }
        }
        catch (Exception e) { logger.Error($"{conn.port}: Exception: {e.Message}\n"); }
    }

    /// <summary>
    /// Sends one token and always records one answer in the finally block, even after an exception;
    /// the answer starts as "ERR".
    /// </summary>
    private void processSingleCommandSingleConnection(MIBELIAComConnection conn, string command)
    {
        if (conn == null || String.IsNullOrEmpty(command))
            return;

        string answer = "ERR";
        string log = string.Empty;

        try
        {
            log += $"\t{conn.port}: {command} -->  ";
            // With barrier sync on, each connection's thread waits here until all of them have
            // arrived, so every port gets the same token together.
            if (_syncOnBarriers)
                _barrierStart.SignalAndWait();

            conn.Open();
            conn.SetTimeouts(_timeout, _timeout);
            conn.DiscardBuffers(); 

            // With command set 0, "!" is appended if missing, so "ON" becomes "ON!". With any
            // other value the token is wrapped between CR plus "*" and "#" plus CR.
            if (_mibeliaConfig.NewCyrotixCommandSet == 0)
            {
                if (!command.EndsWith("!"))
                    command += "!"; 
       
            }
            else
            {
                command = "\r*" + command + "#\r";
            }

            conn.Write(command); 

            // A negative result becomes 13 (CR). TrimAnswer removes it, so the answer is "ERR" if
            // nothing else arrives.
            int inchar = conn.ReadByte();
            inchar = inchar < 0 ? 13 : inchar;
            
            answer = Convert.ToChar(inchar).ToString();

            // Collects the remaining bytes with a 100 ms pause before each read, until none are
            // pending.
            while (conn.Available() > 0)
            {
                Thread.Sleep(100);
                answer += conn.ReadExisting();
            }

            answer = TrimAnswer(answer);
            if (String.IsNullOrEmpty(answer))
                answer = "ERR";

            log += $"{answer}\n";
        }
        catch (Exception e)
        {
            log += $"\tException: {e.Message}\n";
            
        }
        finally
        {
         
          lock (_locker)
          {
            // Taken under _locker because every connection thread appends to the same list. While
            // processCommand still holds the lock, this step waits.
            Tuple<string, string> receivedAnswers =  new Tuple<string,string>(conn.port, answer);
            _answers.Add(receivedAnswers);
          }
          
          conn.Close();
        }

        logger.Info(log);

        // The end barrier is still reached after an exception, since the catch above does not
        // rethrow.
        if (_syncOnBarriers) _barrierEnd.SignalAndWait();
    }

    /// <summary>
    /// Runs the file hidden if it exists and waits in one-second steps. After about 31 seconds
    /// without exiting, the process is killed.
    /// </summary>
    private void StartProcess(string fn, string args)
    {
        if (File.Exists(fn))
        {
            Process proc = new Process();
            proc.StartInfo.FileName = fn;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();
            int i = 0;
            while (!proc.WaitForExit(1000) && i < 30)
                i++;
            if (!proc.HasExited) proc.Kill();
            proc.Close();
        }
    }
    
    /// <summary>
    /// Joins the workers only after leaving the lock, because each worker takes _locker to store
    /// its answer; joining while holding it would deadlock. Returns once every started thread has
    /// finished.
    /// </summary>
    public void processCommand(string command)
    {
        lock(_locker)
        { 
            // Clearing happens before the empty-command check, so even an empty command leaves no
            // answers.
            _answers.Clear();
            command = TrimNewLine(command);
            if (String.IsNullOrEmpty(command))
                return;
            logger.Info($"Received command: {command}\n");

                threadList = new List<Thread>();
                // The barriers are sized while the lock blocks UpdateCyrotixPortList, so each
                // thread started below matches one participant.
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);
                int tt = 0;
                foreach (var connection in _connections)
                {
                    try
                    {
                        var conn = connection;
                        threadList.Add(new Thread(() => processCommandSequenceSingle(conn, command)));
                        threadList[tt].Start();
                        tt++;
                    }
                    catch (Exception e)
                    {
                        logger.Error($"FAILED with ");
                        logger.Error($"{connection.port}: Exception: {e.Message}\n");
                    }
                }
        }

        // wait for threads to be finished
        foreach (var t in threadList) 
            t.Join();
     
        
    }

       /// <summary>
       /// Returns the shared list itself, not a copy, so the next processCommand clears and refills
       /// what the caller holds.
       /// </summary>
       public List<Tuple<string,string>> getAnswers()
    {
        return _answers;
    }
}
