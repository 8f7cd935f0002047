/*
 * Checks SnakeServer, a TCP server that reads one line holding an image path and finds the outline
 * of the bright region. It shows the outline through snakeChanged and waits on snakeBarrier for
 * points in newSnake. It then answers those points as space-separated "x,y" pairs, or answers ERR.
 * The tests act as the client, through Ask, and as the user, through the event handlers. Each test
 * calls InitServer on its own port, starts the loop, and stops it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Snake;
using Snakes.ImageHandling;
using Xunit;

namespace mibelia.Tests
{
    public class SnakeServerTests
    {
        /// <summary>
        /// Sends the line with "\n" and reads one reply line. The 20-second receive timeout bounds
        /// the wait if no reply comes.
        /// </summary>
        private static string Ask(int port, string line)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                client.ReceiveTimeout = 20000;
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
                writer.Write(line + "\n");
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public void FindsTheLitWallAndAnswersTheConfirmedCorners()
        {
            string path = Path.Combine(Path.GetTempPath(), "snake-wall-" + Guid.NewGuid() + ".png");
            using (Bitmap image = new Bitmap(80, 60))
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.Black);
                // A white quadrilateral with corners at (12,10), (66,14), (62,48) and (16,44) on
                // black.
                g.FillPolygon(Brushes.White, new[] { new Point(12, 10), new Point(66, 14), new Point(62, 48), new Point(16, 44) });
                image.SetPixel(4, 4, Color.White); // a speck that the opening removes
                image.Save(path, ImageFormat.Png);
            }

            // Barrier(2) pairs the server's wait with the test's confirmation, and newSnake
            // receives the confirmed points that the answer reports.
            SnakeServer server = new SnakeServer { snakeBarrier = new Barrier(2), newSnake = new Contour() };
            string shownPath = null;
            Contour shown = null;
            server.imagePathChanged += (s, e) => shownPath = e.imagePath;
            // The test plays the user: it confirms the four extreme points of the outline.
            server.snakeChanged += (s, e) =>
            {
                shown = e.contour;
                Assert.True(e.postControl);
                List<ContourPoint> p = e.contour.points;
                server.newSnake.points = new List<ContourPoint>
                {
                    p.OrderBy(c => c.X + c.Y).First(), p.OrderBy(c => c.Y - c.X).First(),
                    p.OrderBy(c => -c.X - c.Y).First(), p.OrderBy(c => c.X - c.Y).First()
                };
                // SignalAndWait runs on a new thread, so the handler itself returns at once; the
                // barrier releases when the server also arrives.
                new Thread(() => server.snakeBarrier.SignalAndWait()).Start();
            };
            Assert.True(server.InitServer("127.0.0.1", 47311));
            server.StartMainLoop();
            try
            {
                // Blocks until the server answers, which needs the confirmation given in the
                // handler.
                string answer = Ask(47311, path);

                Assert.Equal(path, shownPath);
                // The shown contour's extents lie within about two pixels of the polygon's: x
                // 12..66, y 10..48.
                Assert.InRange(shown.points.Min(p => p.X), 11, 14);
                Assert.InRange(shown.points.Max(p => p.X), 64, 67);
                Assert.InRange(shown.points.Min(p => p.Y), 9, 12);
                Assert.InRange(shown.points.Max(p => p.Y), 46, 49);
                // No point near (4,4), so the speck was not traced.
                Assert.DoesNotContain(shown.points, p => p.X < 8);
                string[] corners = answer.Split(' ');
                Assert.Equal(4, corners.Length);
                // The answer is the four confirmed points, in the order the handler set them.
                Assert.Equal(string.Join(" ", server.newSnake.points.Select(p => $"{p.X},{p.Y}")), answer);
                Assert.True(server.MainLoopIsRunning());
            }
            finally
            {
                server.StopMainLoop();
                File.Delete(path);
            }
        }

        [Fact]
        public void AMissingUnreadableOrDarkImageAnswersErrAndShowsNoSnake()
        {
            string notAnImage = Path.GetTempFileName();
            File.WriteAllText(notAnImage, "no image");
            string darkImage = Path.Combine(Path.GetTempPath(), "snake-dark-" + Guid.NewGuid() + ".png");
            SnakeServer server = new SnakeServer { snakeBarrier = new Barrier(2), newSnake = new Contour() };
            List<string> log = new List<string>();
            bool shown = false;
            server.logChanged += (s, e) => log.Add(e.message);
            server.snakeChanged += (s, e) => shown = true;
            Assert.True(server.InitServer("127.0.0.1", 47312));
            // A second server cannot bind the port that is already taken, so InitServer returns
            // false.
            Assert.False(new SnakeServer().InitServer("127.0.0.1", 47312));
            server.StartMainLoop();
            try
            {
                // Three failures in turn: a path that does not exist, a file that is not an image,
                // and an image with no bright pixels.
                Assert.Equal("ERR", Ask(47312, "/no/such/wall.png"));
                Assert.Contains(log, m => m.Contains("image not found: /no/such/wall.png"));
                Assert.Equal("ERR", Ask(47312, notAnImage));
                Assert.Contains(log, m => m.Contains("cannot read image"));
                using (Bitmap dark = new Bitmap(20, 20))
                    dark.Save(darkImage, ImageFormat.Png);
                Assert.Equal("ERR", Ask(47312, darkImage));
                Assert.Contains(log, m => m.Contains("no contour found"));
                // None of the failures shows a snake, so the barrier is never used.
                Assert.False(shown);
            }
            finally
            {
                server.StopMainLoop();
                File.Delete(notAnImage);
                File.Delete(darkImage);
            }
        }
    }
}
