/*
 * Checks Logger. Messages append to LogText in call order, and each append raises PropertyChanged
 * for LogText. LogLevel drops levels that come after it in TLogLevel, and MaxNumberOfLines keeps
 * only the newest lines.
 */
using System.Collections.Generic;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesInCallOrderWithListsAndExceptionText()
        {
            Logger logger = new Logger();
            List<string> changed = new List<string>();
            logger.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // The list form joins its items with ", " and ends the line. The string form writes
            // the text as given, including its own "\n".
            logger.Info("Ports: ", new List<string> { "COM3", "COM4" });
            logger.Error("FAILED with COM3: ", "port closed\n");
            logger.Debug("done\n");

            Assert.Equal("Ports: COM3, COM4\nFAILED with COM3: port closed\ndone\n", logger.LogText);
            Assert.Equal(new[] { "LogText", "LogText", "LogText" }, changed);
        }

        [Fact]
        public void LevelFiltersByOrdinalAndNonePassesNothing()
        {
            // With Warning, Info and Warning pass while Error and Debug, which come later in
            // TLogLevel, are dropped.
            Logger logger = new Logger { LogLevel = TLogLevel.Warning };
            logger.Info("info\n");
            logger.Warning("warning\n");
            logger.Error("error\n");
            logger.Debug("debug\n");
            Assert.Equal("info\nwarning\n", logger.LogText);
            Assert.Equal("Warning", logger.LogLevelAsString);

            // None drops even Info, so the text stays unchanged.
            logger.LogLevel = TLogLevel.None;
            logger.Info("info\n");
            Assert.Equal("info\nwarning\n", logger.LogText);
        }

        [Fact]
        public void KeepsOnlyTheLastLines()
        {
            // Trace with two lines kept: "one" and "two" are written, then "three" pushes out
            // "one". "fo" and "ur\n" form the single line "four", which pushes out "two".
            Logger logger = new Logger { MaxNumberOfLines = 2 };
            logger.Info("one\ntwo\n");
            logger.Info("three\n");
            logger.Info("fo");
            logger.Info("ur\n");
            Assert.Equal("three\nfour\n", logger.LogText);
        }
    }
}
