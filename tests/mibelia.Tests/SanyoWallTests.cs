/*
 * Checks the Sanyo wall. Each control byte sent to the local port is mapped to a configured
 * command list and sent to the projectors. The answer is one line: the number of projectors, then
 * each projector's address or port with a colon, its reply and a space, then "\n\r". Method 1
 * reaches projectors over TCP. Method 0 uses serial ports, either autodetected or given in
 * DynamicBeamerSerialPorts. A projector that fails answers ERR while the others still answer.
 */
using System.Collections.Generic;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class SanyoWallTests
    {
        /// <summary>
        /// Power on, power off and status read each become one command, so every byte's traffic is
        /// a single known string.
        /// </summary>
        private static MIBELIAConfiguration Sanyo(int method, int localPort)
        {
            MIBELIAConfiguration config = Bench.Settings();
            config.CommunicationMethod = method;
            config.LocalPort = localPort;
            config.CmdsPOWERON = new List<string> { "C00" };
            config.CmdsPOWEROFF = new List<string> { "C01" };
            config.CmdsSTATUSREAD = new List<string> { "CR0" };
            return config;
        }

        [Fact]
        public void ByteCommandsBecomeTheConfiguredCommandsAndTheRepliesAreAnswered()
        {
            using (Bench bench = new Bench())
            {
                MIBELIAConfiguration config = Sanyo(1, 47600);
                config.BeamerTCPPort = 47601;
                // Mono dynamic and unblank are remapped to the status read, so bytes 200 and 13
                // only query.
                config.CmdsMONODYNAMIC = new List<string> { "CR0" };
                config.CmdsUNBLANK = new List<string> { "CR0" };
                Device projector = bench.Tcp(47601, "sanyo");
                bench.Start(config);

                // Byte 0 sends C00 and byte 60 sends the status read CR0; both replies read 00.
                Assert.Equal("1127.0.0.1:00 \n\r", Bench.AskLine(47600, "\u0000"));
                Assert.Equal("1127.0.0.1:00 \n\r", Bench.AskLine(47600, "\u003c"));
                // Bytes of 128 and more (here 200, mono dynamic) keep their value.
                Assert.Equal("1127.0.0.1:00 \n\r", Bench.AskLine(47600, "\u00c8"));
                // Byte 1 sends C01, and from here the replies read 80.
                Assert.Equal("1127.0.0.1:80 \n\r", Bench.AskLine(47600, "\u0001"));
                // Byte 13 (CR) is unblank, not a line end.
                Assert.Equal("1127.0.0.1:80 \n\r", Bench.AskLine(47600, "\r"));
                // A text command, up to its "!", may come in parts.
                Assert.Equal("1127.0.0.1:? \n\r", Bench.AskLine(47600, "CR", "0!"));
                // Byte commands are replaced by their configured text, while the text command is
                // sent whole, "!" included.
                Assert.Equal(new[] { "C00", "CR0", "CR0", "C01", "CR0", "CR0!" }, projector.ReceivedSoFar());
            }
        }

        [Fact]
        public void AProjectorThatDoesNotAnswerGivesErr()
        {
            using (Bench bench = new Bench())
            {
                MIBELIAConfiguration config = Sanyo(1, 47610);
                config.BeamerTCPPort = 47611;
                bench.Start(config);

                // Nothing listens on 47611, so the one projector's entry is ERR.
                Assert.Equal("1127.0.0.1:ERR \n\r", Bench.AskLine(47610, "\u003c"));
                Assert.Contains("Failed to connect to 127.0.0.1:47611", bench.Logger.LogText);
            }
        }

        [Fact]
        public void TheSerialWallFindsItsProjectorsAndCommandsThemAll()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(41, "sanyo");
                bench.Pty(42, "sanyo");
                // COM43 has no Sanyo device (kind null), so detection is expected to leave it out.
                bench.Pty(43, null);
                Program program = bench.Start(Sanyo(0, 47620));
                Assert.Equal(new[] { "COM41", "COM42" }, program.Config.DynamicBeamerSerialPorts);

                string reply = Bench.AskLine(47620, "\u0000");
                Assert.StartsWith("2", reply);
                Assert.Contains("COM41:00 ", reply);
                Assert.Contains("COM42:00 ", reply);
            }
        }

        [Fact]
        public void ASerialPortThatCannotBeOpenedGivesErrAndLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(45, "sanyo");
                MIBELIAConfiguration config = Sanyo(0, 47630);
                // The ports as the autodetection found them, before COM44 was unplugged.
                config.DynamicBeamerSerialPorts = new List<string> { "COM44", "COM45" };
                // Built and started directly from this config, so the listed ports are used as
                // given.
                MIBELIAToSanyo wall = new MIBELIAToSanyo(config, bench.Logger);
                Assert.True(wall.StartTCPServer());

                string reply = Bench.AskLine(47630, "\u0000");
                Assert.StartsWith("2", reply);
                Assert.Contains("COM44:ERR ", reply);
                Assert.Contains("COM45:00 ", reply);
            }
        }
    }
}
