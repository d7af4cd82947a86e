using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    // FreeCache.exe run under mono as a user would, with HOME in a test folder of users' folders
    public class FreeCacheTests
    {
        private readonly string _users = Path.Combine(Path.GetTempPath(), "dalv-fc-" + Guid.NewGuid().ToString("N"), "users");
        private readonly BrandingVars _brand = Settings.GetInstance()._brandingVars;

        private void Run(string option)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeCache.exe") + "\" " + option) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(_users, "me")).FullName;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(start))
                p.WaitForExit();
        }

        private static string Touch(params string[] parts)
        {
            string path = Path.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void CofEmptiesTheCachesOfTheDataFolderAndLeavesTheOthers()
        {
            // the data root's names are lower-case under Mono (Settings.UpdatePaths)
            string data = Path.Combine(_users, "me", ".config", _brand.CompanyName.ToLowerInvariant(), _brand.ProductName.ToLowerInvariant());
            Touch(data, "backupcache", "sub", "f");
            Touch(data, "deduptemp", "f");
            Touch(data, "thumbscache", "f");
            string kept = Touch(data, "job", "Data.xml");
            Run("-cof");
            foreach (string cache in new[] { "backupcache", "deduptemp", "thumbscache" })
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, cache)));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void RmappdRemovesOnlyTheProductsFolderOfEachUser()
        {
            string company = Path.Combine(_users, "other", "AppData", "Roaming", _brand.CompanyName);
            Touch(company, _brand.ProductName, "Job", "Data.xml");
            string kept = Touch(company, "OtherProduct", "f");
            Run("-rmappd");
            Assert.False(Directory.Exists(Path.Combine(company, _brand.ProductName)));
            Assert.True(File.Exists(kept));
        }
    }
}
