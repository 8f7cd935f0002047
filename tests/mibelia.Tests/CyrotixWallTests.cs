/*
 * Runs communication method 4 against Cyrotix devices on pseudo serial lines, with the old command
 * set (0) and the new one (1). Cyrotix configures the listed ports and a 10 ms command delay. Its
 * stereo-dynamic entry is one line of seven space-separated commands, and the view-mode query asks
 * the same seven keys back. The tests send byte 201 for stereo dynamic and byte 100 for the view
 * mode, and expect mode 1 from both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class CyrotixWallTests
    {
        /// <summary>
        /// The ports are used exactly as given, so a port with no device behind it can be listed
        /// too.
        /// </summary>
        private static MIBELIAConfiguration Cyrotix(int commandSet, int localPort, params string[] ports)
        {
            MIBELIAConfiguration config = Bench.Settings();
            config.CommunicationMethod = 4;
            config.NewCyrotixCommandSet = commandSet;
            config.LocalPort = localPort;
            config.BeamerSerialPorts = new List<string>(ports);
            config.CommandDelay = 10;
            config.CmdsPOWERON = new List<string> { "pow=on" };
            config.CmdsSTEREODYNAMIC = new List<string> { "lampm=lnor white=0 gamma=2.4 ct=normal BC=off 3d=OUT appmod=user1" };
            config.CmdsViewModeQuery = "lampm=? white=? gamma=? ct=? BC=? 3d=? appmod=?";
            return config;
        }

        [Fact]
        public void TheOldCommandSetSetsTheViewModeThatTheQueryThenFinds()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.Pty(51, "cyrotix");
                bench.Start(Cyrotix(0, 47700, "COM51"));

                Assert.Equal(1, Bench.AskByte(47700, 201));
                // The single configured line arrives as separate commands, so "3d=OUT" shows up as
                // its own entry, and after the query, so does "appmod=?".
                Assert.Contains("3d=OUT", projector.ReceivedSoFar());
                Assert.Equal(1, Bench.AskByte(47700, 100));
                Assert.Contains("appmod=?", projector.ReceivedSoFar());
            }
        }

        [Fact]
        public void TheNewCommandSetFramesEachCommandAndTheQueryFindsTheModeThatWasSet()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.Pty(52, "cyrotix");
                bench.Start(Cyrotix(1, 47710, "COM52"));

                Bench.Tell(47710, new byte[] { 0 }, () => projector.ReceivedSoFar().Contains("pow=on"));
                // With the new command set, the log shows each command wrapped as *...# before it
                // is sent.
                Bench.WaitFor(() => bench.Logger.LogText.Contains("COM52: pow=on -->  *pow=on#"));
                // A count of 2 shows the text "pow=?" went out as one command after pow=on.
                Bench.Tell(47710, Encoding.ASCII.GetBytes("pow=?"), () => projector.ReceivedSoFar().Count == 2);

                Assert.Equal(1, Bench.AskByte(47710, 201));
                Assert.Equal(1, Bench.AskByte(47710, 100));
                Assert.Equal("appmod=?", projector.ReceivedSoFar().Last());
            }
        }

        [Fact]
        public void APortThatIsNotPluggedInLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.Pty(53, "cyrotix");
                // COM59 has no device and is listed first; stereo dynamic must still answer 1 and
                // reach COM53.
                bench.Start(Cyrotix(0, 47720, "COM59", "COM53"));

                Assert.Equal(1, Bench.AskByte(47720, 201));
                Assert.Contains("3d=OUT", projector.ReceivedSoFar());
            }
        }
    }
}
