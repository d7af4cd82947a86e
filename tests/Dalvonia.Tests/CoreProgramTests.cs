using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Dalvonia.CommonTypes;
using Xceed.Zip.ReaderWriter;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection(TestServer.Collection)]
    public class CoreProgramTests
    {
        private const string Email = "owner@example.com", Password = "secret", EncryptionPassword = "enc-secret";

        // On a machine activated with an encryption password, DalvoniaCore.exe backs up its policy's folder: the files
        // reach the server zipped and encrypted with that password; then a changed file goes up as a second version, a
        // renamed one is renamed, a deleted one marked deleted, and the file of a new folder goes up.
        [Fact]
        public void TheCoreBacksUpThePolicysFolderAndFollowsItsChanges()
        {
            string home = Path.Combine(Path.GetTempPath(), "dalv-core-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(home, "data"), dataRoot = Path.Combine(home, ".config", "zenmevio", "dalvonia");
            Directory.CreateDirectory(Path.Combine(data, "sub"));
            Directory.CreateDirectory(Path.Combine(dataRoot, "job"));
            File.WriteAllText(Path.Combine(data, "a.txt"), "alpha content");
            File.WriteAllText(Path.Combine(data, "sub", "b.txt"), "beta content");
            File.WriteAllText(Path.Combine(data, "d.txt"), "to be deleted");
            using (TestServer server = new TestServer(Email, Password, "<Filters><Filter Path=\"" + data + "\" /></Filters>"))
            {
                ActivateWithEncryptionPassword(server, dataRoot);
                File.WriteAllText(Path.Combine(dataRoot, "config.xml"), "<Settings><BackupInterval>1</BackupInterval><OnlineServiceURL>" + server.Url
                    + "</OnlineServiceURL><ServerPageName>" + server.Url + "</ServerPageName></Settings>");
                TcpListener ui = new TcpListener(IPAddress.Loopback, 0);
                ui.Start();
                Process core = StartCore(home, ((IPEndPoint)ui.LocalEndpoint).Port);
                try
                {
                    using (TcpClient client = ui.AcceptTcpClient())
                    {
                        XmlElement a = WaitForFile(server, data + "/a.txt", "Version");
                        WaitForFile(server, data + "/sub/b.txt", "Version");
                        WaitForFile(server, data + "/d.txt", "Version");
                        string blob = Path.Combine(server.DataFolder, "blobs", a.GetAttribute("Blob"));
                        Assert.Equal("alpha content", Unzip(blob, EncryptionPassword));
                        Assert.ThrowsAny<Exception>(() => Unzip(blob, "other"));
                        // the password's hash goes with the file's: the restore window checks a password against it
                        Assert.EndsWith("_" + Settings.GetSHA(EncryptionPassword), a.GetAttribute("Hash"));

                        // renamed on the server, or (when Mono's watcher tells the rename as a delete and a new file) uploaded anew
                        // and the old path marked deleted
                        File.Move(Path.Combine(data, "sub", "b.txt"), Path.Combine(data, "sub", "b2.txt"));
                        WaitForFile(server, data + "/sub/b2.txt", "Version[@V_Number='1']");
                        WaitForFile(server, data + "/sub/b.txt", "", "[floor(@Flag div 8) mod 2 = 0]", false);
                        File.AppendAllText(Path.Combine(data, "a.txt"), " changed");
                        File.Delete(Path.Combine(data, "d.txt"));
                        Directory.CreateDirectory(Path.Combine(data, "new"));
                        File.WriteAllText(Path.Combine(data, "new", "c.txt"), "gamma");
                        WaitForFile(server, data + "/d.txt", "", "[floor(@Flag div 8) mod 2 = 1]");
                        WaitForFile(server, data + "/new/c.txt", "Version");
                        WaitForFile(server, data + "/a.txt", "Version[@V_Number='2']");
                    }
                    Assert.True(core.WaitForExit(60000));
                }
                finally
                {
                    if (!core.HasExited)
                        core.Kill();
                    ui.Stop();
                }
            }
        }

        // The machine activated as the client does it (FirstRunHandler with onlinesetup.xml) and its encryption password set
        // (as ActivationManager does), in this test's data root; its machine file and creation lock then go to the core's.
        private static void ActivateWithEncryptionPassword(TestServer server, string dataRoot)
        {
            string onlineSetup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");
            string root = CoreStaticMembers.oSettings.AppDataRootPath, creationLock = Path.Combine(root, "creation_lock");
            string settingsFile = Path.Combine(server.DataFolder, "OnlineSettings.xml");
            File.WriteAllText(onlineSetup, "<OnlineSetup><Email>" + Email + "</Email><Password>" + Password + "</Password></OnlineSetup>");
            File.WriteAllText(settingsFile, "<OnlineApi><Action type=\"Settings\"><Client Name=\"XSPManager\"><Username /><Password /><GUID /><MachineName /><SystemAccount /></Client></Action></OnlineApi>");
            CoreStaticMembers.oSettings.SettingsFilePath = settingsFile;
            File.Delete(creationLock);
            try
            {
                FirstRunHandler.FirstRunHandler firstRun = new FirstRunHandler.FirstRunHandler(onlineSetup);
                firstRun.ologger = CoreStaticMembers.ologger;
                firstRun.SendMessageEvent += m => { };
                Assert.True(firstRun.bActivateUserMachine());
                new MachineInfo().vSaveEncryptionPassword(EncryptionPassword);
                File.Copy(Settings.GetInstance()._DalvoniaPaths.MachineInfoPath, Path.Combine(dataRoot, "job", "MachineInfo.enc"));
                File.Copy(creationLock, Path.Combine(dataRoot, "creation_lock"));
            }
            finally
            {
                File.Delete(onlineSetup);
                File.Delete(creationLock);
            }
        }

        internal static Process StartCore(string home, int uiPort)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoniaCore.exe") + "\" "
                + uiPort + " \"" + Path.Combine(home, "OnlineSettings.xml") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            Process core = Process.Start(start);
            core.OutputDataReceived += (s, e) => { };
            core.BeginOutputReadLine();
            return core;
        }

        private static string Unzip(string path, string password)
        {
            using (ZipReader zip = new ZipReader(File.OpenRead(path), password))
            {
                zip.ReadItemLocalHeader();
                byte[] content = new byte[100];
                return System.Text.Encoding.UTF8.GetString(content, 0, zip.ReadItemData(content, 0, content.Length));
            }
        }

        // The file's entry on the server (or its child), with the filter, once there (or, present false, once gone), within 3 minutes.
        internal static XmlElement WaitForFile(TestServer server, string path, string child, string filter = "", bool present = true)
        {
            string xpath = "Index/Machine/File[@Path='" + path + "']" + filter + (child.Length == 0 ? "" : "/" + child);
            for (int i = 0; i < 360; i++)
            {
                try
                {
                    XmlNode found = server.Index().SelectSingleNode(xpath);
                    if ((found != null) == present)
                        return (XmlElement)found;
                }
                catch (Exception) { } // not written yet, or being written
                Thread.Sleep(500);
            }
            Assert.Fail((present ? "not on the server: " : "still on the server: ") + xpath);
            return null;
        }
        // DalvoniaCore.exe connects to the UI's port (args[0]); each line the UI sends goes through XMLProtocolHandler and
        // Program's handlers to the scheduler, and the UI closing ends the program.
        [Fact]
        public void PauseResumeAndCancelLinesFromTheUiReachTheSchedulerAndClosingTheUiEndsTheCore()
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
            Process core = StartCore(home, ((IPEndPoint)ui.LocalEndpoint).Port);
            try
            {
                Task<TcpClient> accept = ui.AcceptTcpClientAsync();
                Assert.True(accept.Wait(60000), "DalvoniaCore.exe did not connect to the UI's port");
                using (TcpClient client = accept.Result)
                {
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    WaitForLog(log, "Waiting for Next Schedule to Run"); // the first round done, the engine waits for the next
                    writer.WriteLine("pause");
                    WaitForLog(log, "BackupShceduler :::  Pause.... END");
                    writer.WriteLine("pause"); // a second pause before the resume: the resume still comes through
                    writer.WriteLine("resume");
                    WaitForLog(log, "BackupScheduler :::  ResumeCurrentBackup.... END");
                    writer.WriteLine("cancel");
                    WaitForLog(log, "Abort Versioning manager -- DONE"); // the backup manager stopped, the UI still there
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
