using System;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;
using QuavaNix;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The engine's other jobs (issue 12) through the first commit's code, against bin/DalvoniaServer.exe (TestServer) with
    /// a machine signed up and activated there and kept on disk, as an activated client holds it.
    /// </summary>
    [Collection(TestServer.Collection)]
    public class EngineJobsTests
    {
        private const string Email = "jobs@example.com", Password = "secret2";

        private static MachineInfo Activate()
        {
            MachineInfo machine = new MachineInfo { AccountEmail = Email, AccountPassWord = Password, MachineGUID = Guid.NewGuid().ToString("N"), EncryptionPassWord = "" };
            Signup signup = new Signup();
            signup.OnlineHandlerActionCompleteEvent += x => { };
            signup.OnlineHandlerErrorEvent += (c, m) => { };
            signup.OnlineHandlerActionProgressEvent += p => { };
            signup.vSendOnlineHandlerRequest(machine);
            machine.vSaveMachineInfo();
            Settings.GetInstance().LoadOnlineSettings(Email, Password, machine.MachineGUID, machine.MachineName, machine.SystemAccount, "", "");
            return machine;
        }

        private static XmlElement Account(TestServer server, out XmlDocument accounts)
        {
            accounts = new XmlDocument();
            accounts.Load(Path.Combine(server.DataFolder, "accounts.xml"));
            return (XmlElement)accounts.SelectSingleNode("Accounts/Account[@Email='" + Email + "']");
        }

        /// <summary>Waits (up to 30 s) for the server's data to hold a node.</summary>
        private static XmlElement WaitFor(TestServer server, string xpath)
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                XmlElement found = File.Exists(Path.Combine(server.DataFolder, "index.xml")) ? (XmlElement)server.Index().SelectSingleNode(xpath) : null;
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void SendLogsFlagGetsTheLogsToTheServerAndTheServerResetsIt()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                Activate();
                XmlDocument accounts;
                Account(server, out accounts).SetAttribute("Flags", "32"); // SendLogsNoBackup
                accounts.Save(Path.Combine(server.DataFolder, "accounts.xml"));
                // lower case: the online manager lower-cases the upload folder's path (README, "Backup engine's start")
                string logs = Settings.GetInstance()._DalvoniaPaths.LogsFolder;
                Settings.GetInstance()._DalvoniaPaths.LogsFolder = Path.Combine(Path.GetTempPath(), "enginejobs_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.LogsFolder);
                Directory.CreateDirectory(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "Logs"));
                File.WriteAllText(Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "probe.txt"), "probe");
                try
                {
                    QuavaNixMain.GetUserFlags(true);
                    Assert.NotNull(WaitFor(server, "Index/Machine/File[contains(@Path,'logs.zip')]/Version"));
                }
                finally
                {
                    Settings.GetInstance()._DalvoniaPaths.LogsFolder = logs;
                }
                Assert.Equal("0", Account(server, out accounts).GetAttribute("Flags"));
            }
        }

        [Fact]
        public void ReportsAndStatisticsReachTheMachineOnTheServer()
        {
            using (TestServer server = new TestServer("other@example.com", "unused"))
            {
                MachineInfo machine = Activate();
                FilesReport files = new FilesReport();
                files.AddFile("/tmp/report/a.txt", FilesReportHelper.FileState.Success, FileFlags.FlagsNumbers.Compressed);
                files.ForceSendReport(true);
                StatusReportOnlineHandler status = new StatusReportOnlineHandler(Settings.GetInstance());
                status.SetStatus(new StatusReport { Type = StatusReport.ReportType.BackupStopped, JobRunCount = 3 });
                status.vSendOnlineHandlerRequest(machine);
                SendMachineStatistics statistics = new SendMachineStatistics();
                statistics.OnlineHandlerActionCompleteEvent += x => { };
                statistics.vSendOnlineHandlerRequest(machine);

                Assert.NotNull(WaitFor(server, "Index/Machine/Report[@Action='FilesReport']/Files/File[.='/tmp/report/a.txt']"));
                Assert.Equal("3", WaitFor(server, "Index/Machine/Report[@Action='StatusReport']/BackupRunCount").InnerText);
                Assert.Equal("1", WaitFor(server, "Index/Machine/Report[@Action='SendMachineStatistics']/EnableStreaming").InnerText);
            }
        }
    }
}
