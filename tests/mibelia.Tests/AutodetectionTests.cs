using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace mibelia.Tests
{
    public class AutodetectionTests
    {
        [Fact]
        public void PortsAreSortedByWhatAnswersAndAPortPluggedInLaterGetsCommands()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(81, "avr", "id=7");
                bench.Pty(82, "sanyo");
                // COM83 has no device behind it, so it lands in neither list.
                bench.Pty(83, null);
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = 0;
                config.AVRCommunicationMethod = 2;
                config.LocalPort = 48000;
                config.LocalArduinoPort = 48001;
                config.CmdsPOWERON = new List<string> { "C00" };
                config.CmdsSTATUSREAD = new List<string> { "CR0" };
                Program program = bench.Start(config);

                Assert.Equal(new[] { "COM81" }, program.Config.DynamicAVRPorts);
                Assert.Equal(new[] { "COM82" }, program.Config.DynamicBeamerSerialPorts);
                Assert.Contains("Autodetected projector port(s): COM82", bench.Logger.LogText);
                Assert.Equal("7\n\r", Bench.AskLine(48001, "get ID\r\n"));
                // The reply is the count of projector ports, then each port with its status; 00
                // shows that COM82 took the power-on.
                Assert.Equal("1COM82:00 \n\r", Bench.AskLine(48000, "\u0000"));

                var late = bench.Pty(84, "sanyo");
                Bench.WaitFor(() => bench.Logger.LogText.Contains("\t + COM84"));
                Assert.Equal(new[] { "COM82", "COM84" }, program.Config.DynamicBeamerSerialPorts);
                string reply = Bench.AskLine(48000, "\u003c");
                Assert.StartsWith("2", reply);
                Assert.Contains("COM84:80 ", reply);
                // COM84 got two status reads and no C00, so it still reports 80, its standby
                // status.
                Assert.Equal(new[] { "CR0", "CR0" }, late.ReceivedSoFar());

                bench.Unplug(82);
                Bench.WaitFor(() => bench.Logger.LogText.Contains("\t - COM82"));
                // After COM82 is unplugged, only COM84 is counted.
                Assert.Equal("1COM84:80 \n\r", Bench.AskLine(48000, "\u003c"));
            }
        }

        [Fact]
        public void APortListOnceTakenStaysAsItWasAndEachChangeIsAnnounced()
        {
            using (Bench bench = new Bench())
            using (SerialPortManager manager = new SerialPortManager())
            {
                List<string> changes = new List<string>();
                manager.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
                bench.Pty(86, null);
                manager.DiscoverSerialDevices();
                // Keeps a reference to the first list to show that the next discovery does not
                // change it.
                List<string> taken = manager.SerialPorts;

                bench.Pty(87, null);
                manager.DiscoverSerialDevices();
                Assert.Equal(new[] { "COM86" }, taken);
                Assert.Equal(new[] { "COM86", "COM87" }, manager.SerialPorts);
                // Each of the two discoveries raised PropertyChanged for SerialPorts.
                Assert.Equal(new[] { "SerialPorts", "SerialPorts" }, changes);
            }
        }

        [Fact]
        public void WithTheWallOffABoardPluggedInLaterAnswers()
        {
            using (Bench bench = new Bench())
            {
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = -1;
                config.AVRCommunicationMethod = 2;
                config.LocalArduinoPort = 48010;
                // No board is plugged in at start; the board on COM85 is found afterwards and then
                // answers.
                bench.Start(config);

                bench.Pty(85, "avr", "id=9");
                Bench.WaitFor(() => bench.Logger.LogText.Contains("\t + COM85"));
                Assert.Equal("9\n\r", Bench.AskLine(48010, "get ID\r\n"));
            }
        }
    }
}
