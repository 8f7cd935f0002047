/*
 * Exercises the Viewsonic projector wall through its local TCP port, with projectors reached over
 * the network or over serial ports. Each test sends byte commands or command names, then checks
 * the answer byte, the frames each projector received and the logger's text. The tests also cover
 * input the wall does not know, and projectors that cannot be opened or reached while the
 * remaining ones must still be served.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class ViewsonicWallTests
    {
        private const string PowerOn = "06 14 00 04 00 34 11 00 00 5D";
        private const string PowerRead = "07 14 00 05 00 34 00 00 11 00 5E";

        [Fact]
        public void ByteCommandsReachTheProjectorOnTheNetworkAndTheViewModeIsAnswered()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.StartShippedWall(47400);

                // Byte 0 makes the wall send PowerOn and then PowerRead, and Tell returns once
                // PowerRead has arrived.
                Bench.Tell(47400, new byte[] { 0 }, () => projector.ReceivedSoFar().Contains(PowerRead));
                Assert.Equal(new[] { PowerOn, PowerRead }, projector.ReceivedSoFar());
                Bench.WaitFor(() => bench.Logger.LogText.Contains("PWR_ON") && bench.Logger.LogText.Contains("(ON)"));

                // Stereo real: 3D_FS CMODE_USR1 CTEMP_6500 BCOLR_OFF, answered with its index 0.
                Assert.Equal(0, Bench.AskByte(47400, 200));
                // Command 200 adds four frames to the two from byte 0, giving six.
                Bench.WaitFor(() => projector.ReceivedSoFar().Count == 6);
                // The view-mode query reads CTEMP, BCOLR, 3D and CMODE: 3D FS is stereo (0).
                Assert.Equal(0, Bench.AskByte(47400, 100));
                // The query adds its four reads, so 6 + 4 = 10.
                Assert.Equal(10, projector.ReceivedSoFar().Count);
                // Mono dynamic sets 3D OFF and CMODE STD, which the query answers with 5 and
                // leaves as it is.
                Assert.Equal(3, Bench.AskByte(47400, 203));
                Assert.Equal(5, Bench.AskByte(47400, 100));
                // Command 203 and the next query each add four frames, so 10 + 4 + 4 = 18.
                Assert.Equal(18, projector.ReceivedSoFar().Count);
            }
        }

        [Fact]
        public void UnknownByteAndUnknownCommandNameSendNothingAndTheClientIsStillServed()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.StartShippedWall(47410);

                // Each write waits for its log line before the next one, so the three inputs are
                // handled one at a time rather than read together.
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 47410))
                {
                    var stream = client.GetStream();
                    stream.Write(new byte[] { 3 }, 0, 1);
                    Bench.WaitFor(() => bench.Logger.LogText.Contains("Received an invalid _receivedStr: 3"));
                    byte[] unknown = Encoding.ASCII.GetBytes("NO_SUCH_CMD");
                    stream.Write(unknown, 0, unknown.Length);
                    Bench.WaitFor(() => bench.Logger.LogText.Contains("Received command: NO_SUCH_CMD"));
                    byte[] query = Encoding.ASCII.GetBytes("PWR?");
                    stream.Write(query, 0, query.Length);
                    Bench.WaitFor(() => bench.Logger.LogText.Contains("(OFF)"));
                }
                // Only the PWR? query produced a frame; the invalid byte and the unknown name sent
                // nothing.
                Assert.Equal(new[] { PowerRead }, projector.ReceivedSoFar());
            }
        }

        [Fact]
        public void TheSerialWallFindsItsProjectorsCommandsThemAllAndAnswersTheirViewMode()
        {
            using (Bench bench = new Bench())
            {
                Device left = bench.Pty(21, "viewsonic");
                Device right = bench.Pty(22, "viewsonic");
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = 6;
                config.LocalPort = 47420;
                Program program = bench.Start(config);
                // Start fills the serial ports from the autodetection, so both ports created above
                // are expected here, in order.
                Assert.Equal(new[] { "COM21", "COM22" }, program.Config.DynamicBeamerSerialPorts);

                Bench.Tell(47420, new byte[] { 0 }, () => left.ReceivedSoFar().Count(f => f == PowerRead) == 2 && right.ReceivedSoFar().Count(f => f == PowerRead) == 2);
                // There is one log line with ": PWR_ON" and "(ON)" per projector, so two in all.
                Bench.WaitFor(() => bench.Logger.LogText.Split('\n').Count(l => l.Contains(": PWR_ON") && l.Contains("(ON)")) == 2);
                Assert.Equal(0, Bench.AskByte(47420, 200));
                Assert.Equal(0, Bench.AskByte(47420, 100));
            }
        }

        [Fact]
        public void ASerialPortThatCannotBeOpenedLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.Pty(25, "viewsonic");
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = 6;
                config.LocalPort = 47440;
                // The ports as the autodetection found them, before COM24 was unplugged.
                config.DynamicBeamerSerialPorts = new List<string> { "COM24", "COM25" };
                MIBELIAToViewsonic wall = new MIBELIAToViewsonic(config, bench.Logger);
                Assert.True(wall.StartTCPServer());

                // COM24 has no device behind it, yet the command is still answered with 0 and
                // COM25 receives its four frames.
                Assert.Equal(0, Bench.AskByte(47440, 200));
                Bench.WaitFor(() => projector.ReceivedSoFar().Count == 4);
                Assert.Contains("Cannot open COM24", bench.Logger.LogText);
            }
        }

        [Fact]
        public void AProjectorThatCannotBeReachedLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                // Nothing listens on 127.0.0.2 (the stand-ins listen on 127.0.0.1).
                Device projector = bench.StartShippedWall(47430, "127.0.0.2", "127.0.0.1");

                // One of the two addresses cannot be reached. The answer is still 0, and the
                // reachable projector gets the same four frames as a lone projector would.
                Assert.Equal(0, Bench.AskByte(47430, 200));
                Bench.WaitFor(() => projector.ReceivedSoFar().Count == 4);
            }
        }
    }
}
