using System.Collections.Generic;
using Xunit;

namespace mibelia.Tests
{
    public class AVRTests
    {
        [Fact]
        public void TextAndByteCommandsReachEveryBoardAndTheAnswersComeBack()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(61, "avr", "id=3");
                bench.Pty(62, "avr", "id=4");
                MIBELIAConfiguration config = Bench.Settings();
                config.CommunicationMethod = -1;
                config.AVRCommunicationMethod = 1;
                config.AVRPorts = new List<string> { "COM61", "COM62" };
                config.LocalArduinoPort = 47800;
                bench.Start(config);

                string ids = Bench.AskLine(47800, "get ID\r\n");
                Assert.True(ids == "34\n\r" || ids == "43\n\r", ids);
                Assert.Equal("onon\n\r", Bench.AskLine(47800, "LED on\r\n"));
                ids = Bench.AskLine(47800, "\u0000");
                Assert.True(ids == "34\n\r" || ids == "43\n\r", ids);
            }
        }
    }
}
