// Stand-in for System.Management (WMI), which Mono does not implement: only the members that
// mibelia's SerialPortManager calls. Win32_PnPEntity lists one device per entry named COM<n> in
// the working directory (a socat pty link), captioned "Serial device (COM<n>)"; the event
// watcher raises EventArrived when such an entry appears or goes. Scope, options, path and
// queries are plain holders.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ManagementException : Exception
    {
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString) { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { _properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex PortName = new Regex(@"^COM[0-9]+$");

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { }

        /// <summary>
        /// The serial ports: the entries named COM&lt;n&gt; in the working directory.
        /// </summary>
        internal static List<string> SerialPorts()
        {
            return Directory.GetFileSystemEntries(Directory.GetCurrentDirectory())
                .Select(Path.GetFileName).Where(n => PortName.IsMatch(n)).OrderBy(n => n).ToList();
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (string port in SerialPorts())
                result.Add(new ManagementObject { ["Caption"] = $"Serial device ({port})" });
            return result;
        }

        public void Dispose() { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private volatile bool _running;

        public ManagementEventWatcher(WqlEventQuery query) { }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _running = true;
            string ports = string.Join(" ", ManagementObjectSearcher.SerialPorts());
            new Thread(() =>
            {
                // The next look starts only after this one, and its handlers, have finished.
                while (_running)
                {
                    Thread.Sleep(500);
                    string now = string.Join(" ", ManagementObjectSearcher.SerialPorts());
                    if (_running && now != ports)
                    {
                        ports = now;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
