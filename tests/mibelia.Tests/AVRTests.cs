using System.Collections.Generic;
using Xunit;

namespace mibelia.Tests
{
    public class AVRTests
    {
        private static MIBELIAConfiguration Boards(int localPort, params string[] ports)
        {
            MIBELIAConfiguration config = Bench.Settings();
            config.CommunicationMethod = -1;
            config.AVRCommunicationMethod = 1;
            config.AVRPorts = new List<string>(ports);
            config.LocalArduinoPort = localPort;
            return config;
        }

        [Fact]
        public void TextAndByteCommandsReachEveryBoardAndTheAnswersComeBack()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(61, "avr", "id=3");
                bench.Pty(62, "avr", "id=4");
                bench.Start(Boards(47800, "COM61", "COM62"));

                string ids = Bench.AskLine(47800, "get ID\r\n");
                // Boards 3 and 4 answer 3 and 4, so the joined reply is 34 or 43.
                Assert.True(ids == "34\n\r" || ids == "43\n\r", ids);
                Assert.Equal("onon\n\r", Bench.AskLine(47800, "LAMP on\r\n"));
                // Byte 10 (LF) is LAMP off, not a line end.
                Assert.Equal("offoff\n\r", Bench.AskLine(47800, "\n"));
                // A lone byte 0 asks for the ids just as the text command did.
                ids = Bench.AskLine(47800, "\u0000");
                Assert.True(ids == "34\n\r" || ids == "43\n\r", ids);
                // A command may come in parts, up to its line end.
                ids = Bench.AskLine(47800, "get ", "ID\r\n");
                Assert.True(ids == "34\n\r" || ids == "43\n\r", ids);
            }
        }

        [Fact]
        public void ABoardThatIsNotPluggedInLeavesTheOthersServed()
        {
            using (Bench bench = new Bench())
            {
                bench.Pty(65, "avr", "id=5");
                bench.Start(Boards(47810, "COM68", "COM65"));

                Assert.Contains("Cannot open the AVR port COM68", bench.Logger.LogText);
                string ids = Bench.AskLine(47810, "get ID\r\n");
                // The unopened COM68 still adds an ERR to the joined reply, next to board 5's id.
                Assert.True(ids == "ERR5\n\r" || ids == "5ERR\n\r", ids);
            }
        }
    }
}
