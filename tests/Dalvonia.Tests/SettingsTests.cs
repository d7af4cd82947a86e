using System;
using System.IO;
using System.Text;
using Xunit;

namespace Dalvonia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavesAChangedConfigurationAndReloadsIt()
        {
            Settings settings = Settings.GetInstance();
            int interval = settings._Configurations.BackupInterval;
            try
            {
                settings._Configurations.BackupInterval = interval + 7;
                settings.SaveConfig();
                Settings reloaded = Settings.CreateNewInstance();
                Assert.Equal(interval + 7, reloaded._Configurations.BackupInterval);
                Assert.Equal((interval + 7).ToString(), reloaded.GetValue("AppConfig:BackupInterval", Settings.SettingsType.Config));
            }
            finally
            {
                Settings.GetInstance()._Configurations.BackupInterval = interval;
                Settings.GetInstance().SaveConfig();
            }
        }

        [Fact]
        public void SecureFileOpensWithItsKeyOnly()
        {
            Settings settings = Settings.GetInstance();
            string path = Path.Combine(Path.GetTempPath(), "dalv-sec-" + Guid.NewGuid().ToString("N"), "creds.enc");
            Assert.True(Settings.SaveSecureFile(path, settings._MK, "<root><drive password=\"secret\"/></root>"));
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            string content = null;
            Assert.True(Settings.LoadSecureFile(path, settings._MK, ref content));
            Assert.Equal("<root><drive password=\"secret\"/></root>", content);
            string other = null;
            Assert.False(Settings.LoadSecureFile(path, settings._SK, ref other));
            Assert.Null(other);
        }
    }
}
