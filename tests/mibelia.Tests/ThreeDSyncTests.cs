/*
 * Drives the Viewsonic wall's 3D synchronisation from end to end. Byte commands on the wall's
 * local port make it send SwapOff and SwapOn frames to projectors whose measured brightness is
 * under the threshold, and report to the stereo controller. The first test wires in an AVR light
 * meter with readings 50 and 150 against a threshold of 100. The second leaves the meter out and
 * expects the resync to fail.
 */
using System.Collections.Generic;
using System.Linq;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class ThreeDSyncTests
    {
        private const string SwapOff = "06 14 00 04 00 34 12 21 00 7F";
        private const string SwapOn = "06 14 00 04 00 34 12 21 01 80";

        [Fact]
        public void SyncSwapsTheEyesOfTheDarkProjectorsOnlyAndTellsTheStereoController()
        {
            using (Bench bench = new Bench())
            {
                Device left = bench.Pty(71, "viewsonic");
                Device right = bench.Pty(72, "viewsonic");
                bench.Pty(73, "avr", "id=5", "avgvalues=50 150", "sync=1", "stability=1");
                Device stereo = bench.Tcp(47981, "stereo");
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = 6;
                config.LocalPort = 47980;
                config.StereoControllerPort = 47981;
                config.Threshold = 100;
                config.DynamicBeamerSerialPorts = new List<string> { "COM71", "COM72" };
                config.AVRCommunicationMethod = 1;
                config.AVRPorts = new List<string> { "COM73" };
                config.LocalArduinoPort = 47982;
                // Made as Program makes them: the serial Viewsonic wall's ports come from the
                // autodetection, which the Viewsonic probe cannot pass (see the README).
                MIBELIAToAVR avr = new MIBELIAToAVR(config, bench.Logger);
                avr.Connect();
                // Without this link the wall has no meter to ask, which is the case the second
                // test covers.
                MIBELIAToViewsonic wall = new MIBELIAToViewsonic(config, bench.Logger) { MibeliaToAVR = avr };
                Assert.True(wall.StartTCPServer());

                // Sync signal, stability and the resync each count 1.
                Assert.Equal(3, Bench.AskByte(47980, 0xFD));
                // The left projector measures 50, under the threshold of 100, so it gets SwapOff
                // and then SwapOn. The wait covers frames that may still be in flight when the
                // answer byte comes back.
                Bench.WaitFor(() => left.ReceivedSoFar().Count == 2);
                Assert.Equal(new[] { SwapOff, SwapOn }, left.ReceivedSoFar());
                // The right projector measures 150, over the threshold: its eyes are not swapped.
                Assert.Equal(new[] { SwapOff }, right.ReceivedSoFar());
                Assert.Contains("Measured brightness: 50 150", bench.Logger.LogText);
                Bench.WaitFor(() => stereo.ReceivedSoFar().Count == 4);
                // The four messages to the stereo controller are compared in the order they were
                // sent.
                Assert.Equal(new[] { "2 5", "53 2 (0,0,0,1) (1,1,1,1)", "53 0 (0,0,0,1)", "2 1" }, stereo.ReceivedSoFar());

                // Each of the three single bytes answers 1 here, matching the 3 that 0xFD
                // returned. The left projector then gets one more SwapOff and SwapOn pair, which
                // makes four frames.
                Assert.Equal(1, Bench.AskByte(47980, 0xFA));
                Assert.Equal(1, Bench.AskByte(47980, 0xFB));
                Assert.Equal(1, Bench.AskByte(47980, 0xFC));
                Bench.WaitFor(() => left.ReceivedSoFar().Count == 4);
                Assert.Equal(new[] { SwapOff, SwapOn, SwapOff, SwapOn }, left.ReceivedSoFar());
            }
        }

        [Fact]
        public void WithoutALightMeterTheResyncFails()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.Pty(74, "viewsonic");
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = 6;
                config.LocalPort = 47990;
                config.DynamicBeamerSerialPorts = new List<string> { "COM74" };
                MIBELIAToViewsonic wall = new MIBELIAToViewsonic(config, bench.Logger);
                Assert.True(wall.StartTCPServer());

                // With no meter linked, the answer is 0 and the error is logged, yet SwapOff still
                // reaches the projector.
                Assert.Equal(0, Bench.AskByte(47990, 0xFC));
                Assert.Contains("Error while measuring brightness", bench.Logger.LogText);
                Bench.WaitFor(() => projector.ReceivedSoFar().Count == 1);
                Assert.Equal(new[] { SwapOff }, projector.ReceivedSoFar());
            }
        }
    }
}
