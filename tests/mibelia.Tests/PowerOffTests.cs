/*
 * Starts the shipped settings on local port 47900 and checks two requests. Byte 2 is expected to
 * answer 0 while shutdownscript.bat is absent from the working directory and 1 once it exists.
 * Byte 1 is expected to send the power-off frame to the projector, run Shutdown with its
 * arguments, and log PWR_OFF and the OFF state.
 */
using System.IO;
using Devices;
using Xunit;

namespace mibelia.Tests
{
    public class PowerOffTests
    {
        [Fact]
        public void PowerOffSwitchesTheWallOffAndShutsThePcDownAndTheScriptQueryAnswers()
        {
            using (Bench bench = new Bench())
            {
                Device projector = bench.StartShippedWall(47900);
                // Both files are deleted first, so the script check and the shutdown record start
                // from a known state.
                File.Delete("shutdown.log");
                File.Delete("shutdownscript.bat");

                Assert.Equal(0, Bench.AskByte(47900, 2));
                File.WriteAllText("shutdownscript.bat", "");
                try
                {
                    Assert.Equal(1, Bench.AskByte(47900, 2));
                }
                finally
                {
                    // The finally removes the empty script even when the assertion fails, so it
                    // does not remain for the power-off step.
                    File.Delete("shutdownscript.bat");
                }

                // The Shutdown stand-in, first on PATH, records its arguments.
                Bench.Tell(47900, new byte[] { 1 }, () => projector.ReceivedSoFar().Contains("06 14 00 04 00 34 11 01 00 5E"));
                Bench.WaitFor(() => File.Exists("shutdown.log"));
                // The exact recorded arguments: shut down (-s) after 5 seconds (-t 5).
                Bench.WaitFor(() => File.ReadAllText("shutdown.log") == "Shutdown -s -t 5\n");
                Bench.WaitFor(() => bench.Logger.LogText.Contains("PWR_OFF") && bench.Logger.LogText.Contains("(OFF)"));
                // The record is removed so the next run's wait for the file starts clean.
                File.Delete("shutdown.log");
            }
        }
    }
}
