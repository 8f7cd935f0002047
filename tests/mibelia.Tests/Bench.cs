using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Devices;
using mibelia.LogBase;
using Xunit;

// The controllers keep their barriers and threads in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mibelia.Tests
{
    /// <summary>
    /// Starts socat ptys and device stand-ins for one test and ends them afterwards. A pty n is
    /// COM&lt;n&gt; (the program's end) and DEV&lt;n&gt; (the device's end) in the working directory.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        private readonly List<Process> _socats = new List<Process>();
        private readonly List<string> _links = new List<string>();
        private readonly List<Program> _programs = new List<Program>();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        public readonly Logger Logger = new Logger();

        public static MIBELIAConfiguration Settings()
        {
            return MIBELIAConfiguration.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mibelia.xml"));
        }

        public Program Start(MIBELIAConfiguration config)
        {
            Program program = new Program(config, Logger);
            _programs.Add(program);
            program.Start();
            return program;
        }

        /// <summary>
        /// The shipped settings: a Viewsonic wall serving localPort, its projector stand-in on
        /// localPort + 1 at 127.0.0.1; beamerIPs, where given, replace the shipped addresses.
        /// </summary>
        public Device StartShippedWall(int localPort, params string[] beamerIPs)
        {
            MIBELIAConfiguration config = Settings();
            config.LocalPort = localPort;
            config.BeamerTCPPort = localPort + 1;
            if (beamerIPs.Length > 0)
                config.BeamerIPs = beamerIPs.ToList();
            Device projector = Tcp(localPort + 1, "viewsonic");
            Start(config);
            return projector;
        }

        public Device Tcp(int port, string mode, params string[] options)
        {
            Device device = Devices.Program.Create(mode, Options(options));
            _listeners.Add(device.ListenTcp(port));
            return device;
        }

        /// <summary>
        /// Links COM&lt;n&gt;; a device stand-in of the mode serves its other end unless mode is null.
        /// </summary>
        public Device Pty(int n, string mode, params string[] options)
        {
            Process socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,link=COM{n},raw,echo=0 pty,link=DEV{n},raw,echo=0") { UseShellExecute = false });
            _socats.Add(socat);
            _links.AddRange(new[] { $"COM{n}", $"DEV{n}" });
            WaitFor(() => File.Exists($"COM{n}") && File.Exists($"DEV{n}"));
            if (mode == null)
                return null;
            Device device = Devices.Program.Create(mode, Options(options));
            device.OpenPty($"DEV{n}");
            return device;
        }

        public void Unplug(int n)
        {
            Process socat = _socats.First(p => p.StartInfo.Arguments.Contains($"link=COM{n},"));
            socat.Kill();
            socat.WaitForExit();
            File.Delete($"COM{n}");
            File.Delete($"DEV{n}");
        }

        private static Dictionary<string, string> Options(string[] options)
        {
            return options.Select(o => o.Split(new[] { '=' }, 2)).ToDictionary(o => o[0], o => o[1]);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends request to 127.0.0.1:port, each part a while after the one before, and reads
        /// until complete says the reply is whole.
        /// </summary>
        public static byte[] Ask(int port, byte[][] request, Func<List<byte>, bool> complete)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 60000;
                NetworkStream stream = client.GetStream();
                foreach (byte[] part in request)
                {
                    if (part != request[0])
                        Thread.Sleep(300);
                    stream.Write(part, 0, part.Length);
                }
                List<byte> reply = new List<byte>();
                byte[] buffer = new byte[1024];
                while (!complete(reply))
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                        break;
                    reply.AddRange(buffer.Take(count));
                }
                return reply.ToArray();
            }
        }

        public static byte AskByte(int port, byte request)
        {
            byte[] reply = Ask(port, new[] { new[] { request } }, r => r.Count >= 1);
            Assert.Single(reply);
            return reply[0];
        }

        /// <summary>
        /// A text reply of the Sanyo and AVR servers, which end their answers with LF CR. Each
        /// character of the request is sent as one byte (Latin-1).
        /// </summary>
        public static string AskLine(int port, params string[] request)
        {
            byte[][] parts = request.Select(Encoding.GetEncoding(28591).GetBytes).ToArray();
            byte[] reply = Ask(port, parts, r => r.Count >= 2 && r[r.Count - 2] == 10 && r[r.Count - 1] == 13);
            return Encoding.ASCII.GetString(reply);
        }

        /// <summary>
        /// Sends a command that the server answers with nothing, and leaves the connection open
        /// until the device has received what the test waits for.
        /// </summary>
        public static void Tell(int port, byte[] request, Func<bool> done)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.GetStream().Write(request, 0, request.Length);
                WaitFor(done);
            }
        }

        public void Dispose()
        {
            foreach (Program program in _programs)
                program.Stop();
            foreach (TcpListener listener in _listeners)
                listener.Stop();
            foreach (Process socat in _socats.Where(p => !p.HasExited))
            {
                socat.Kill();
                socat.WaitForExit();
            }
            foreach (string link in _links)
                File.Delete(link);
        }
    }
}
