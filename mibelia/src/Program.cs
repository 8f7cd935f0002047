/*
 * Loads the settings from the path in the first argument, or from mibelia.xml next to the
 * executable, then starts the modules selected by the settings' numeric communication methods.
 * When autodetection is on, serial ports are probed once at startup and again on every
 * SerialPortManager.Changed event. Each port's result is cached in _probedPorts, so only newly
 * appeared ports are probed. The sorted lists are written back into Config and passed to the
 * running AVR and wall modules. On Windows the main window runs until closed and every module is
 * then stopped; elsewhere the main thread sleeps forever while the background server threads work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using mibelia.LogBase;
using mibelia.ViewModels;

namespace mibelia
{
    /// <summary>
    /// Starts what the settings ask for: the serial autodetection, the AVR module and the wall
    /// controller, each with its TCP server.
    /// </summary>
    public class Program
    {
        public MIBELIAConfiguration Config;
        public Logger logger;
        /// <summary>
        /// Null unless AVRCommunicationMethod is 1 or 2. Start builds it before the Benq and
        /// Viewsonic modules, because they are handed this reference.
        /// </summary>
        public MIBELIAToAVR MibeliaToAVR;
        /// <summary>
        /// At most one of the four wall modules is created, picked by CommunicationMethod in Start;
        /// the others stay null.
        /// </summary>
        public MIBELIAToSanyo MibeliaToSanyo;
        public MIBELIAToBenq MibeliaToBenq;
        public MIBELIAToCyrotix MibeliaToCyrotix;
        public MIBELIAToViewsonic MibeliaToViewsonic;
        /// <summary>
        /// Created only when some autodetection is on; null means no port probing and no Changed
        /// subscription.
        /// </summary>
        public SerialPortManager SerialPortManager;
        /// <summary>
        /// The port lists of the window's Ports tab; null while there is no window.
        /// </summary>
        public AVRViewModel AVRViewModel;
        /// <summary>
        /// The wall-side port list of the Ports tab. Like AVRViewModel it is null until
        /// ShowMainWindow creates both, and ShowPorts checks only AVRViewModel.
        /// </summary>
        public CommandViewModel CommandViewModel;
        /// <summary>
        /// What each port found so far answered to: "AVR", "wall" or nothing.
        /// </summary>
        private readonly Dictionary<string, string> _probedPorts = new Dictionary<string, string>();

        /// <summary>
        /// Only stores the settings and logger; nothing is opened until Start.
        /// </summary>
        public Program(MIBELIAConfiguration config, Logger extlogger)
        {
            Config = config;
            logger = extlogger;
        }

        [STAThread]
        static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mibelia.xml");
            Logger logger = new Logger();
            // Set before any view model exists, because each view model copies SharedLogger into
            // its own logger field when it is constructed.
            MIBELIAViewModelBase.SharedLogger = logger;
            Program program = new Program(MIBELIAConfiguration.Load(path), logger);
            // Start runs before the window exists, so its ShowPorts call returns early;
            // ShowMainWindow fills the Ports tab afterwards.
            program.Start();

            // The window and the orderly Stop happen only on Windows; on other platforms the main
            // thread blocks forever and Stop is never called.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                program.ShowMainWindow();
                program.Stop();
            }
            else
            {
                logger.Info("Serving until the program is ended (Ctrl+C).\n");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Wall autodetection covers the serial wall methods 0, CyrotixCommunication.BINDING, 5 and
        /// 6, the same cases ProbeWall and OnSerialPortsChanged handle.
        /// </summary>
        private bool WallAutodetection => new[] { 0, CyrotixCommunication.BINDING, 5, 6 }.Contains(Config.CommunicationMethod);
        /// <summary>
        /// AVR method 2 uses autodetected ports; method 1 also starts the AVR module, but ShowPorts
        /// then shows the configured AVRPorts.
        /// </summary>
        private bool AVRAutodetection => Config.AVRCommunicationMethod == 2;

        public void Start()
        {
            // Probing runs first, so the dynamic port lists are already in Config when the modules
            // are constructed from it.
            if (WallAutodetection || AVRAutodetection)
            {
                SerialPortManager = new SerialPortManager();
                SerialPortManager.DiscoverSerialDevices();
                SortSerialPorts();
            }

            if (Config.AVRCommunicationMethod == 1 || Config.AVRCommunicationMethod == 2)
            {
                MibeliaToAVR = new MIBELIAToAVR(Config, logger);
                // A failed connect is only logged; the module object is kept, so later port-list
                // updates still reach it.
                try
                {
                    MibeliaToAVR.Connect();
                }
                catch (Exception e)
                {
                    logger.Error("Cannot open the AVR port(s): ", e.Message + "\n");
                }
            }

            bool started;
            // Several method numbers share one brand module; for example 6 and 7 both start the
            // Viewsonic server, but only 6 is autodetected.
            switch (Config.CommunicationMethod)
            {
                case 0:
                case 1:
                case 2:
                    MibeliaToSanyo = new MIBELIAToSanyo(Config, logger);
                    started = MibeliaToSanyo.StartTCPServer();
                    break;
                case CyrotixCommunication.BINDING:
                case CyrotixCommunication.IP:
                    MibeliaToBenq = new MIBELIAToBenq(Config, logger);
                    // The AVR module is null here when the AVR side is off.
                    MibeliaToBenq.MibeliaToAVR = MibeliaToAVR;
                    started = MibeliaToBenq.StartTCPServer();
                    break;
                case 4:
                case 5:
                    MibeliaToCyrotix = new MIBELIAToCyrotix(Config, logger);
                    started = MibeliaToCyrotix.StartTCPServer();
                    break;
                case 6:
                case 7:
                    MibeliaToViewsonic = new MIBELIAToViewsonic(Config, logger);
                    MibeliaToViewsonic.MibeliaToAVR = MibeliaToAVR;
                    started = MibeliaToViewsonic.StartTCPServer();
                    break;
                default:
                    logger.Info("The projector communication module is disabled.\n");
                    // A disabled wall module counts as started, so no error is logged for it.
                    started = true;
                    break;
            }
            if (!started)
                logger.Error($"The wall's TCP server could not start on {Config.LocalIP}:{Config.LocalPort}.\n");
            // Subscribed only after all modules exist, because OnSerialPortsChanged calls their
            // update methods without null checks.
            if (SerialPortManager != null)
                SerialPortManager.Changed += OnSerialPortsChanged;
        }

        public void Stop()
        {
            // Null-conditional calls, because each part exists only if Start created it.
            SerialPortManager?.Dispose();
            MibeliaToAVR?.Stop();
            MibeliaToSanyo?.Stop();
            MibeliaToBenq?.Stop();
            MibeliaToCyrotix?.Stop();
            MibeliaToViewsonic?.Stop();
        }

        /// <summary>
        /// Any exception is caught and logged, so it does not escape into the thread that raised
        /// Changed.
        /// </summary>
        private void OnSerialPortsChanged(object sender, EventArgs e)
        {
            try
            {
                SortSerialPorts();
                if (AVRAutodetection)
                    MibeliaToAVR.UpdateAVRPortList(new List<string>(Config.DynamicAVRPorts));

                List<string> wallPorts = new List<string>(Config.DynamicBeamerSerialPorts);
                // Only the autodetected serial methods get updates; every other method has no
                // dynamic ports to pass.
                switch (Config.CommunicationMethod)
                {
                    case 0:
                        MibeliaToSanyo.UpdateSanyoPortList(wallPorts);
                        break;
                    case CyrotixCommunication.BINDING:
                        MibeliaToBenq.UpdateBenqPortList(wallPorts);
                        break;
                    case 5:
                        MibeliaToCyrotix.UpdateCyrotixPortList(wallPorts);
                        break;
                    case 6:
                        MibeliaToViewsonic.UpdateViewsonicPortList(wallPorts);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Updating the serial connection(s) failed: ", ex.Message + "\n");
            }
        }

        /// <summary>
        /// Probes the ports that are new since the last look and fills DynamicAVRPorts and
        /// DynamicBeamerSerialPorts with the ports that answered as an AVR board or a projector.
        /// </summary>
        private void SortSerialPorts()
        {
            List<string> ports = SerialPortManager.SerialPorts;
            // ToList materialises each Except before the dictionary changes, because enumerating
            // Keys lazily while removing or adding entries would throw. Dropping vanished ports
            // means a port that reappears is probed again.
            foreach (string port in _probedPorts.Keys.Except(ports).ToList())
                _probedPorts.Remove(port);
            foreach (string port in ports.Except(_probedPorts.Keys).ToList())
                _probedPorts[port] = ProbePort(port);

            // Every current port has a cache entry by now, so the indexer cannot throw. A port
            // that failed or matched nothing maps to the empty string and lands in neither list.
            Config.DynamicAVRPorts = ports.Where(p => _probedPorts[p] == "AVR").ToList();
            Config.DynamicBeamerSerialPorts = ports.Where(p => _probedPorts[p] == "wall").ToList();
            logger.Info("Autodetected AVR port(s): ", Config.DynamicAVRPorts);
            logger.Info("Autodetected projector port(s): ", Config.DynamicBeamerSerialPorts);
            ShowPorts();
        }

        private string ProbePort(string port)
        {
            try
            {
                // The wall is tried first, with the wall's serial settings; a port that answers as
                // a wall is never tried as an AVR port.
                if (WallAutodetection && ProbeWall(new MIBELIAComConnection(port, Config.SerialSpeed, Config.SerialTimeout,
                        Config.SerialParity, Config.SerialDataBits, Config.SerialStopBits)))
                    return "wall";

                if (AVRAutodetection)
                {
                    MIBELIAComConnection conn = new MIBELIAComConnection(port, Config.AVRPortSpeed, Config.AVRTimeOut);
                    conn.checkForAVRConnection();
                    if (conn.IsAVRConnection)
                        return "AVR";
                }
            }
            catch (Exception e)
            {
                // A failing probe is logged and treated as no answer, so one bad port does not
                // stop the scan.
                logger.Error($"Probing {port} failed: ", e.Message + "\n");
            }
            // The empty result is cached too, so the port is not probed again until it disappears
            // and comes back.
            return string.Empty;
        }

        /// <summary>
        /// Sends the power query, framed as the wall's brand frames it.
        /// </summary>
        private bool ProbeWall(MIBELIAComConnection conn)
        {
            switch (Config.CommunicationMethod)
            {
                case 0:
                    conn.checkForSanyoConnection();
                    return conn.IsSanyoConnection;
                case CyrotixCommunication.BINDING:
                    // BINDING sends the query wrapped in CR LF pairs; method 5 picks between two
                    // query forms by NewCyrotixCommandSet, and 0 chooses the bare form.
                    conn.checkForCyrotixConnection("\r\n*pow=?#\r\n");
                    return conn.IsCyrotixConnection;
                case 5:
                    conn.checkForCyrotixConnection(Config.NewCyrotixCommandSet == 0 ? "pow=?!" : "\r*pow=?#\r");
                    return conn.IsCyrotixConnection;
                case 6:
                    // The power query comes from the Viewsonic command table; without a PWR?
                    // entry, the literal text PWR? is sent.
                    byte[] query = Config.ViewsonicCMDs.ToHexCommand("PWR?");
                    // Code page 28591 is ISO-8859-1, which maps each byte 0–255 to the char of the
                    // same value, so the frame's bytes pass through the string unchanged.
                    conn.checkForViewsonicConnection(query == null ? "PWR?" : Encoding.GetEncoding(28591).GetString(query));
                    return conn.IsViewsonicConnection;
            }
            return false;
        }

        /// <summary>
        /// Shows the ports in use on the window's Ports tab.
        /// </summary>
        private void ShowPorts()
        {
            // The view models are null before the window exists; ShowMainWindow calls this again
            // once they are made.
            if (AVRViewModel == null)
                return;
            // With AVR method 2 the tab shows the autodetected ports, otherwise the configured
            // ones.
            AVRViewModel.PortList = Config.AVRCommunicationMethod == 2 ? Config.DynamicAVRPorts : Config.AVRPorts;
            // Wall side: autodetected serial ports, the configured serial list for method 4, and
            // the configured IPs for any other method.
            CommandViewModel.PortList = WallAutodetection ? Config.DynamicBeamerSerialPorts
                : Config.CommunicationMethod == 4 ? Config.BeamerSerialPorts : Config.BeamerIPs;
        }

        /// <summary>
        /// WPF runs on Windows only, so its types stay inside this method.
        /// </summary>
        private void ShowMainWindow()
        {
            AVRViewModel = new AVRViewModel();
            CommandViewModel = new CommandViewModel();
            // Needed here because the startup probe ran before these view models existed.
            ShowPorts();
            // The window is made once the application runs, so that its commands see the dispatcher's
            // SynchronizationContext.
            System.Windows.Application app = new System.Windows.Application();
            app.Startup += (s, e) => new Views.MainWindow(this).Show();
            // Run blocks until the application shuts down; Main then stops the modules.
            app.Run();
        }
    }
}
