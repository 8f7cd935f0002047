/*
 * Keeps a sorted list of serial port names such as COM3 in step with the devices Windows reports.
 * A WMI watcher, started in the constructor, fires on device arrival or removal and triggers a
 * full rescan in DiscoverSerialDevices. The rescan reads the captions of working Plug and Play
 * devices and pulls out the port name in parentheses. When the scanned set differs from the stored
 * one, the list is replaced and PropertyChanged, then Changed, are raised on whichever thread ran
 * the scan. The list stays empty until DiscoverSerialDevices first runs, either from an event or
 * from a direct call, and Dispose stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;

namespace mibelia
{
    /// <summary>
    /// SerialPortManager detects connection and removal of serial transports
    /// </summary>
    public sealed class SerialPortManager : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Event types 2 and 3 of Win32_DeviceChangeEvent are device arrival and device removal; no
        /// device class filter is applied, so any hardware change qualifies.
        /// </summary>
        private readonly ManagementEventWatcher _deviceWatcher =
            new ManagementEventWatcher(
                new WqlEventQuery(
                    "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));

        private List<string> _serialPorts = new List<string>();
        private readonly object _locker = new object();

        public SerialPortManager()
        {
            _deviceWatcher.EventArrived += _deviceWatcher_EventArrived;
            // The watcher starts inside the constructor, so a rescan and its events can happen
            // before a caller has attached to Changed.
            _deviceWatcher.Start();
        }
        public void Dispose()
        {
            // Event delivery is stopped before the handler is detached and the watcher is
            // released.
            _deviceWatcher.Stop();
            _deviceWatcher.EventArrived -= _deviceWatcher_EventArrived;
            _deviceWatcher.Dispose();
        }

        /// <summary>
        /// Occurs when serial port is discovered or removed.
        /// </summary>
        public event SerManagerChangedEventHandler Changed;
        private void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        /// <summary>
        /// Returns list of available serial ports.
        /// </summary>
        public List<string> SerialPorts
        {
            get { return _serialPorts; }
            private set
            {
                _serialPorts = value;
                OnPropertyChanged("SerialPorts");
            }
        }

        /// <summary>
        /// Occurs when a change to a serial port is detected.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any device being added or removed causes a full rescan, not only serial ones. Unchanged
        /// results are filtered out in DiscoverSerialDevices, which runs one call at a time.
        /// </summary>
        private void _deviceWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            DiscoverSerialDevices();
        }

        private static ConnectionOptions PrepareOptions()
        {
            ConnectionOptions options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.Default,
                EnablePrivileges = true
            };
            return options;
        }

        private static ManagementScope PrepareScope(
            string machineName, ConnectionOptions options, string path)
        {
            ManagementScope managementScope = new ManagementScope
            {
                Path = new ManagementPath(@"\\" + machineName + path),
                Options = options
            };
            // Connect is called here rather than on first use, so a connection failure throws
            // inside the try block of DiscoverSerialDevices.
            managementScope.Connect();
            return managementScope;
        }

        /// <summary>
        /// Discover available serial ports.
        /// </summary>
        public void DiscoverSerialDevices()
        {
            List<string> discoveredPorts = new List<string>();
            discoveredPorts.Clear();
            lock (_locker)
            try
            {
                ConnectionOptions options = PrepareOptions();
                ManagementScope managementScope = PrepareScope(Environment.MachineName, options, @"\root\CIMV2");

                // ConfigManagerErrorCode 0 keeps only devices Windows reports as working, so a
                // disabled or faulted adapter drops out of the list as if removed.
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);

                using (searcher)
                using (ManagementObjectCollection items = searcher.Get())
                {
                    string caption = null;
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        if (item != null)
                        {
                            object captionObj = item["Caption"];
                            if (captionObj != null)
                            {
                                caption = captionObj.ToString();
                                if (caption.Contains("(COM"))
                                {
                                    // For the caption "USB Serial Device (COM3)", the substring
                                    // from the last "(COM" is "(COM3)", and stripping the
                                    // parentheses gives "COM3"; if a caption holds the marker
                                    // twice, the last one wins.
                                    string port = caption.Substring(caption.LastIndexOf("(COM"))
                                        .Replace("(", string.Empty).Replace(")", string.Empty);
                                    discoveredPorts.Add(port);
                                }
                            }
                        }
                    }
                }
                // Except compares as sets, so these two differences detect any name added or
                // dropped regardless of order or repeats; an equal set leaves the list alone and
                // raises no events.
                List<string> newList = _serialPorts.Except(discoveredPorts).ToList();
                List<string> removedList = discoveredPorts.Except(_serialPorts).ToList();
                if (newList.Any() || removedList.Any())
                {
                    // Sorting makes the published order independent of the order WMI enumerates
                    // devices.
                    discoveredPorts.Sort();
                    // The list is replaced, not emptied, so a caller holding the old one keeps it.
                    SerialPorts = discoveredPorts;
                    OnChanged(EventArgs.Empty);
                }
            }
            catch (ManagementException e)
            {
                // Only ManagementException is caught, and the stored list stays as it was; other
                // exception types propagate to whoever called the scan.
                Debug.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The SerialPorts setter passes the name explicitly; CallerMemberName fills it in only
            // when a caller omits it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
