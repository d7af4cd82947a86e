using System;
using System.IO;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    public class LoggerTests
    {
        static Logger NewLogger(LogActionType minLevel, out string path)
        {
            path = Path.Combine(Path.GetTempPath(), "dalv-log-" + Guid.NewGuid().ToString("N") + ".log");
            return new Logger("LoggerTest" + Guid.NewGuid().ToString("N"), new LogSettings(true, minLevel, path, false));
        }

        [Fact]
        public void WritesAtMinimumLevelAndHoldsBackBelowIt()
        {
            string path;
            var logger = NewLogger(LogActionType.Warning, out path);
            logger.LogToFile("below-minimum", LogActionStatus.None, LogActionType.Info);
            logger.LogToFile("at-minimum", LogActionStatus.None, LogActionType.Warning);
            logger.LogToFile("<Password>secret</Password>", LogActionStatus.None, LogActionType.Error);
            string text = File.ReadAllText(path);
            Assert.Contains("at-minimum", text);
            Assert.DoesNotContain("below-minimum", text);
            Assert.DoesNotContain("secret", text);
        }

        [Fact]
        public void CallersNamesFilterAtTheLevelTheyName()
        {
            string path;
            var logger = NewLogger(LogActionType.ERROR, out path);
            logger.LogToFile("subject-name", LogActionStatus.Fail, LogActionType.Backup);
            logger.LogToFile("two-argument", LogActionStatus.ACTION_FAIL);
            logger.LogToFile("error-name", LogActionStatus.Failed, LogActionType.sltError);
            string text = File.ReadAllText(path);
            Assert.Contains("error-name", text);
            Assert.DoesNotContain("subject-name", text);
            Assert.DoesNotContain("two-argument", text);
        }

        [Fact]
        public void ForcedEntryIsWrittenBelowMinimumUnlessLoggingIsOff()
        {
            string path;
            var logger = NewLogger(LogActionType.Warning, out path);
            logger.LogToFile("forced-debug", LogActionStatus.Info, LogActionType.Debug, true);
            logger.LogToFile("plain-debug", LogActionStatus.Info, LogActionType.Debug, false);
            logger._settings.LoggingEnabled = false;
            logger.LogToFile("forced-while-off", LogActionStatus.Info, LogActionType.Debug, true);
            string text = File.ReadAllText(path);
            Assert.Contains("forced-debug", text);
            Assert.DoesNotContain("plain-debug", text);
            Assert.DoesNotContain("forced-while-off", text);
        }
    }
}
