/*
 * Drives the BenQ text protocol end to end. Each test builds settings with Benq, opens one or more
 * Devices on TCP or on pseudo serial lines, and starts the program on its own local port. It then
 * sends single command bytes or text to that port. The assertions check what each projector
 * received and in what order, what the log recorded, and the view-mode byte that comes back. Each
 * test uses different local and device ports, and the using block disposes the bench at the end.
 */
using System.Collections.Generic;
using System.Text;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class BenqWallTests
    {
        /// <summary>
        /// Starts from the shipped settings and overrides only what these tests depend on. With one
        /// repetition per command and one-item power lists, power on sends exactly "pow=on" once,
        /// and stereo real sends the two commands "3d=fs" and "appmod=bright".
        /// </summary>
        private static MIBELIAConfiguration Benq(int method, int localPort)
        {
            MIBELIAConfiguration config = Bench.Settings();
            config.CommunicationMethod = method;
            config.LocalPort = localPort;
            config.Repetitions = 1;
            config.PowerONDelay = 100;
            config.CmdsPOWERON = new List<string> { "pow=on" };
            config.CmdsPOWEROFF = new List<string> { "pow=off" };
            config.CmdsSTEREOREAL = new List<string> { "3d=fs", "appmod=bright" };
            config.CmdsViewModeQuery = "3d=?";
            return config;
        }

        [Fact]
        public void CommandsReachTheProjectorOnTheNetworkAreVerifiedAndTheViewModeIsAnswered()
        {
            using (Bench bench = new Bench())
            {
                MIBELIAConfiguration config = Benq(CyrotixCommunication.IP, 47500);
                config.BeamerTCPPort = 47501;
                Device projector = bench.Tcp(47501, "benq");
                bench.Start(config);

                // Byte 0 is power on here, and the test goes on only once the projector has
                // received "pow=on".
                Bench.Tell(47500, new byte[] { 0 }, () => projector.ReceivedSoFar().Contains("pow=on"));
                // A set is checked by reading its key back.
                Bench.Tell(47500, Encoding.ASCII.GetBytes("lampm=eco"), () => projector.ReceivedSoFar().Contains("lampm=?"));
                // The log pairs the sent command with the read-back reply after the arrow, so the
                // reply here is "lampm=ECO".
                Bench.WaitFor(() => bench.Logger.LogText.Contains("127.0.0.1: lampm=eco --> lampm=ECO"));
                // The exact list shows that nothing else went out: no repeat of the set, since
                // Repetitions is 1, and only one read-back query.
                Assert.Equal(new[] { "pow=on", "lampm=eco", "lampm=?" }, projector.ReceivedSoFar());

                // Stereo real answers its view mode 0, which the query then finds: 3D is FS.
                Assert.Equal(0, Bench.AskByte(47500, 200));
                // Byte 100 asks for the view mode, and "3d=?" being the last thing received shows
                // the 0 answer follows a query sent at that moment.
                Assert.Equal(0, Bench.AskByte(47500, 100));
                Assert.Equal("3d=?", projector.ReceivedSoFar()[projector.ReceivedSoFar().Count - 1]);
            }
        }

        [Fact]
        public void TheBindingWallFindsItsProjectorsOnSerialLinesAndCommandsThemAll()
        {
            using (Bench bench = new Bench())
            {
                // Two BenQ devices on COM31 and COM32; the BINDING method is expected to find both
                // and list them in DynamicBeamerSerialPorts in port order.
                Device left = bench.Pty(31, "benq");
                Device right = bench.Pty(32, "benq");
                Program program = bench.Start(Benq(CyrotixCommunication.BINDING, 47510));
                Assert.Equal(new[] { "COM31", "COM32" }, program.Config.DynamicBeamerSerialPorts);
                Assert.Contains("CommunicationMethod = 3 --> using autodetected projector port(s): COM31, COM32", bench.Logger.LogText);

                // Each wait requires both lines to have received the command, so every detected
                // projector is commanded, not only the first.
                Bench.Tell(47510, new byte[] { 0 }, () => left.ReceivedSoFar().Contains("pow=on") && right.ReceivedSoFar().Contains("pow=on"));
                Bench.Tell(47510, Encoding.ASCII.GetBytes("lampm=eco"), () => left.ReceivedSoFar().Contains("lampm=?") && right.ReceivedSoFar().Contains("lampm=?"));
                // The view-mode query's reference projector is one of the wall's serial ports.
                Assert.Equal(0, Bench.AskByte(47510, 200));
                Assert.Equal(0, Bench.AskByte(47510, 100));
            }
        }

        [Fact]
        public void AProjectorThatCannotBeReachedLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                MIBELIAConfiguration config = Benq(CyrotixCommunication.IP, 47520);
                config.BeamerTCPPort = 47521;
                // Nothing listens on 127.0.0.2 (the stand-ins listen on 127.0.0.1).
                config.BeamerIPs = new List<string> { "127.0.0.2", "127.0.0.1" };
                Device projector = bench.Tcp(47521, "benq");
                bench.Start(config);

                Assert.Equal(0, Bench.AskByte(47520, 200));
                Assert.Contains("appmod=bright", projector.ReceivedSoFar());
                Assert.Contains("Failed to connect to 127.0.0.2", bench.Logger.LogText);
            }
        }
    }
}
