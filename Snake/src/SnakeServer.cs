using Snakes.ImageHandling;
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Snake
{
    /// <summary>
    /// Answers one request a client: the client sends the path of a camera image of the lit wall,
    /// the server finds the wall's outline, lets the user confirm its corners (snakeChanged, then
    /// snakeBarrier) and answers the corners of newSnake in one line "x,y x,y x,y x,y", or "ERR".
    /// </summary>
    public class SnakeServer
    {
        public delegate void LogChanged(object sender, LogEventArgs e);
        public event LogChanged logChanged;
        public event EventHandler<ImagePathEventArgs> imagePathChanged;
        public event EventHandler<SnakeEventArgs> snakeChanged;

        /// <summary>
        /// Shared with the view: the main loop waits here until the user has confirmed the corners.
        /// </summary>
        public Barrier snakeBarrier;
        /// <summary>
        /// Filled by the view with the confirmed corners before it signals snakeBarrier.
        /// </summary>
        public Contour newSnake;

        private TcpListener _listener;
        private Thread _mainLoop;
        private volatile bool _running;

        public bool InitServer(string ip, int port)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Parse(ip), port);
                _listener.Start();
                Log($"Snake server listening on {ip}:{port}\n");
                return true;
            }
            catch (Exception e)
            {
                Log($"Snake server cannot listen on {ip}:{port} --> {e.Message}\n");
                return false;
            }
        }

        public void StartMainLoop()
        {
            _running = true;
            _mainLoop = new Thread(MainLoop) { IsBackground = true };
            _mainLoop.Start();
        }

        public void StopMainLoop()
        {
            _running = false;
            _listener.Stop();
        }

        public bool MainLoopIsRunning()
        {
            return _mainLoop != null && _mainLoop.IsAlive;
        }

        private void Log(string message)
        {
            logChanged?.Invoke(this, new LogEventArgs { message = message });
        }

        private void MainLoop()
        {
            while (_running)
            {
                try
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream))
                    using (StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" })
                    {
                        string path = (reader.ReadLine() ?? string.Empty).Trim();
                        imagePathChanged?.Invoke(this, new ImagePathEventArgs { imagePath = path });

                        Contour contour = FindSnake(path);
                        if (contour == null)
                        {
                            writer.WriteLine("ERR");
                            continue;
                        }

                        snakeChanged?.Invoke(this, new SnakeEventArgs { contour = contour, postControl = true });
                        snakeBarrier.SignalAndWait();

                        writer.WriteLine(string.Join(" ", newSnake.points.Select(p =>
                            string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.X, p.Y))));
                    }
                }
                catch (Exception e)
                {
                    if (_running)
                        Log($"Snake server: {e.Message}\n");
                }
            }
        }

        /// <summary>
        /// Pixels brighter than one half are the wall. Closing then opening removes small holes and
        /// specks; the longest outer contour is the wall's outline.
        /// </summary>
        private Contour FindSnake(string path)
        {
            if (!File.Exists(path))
            {
                Log($"Snake: image not found: {path}\n");
                return null;
            }

            int[] argb;
            int width, height;
            try
            {
                using (Bitmap image = new Bitmap(path))
                {
                    width = image.Width;
                    height = image.Height;
                    BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    argb = new int[width * height];
                    for (int y = 0; y < height; y++)
                        Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * width, width);
                    image.UnlockBits(data);
                }
            }
            catch (Exception e)
            {
                Log($"Snake: cannot read image {path} --> {e.Message}\n");
                return null;
            }

            ArrayList longest = null;
            using (BinaryBitmap binary = new BinaryBitmap(width, height))
            {
                binary.Lock();
                binary.Clear(0);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if (Color.FromArgb(argb[y * width + x]).GetBrightness() > 0.5f)
                            binary.SetBit(x, y);
                binary.Unlock();

                binary.Closing_Ones();
                binary.Opening_Ones();

                // The tracer reads the neighbours of every border pixel, so the image edge stays clear.
                binary.Lock();
                binary.ResetBorderBits();
                binary.Unlock();

                ContourTracer tracer = new ContourTracer();
                tracer.AssignBitmap(binary);
                tracer.FindContours();
                foreach (ArrayList contour in tracer.OuterContours)
                    if (longest == null || contour.Count > longest.Count)
                        longest = contour;
            }

            if (longest == null)
            {
                Log($"Snake: no contour found in {path}\n");
                return null;
            }
            return new Contour(longest);
        }
    }
}
