// Stand-ins for the devices that mibelia talks to: the projectors, the AVR boards and the
// stereo controller. Each keeps its own state and answers on a TCP port of 127.0.0.1 or on the
// device end of a socat pty, as the real device would on its network or serial line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public abstract class Device
    {
        protected readonly object _locker = new object();

        /// <summary>
        /// Every request understood, in the order it came, as printed.
        /// </summary>
        public readonly List<string> Received = new List<string>();

        /// <summary>
        /// Takes the complete requests from the front of pending and returns the reply bytes.
        /// </summary>
        protected abstract byte[] Take(List<byte> pending);

        protected void Print(string line)
        {
            lock (Received)
                Received.Add(line);
            Console.WriteLine(line);
        }

        public List<string> ReceivedSoFar()
        {
            lock (Received)
                return new List<string>(Received);
        }

        private void Serve(Stream stream)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[1024];
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] reply;
                    lock (_locker)
                    {
                        pending.AddRange(buffer.Take(count));
                        reply = Take(pending);
                    }
                    if (reply.Length > 0)
                    {
                        stream.Write(reply, 0, reply.Length);
                        stream.Flush();
                    }
                }
            }
            catch (IOException)
            {
                // The peer went away.
            }
        }

        /// <summary>
        /// Serves every client of 127.0.0.1:port on a thread of its own.
        /// </summary>
        public TcpListener ListenTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => { using (client) Serve(client.GetStream()); }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Serves the device end of a pty, e.g. DEV3 of "socat pty,link=COM3,raw,echo=0 pty,link=DEV3,raw,echo=0".
        /// </summary>
        public void OpenPty(string path)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(() => { using (stream) Serve(stream); }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// A device that reads text requests, each ended by one of the given characters.
    /// </summary>
    public abstract class TextDevice : Device
    {
        private readonly string _ends;

        protected TextDevice(string ends)
        {
            _ends = ends;
        }

        /// <summary>
        /// The reply to one request (without its end character), or null for none.
        /// </summary>
        protected abstract string Answer(string request, char end);

        protected override byte[] Take(List<byte> pending)
        {
            StringBuilder reply = new StringBuilder();
            int end;
            while ((end = pending.FindIndex(b => _ends.IndexOf((char)b) >= 0)) >= 0)
            {
                string request = Encoding.ASCII.GetString(pending.Take(end).ToArray()).Trim('\r', '\n', '*');
                char endChar = (char)pending[end];
                pending.RemoveRange(0, end + 1);
                if (request.Length == 0)
                    continue;
                Print(request);
                reply.Append(Answer(request, endChar));
            }
            return Encoding.ASCII.GetBytes(reply.ToString());
        }
    }

    public static class Program
    {
        private const string Usage =
            "Devices MODE ENDPOINT [name=value ...]\n" +
            "  MODE: benq | cyrotix | sanyo | viewsonic | avr | stereo\n" +
            "  ENDPOINT: tcp:PORT (on 127.0.0.1) or the device end of a socat pty, e.g. DEV3\n" +
            "  avr: id=N avgvalues=\"B1 B2 ...\" sync=0|1 stability=0|1";

        public static Device Create(string mode, Dictionary<string, string> options)
        {
            switch (mode)
            {
                case "benq":
                case "cyrotix":
                    return new KeyValueProjector(mode == "benq");
                case "sanyo":
                    return new SanyoProjector();
                case "viewsonic":
                    return new ViewsonicProjector();
                case "avr":
                    return new AVRBoard(options);
                case "stereo":
                    return new StereoController();
            }
            return null;
        }

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = args.Skip(2).Select(a => a.Split(new[] { '=' }, 2))
                .Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
            Device device = args.Length >= 2 ? Create(args[0], options) : null;
            if (device == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (args[1].StartsWith("tcp:"))
                device.ListenTcp(int.Parse(args[1].Substring(4)));
            else
                device.OpenPty(args[1]);
            Console.WriteLine($"{args[0]} on {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
