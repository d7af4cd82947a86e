using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Dalvonia.Tests
{
    public class RestoreWindowTests
    {
        // QuavaNix.exe, with a data root and a registry of its own (no account stored, no ports of other tests),
        // starts and shows the restore window: RestoreForm's load (LoadFormState) ends and the program keeps running.
        [Fact]
        public void QuavaNixOpensTheRestoreWindow()
        {
            string bin = Path.GetDirectoryName(typeof(RestoreWindowTests).Assembly.Location);
            string root = Path.Combine(Path.GetTempPath(), "quavanix-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(root, "zenmevio", "dalvonia", "logs", "MainLog.txt");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "QuavaNix.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = root;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            bool shown = false, running;
            using (Process quavaNix = Process.Start(start))
            {
                for (int i = 0; i < 120 && !shown && !quavaNix.HasExited; i++)
                {
                    Thread.Sleep(500);
                    if (File.Exists(log))
                        using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            shown = reader.ReadToEnd().Contains("Load form state leave");
                }
                running = !quavaNix.HasExited;
                if (running)
                    quavaNix.Kill();
            }
            Directory.Delete(root, true);
            Assert.True(shown && running);
        }
    }
}
