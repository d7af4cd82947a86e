using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using LanreNor;
using QuavaNix;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The engine's other jobs through the first commit's code, against bin/DalvoniaServer.exe (TestServer) with
    /// a machine signed up and activated there and kept on disk, as an activated client holds it.
    /// </summary>
    [Collection(TestServer.Collection)]
    public class EngineJobsTests
    {
        private const string Email = "jobs@example.com", Password = "secret2";

        public EngineJobsTests()
        {
            if (CoreStaticMembers.oSettings == null)
            {
                CoreStaticMembers.oSettings = new GlobalSettings();
                CoreStaticMembers.oSettings.nLoadGlobalSettings("EngineJobsLog.txt");
                CoreStaticMembers.ologger = new JalteTra.Logger("EngineJobs", CoreStaticMembers.oSettings.logSettings);
            }
        }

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

        private static string Flags(TestServer server)
        {
            XmlDocument accounts;
            return Account(server, out accounts).GetAttribute("Flags");
        }

        private static void SetFlags(TestServer server, string flags)
        {
            XmlDocument accounts;
            Account(server, out accounts).SetAttribute("Flags", flags);
            accounts.Save(Path.Combine(server.DataFolder, "accounts.xml"));
        }

        /// <summary>Waits (up to 30 s) for the server's data to hold a node.</summary>
        private static XmlElement WaitFor(TestServer server, string xpath)
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                try
                {
                    XmlElement found = File.Exists(Path.Combine(server.DataFolder, "index.xml")) ? (XmlElement)server.Index().SelectSingleNode(xpath) : null;
                    if (found != null)
                        return found;
                }
                catch (XmlException) { } // being written by the server: read again next round
            }
            return null;
        }

        /// <summary>A storage action as XSPManager sends it, e.g. a file put on the server by an earlier backup (PutFullFiles).</summary>
        private static void Post(TestServer server, MachineInfo machine, string action, string files, string contents = "")
        {
            WebClient client = new WebClient();
            client.Headers["Action"] = action;
            client.Headers["Email"] = Email;
            client.Headers["Password"] = Password;
            client.Headers["MachineGUID"] = machine.MachineGUID;
            client.Headers["FilesXMLLength"] = Encoding.UTF8.GetByteCount(files).ToString();
            client.UploadData(server.Url, Encoding.UTF8.GetBytes(files + contents));
        }

        private static void Hold(TestServer server, MachineInfo machine, string path, DateTime date)
        {
            Post(server, machine, "PutFullFiles", "<Files><File Path=\"" + path + "\" Size=\"4\" MDate=\"" + date.ToFileTimeUtc() + "\" /></Files>", "data");
        }

        /// <summary>A versions DB (as the engine's) holding the paths, each backed up at the date with 4 bytes.</summary>
        private static VersioningManager Versions(DateTime date, params string[] paths)
        {
            string db = Path.Combine(Path.GetTempPath(), "enginejobs_" + Guid.NewGuid().ToString("N") + ".db");
            DBVersioningManager written = new DBVersioningManager(db, false);
            foreach (string path in paths)
                written.AddItem(path, date, 4, 2);
            written.vTerminateDBVersioningManager();
            VersioningManager versions = new DBVersioningManager(db, true);
            versions.DeserializeFrom(db);
            versions.WaitTillProcessingFinish();
            return versions;
        }

        [Fact]
        public void VerifyDropsFromTheVersionsDBWhatTheServerDoesNotHoldThenConfirms()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                MachineInfo machine = Activate();
                DateTime date = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                Hold(server, machine, "C/data/kept.txt", date); // the server keeps a Windows path as C/..., the client maps it back
                VersioningManager versions = Versions(date, "C:/data/kept.txt", "C:/data/gone.txt");
                VersioningManager engineVersions = CoreStaticMembers.oVersioningManager;
                CoreStaticMembers.oVersioningManager = versions;
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.Now;
                try
                {
                    DalvoniaBackupManager manager = new DalvoniaBackupManager();
                    manager.VerifyInit();
                    Assert.True(versions.IsBackedup("C:/data/kept.txt"));
                    Assert.False(versions.IsBackedup("C:/data/gone.txt"));
                    for (int i = 0; i < 300 && manager.IsVerifyBackupRunning(); i++)
                        Thread.Sleep(100);
                    Assert.Equal(DateTime.MinValue, Settings.GetInstance()._Configurations.LastSuccessScan); // ConfirmVerify: a full scan next
                }
                finally
                {
                    CoreStaticMembers.oVersioningManager = engineVersions;
                    versions.vTerminateDBVersioningManager();
                }
            }
        }

        // A listing the server refuses (here a wrong password) ends the verify with that error: the engine's versions DB keeps its files.
        [Fact]
        public void VerifyWhoseListingTheServerRefusesEndsAndDropsNothingFromTheVersionsDB()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                MachineInfo machine = Activate();
                machine.AccountPassWord = "wrong";
                machine.vSaveMachineInfo();
                VersioningManager versions = Versions(DateTime.UtcNow, "C:/data/kept.txt");
                VersioningManager engineVersions = CoreStaticMembers.oVersioningManager;
                CoreStaticMembers.oVersioningManager = versions;
                DalvoniaBackupManager manager = new DalvoniaBackupManager();
                try
                {
                    Thread verify = new Thread(manager.VerifyInit) { IsBackground = true };
                    verify.Start();
                    Assert.True(verify.Join(30000));
                    Assert.True(versions.IsBackedup("C:/data/kept.txt"));
                }
                finally
                {
                    ((System.Timers.Timer)typeof(DalvoniaBackupManager).GetField("_verifyRetryTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager))?.Stop();
                    CoreStaticMembers.oVersioningManager = engineVersions;
                    versions.vTerminateDBVersioningManager();
                }
            }
        }

        [Fact]
        public void MissingFilesAreListedFromTheServerThenConfirmed()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                MachineInfo machine = Activate();
                Hold(server, machine, "C/data/lost.txt", DateTime.UtcNow);
                File.Delete(Path.Combine(server.DataFolder, "blobs", ((XmlElement)server.Index().SelectSingleNode("//Version")).GetAttribute("Blob")));
                SetFlags(server, "512"); // HasMissingFiles
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.Now;

                DalvoniaBackupManager manager = new DalvoniaBackupManager();
                manager.LMFInit();
                for (int i = 0; i < 300 && manager.IsLMFRunning(); i++)
                    Thread.Sleep(100);

                Assert.Equal("0", Flags(server));
                Assert.Equal(DateTime.MinValue, Settings.GetInstance()._Configurations.LastSuccessScan);
            }
        }

        [Fact]
        public void FilesDeletedOnTheWebComeBackFromTheServer()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                MachineInfo machine = Activate();
                Hold(server, machine, "C/data/kept.txt", DateTime.UtcNow);
                Hold(server, machine, "C/data/old.txt", DateTime.UtcNow);
                Post(server, machine, "Delete", "<Files><File>C/data/old.txt</File></Files>");
                AccountManager account = new AccountManager();
                string deleted = null;
                account._actionComplete += (code, values) => deleted = values["DeletedFiles"];

                account.GetDeletedFiles();

                XmlDocument files = new XmlDocument();
                files.LoadXml(deleted);
                Assert.Equal("C/data/old.txt", ((XmlElement)Assert.Single(files.SelectNodes("Files/File").Cast<XmlNode>())).GetAttribute("Path"));
            }
        }

        [Fact]
        public void RestoredFilesGoIntoTheSnapshotDBTheEngineReads()
        {
            Settings settings = Settings.GetInstance();
            string dbPath = settings._DalvoniaPaths.DBPath, restored = Path.Combine(Path.GetTempPath(), "enginejobs_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(restored, "data");
            settings._DalvoniaPaths.DBPath = restored + ".db";
            try
            {
                RestoreWorkers worker = new RestoreWorkers();
                worker.DBProgressEvent += percent => { };
                worker.AddOrUpdateItemInRestoreList(1, new RestoreFileInfoItem { FilePath = "C/data/a.txt", RestoreLocation = restored, ModDate = File.GetLastWriteTimeUtc(restored), FileSizeFlat = 4 });

                Assert.True(worker.CreateBackupDB());

                VersioningManager versions = new DBVersioningManager(settings._DalvoniaPaths.DBPath, true);
                versions.DeserializeFrom(settings._DalvoniaPaths.DBPath);
                versions.WaitTillProcessingFinish();
                Assert.False(versions.IsBackupNeeded(restored));
                versions.vTerminateDBVersioningManager();
                worker.AbortWorker();
            }
            finally
            {
                settings._DalvoniaPaths.DBPath = dbPath;
            }
        }

        [Fact]
        public void PendingDedupChecksOfAnEarlierRunAreDropped()
        {
            Directory.CreateDirectory(CoreStaticMembers.oSettings.DeDupTempFolderPath);
            string stale = Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, Guid.NewGuid().ToString("N") + "._GSxml");
            File.WriteAllText(stale, "<GSXml />");
            string[] names;
            DalvoniaErrorCodes[] codes;

            Assert.Contains(stale, new PreviousJobRecovery().sArrCheckForPendingCheckDeDupGSXML(out names, out codes));
            Assert.False(File.Exists(stale));
        }

        [Fact]
        public void SendLogsFlagGetsTheLogsToTheServerAndTheServerResetsIt()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                Activate();
                SetFlags(server, "32"); // SendLogsNoBackup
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
                Assert.Equal("0", Flags(server));
            }
        }

        [Fact]
        public void SendLogsAfterADayWaitsADayFromTheLastForcedSend()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                Activate();
                SetFlags(server, "64"); // SendLogsAfterDay
                Settings.GetInstance()._Configurations.LastForcedLogsSent = DateTime.Now.AddHours(-23);

                QuavaNixMain.OnUserFlags(64);
                Assert.Equal("64", Flags(server));

                Settings.GetInstance()._Configurations.LastForcedLogsSent = DateTime.Now.AddHours(-25);
                QuavaNixMain.OnUserFlags(64);
                Assert.Equal("0", Flags(server));
            }
        }

        [Fact]
        public void SendADPFlagGetsTheDeploymentPasswordToTheServerEncryptedWithTheDeploymentKey()
        {
            using (TestServer server = new TestServer("owner@example.com", "unused"))
            {
                Activate();
                SetFlags(server, "4096"); // SendADP
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
                string dppk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dppk.enc"); // the installer's public key file
                Settings.SaveSecureFile(dppk, Settings.GetInstance()._DK, key.ToXmlString(false));
                try
                {
                    QuavaNixMain.OnUserFlags(4096);
                }
                finally
                {
                    File.Delete(dppk);
                }

                XmlDocument accounts;
                XmlElement account = Account(server, out accounts);
                Assert.Equal("0", account.GetAttribute("Flags"));
                Assert.Equal(Password, Encoding.UTF8.GetString(key.Decrypt(Convert.FromBase64String(account.GetAttribute("DeploymentPassword")), false)));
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
                UpdateBackupDate backupDate = new UpdateBackupDate();
                backupDate.OnlineHandlerActionCompleteEvent += x => { };
                backupDate.vSendOnlineHandlerRequest(machine);

                Assert.NotNull(WaitFor(server, "Index/Machine/Report[@Action='FilesReport']/Files/File[.='/tmp/report/a.txt']"));
                Assert.Equal("3", WaitFor(server, "Index/Machine/Report[@Action='StatusReport']/BackupRunCount").InnerText);
                Assert.Equal("1", WaitFor(server, "Index/Machine/Report[@Action='SendMachineStatistics']/EnableStreaming").InnerText);
                Assert.NotNull(WaitFor(server, "Index/Machine/Report[@Action='UpdateBackupDate']"));
            }
        }
    }
}
