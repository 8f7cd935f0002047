/*
 * Plain settings object that XmlSerializer fills by matching element names to its public
 * read-write properties. Properties missing from the XML keep their initial values: every list
 * starts empty rather than null, SerialStopBits starts at One, SerialParity at None, numbers at 0
 * and strings at null. The TCP handler picks a Cmds list by the byte it receives and turns that
 * list into a single command string.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;

namespace mibelia
{
    /// <summary>
    /// The settings, read from mibelia.xml. Each command list holds projector commands that the
    /// controllers join with spaces and send one after another.
    /// </summary>
    public class MIBELIAConfiguration
    {
        /// <summary>
        /// Opens the file read-only and deserializes the whole document into a new instance. A
        /// missing file, or XML that does not match this class, throws, and the using block closes
        /// the stream either way.
        /// </summary>
        public static MIBELIAConfiguration Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (MIBELIAConfiguration)new XmlSerializer(typeof(MIBELIAConfiguration)).Deserialize(stream);
        }

        // Connections
        public int CommunicationMethod { get; set; }
        public int SerialSpeed { get; set; }
        public int SerialTimeout { get; set; }
        public int SerialDataBits { get; set; }
        public int LocalPort { get; set; }
        public int LocalArduinoPort { get; set; }
        public int LocalSnakePort { get; set; }
        public int BeamerTCPPort { get; set; }
        public int ReadTimeout { get; set; }
        public int KeepAlive { get; set; }
        public int Timekeeping { get; set; }
        public int Repetitions { get; set; }
        public int RepetitionDelay { get; set; }
        public int CommandDelay { get; set; }
        public int CommandDelay3D { get; set; }
        public int PowerONDelay { get; set; }
        public int Threshold { get; set; }
        public int NewCyrotixCommandSet { get; set; }
        public int AVRPortSpeed { get; set; }
        public int AVRTimeOut { get; set; }
        public int AVRCommunicationMethod { get; set; }
        public int StereoControllerPort { get; set; }
        public string LocalIP { get; set; }
        public string StereoControllerIP { get; set; }
        /// <summary>
        /// Parity and StopBits are System.IO.Ports enums, so the XML must hold their member names,
        /// such as None or One.
        /// </summary>
        public Parity SerialParity { get; set; }
        /// <summary>
        /// Without this initial value, an omitted element would leave StopBits.None, the enum's
        /// zero value, which SerialPort rejects.
        /// </summary>
        public StopBits SerialStopBits { get; set; } = StopBits.One;

        // Projectors and AVR boards
        public List<string> BeamerIPs { get; set; } = new List<string>();
        public List<string> BeamerSerialPorts { get; set; } = new List<string>();
        public List<string> DynamicBeamerSerialPorts { get; set; } = new List<string>();
        public List<string> AVRPorts { get; set; } = new List<string>();
        public List<string> DynamicAVRPorts { get; set; } = new List<string>();

        // Commands
        public string CmdsViewModeQuery { get; set; }
        /// <summary>
        /// Sent for byte command 0. Like every list the TCP handler joins, it must hold at least
        /// one entry, since Aggregate throws on an empty list.
        /// </summary>
        public List<string> CmdsPOWERON { get; set; } = new List<string>();
        /// <summary>
        /// Sent for byte commands 1 and 14, both of which also schedule a shutdown of this PC.
        /// </summary>
        public List<string> CmdsPOWEROFF { get; set; } = new List<string>();
        public List<string> CmdsHDMI { get; set; } = new List<string>();
        public List<string> CmdsBLANK { get; set; } = new List<string>();
        public List<string> CmdsUNBLANK { get; set; } = new List<string>();
        public List<string> CmdsIMAGEREAL { get; set; } = new List<string>();
        public List<string> CmdsSTATUSREAD { get; set; } = new List<string>();
        /// <summary>
        /// Byte command 160 selects this list.
        /// </summary>
        public List<string> CmdsLAMPMODENORMAL { get; set; } = new List<string>();
        public List<string> CmdsLAMPMODEECO { get; set; } = new List<string>();
        /// <summary>
        /// Byte commands 170, 171 and 172 select Cmds3DON, Cmds3DNVIDIA and Cmds3DOFF in turn.
        /// </summary>
        public List<string> Cmds3DON { get; set; } = new List<string>();
        public List<string> Cmds3DNVIDIA { get; set; } = new List<string>();
        public List<string> Cmds3DOFF { get; set; } = new List<string>();
        /// <summary>
        /// Bytes 200 to 203 select STEREOREAL, STEREODYNAMIC, MONOREAL and MONODYNAMIC and are
        /// answered with 0 to 3. Bytes 205 to 207 select MONODEFAULT, MONOPHOTO and
        /// MONOPRESENTATION and are answered with 5 to 7.
        /// </summary>
        public List<string> CmdsSTEREOREAL { get; set; } = new List<string>();
        public List<string> CmdsSTEREODYNAMIC { get; set; } = new List<string>();
        public List<string> CmdsMONOREAL { get; set; } = new List<string>();
        public List<string> CmdsMONODYNAMIC { get; set; } = new List<string>();
        public List<string> CmdsMONODEFAULT { get; set; } = new List<string>();
        public List<string> CmdsMONOPHOTO { get; set; } = new List<string>();
        public List<string> CmdsMONOPRESENTATION { get; set; } = new List<string>();
        /// <summary>
        /// Sent by the view-mode check whenever the projectors' reported modes are not the expected
        /// ones, before the query is repeated.
        /// </summary>
        public List<string> CmdsDEFAULTMODE { get; set; } = new List<string>();
        public List<string> CmdsGETPOWERSTATE { get; set; } = new List<string>();
        public List<string> Cmds3DFS { get; set; } = new List<string>();
        public List<string> Cmds3DSBS { get; set; } = new List<string>();
        public List<string> CmdsGETSTEREOMODE { get; set; } = new List<string>();
        public List<string> Cmds3DSWAPEYES_ON { get; set; } = new List<string>();
        public List<string> Cmds3DSWAPEYES_OFF { get; set; } = new List<string>();
        public List<string> CmdsGET3DSWAPEYES { get; set; } = new List<string>();
        public List<string> Cmds3DRESYNC { get; set; } = new List<string>();
        public List<string> CmdsGETLAMPMODE { get; set; } = new List<string>();
        public List<string> CmdsGETBLANKSTATE { get; set; } = new List<string>();
        public List<string> CmdsGETIMAGEMODE { get; set; } = new List<string>();
        public List<string> CmdsVMSRGB { get; set; } = new List<string>();
        public List<string> CmdsVMSIMULATOR { get; set; } = new List<string>();
        public List<string> CmdsVMVIDEO { get; set; } = new List<string>();
        public List<string> CmdsVMBRIGHTEST { get; set; } = new List<string>();
        public List<string> CmdsVMPRESENTATION { get; set; } = new List<string>();
        public List<string> CmdsVMUSER { get; set; } = new List<string>();
        public List<string> CmdsVMSTATE { get; set; } = new List<string>();
        public List<string> CmdsUMBRIINC { get; set; } = new List<string>();
        public List<string> CmdsUMBRIDEC { get; set; } = new List<string>();
        public List<string> CmdsUMBRIGET { get; set; } = new List<string>();
        public List<string> CmdsUMCONTINC { get; set; } = new List<string>();
        public List<string> CmdsUMCONTDEC { get; set; } = new List<string>();
        public List<string> CmdsUMCONTGET { get; set; } = new List<string>();
        public List<string> CmdsUMSHARPINC { get; set; } = new List<string>();
        public List<string> CmdsUMSHARPDEC { get; set; } = new List<string>();
        public List<string> CmdsUMSHARPGET { get; set; } = new List<string>();
        public List<string> CmdsUMSATINC { get; set; } = new List<string>();
        public List<string> CmdsUMSATDEC { get; set; } = new List<string>();
        public List<string> CmdsUMSATGET { get; set; } = new List<string>();
        public List<string> CmdsUMGAININC { get; set; } = new List<string>();
        public List<string> CmdsUMGAINDEC { get; set; } = new List<string>();
        public List<string> CmdsUMGAINGET { get; set; } = new List<string>();
        public List<string> CmdsUMHUEINC { get; set; } = new List<string>();
        public List<string> CmdsUMHUEDEC { get; set; } = new List<string>();
        public List<string> CmdsUMHUEGET { get; set; } = new List<string>();
        public List<string> CmdsUMGAMMAGET { get; set; } = new List<string>();
        public List<string> CmdsUMCTGET { get; set; } = new List<string>();
        public List<string> CmdsUMBCGET { get; set; } = new List<string>();
        public List<string> PowerONCommands { get; set; } = new List<string>();
        /// <summary>
        /// Nested settings object, written as a child element in the XML. It starts as a new
        /// instance, so it is not null when that element is absent from the file.
        /// </summary>
        public MIBELIAViewsonicCMDs ViewsonicCMDs { get; set; } = new MIBELIAViewsonicCMDs();
    }
}
