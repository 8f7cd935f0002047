/*
 * Turns commands arriving on a TCP connection into projector command strings. A chunk of more than
 * one byte is taken as text; a single byte is looked up in a switch that picks a configured
 * command list, and the result goes to processFunc. For the view-mode query byte, the answers from
 * getAnswersFunc are checked across projectors, the default mode is re-sent up to three times
 * while they are wrong, and the mode found is replied as one byte. Two of the bytes also schedule
 * a Windows shutdown. Every instance relies on a static configuration and a static lock, since
 * Clone copies nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace mibelia;

public partial class MIBELIAToCyrotix
{
    private TCPHandler _tcpHandler;
    /// <summary>
    /// Instance field of the outer class. The handler reads its own static field of the same name,
    /// which only SetMIBELIAConfig fills.
    /// </summary>
    private MIBELIAConfiguration _mibeliaConfig;


    class TCPHandler : TcpConnectionHandler
    {
        /// <summary>
        /// Command text for the chunk being handled. It is cleared after each chunk, so a text
        /// command split over two reads is handled as two separate strings.
        /// </summary>
        private string _receivedStr;
        /// <summary>
        /// Static, so every TCPHandler, including those made by Clone, sees the configuration given
        /// to any one of them.
        /// </summary>
        private static MIBELIAConfiguration _mibeliaConfig; 
        private List<string> _answers;
        private readonly int _bufferSize = 1024;
        /// <summary>
        /// Static, so chunks from all connections are handled one at a time across every handler
        /// instance.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Returns a fresh handler with empty state; the configuration carries over only because it
        /// is static.
        /// </summary>
        public override object Clone()
        {
            return new TCPHandler();
        }

        public void SetMIBELIAConfig(MIBELIAConfiguration mibeliaConfig)
        {
            _mibeliaConfig = mibeliaConfig;
        }

        /// <summary>
        /// This function is intented to check if all projectors return the same values in its mode answers
        /// Returns true if all given projectors return the same values in different modeanswers 
        /// Returns false if at least one projector's answer is different 
        /// </summary>
        /// <param name="answers">List of Port-Anser tuples from different projectors</param>
        /// <param name="refString">String to look for amont answers</param>
        /// <returns></returns>
        private bool isGood(List<Tuple<string,string>> answers, string refString)
        {
            // Only answers containing refString take part, from every port, and their whole texts
            // are compared with the first one. Example with "lampm=": ("COM1","lampm=eco") and
            // ("COM2","lampm=eco") give true; if COM2 said "lampm=lnor", the result is false. No
            // match or a single match gives true.
            List<Tuple<string,string>> listToCheck = answers.FindAll(s => s.Item2.Contains(refString));

            for ( int i = 1; i < listToCheck.Count; i++)
            {
                if (!listToCheck[i].Item2.Equals(listToCheck[0].Item2))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Runs for each accepted connection and clears the state left by an earlier one.
        /// </summary>
        public override void OnAcceptConnection(TCPConnectionState conn)
        {
            _answers = new List<string>();
            _receivedStr = "";
        }

        public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, getViewModeDelegate getViewModeFunc, LogBase.Logger logger)
        {
                // The byte replied for mode commands and view-mode queries; it stays 0 unless a
                // case or the mode check sets it.
                byte n2sanswer = 0; //Standard answer is on/projecting

                byte[] bytes = new byte[_bufferSize];

                // Loops only while data is already waiting, so one call handles all chunks queued
                // at that moment.
                while (conn.AvailableData > 0)
                {
                    int read = conn.Read(bytes, 0, _bufferSize);
                        
                    // A read of zero bytes, which a closed peer gives, ends the connection in the
                    // else branch.
                    if (read > 0)
                    {
                        lock (locker)
                        {
                            bool isViewModeQuery = false;
                            bool writeAnswer = false;

                            // A chunk of two or more bytes is appended as UTF-8 command text.
                            // Exactly one byte is a byte command, chosen by the switch below.
                            if (read > 1)
                                _receivedStr += Encoding.UTF8.GetString(bytes, 0, read);
                            else
                            {
                                _receivedStr = string.Empty;
                                switch (bytes[0])
                                {
                                    case 0:
                                        // Aggregate joins the list with single spaces, so
                                        // ["A","B"] becomes "A B". It throws on an empty list, and
                                        // that exception is not caught here.
                                        _receivedStr =_mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 1:
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        // Waits one second while still holding the static lock,
                                        // which holds back every other connection's data for that
                                        // time.
                                        Thread.Sleep(1000);
                                        if (File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                // The script is looked up and started relative to
                                                // the current working directory; a failure to start
                                                // it is ignored.
                                                Process.Start("shutdownscript.bat", "");
                                            }
                                            catch{}
                                        }
                                        // The Windows shutdown command with -s -t 5 powers the PC
                                        // off after five seconds. The power-off commands chosen
                                        // above are sent only after the switch, once this shutdown
                                        // has been scheduled.
                                        Process.Start("Shutdown", "-s -t 5"); //Shutdown the PC
                                        
                                        break;
                                    case 2:
                                        // Replies 1 if the shutdown script exists and 0 if not.
                                        // _receivedStr stays empty, so nothing is sent to the
                                        // projectors.
                                        if (File.Exists("shutdownscript.bat"))
                                            conn.WriteByte(1);
                                        else
                                            conn.WriteByte(0);
                                        break;
                                    case 4:
                                        _receivedStr = _mibeliaConfig.CmdsHDMI.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 12: // Blank --> Black IMage
                                        _receivedStr = _mibeliaConfig.CmdsBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 13: // Unblank
                                        _receivedStr = _mibeliaConfig.CmdsUNBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 14: //Stop
                                        // Same as byte 1, but without the one-second wait.
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        if (File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                Process.Start("shutdownscript.bat", "");
                                            }
                                            catch{}
                                        }
                                        Process.Start("Shutdown", "-s -t 5"); //Shutdown the PC
                                        break;
                                    case 18:
                                        _receivedStr = _mibeliaConfig.CmdsIMAGEREAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 60:
                                        _receivedStr = _mibeliaConfig.CmdsSTATUSREAD.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 160:
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODENORMAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 170: // VR/3D ON
                                        _receivedStr = _mibeliaConfig.Cmds3DON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 171: // VR/3D NVIDIA
                                        _receivedStr = _mibeliaConfig.Cmds3DNVIDIA.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 172: // VR/3D OFF
                                        _receivedStr = _mibeliaConfig.Cmds3DOFF.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 200: // Stereo-Real
                                        _receivedStr = _mibeliaConfig.CmdsSTEREOREAL.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        // Bytes 200 to 207 reply with their own number minus 200,
                                        // so 203 replies 3. Byte 204 is not a case and falls to
                                        // default.
                                        n2sanswer = 0;
                                        break;
                                    case 201: // Stereo-Dynamic
                                        _receivedStr = _mibeliaConfig.CmdsSTEREODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 1;
                                        break;
                                    case 202: // Mono-Real
                                        _receivedStr = _mibeliaConfig.CmdsMONOREAL.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 2;
                                        break;
                                    case 203: // Mono-Dynamic
                                        _receivedStr =  _mibeliaConfig.CmdsMONODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 3;
                                        break;
                                    case 205: // Mono-Default
                                        _receivedStr = _mibeliaConfig.CmdsMONODEFAULT.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 5;
                                        break;
                                    case 206: // Mono-Photo
                                        _receivedStr = _mibeliaConfig.CmdsMONOPHOTO.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 6;
                                        break;
                                    case 207: // Mono-Presentation
                                        _receivedStr = _mibeliaConfig.CmdsMONOPRESENTATION.Aggregate((a, b) => a + " " + b);
                                        writeAnswer = true;
                                        n2sanswer = 7;
                                        break;   
                                    // Sends the single configured query string and marks the reply
                                    // to be worked out from the projectors' answers below.
                                    case 100: // Get viewmode BYTE command case 100
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        isViewModeQuery = true;
                                        break;
                                    // Leaves _receivedStr empty, so this byte sends nothing and
                                    // gets no reply.
                                    case 254:
                                        break;
                                    default:
                                        // passed "read data" has length 1, but its code is unknown
                                        logger.Info($"Received an invalid _receivedStr: {bytes[0]}\n");
                                        // Returns from the whole method, so data still waiting is
                                        // not read in this call.
                                        return;
                                }
                            }

                            // Text of two or more characters is sent, and so is any text holding
                            // "!", which lets a one-character "!" through. An empty string is
                            // skipped.
                            if (_receivedStr.Length > 1 || _receivedStr.IndexOf("!") >= 0)
                            {
                                //Send
                                processFunc.Invoke(_receivedStr);
                                // Read right after sending. Each entry pairs a port (Item1) with
                                // that port's reply text (Item2).
                                var answer = getAnswersFunc.Invoke();

                                //in case of a byte command 100 related to Mode-Query
                                if (isViewModeQuery)
                                {
                                    n2sanswer = 0;
                                    // With a null list or only one answer there is nothing to
                                    // compare, and 0 is replied.
                                    if (answer?.Count > 1)
                                    {
                                        // trial counter
                                        int trials = 3;
                                        bool modesWrong = false;
                                        Tuple<string, string> ret1, ret2, ret3, ret4, ret5, ret6, ret7;
                                        // At most three rounds. Each failed round sends the
                                        // default mode and repeats the query, and every round
                                        // checks the same answer list fetched before the loop.
                                        do{
                                            modesWrong = false;

                                            //Check if the correct modes are active
                                            string refPort = answer[0].Item1;
                                            // Only the first answer's port is tested against the
                                            // expected values; the other ports only have to agree
                                            // with it through isGood.
                                            ret1 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("lampm="));
                                            ret2 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("white="));
                                            ret3 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("gamma="));
                                            ret4 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("ct="));
                                            ret5 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("BC="));
                                            ret6 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("3d="));
                                            ret7 = answer.Find(s => s.Item1.Equals(refPort) && s.Item2.Contains("appmod="));


                                            bool testRet1 = false;
                                            bool testRet2 = false;
                                            bool testRet3 = false;
                                            bool testRet4 = false;
                                            bool testRet5 = false;
                                            bool testRet6 = false;
                                            bool testRet7 = false;

                                            // check if a () part is not empty
                                               if ( ret1 != null)
                                                   testRet1 = (ret1.Item2.Contains("lampm=eco") || ret1.Item2.Contains("lampm=lnor")) && isGood(answer,"lampm=");
                                               if ( ret2 != null)
                                                   testRet2 = (ret2.Item2.Contains("white=0") || ret2.Item2.Contains("white=10"))&& isGood(answer,"white=");
                                               if ( ret3 != null)
                                                   testRet3 = ret3.Item2.Contains("gamma=2.4") && isGood(answer, "gamma=");
                                               if ( ret4 != null)
                                                   testRet4 = ret4.Item2.Contains("ct=normal") && isGood(answer, "ct=");
                                               if ( ret5 != null)
                                                   testRet5 = (ret5.Item2.Contains("BC=off") || ret5.Item2.Contains("BC=on")) && isGood(answer, "BC=");
                                               if ( ret6 != null)
                                                   testRet6 = (ret6.Item2.Contains("3d=DLP") || ret6.Item2.Contains("3d=OUT")) && isGood(answer, "3d=");
                                               if ( ret7 != null)
                                                   testRet7 = ret7.Item2.Contains("appmod=user1") && isGood(answer, "appmod=");

                                               // A mode missing from the reference port's answers
                                               // counts as wrong, as does any value outside the
                                               // accepted ones or any disagreement between ports.
                                               modesWrong = !(testRet1 && testRet2 && testRet7 && testRet3 && testRet4 && testRet5 && testRet6);

                                            if (modesWrong)
                                            {
                                                // get mode default to set it
                                                processFunc.Invoke((_mibeliaConfig.CmdsDEFAULTMODE).Aggregate((a, b) => a + " " + b));
                                                // repeat query in first place
                                                processFunc.Invoke(_receivedStr);
                                            }

                                          // while something is wrong and trials are left
                                        trials--;
                                        } while ( modesWrong && (trials > 0));

                                        // Maps the stereo state to the reply: 3d=OUT with BC=on
                                        // gives 0, OUT with off gives 1, DLP with off gives 2, and
                                        // DLP with on gives 3. If the modes are still wrong after
                                        // three rounds, the reply stays 0.
                                        if ( !modesWrong && ret6 != null && ret5 != null)
                                        {
                                            if (ret6.Item2.Contains("3d=OUT") && ret5.Item2.Contains("BC=on"))
                                                n2sanswer = 0; // // Stereo-Real indexed 0x00
                                            if (ret6.Item2.Contains("3d=OUT") && ret5.Item2.Contains("BC=off"))
                                                n2sanswer = 1; // Stereo-Dynamic indexed 0x01
                                            if (ret6.Item2.Contains("3d=DLP") && ret5.Item2.Contains("BC=off"))
                                                n2sanswer = 2; // Mono-Real indexed 0x02
                                            if (ret6.Item2.Contains("3d=DLP") && ret5.Item2.Contains("BC=on"))
                                                n2sanswer = 3; // Mono-Dynamic indexed 0x03
                                        }
                                    }
                                    // This write is not wrapped in the try used for normal mode,
                                    // so a write failure here propagates out of the method.
                                    conn.WriteByte(n2sanswer);
                                }
                                else // Normal mode
                                {
                                    try
                                    {
                                        // Only the mode bytes 200 to 207 get a reply here; other
                                        // commands get no answer byte.
                                        if (writeAnswer)
                                            conn.WriteByte(n2sanswer);
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Info($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {e.Message}\n");
                                    }
                                }
                            }
                        }
                        // Cleared after every chunk, whichever path was taken, so the next read
                        // starts a new command.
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
}
