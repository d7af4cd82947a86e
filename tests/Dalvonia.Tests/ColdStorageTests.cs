using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using BririRo;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Cold storage (the restore window's cold-storage restore: the job made by ListFilesForDownload, the list check of
    /// ColdStorageListCompleteHandler, AbortCSJobHandler, AbortCSFilesHandler) against bin/DalvoniaServer.exe holding a
    /// machine backed up through DalvoniaOnlineManager; the cold job kept on disk (CSDBManager); the data selection's
    /// cold-storage folders (ColdStorageValidator).
    /// </summary>
    [Collection(TestServer.Collection)]
    public class ColdStorageTests
    {
        private const string Email = RestoreJobsTests.Email, Password = RestoreJobsTests.Password, MachineGUID = RestoreJobsTests.MachineGUID;

        // lower case: the online manager lower-cases the cache folder's path when it uploads
        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "coldstorage_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The restore window's worker for a cold-storage restore to another folder.</summary>
        private static RestoreWorkers ColdWorker(TestServer server, MachineInfo machine)
        {
            RestoreWorkers worker = new RestoreWorkers();
            worker.Options.RL = RestoreOptions.RestoreLocation.RestoreAlternate;
            worker.Options.RO = RestoreOptions.ReplaceOptions.AlwaysReplace;
            worker.Options.sAlternativeLocation = NewFolder();
            worker.Options.sDownloadCacheFolder = NewFolder() + "/";
            worker.SetMachineInfo(machine);
            worker.TempServer = server.Url;
            worker.bIsColdStorageRestore = true;
            return worker;
        }

        /// <summary>PopulateFiles' ListFilesForDownload: DownloadMultipleCold lists the files into a cold job, StartRestoreCold starts it.</summary>
        private static RestoreWorkers Populate(TestServer server, RestoreWorkers worker, params string[] files)
        {
            MachineInfo machine = worker.GetMachineInfo();
            worker.Options.sCurrentViewParentPath = Path.GetDirectoryName(files[0]);
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> items = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            items[machine.MachineGUID] = new RestoreWorkers.RestoreMachineItemInfo();
            items[machine.MachineGUID].Items.AddRange(files.Select(f => new RestoreWorkers.RestoreItemInfo { Path = f, Version = -1 }));
            PopulateFiles populate = new PopulateFiles(worker, false);
            populate.SetFilesToPopulate(items);
            populate.SetUserInfo(new GetFilesAndFolders.UserInfo { UserName = machine.AccountEmail, Password = machine.AccountPassWord, GUID = machine.MachineGUID, Server = server.Url });
            populate.StartPopulating(false);
            for (int i = 0; i < 300 && populate.IsRunning(); i++)
                Thread.Sleep(100);
            Assert.Equal(PopulateFiles.PopulationError.PE_None, populate.GetExitCode().ExitError);
            return populate.GetFinishedWorker();
        }

        /// <summary>The restore window's list check (SendColdStorageListCheckRequest), confirming the IDs it got last time.</summary>
        private static ColdStorageListCompleteHandler ListCompleted(RestoreWorkers worker, string job, Dictionary<string, List<int>> confirmed)
        {
            ColdStorageListCompleteHandler list = new ColdStorageListCompleteHandler();
            list.SetSettings(Settings.GetInstance());
            list.SetWorker(worker);
            list.SetLastReceivedIDs(confirmed);
            list.vSendOnlineHandlerRequest(worker.GetMachineInfo(), job);
            return list;
        }

        /// <summary>The window's browse (BrowserManage.GetFilesToView) of a folder of the machine.</summary>
        private static List<Files> Browse(TestServer server, string path)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            System.Collections.ArrayList files = null;
            QuavaNix.BrowserManage browser = new QuavaNix.BrowserManage();
            browser.eventListFilesComplete += (f, p, cs) => { files = f; done.Set(); };
            browser.eventListFilesError += c => done.Set();
            browser.GetFilesToView(new GetFilesAndFolders.UserInfo { UserName = Email, Password = Password, GUID = MachineGUID, Server = server.Url }, path, path.StartsWith("Cold Storage"), false);
            Assert.True(done.WaitOne(30000));
            return files.Cast<Files>().ToList();
        }

        /// <summary>The restore window's abort-files timer ticking with these files in its abort list; returns what the list keeps.</summary>
        private static List<ulong> AbortFilesTick(RestoreWorkers worker, params ulong[] keys)
        {
            using (RestoreForm form = new RestoreForm())
            {
                RestoreJobsTests.Field("_restoreWorker").SetValue(form, worker);
                RestoreJobsTests.Call(form, "AddCSFilesToAbortList", keys.ToList());
                RestoreJobsTests.Call(form, "CSAbortFilesElapsed", null, null);
                return (List<ulong>)RestoreJobsTests.Field("_abortList").GetValue(form);
            }
        }

        private static ulong Key(RestoreWorkers worker, string name)
        {
            return worker.GetRestoreListKeys().Single(k => worker.GetItemInRestoreListByID(k).FilePath.EndsWith(name));
        }

        [Fact]
        public void AColdRestoreOfAFileListedUnderColdStorageIsAJobWhoseReadyFileIsListedWithItsURLUntilTheJobIsAborted()
        {
            string dir = NewFolder();
            string[] cold = { Path.Combine(dir, "archive.txt"), Path.Combine(dir, "old.txt") }, plain = { Path.Combine(dir, "notes.txt"), Path.Combine(dir, "other.txt") };
            foreach (string file in cold.Concat(plain))
                File.WriteAllText(file, file);
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                MachineInfo machine = RestoreJobsTests.BackUp(server, true, cold);
                RestoreJobsTests.BackUp(server, plain);
                // the window: Cold Storage in the machine's top folder, the cold files in it (not the files backed up plain)
                Files coldRoot = Assert.Single(Browse(server, ""), f => f.Name == "Cold Storage");
                Assert.True(coldRoot.IsColdStorage);
                List<Files> listed = Browse(server, coldRoot.FilePath + "/" + dir.TrimStart('/'));
                Assert.Equal(new[] { "archive.txt", "old.txt" }, listed.Select(f => f.Name).ToArray());
                RestoreWorkers worker = Populate(server, ColdWorker(server, machine), listed[0].FilePath);
                KeyValuePair<string, string> job = Assert.Single(worker.sColdStorageJobIDs);
                Assert.Equal(MachineGUID, job.Value);

                ColdStorageListCompleteHandler list = ListCompleted(worker, job.Key, new Dictionary<string, List<int>>());
                Assert.Equal(DalvoniaErrorCodes.Success, list.GetLastError());
                Assert.Equal(new[] { Key(worker, "archive.txt") }, list.GetSuccessKeys());
                Assert.StartsWith(server.Url + "download/", worker.GetItemInRestoreListByID(Key(worker, "archive.txt")).DownloadURL);

                // the window's AbortCSJob: the server drops the job, a later list check of it fails
                AbortCSJobHandler abort = new AbortCSJobHandler();
                abort.SetSettings(Settings.GetInstance());
                abort.SetWorker(worker);
                DalvoniaErrorCodes aborted = DalvoniaErrorCodes.InternalException;
                abort.eventAbortCSJobComplete += c => aborted = c;
                abort.eventAbortCSJobError += c => aborted = c;
                abort.vSendOnlineHandlerRequest(worker.GetMachineInfo(), job.Key, job.Value);
                Assert.Equal(DalvoniaErrorCodes.Success, aborted);
                Assert.NotEqual(DalvoniaErrorCodes.Success, ListCompleted(worker, job.Key, new Dictionary<string, List<int>>()).GetLastError());
            }
        }

        [Fact]
        public void AnAbortedFileIsNoLongerListedAndConfirmedFilesLeaveNothingMore()
        {
            string dir = NewFolder();
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
            File.WriteAllText(a, "a");
            File.WriteAllText(b, "b");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                RestoreWorkers worker = Populate(server, ColdWorker(server, RestoreJobsTests.BackUp(server, true, a, b)), a, b);
                string job = Assert.Single(worker.sColdStorageJobIDs).Key;
                Assert.Equal(2, ListCompleted(worker, job, new Dictionary<string, List<int>>()).GetSuccessKeys().Count);

                // a skipped file: the window's abort-files timer sends it (AbortCSFilesHandler) by the ID the server listed it with
                Assert.Empty(AbortFilesTick(worker, Key(worker, "a.txt")));

                ColdStorageListCompleteHandler list = ListCompleted(worker, job, new Dictionary<string, List<int>>());
                Assert.Equal(new[] { Key(worker, "b.txt") }, list.GetSuccessKeys());
                // the window confirms what it got: nothing is left and the server has no more (the window ends the restore)
                list = ListCompleted(worker, job, list.GetLastCSIDs());
                Assert.Empty(list.GetSuccessKeys());
                Assert.False(list.IsAnyDataReceived);
                Assert.False(list.IsThereMore());
            }
        }

        [Fact]
        public void AFileToAbortThatTheServerHasNotListedOrThatItRefusesIsKeptForTheNextTick()
        {
            string dir = NewFolder();
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
            File.WriteAllText(a, "a");
            File.WriteAllText(b, "b");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                RestoreWorkers worker = Populate(server, ColdWorker(server, RestoreJobsTests.BackUp(server, true, a, b)), a);
                string job = Assert.Single(worker.sColdStorageJobIDs).Key;
                ulong key = Key(worker, "a.txt");
                // not listed yet: the server gave it no ID in its job
                Assert.Equal(new[] { key }, AbortFilesTick(worker, key));
                Assert.Single(ListCompleted(worker, job, new Dictionary<string, List<int>>()).GetSuccessKeys());
                // the job is gone on the server: AbortFiles fails
                AbortCSJobHandler abort = new AbortCSJobHandler();
                abort.SetSettings(Settings.GetInstance());
                abort.SetWorker(worker);
                abort.eventAbortCSJobComplete += c => { };
                abort.eventAbortCSJobError += c => { };
                abort.vSendOnlineHandlerRequest(worker.GetMachineInfo(), job, MachineGUID);
                Assert.Equal(new[] { key }, AbortFilesTick(worker, key));
            }
        }

        [Fact]
        public void AColdRestoreJobIsKeptOnDiskAndReadBackToContinueIt()
        {
            string dir = NewFolder();
            string file = Path.Combine(dir, "archive.txt"), other = Path.Combine(dir, "other.txt");
            File.WriteAllText(file, "kept in cold storage");
            File.WriteAllText(other, "not restored");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                // the window's InitCSDB, then the population writes each listed file into CSRestore.db
                RestoreWorkers worker = ColdWorker(server, RestoreJobsTests.BackUp(server, true, file, other));
                Assert.True(worker.InitCSRestoreJob(true));
                Assert.True(worker.InitCSRestoreDBForWriting());
                worker = Populate(server, worker, file);
                Assert.True(worker.CreateCSRestoreJobXml());
                worker.ForceCommitAllPendingTransactions(false);

                RestoreWorkers resumed = new RestoreWorkers();
                resumed.bIsColdStorageRestore = true;
                resumed.DBFileInfoProgressCbk = count => { };
                Assert.True(resumed.LoadCSReastoreInfoFromXml());
                Assert.True(resumed.InitCSRestoreJob(false));
                Assert.True(resumed.ReadFileInfoFromDB());
                Assert.Equal(worker.sColdStorageJobIDs, resumed.sColdStorageJobIDs);
                ulong key = Key(worker, "archive.txt");
                Assert.Equal(new[] { key }, resumed.GetRestoreListKeys());
                Assert.Equal(worker.GetItemInRestoreListByID(key).FilePath, resumed.GetItemInRestoreListByID(key).FilePath);
            }
        }

        [Fact]
        public void ASeededFileIsRecordedInTheSignatureDBAndTakesTheServersFileID()
        {
            // the CES job (DalvoniaBackupManager.vStartCESJob): a new seed drive, its signature DB, a file's record from its GSXml
            string dir = NewFolder(), file = Path.Combine(dir, "seed.txt");
            File.WriteAllText(file, "seeded");
            FileCompressor compressor = new FileCompressor();
            XmlDocument settings = new XmlDocument();
            settings.LoadXml("<Root><Settings><CopyBufferSize>65536</CopyBufferSize><DestinationFolderPath>" + dir + "</DestinationFolderPath></Settings></Root>");
            compressor.bSetSettings(settings);
            compressor.DicStreamingRulesExtensionsTypes = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            compressor.FileProcessingCompletedEvent += (f, code, bl) => { };
            bool bAborted;
            compressor.vProcessFile(new FileInfo(file), "c0", true, out bAborted);

            if (CoreStaticMembers.ologger == null)
            {
                CoreStaticMembers.oSettings = new GlobalSettings();
                CoreStaticMembers.oSettings.nLoadGlobalSettings("ColdStorageLog.txt");
                CoreStaticMembers.ologger = new JalteTra.Logger("ColdStorage", CoreStaticMembers.oSettings.logSettings);
            }
            CSEHandler handler = CoreStaticMembers.oCSHandler = new CSEHandler();
            handler.vCreateNewGUID();
            handler.vGenerateMetaDataForFile(Path.Combine(dir, "c0.txt.gsxml"), "enc-hash", handler.FileSequeceONHD, file, string.Empty);
            CSEFile seeded = handler.oGetOnlineInfoForCSEFile(file.ToUpperInvariant());
            Assert.Equal("enc-hash", seeded.sCSEHash);
            Assert.Equal(1, seeded.lFileSequeceNumber);

            // after the upload the engine records the server's file ID (BackupManager's upload complete)
            handler.vUpdateFileIDFromServer("42", file);
            handler.vTerminateSigFileDB();
            using (System.Data.SQLite.SQLiteConnection db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Settings.GetInstance()._DalvoniaPaths.CESSignTemp + "\\Signature.xml_" + handler.HDGUID))
            {
                db.Open();
                Assert.Equal("42", new System.Data.SQLite.SQLiteCommand("SELECT FileIDFromServer FROM CESFiles", db).ExecuteScalar());
            }
        }

        [Fact]
        public void AFileUnderAColdStorageFolderIsColdUnlessAPlainItemTakesItOrThePlanHasNoColdStorage()
        {
            string dir = NewFolder();
            string archive = Path.Combine(dir, "archive");
            Directory.CreateDirectory(archive);
            File.WriteAllText(Path.Combine(archive, "keep.txt"), "k");
            Settings settings = Settings.GetInstance();
            int storageType = settings._Configurations.StorageType;
            try
            {
                foreach (int type in new[] { (int)StorageType.InstantAndColdStorage, (int)StorageType.InstantStorage })
                {
                    // the data selection as the settings write it: the archive folder cold, one of its files plain
                    settings._Configurations.StorageType = type;
                    XmlDocument doc = new XmlDocument();
                    XmlElement items = (XmlElement)doc.AppendChild(doc.CreateElement("Data"));
                    new SingleRuleItem(archive, false, DalvoniaDataManager.DalvoniaData.Data_FilesFolders, isColdStorage: true).WriteToXML(ref items);
                    new SingleRuleItem(Path.Combine(archive, "keep.txt"), false, DalvoniaDataManager.DalvoniaData.Data_FilesFolders).WriteToXML(ref items);
                    string data = Path.Combine(dir, "data" + type + ".xml");
                    doc.Save(data);

                    ColdStorageValidator validator = new ColdStorageValidator(data);
                    Assert.Equal(type == (int)StorageType.InstantAndColdStorage, validator.IsColdStorageFile(Path.Combine(archive, "old.txt"), false));
                    Assert.False(validator.IsColdStorageFile(Path.Combine(archive, "keep.txt"), false));
                    Assert.False(validator.IsColdStorageFile(Path.Combine(dir, "other.txt"), false));
                }
            }
            finally
            {
                settings._Configurations.StorageType = storageType;
            }
        }
    }
}
