using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BririRo;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.OnlineHandler;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The restore window's jobs (sign-in, browse, restore; cold storage: ColdStorageTests) through the calls its pieces make (BrowserManage's handlers, PopulateFiles'
    /// ListFilesForDownload, the download feeder's DownloadHandler and RestoreWorkers' copy, the abort button's calls) or through the window itself
    /// (its sign-in and restore, its restore log), against bin/DalvoniaServer.exe
    /// holding a machine backed up through the client's own path (compressed and encrypted by the engine's compressor,
    /// uploaded by DalvoniaOnlineManager).
    /// </summary>
    [Collection(TestServer.Collection)]
    public class RestoreJobsTests
    {
        internal const string Email = "restore@example.com", Password = "secret1", EncryptionPassword = "pässword";
        internal const string MachineGUID = "5e1f0c2a9b8d4e7fa3c6b2d1e0f49a87"; // 32 characters, as the window takes a machine's GUID

        // lower case: the online manager lower-cases the cache folder's path when it uploads
        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "restorejobs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Signs up and activates a machine, then backs the files up as the engine does: compressed and encrypted into the cache, uploaded from there.</summary>
        internal static MachineInfo BackUp(TestServer server, params string[] files)
        {
            return BackUp(server, false, files);
        }

        /// <param name="cold">the files are under a cold-storage folder: their GSXml carries the ColdStorage flag, as the engine writes it</param>
        internal static MachineInfo BackUp(TestServer server, bool cold, params string[] files)
        {
            MachineInfo machine = new MachineInfo { AccountEmail = Email, AccountPassWord = Password, MachineGUID = MachineGUID };
            Signup signup = new Signup();
            signup.OnlineHandlerActionCompleteEvent += x => { };
            signup.OnlineHandlerErrorEvent += (c, m) => { };
            signup.OnlineHandlerActionProgressEvent += p => { };
            signup.vSendOnlineHandlerRequest(machine);

            string cache = NewFolder();
            for (int i = 0; i < files.Length; i++)
            {
                FileCompressor compressor = new FileCompressor();
                XmlDocument settings = new XmlDocument();
                settings.LoadXml("<Root><Settings><CopyBufferSize>65536</CopyBufferSize><DestinationFolderPath>" + cache +
                    "</DestinationFolderPath><IsEncrypted>True</IsEncrypted><EncryptionPassWord>" + EncryptionPassword + "</EncryptionPassWord></Settings></Root>");
                compressor.bSetSettings(settings);
                compressor.DicStreamingRulesExtensionsTypes = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
                compressor.FileProcessingCompletedEvent += (f, code, bl) => { };
                bool bAborted;
                string cached = compressor.vProcessFile(new FileInfo(files[i]), "c" + i, !cold, out bAborted);
                if (cold)
                    compressor.bGenerateMetaDataFile(cached + ".gsxml", false, string.Empty, true);
            }

            DalvoniaOnlineManager manager = new DalvoniaOnlineManager();
            ManualResetEvent done = new ManualResetEvent(false);
            // as the engine does, an uploaded cache file and its GSXml leave the cache
            manager.UploadMultiFilesComplete += (uploaded, codes) =>
            {
                foreach (string file in Directory.GetFiles(cache))
                    File.Delete(file);
                done.Set();
            };
            manager.ErrorOccurred += (c, m) => done.Set();
            manager.UploadProgress += (f, t, n, c, b, i, v) => { };
            int storageType = Settings.GetInstance()._Configurations.StorageType;
            if (cold)
                Settings.GetInstance()._Configurations.StorageType = (int)StorageType.InstantAndColdStorage; // the online manager keeps the flag for such a plan only
            new Thread(() => manager.vPrepareActions(new[] { SettingsAction(server, machine),
                Action("<Action type='Upload' id='1'><UploadDirectory>" + cache + "</UploadDirectory></Action>") }, false)) { IsBackground = true }.Start();
            Assert.True(done.WaitOne(30000));
            Settings.GetInstance()._Configurations.StorageType = storageType;
            return machine;
        }

        private static XmlDocument SettingsAction(TestServer server, MachineInfo machine)
        {
            return Action("<Action type='Settings' id='1'><Global><MaxTransfer>1</MaxTransfer><TempDir>" + NewFolder() + "</TempDir>"
                + "<ChunkSize>1048576</ChunkSize><MaxDownloadFileSize>1048576</MaxDownloadFileSize><MaxDownloadedFilesPerGroup>10</MaxDownloadedFilesPerGroup>"
                + "<MaxUploadFileSize>1048576</MaxUploadFileSize><MaxUploadedFilesPerGroup>10</MaxUploadedFilesPerGroup><MinUpdateRate>0</MinUpdateRate>"
                + "<MaxNameLength>0</MaxNameLength><LongPathFolder>long</LongPathFolder><MergeFolder>merge</MergeFolder><Throttle>False</Throttle></Global>"
                + "<Client Name='XSPManager'><ServerPageName>" + server.Url + "</ServerPageName><Username>" + Email + "</Username><Password>" + Password + "</Password>"
                + "<GUID>" + machine.MachineGUID + "</GUID><MachineName>pc</MachineName></Client></Action>");
        }

        /// <summary>The backup deletes a file removed from the machine: the online manager's delete action.</summary>
        private static void Delete(TestServer server, MachineInfo machine, string file)
        {
            DalvoniaOnlineManager manager = new DalvoniaOnlineManager();
            manager.DeleteFilesComplete += d => { };
            manager.vPrepareActions(new[] { SettingsAction(server, machine), Action("<Action type='delete' id='4'><Path FileHash='h'>" + file + "</Path></Action>") });
        }

        private static QuavaNix.BrowserManage Browser(ManualResetEvent done)
        {
            QuavaNix.BrowserManage browser = new QuavaNix.BrowserManage();
            browser.eventListMachineComplete += (m, p) => done.Set();
            browser.eventMachinesListError += c => done.Set();
            browser.eventListFilesComplete += (f, p, cs) => done.Set();
            browser.eventListFilesError += c => done.Set();
            return browser;
        }

        private static XmlDocument Action(string sXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<OnlineApi><GUID></GUID>" + sXml + "</OnlineApi>");
            return doc;
        }

        /// <summary>The restore window's own members (RestoreForm's pieces keep them private).</summary>
        internal static FieldInfo Field(string name)
        {
            return typeof(RestoreForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        internal static object Call(object form, string method, params object[] args)
        {
            return typeof(RestoreForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static long Progress;

        /// <summary>The restore window's worker for the chosen options (RestoreForm's restore button).</summary>
        private static RestoreWorkers Worker(TestServer server, MachineInfo machine, RestoreOptions.RestoreLocation location, string target, string parent)
        {
            RestoreOptions options = new RestoreOptions();
            options.RL = location;
            options.RO = RestoreOptions.ReplaceOptions.AlwaysReplace;
            options.sAlternativeLocation = target;
            options.sCurrentViewParentPath = parent;
            options.sDownloadCacheFolder = NewFolder() + "/";
            RestoreWorkers worker = new RestoreWorkers();
            worker.Options = options;
            worker.SetMachineInfo(machine);
            worker.TempServer = server.Url;
            worker.IsCustomEncrypted = true;
            worker.EncryptionPassword = EncryptionPassword;
            return worker;
        }

        /// <summary>
        /// PopulateFiles (ListFilesForDownload), then the download feeder: each file verified, downloaded by
        /// DownloadHandler and queued for RestoreWorkers' copy (RestoreForm's DownloadComplete); returns the copy results.
        /// </summary>
        private static Dictionary<ulong, bool> Restore(TestServer server, RestoreWorkers worker, params RestoreWorkers.RestoreItemInfo[] items)
        {
            return Restore(server, worker, null, items);
        }

        /// <param name="abort">the user's Abort (BtnAbortRestoreClick's calls), pressed while the first file is copied</param>
        private static Dictionary<ulong, bool> Restore(TestServer server, RestoreWorkers worker, Action<RestoreWorkers, DownloadHandler> abort, params RestoreWorkers.RestoreItemInfo[] items)
        {
            MachineInfo machine = worker.GetMachineInfo();
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            files[machine.MachineGUID] = new RestoreWorkers.RestoreMachineItemInfo();
            files[machine.MachineGUID].Items.AddRange(items);
            PopulateFiles populate = new PopulateFiles(worker, false);
            populate.SetFilesToPopulate(files);
            populate.SetUserInfo(new GetFilesAndFolders.UserInfo { UserName = machine.AccountEmail, Password = machine.AccountPassWord, GUID = machine.MachineGUID, Server = server.Url });
            populate.StartPopulating(false);
            for (int i = 0; i < 300 && populate.IsRunning(); i++)
                Thread.Sleep(100);
            Assert.Equal(PopulateFiles.PopulationError.PE_None, populate.GetExitCode().ExitError);
            worker = populate.GetFinishedWorker();
            Settings settings = Settings.GetInstance();

            Dictionary<ulong, bool> copied = new Dictionary<ulong, bool>();
            DownloadHandler downloader = new DownloadHandler();
            ManualResetEvent aborted = new ManualResetEvent(false);
            worker.eventWorkerCopyComplete += (id, ok, err) =>
            {
                lock (copied) copied[id] = ok;
                if (abort != null && !worker.IsWorkerAborted())
                {
                    new Thread(() => { abort(worker, downloader); aborted.Set(); }).Start();
                    aborted.WaitOne(30000);
                }
            };
            worker.eventWorkerCopyProgress += (id, total, done) => Progress += (long)done;
            List<RestoreWorkers.DownloadFileInfo> downloads = new List<RestoreWorkers.DownloadFileInfo>();
            foreach (ulong id in worker.GetRestoreListKeys())
            {
                RestoreFileInfoItem item = worker.GetItemInRestoreListByID(id);
                if (worker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.None)
                    continue;
                item.TempCacheLocation = worker.Options.sDownloadCacheFolder + id;
                worker.AddOrUpdateItemInRestoreList(id, item, true);
                downloads.Add(new RestoreWorkers.DownloadFileInfo { sURL = item.DownloadURL, fileID = id, size = item.FileSizeCompressed, sDownloadDestination = item.TempCacheLocation });
            }
            downloader.IsRestore = true;
            downloader.SetSettings(settings);
            downloader.eventDownloadComplete += (code, id, error, bNeedCopy) =>
            {
                RestoreWorkers.CopyItem copy = new RestoreWorkers.CopyItem(true);
                copy.RestoreItem = worker.GetItemInRestoreListByID(id);
                worker.AddItemToCopyQueue(copy);
            };
            downloader.eventDownloadProgress += (f, t, n, c, b, i) => { };
            downloader.eventDownloadError += code => { };
            Thread download = new Thread(() => downloader.DoDownload(machine, downloads)) { IsBackground = true };
            download.Start();
            for (int i = 0; i < 300 && copied.Count < downloads.Count && !aborted.WaitOne(0); i++)
                Thread.Sleep(100);
            if (abort != null)
            {
                Assert.True(aborted.WaitOne(30000));
                Thread.Sleep(2000); // time for the copies an abort that failed would still make
            }
            downloader.vDownloadAbort(true);
            worker.AbortWorker();
            return copied;
        }

        [Fact]
        public void SignInFindsTheServerThenListsTheBackedUpMachineAndAWrongPasswordIsRefused()
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                BackUp(server, new[] { Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt") });
                // AuthenticateUser -> GetServerURL (BrowserManage sends the GetServerURL handler) -> GetMachines
                Dalvonia.GetFilesAndFolders.UserInfo user = new Dalvonia.GetFilesAndFolders.UserInfo { UserName = Email, Password = Password, IsManualLogin = true };
                GetServerURL url = new GetServerURL();
                url.SetSettings(Settings.GetInstance());
                url.OnlineHandlerActionCompleteEvent += x => { XmlDocument d = new XmlDocument(); d.LoadXml(x); user.Server = d.SelectSingleNode("OnlineApi/Response/Message/Region/ServerURL").InnerText; };
                url.OnlineHandlerErrorEvent += (c, m) => { };
                url.OnlineHandlerActionProgressEvent += p => { };
                url.vSendOnlineHandlerRequest(new MachineInfo { AccountEmail = Email, AccountPassWord = Password });
                Assert.Equal(server.Url, user.Server);

                ManualResetEvent done = new ManualResetEvent(false);
                QuavaNix.BrowserManage browser = Browser(done);
                List<QuavaNix.BrowserManage.MachineItem> machines = null;
                browser.eventListMachineComplete += (m, p) => machines = m;
                browser.GetMachinesList(user);
                Assert.True(done.WaitOne(30000));
                Assert.Equal(MachineGUID, Assert.Single(machines).MachineGUID);

                DalvoniaErrorCodes refused = DalvoniaErrorCodes.Success;
                done.Reset();
                browser = Browser(done);
                browser.eventMachinesListError += c => refused = c;
                user.Password = "wrong1";
                browser.GetMachinesList(user);
                Assert.True(done.WaitOne(30000));
                Assert.Equal(DalvoniaErrorCodes.Cloud_ErrorWrongCredentials, refused); // the window shows its authentication error
            }
        }

        [Fact]
        public void SigningInOnTheWindowTurnsItToTheFilesPageWhereACheckedFolderIsRestoredToAnotherFolder()
        {
            string dir = NewFolder();
            byte[] data = new byte[200000];
            new Random(2).NextBytes(data);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "notes");
            File.WriteAllBytes(Path.Combine(dir, "report.docx"), data);
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                BackUp(server, new[] { Path.Combine(dir, "notes.txt"), Path.Combine(dir, "report.docx") });
                RestoreForm form = null;
                Thread ui = new Thread(() =>
                {
                    form = new RestoreForm();
                    Field("_UserInfo").SetValue(form, new GetFilesAndFolders.UserInfo()); // no account stored on disk: the sign-in page
                    Application.Run(form);
                }) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                FieldInfo page = Field("_CurrentPage");
                for (int i = 0; i < 300 && (form == null || !form.IsHandleCreated); i++)
                    Thread.Sleep(100);
                Assert.Equal("PageAuth", page.GetValue(form).ToString());
                // the window asks the main service (AppConfig's ServerPageName) for the account's server
                XmlNode serverPage = ((XmlDocument)typeof(Settings).GetField("_configDoc", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(Settings.GetInstance())).SelectSingleNode("/Settings/ServerPageName");
                string shippedPage = serverPage.InnerText;
                serverPage.InnerText = server.Url;
                form.Invoke(new Action(() =>
                {
                    ((TextBox)Field("txtUserName").GetValue(form)).Text = Email;
                    ((TextBox)Field("txtPassword").GetValue(form)).Text = Password;
                    Call(form, "btnLogin_Click", null, EventArgs.Empty);
                }));
                for (int i = 0; i < 300 && page.GetValue(form).ToString() != "PageBrowse"; i++)
                    Thread.Sleep(100);
                string shown = page.GetValue(form).ToString();
                serverPage.InnerText = shippedPage;
                // a click checks the machine's top folder (Mono toggles the item's Checked), then Next
                form.BeginInvoke(new Action(() =>
                {
                    ((ListView)Field("myListView1").GetValue(form)).Items[0].Checked = true;
                    Call(form, "btnRestoreViewNext_Click", null, EventArgs.Empty);
                }));
                for (int i = 0; i < 100 && page.GetValue(form).ToString() != "PageOption"; i++)
                    Thread.Sleep(100);
                shown += " " + page.GetValue(form);
                // another folder (a rooted path of this machine), then the restore button; the encryption password as the
                // password dialog would give it (the stand-in's machine list names no encryption)
                string target = NewFolder();
                GetFilesAndFolders.UserInfo user = (GetFilesAndFolders.UserInfo)Field("_UserInfo").GetValue(form);
                user.IsEncrypted = true;
                user.EncryptionPassword = EncryptionPassword;
                form.BeginInvoke(new Action(() =>
                {
                    ((RadioButton)Field("rbRestoreAlternateLocation").GetValue(form)).Checked = true;
                    ((TextBox)Field("txtBoxAlteranteLoc").GetValue(form)).Text = target;
                    Call(form, "btnRestoreOptionsNext_Click", null, EventArgs.Empty);
                }));
                for (int i = 0; i < 300 && page.GetValue(form).ToString() != "PageFinish"; i++)
                    Thread.Sleep(100);
                shown += " " + page.GetValue(form);
                // closing the window (ForceCloseUI) ends its status-report thread, which would else keep pointing the settings
                // at this test's server after it is gone
                Field("_bFormClosing").SetValue(form, true);
                ((Thread)Field("_statusReportThread").GetValue(form))?.Join(10000);
                form.Invoke(new Action(Application.ExitThread));
                ui.Join(10000);
                Assert.Equal("PageBrowse PageOption PageFinish", shown);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(target + dir, "report.docx")));
            }
        }

        [Fact]
        public void BrowseShowsTheFolderFilesWithTheDeletedOneAndAFilesVersions()
        {
            string dir = NewFolder();
            string report = Path.Combine(dir, "report.docx"), notes = Path.Combine(dir, "notes.txt");
            File.WriteAllText(notes, "notes");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                File.WriteAllText(report, "version 1");
                MachineInfo machine = BackUp(server, new[] { report, notes });
                File.WriteAllText(report, "version 2, longer");
                BackUp(server, new[] { report, notes });
                Delete(server, machine, notes);

                Dalvonia.GetFilesAndFolders.UserInfo user = new Dalvonia.GetFilesAndFolders.UserInfo { UserName = Email, Password = Password, GUID = machine.MachineGUID, Server = server.Url };
                ManualResetEvent done = new ManualResetEvent(false);
                QuavaNix.BrowserManage browser = Browser(done);
                System.Collections.ArrayList files = null;
                browser.eventListFilesComplete += (f, p, cs) => files = f;
                browser.GetFilesToView(user, dir.TrimStart('/'), false, false); // as the window browses: its paths are not rooted
                Assert.True(done.WaitOne(30000));
                Assert.Equal(new[] { "notes.txt:True", "report.docx:False" },
                    files.Cast<Files>().Select(f => f.Name + ":" + f.IsDeleted).OrderBy(n => n).ToArray());

                // the Versions dialog's call, with the path the window passes (the listed file's)
                ListVersions versions = new ListVersions();
                Settings settings = Settings.GetInstance();
                settings._Configurations.TempServiceURL = server.Url;
                versions.SetSettings(settings);
                versions.FilePath = files.Cast<Files>().Single(f => f.Name == "report.docx").FilePath;
                List<RestoreVersionInfo> listed = null;
                versions.ListVersionsComplete += v => listed = v;
                versions.OnlineHandlerErrorEvent += (c, m) => { };
                versions.OnlineHandlerActionProgressEvent += p => { };
                versions.GetVersions(machine);
                Assert.Equal(new[] { 1, 2 }, listed.Select(v => v.VersionNumber).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void SelectedFilesAreRestoredToAnotherFolderWithTheirBackedUpBytes()
        {
            string dir = NewFolder();
            byte[] data = new byte[200000];
            new Random(1).NextBytes(data);
            string source = Path.Combine(dir, "report.docx"), notes = Path.Combine(dir, "notes.txt");
            File.WriteAllBytes(source, data);
            File.WriteAllText(notes, "notes");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                MachineInfo machine = BackUp(server, new[] { source, notes });
                string target = NewFolder();
                RestoreWorkers worker = Worker(server, machine, RestoreOptions.RestoreLocation.RestoreAlternate, target, dir);
                Dictionary<ulong, bool> copied = Restore(server, worker, new RestoreWorkers.RestoreItemInfo { Path = source, Version = -1 },
                    new RestoreWorkers.RestoreItemInfo { Path = notes, Version = -1 });
                Assert.Equal(new[] { true, true }, copied.Values);
                Assert.True(Progress > 0);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(target, "report.docx")));
                Assert.Equal("notes", File.ReadAllText(Path.Combine(target, "notes.txt")));

                // a chosen version (the Versions dialog's pick): version 1 after a second backup
                File.WriteAllText(source, "version 2");
                BackUp(server, new[] { source, notes });
                target = NewFolder();
                worker = Worker(server, machine, RestoreOptions.RestoreLocation.RestoreAlternate, target, dir);
                worker.IsVersionRestore = true;
                worker.FileVersion = 1;
                copied = Restore(server, worker, new RestoreWorkers.RestoreItemInfo { Path = source, Version = 1 });
                Assert.Equal(new[] { true }, copied.Values);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(target, "report.docx")));
            }
        }

        // an empty version restored to its original place with "don't replace" leaves the file there as it is
        [Fact]
        public void AnEmptyVersionRestoredToTheOriginalPlaceWithoutReplacingLeavesTheFileThere()
        {
            string file = Path.Combine(NewFolder(), "notes.txt");
            File.WriteAllText(file, "current");
            RestoreFileInfoItem item = new RestoreFileInfoItem { FilePath = file, FileSizeFlat = 0, ModDate = DateTime.Now.AddDays(-1) };
            RestoreOptions options = new RestoreOptions { RL = RestoreOptions.RestoreLocation.RL_ORIGINAL, RO = RestoreOptions.ReplaceOptions.DontReplace };
            bool failed = false;
            Assert.False(new VerifyRestoreRequirements().IsNeedDownloadItem(ref item, options, ref failed));
            Assert.Equal("current", File.ReadAllText(file));
        }

        // The remote restore's marker (GetRemoteRestoreParams, read back by the window's CreateRemoteRestoreJob) holds the
        // machine's encryption password: it is written encrypted with the machine's key, not as text.
        [Fact]
        public void TheRemoteRestoreMarkerKeepsTheEncryptionPasswordEncrypted()
        {
            GetRemoteRestoreParams.RemoteRestoreInfo info = new GetRemoteRestoreParams.RemoteRestoreInfo();
            info.MachineGUID = MachineGUID;
            info.EncryptionPassword = EncryptionPassword;
            Settings settings = Settings.GetInstance();
            string path = settings._DalvoniaPaths.RemoteRestoreInfoPath, marker = string.Empty;
            try
            {
                GetRemoteRestoreParams.CreateRemoteRestoreMarker(info);
                Assert.DoesNotContain(EncryptionPassword, File.ReadAllText(path));
                Assert.True(Settings.LoadSecureFile(path, settings._MK, ref marker));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(marker);
                Assert.Equal(EncryptionPassword, doc.SelectSingleNode("RemoteRestore/PW").InnerText);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TheRestoreLogListsTheRestoredFiles()
        {
            string dir = NewFolder();
            string report = Path.Combine(dir, "report.docx"), notes = Path.Combine(dir, "notes.txt");
            File.WriteAllText(report, "report");
            File.WriteAllText(notes, "notes");
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            using (RestoreForm form = new RestoreForm())
            {
                MachineInfo machine = BackUp(server, new[] { report, notes });
                string target = NewFolder();
                RestoreWorkers worker = Worker(server, machine, RestoreOptions.RestoreLocation.RestoreAlternate, target, dir);
                // the window's restore: its CopyComplete ends each file (a closing form shows no progress)
                foreach (var field in new Dictionary<string, object> { { "_restoreWorker", worker }, { "_bFormClosing", true }, { "_restoreFinishEvent", new GCountdownEvent(2) } })
                    Field(field.Key).SetValue(form, field.Value);
                worker.eventWorkerCopyComplete += (id, ok, err) => Call(form, "CopyComplete", id, ok, err);
                Restore(server, worker, new RestoreWorkers.RestoreItemInfo { Path = report, Version = -1 }, new RestoreWorkers.RestoreItemInfo { Path = notes, Version = -1 });

                // the finish page's Show log (BtnShowLogClick) builds the log, then opens it
                string path = (string)Call(form, "BuildRestoreLog"), log = File.ReadAllText(path);
                Assert.Equal(Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "RestoreLog.htm"), path);
                foreach (string file in new[] { "report.docx", "notes.txt" })
                    Assert.Contains(Path.Combine(target, file) + " <span style=\"color:green;\">(" + GHelper.GetResourceString("RESTORE_LOG_SUCCESS") + ")", log);
            }
        }

        [Fact]
        public void AbortStopsARunningRestore()
        {
            string dir = NewFolder();
            string[] files = Enumerable.Range(1, 4).Select(i => Path.Combine(dir, "file" + i + ".txt")).ToArray();
            foreach (string file in files)
                File.WriteAllText(file, file);
            using (TestServer server = new TestServer("owner@example.com", "secret"))
            {
                MachineInfo machine = BackUp(server, files);
                string target = NewFolder();
                RestoreWorkers worker = Worker(server, machine, RestoreOptions.RestoreLocation.RestoreAlternate, target, dir);
                // RestoreForm.BtnAbortRestoreClick, the user having confirmed
                Dictionary<ulong, bool> copied = Restore(server, worker, (w, downloader) => { w.AbortWorker(); downloader.vDownloadAbort(false); },
                    files.Select(f => new RestoreWorkers.RestoreItemInfo { Path = f, Version = -1 }).ToArray());
                Assert.True(worker.IsWorkerAborted());
                Assert.Single(copied);
                Assert.Single(Directory.GetFiles(target));
            }
        }
    }
}
