using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dalvonia.Tests
{
    public class CoreProgramTests
    {
        // DalvoniaCore.exe connects to the UI's port (args[0]); each line the UI sends goes through XMLProtocolHandler and
        // Program's handlers to the scheduler, and the UI closing ends the program.
        [Fact]
        public void PauseAndResumeLinesFromTheUiReachTheSchedulerAndClosingTheUiEndsTheCore()
        {
            string home = Path.Combine(Path.GetTempPath(), "dalv-core-" + Guid.NewGuid().ToString("N"));
            string dataRoot = Path.Combine(home, ".config", "zenmevio", "dalvonia");
            Directory.CreateDirectory(Path.Combine(dataRoot, "job"));
            // no server answers here: activation fails and the backup starts with the policy of an earlier run
            File.WriteAllText(Path.Combine(dataRoot, "config.xml"), "<Settings><OnlineServiceURL>http://127.0.0.1:" + FreePort() + "/</OnlineServiceURL></Settings>");
            File.WriteAllText(Path.Combine(dataRoot, "job", "Policy.xml"), "<Policy />");
            string log = Path.Combine(dataRoot, "logs", "MainLog.txt");

            TcpListener ui = new TcpListener(IPAddress.Loopback, 0);
            ui.Start();
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoniaCore.exe") + "\" "
                + ((IPEndPoint)ui.LocalEndpoint).Port + " \"" + Path.Combine(home, "OnlineSettings.xml") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            Process core = Process.Start(start);
            core.OutputDataReceived += (s, e) => { };
            core.BeginOutputReadLine();
            try
            {
                Task<TcpClient> accept = ui.AcceptTcpClientAsync();
                Assert.True(accept.Wait(60000), "DalvoniaCore.exe did not connect to the UI's port");
                using (TcpClient client = accept.Result)
                {
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    writer.WriteLine("pause");
                    WaitForLog(log, "BackupShceduler :::  Pause.... END");
                    writer.WriteLine("resume");
                    WaitForLog(log, "BackupScheduler :::  ResumeCurrentBackup.... END");
                }
                Assert.True(core.WaitForExit(60000));
                Assert.Equal(0, core.ExitCode);
            }
            finally
            {
                if (!core.HasExited)
                    core.Kill();
                ui.Stop();
            }
        }

        private static void WaitForLog(string log, string line)
        {
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        if (reader.ReadToEnd().Contains(line))
                            return;
                }
                catch (IOException) { }
                Thread.Sleep(200);
            }
            Assert.Fail("not in the log: " + line);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
