using System;
using System.IO;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesAtMinimumLevelAndHoldsBackBelowIt()
        {
            string path = Path.Combine(Path.GetTempPath(), "dalv-log-" + Guid.NewGuid().ToString("N") + ".log");
            var logger = new Logger("LoggerTest" + Guid.NewGuid().ToString("N"), new LogSettings(true, LogActionType.Warning, path, false));
            logger.LogToFile("below-minimum", LogActionStatus.None, LogActionType.Info);
            logger.LogToFile("at-minimum", LogActionStatus.None, LogActionType.Warning);
            logger.LogToFile("<Password>secret</Password>", LogActionStatus.None, LogActionType.Error);
            string text = File.ReadAllText(path);
            Assert.Contains("at-minimum", text);
            Assert.DoesNotContain("below-minimum", text);
            Assert.DoesNotContain("secret", text);
        }
    }
}
