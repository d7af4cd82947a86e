using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using Dalvonia.DataXMlHandler;
using Dalvonia.HybridBackup;
using Dalvonia.Scheduler;
using JalteTra;
using LanreNor;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace Dalvonia.Tests
{
    public class SqlHybridJobsTests
    {
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dalv-sqlhybrid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public SqlHybridJobsTests()
        {
            if (CoreStaticMembers.oSettings == null)
            {
                CoreStaticMembers.oSettings = new GlobalSettings();
                CoreStaticMembers.oSettings.nLoadGlobalSettings("SqlHybridJobsLog.txt");
                CoreStaticMembers.ologger = new Logger("SqlHybridJobs", CoreStaticMembers.oSettings.logSettings);
            }
        }

        private static BackupManager.BackupManager NewBackupManager()
        {
            BackupList list = new BackupList();
            if (!File.Exists(CoreStaticMembers.oSettings.PolicyXMLFilePath)) // as an activated machine holds it
                File.WriteAllText(CoreStaticMembers.oSettings.PolicyXMLFilePath, "<Policy />");
            return new BackupManager.BackupManager(new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, list), list);
        }

        [Fact]
        public void BackedUpFileWithHybridOnHasAnEncryptedLocalCopyThatRestores()
        {
            string folder = NewFolder();
            Settings settings = Settings.GetInstance();
            bool hybrid = settings._Configurations.EnbaleHybridBackup;
            string hybridFolder = settings._Configurations.HybridBackupFolder, hybridDB = settings._DalvoniaPaths.HybridDBPath, password = settings._OnlineSettings.EncryptionPassword;
            settings._Configurations.EnbaleHybridBackup = true;
            settings._Configurations.HybridBackupFolder = Path.Combine(folder, "hybrid");
            settings._DalvoniaPaths.HybridDBPath = Path.Combine(folder, "Hybrid.db");
            settings._OnlineSettings.EncryptionPassword = "h1-secret";
            try
            {
                string source = Path.Combine(folder, "report.txt");
                File.WriteAllText(source, "quarterly figures " + new string('x', 5000));
                BackupManager.BackupManager manager = NewBackupManager();
                manager.BackupManagerProgressEvent += progress => { }; // as BackupScheduler listens
                ulong flags = 2ul | 4ul; // compressed, encrypted
                UploadedFileInfo uploaded = new UploadedFileInfo
                {
                    sFileName = Convert.ToBase64String(Encoding.UTF8.GetBytes(source)),
                    nFileFlags = flags,
                    lModificationDate = File.GetLastWriteTimeUtc(source).ToFileTimeUtc(),
                    lFileSize = new FileInfo(source).Length
                };

                string copy = manager.ApplyHybridBackup(uploaded, source, false);

                Assert.True(File.Exists(copy));
                Assert.NotEqual(File.ReadAllBytes(source), File.ReadAllBytes(copy));
                RestoreWorkers worker = new RestoreWorkers();
                worker.Options.sHybridLocation = settings._Configurations.HybridBackupFolder;
                Assert.Equal(copy, worker.GetHybridPath(new RestoreFileInfoItem { FilePath = source, Flags = (FileFlags.FlagsNumbers)flags }));
                RestoreCopyManager restore = new RestoreCopyManager(worker);
                restore.eventCopyProgress += (id, total, done) => { };
                RestoreCopyManager.CopyFileInfo item = new RestoreCopyManager.CopyFileInfo
                {
                    FileSource = copy, FileDestination = Path.Combine(folder, "restored.txt"), IsCompressed = true, IsEncrypted = true,
                    EncryptionPassword = "h1-secret", TotalSize = (ulong)new FileInfo(source).Length
                };
                RestoreErrors error = RestoreErrors.None;
                Assert.True(restore.CopyFile(ref item, ref error));
                Assert.Equal(File.ReadAllText(source), File.ReadAllText(item.FileDestination));
                worker.AbortWorker();
            }
            finally
            {
                settings._Configurations.EnbaleHybridBackup = hybrid;
                settings._Configurations.HybridBackupFolder = hybridFolder;
                settings._DalvoniaPaths.HybridDBPath = hybridDB;
                settings._OnlineSettings.EncryptionPassword = password;
            }
        }

        [Fact]
        public void HybridReIndexTakesOnlyFilesUnchangedSinceTheirBackup()
        {
            string file = Path.Combine(NewFolder(), "notes.txt");
            File.WriteAllText(file, "v1");
            VersioningInfo backedUp = new VersioningInfo { m_ModDate = File.GetLastWriteTimeUtc(file), m_llSize = 2 };
            BackupManager.BackupManager manager = NewBackupManager();
            Assert.True(manager.ShouldFileBeReIndexedInHybrid(backedUp, file));
            File.AppendAllText(file, "+v2");
            File.SetLastWriteTimeUtc(file, backedUp.m_ModDate);
            Assert.False(manager.ShouldFileBeReIndexedInHybrid(backedUp, file));
        }

        // a deleted folder's hybrid copies leave the hybrid DB (BackupScheduler: DeleteFile(folder, true)); those of another folder stay
        [Fact]
        public void DeletingAFolderFromTheHybridDBLeavesAnotherFolderWhoseNameItsUnderscoreMatches()
        {
            char s = Path.DirectorySeparatorChar;
            HybridDBManager db = new HybridDBManager(Path.Combine(NewFolder(), "Hybrid.db"));
            Assert.True(db.CreateDB() && db.ConnectDB() && db.CheckInitWriters());
            db.InsertFile(1, "C" + s + "my_docs" + s + "a.txt", 10, 0);
            db.InsertFile(2, "C" + s + "my-docs" + s + "b.txt", 20, 0);
            db.DeleteFile("C" + s + "my_docs" + s, true);
            db.ForceCommitTransactions(false);
            SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> files;
            ulong total;
            Assert.True(db.ReadFileInfo(out files, out total));
            Assert.Equal(new[] { "C" + s + "my-docs" + s + "b.txt" }, files.Values.Select(f => f.Path));
            db.DisconnectDB();
        }

        [Fact]
        public void SqlJobFileSavedBySchedulesLoadsBackAsTheSameJob()
        {
            string folder = NewFolder();
            XmlDocument job = new XmlDocument();
            job.LoadXml("<Job><JobID>J1</JobID><TempLocation>" + folder + "</TempLocation><IsColdStorage>False</IsColdStorage><RunNow>False</RunNow>" +
                "<Servers><Server Name=\"HOST\\SQLEXPRESS\"><DB>sales</DB><DB>stock</DB></Server></Servers></Job>");
            new BkpScheduleComp { RunDaily = true, DailyAMPM = SharedClass.enumAMPM.PM, DailyHours = 2, DailyMins = 30 }.vSaveXML(job);
            new BkpScheduleTrans
            {
                Trans = true, RunEveryHoursTrans = true, RunEveryHoursTransVal = 1, RunEveryMinsTrans = 30,
                MonTran = true, TueTran = true, WedTran = true, ThurTran = true, FriTran = true, SatTran = true, SunTran = true
            }.vSaveXML(job);
            job.Save(Path.Combine(folder, "J1.xml"));

            new SQLBackupManager.SQLBackupManager().vLoadXMLfiles(folder, true);

            List<BkpScheduleClass> loaded = SQLBackupManager.SQLBackupManager.LstAllJobs["J1"];
            Assert.Equal(2, loaded.Count);
            BkpScheduleComp complete = (BkpScheduleComp)loaded[0];
            Assert.True(complete.RunDaily);
            Assert.Equal(new object[] { SharedClass.enumAMPM.PM, 2, 30 }, new object[] { complete.DailyAMPM, complete.DailyHours, complete.DailyMins });
            Assert.Equal(new[] { "sales", "stock" }, complete.ServerDBs["HOST\\SQLEXPRESS"]);
            BkpScheduleTrans log = (BkpScheduleTrans)loaded[1];
            Assert.Equal(SharedClass.BackupType.Trans, log.BkpType);
            Assert.True(log.RunEveryHoursTrans && log.MonTran && log.SunTran);
            Assert.Equal(90, log.RunEveryHoursTransVal * 60 + log.RunEveryMinsTrans);
        }

        [Fact]
        public void ScheduleTimeIsMinutesAfterMidnightWithNoonAddedForPM()
        {
            SQLTaskScheduler scheduler = new SQLTaskScheduler();
            int minutes = scheduler.MinutesAfterMidnight(2, 30, SharedClass.enumAMPM.PM);
            Assert.Equal(870, minutes);
            Assert.Equal(150, scheduler.MinutesAfterMidnight(2, 30, SharedClass.enumAMPM.AM));
            scheduler.CreateTrigger(TaskTriggerType.Daily, DaysOfTheWeek.AllDays, minutes, SharedClass.enumRunMonthlyOrder.First, null);
            Assert.Equal(DateTime.Today.AddHours(14).AddMinutes(30), scheduler.dailyTrigger.StartBoundary);
        }

        [Fact]
        public void RenameIsAFileOfTheDeletedOnesSizeAndDateUnderOneChangedName()
        {
            string folder = NewFolder();
            string renamed = Path.Combine(folder, "b.txt"), other = Path.Combine(folder, "c.txt");
            File.WriteAllText(renamed, "12345");
            File.WriteAllText(other, "123456");
            long date = File.GetLastWriteTime(renamed).ToFileTimeUtc();
            File.SetLastWriteTime(other, File.GetLastWriteTime(renamed));
            BackupList created = new BackupList();
            created.AddEntry(new FileInfo(renamed));
            created.AddEntry(new FileInfo(other));
            List<DeletedFile> deleted = new List<DeletedFile> { new DeletedFile { sFilePath = Path.Combine(folder, "a.txt"), lUnCompressedSize = 5, lModificationDate = date } };

            List<RenamedPath> found = new RenamedFilesDetector().lstGetRenamedFilesList(deleted, created);

            RenamedPath rename = Assert.Single(found);
            Assert.Equal(Path.Combine(folder, "a.txt"), rename.sOldFilePath);
            Assert.Equal(renamed, rename.sNewFilePath);
            Assert.Empty(deleted);
            Assert.Equal(new[] { other }, created.lstGetCopyOfList());
        }
    }
}
