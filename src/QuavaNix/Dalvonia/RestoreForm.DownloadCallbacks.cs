using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.RestoreManager;
using LanreNor;

namespace Dalvonia
{
    /// <summary>The restore window's methods that its pieces call and wire but that none of them holds.</summary>
    public partial class RestoreForm
    {
        private const double COLD_STORAGE_LIST_INTERVAL_MS = 60000;
        private readonly HashSet<ulong> _downloadedDeltaParts = new HashSet<ulong>();

        private void Form1_Load(object sender, EventArgs e)
        {
            LoadFormState();
        }

        private void RestoreForm_Shown(object sender, EventArgs e)
        {
            Activate();
        }

        private void InitializeForm()
        {
            Text = GHelper.GetResourceString("RESTORE_TITLE", true);
            Icon = (Icon)GHelper.GetResourceImage("ICO_RESTORE_MAIN", this);
            if (_FormSize.Width == 0 || _FormSize.Height == 0)
                _FormSize = new Size(_FormWidth, _FormHeight);
        }

        /// <summary>Gives every control the client's font family, keeping its size and style.</summary>
        private void InitFormFonts()
        {
            SetFontFamily(this, GHelper.GetFont());
        }

        private static void SetFontFamily(Control control, string family)
        {
            control.Font = new Font(family, control.Font.Size, control.Font.Style, control.Font.Unit);
            foreach (Control child in control.Controls)
                SetFontFamily(child, family);
        }

        /// <summary>Groups of extensions restored together (e.g. "mdf,ldf;shp,shx,dbf"), from the AppConfig:CoupledExtensions setting.</summary>
        private void LoadCoupledExtesnions()
        {
            _coupledExtensions.Clear();
            string value = Convert.ToString(Settings.GetInstance().GetValue("AppConfig:CoupledExtensions", Settings.SettingsType.EXTENDED_PARAMS));
            foreach (string group in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> extensions = new List<string>();
                foreach (string ext in group.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    extensions.Add("." + ext.Trim().TrimStart('.').ToLowerInvariant());
                _coupledExtensions.Add(extensions);
            }
        }

        /// <summary>Checks the files of the same name whose extension is coupled with the checked file's.</summary>
        private void SetCoupledExtension(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(fileName);
            foreach (List<string> group in _coupledExtensions)
            {
                if (!group.Contains(ext))
                    continue;
                foreach (DalvoniaListViewLib.MyListViewItem item in myListView1.Items)
                {
                    if (!item.IsFolder && item.CheckState != CheckState.Checked
                        && string.Equals(Path.GetFileNameWithoutExtension(item.Text), name, StringComparison.OrdinalIgnoreCase)
                        && group.Contains(Path.GetExtension(item.Text).ToLowerInvariant()))
                        item.CheckState = CheckState.Checked;
                }
            }
        }

        private void FillMobilePaths()
        {
            MobilePathPatterns.MobileDirectoryNames names = MobilePathPatterns.MobileDirectoryNames.Instance();
            names.AddName(MobilePathPatterns.MobileFolderIDs.InternalStorage, GHelper.GetResourceString("IDS_INTERNAL_STORAGE"));
            names.AddName(MobilePathPatterns.MobileFolderIDs.ExternalStorage, GHelper.GetResourceString("IDS_EXTERNAL_STORAGE"));
            names.AddName(MobilePathPatterns.MobileFolderIDs.Documents, GHelper.GetResourceString("DOCUMENTS"));
            names.AddName(MobilePathPatterns.MobileFolderIDs.Photos, GHelper.GetResourceString("PHOTOS"));
            names.AddName(MobilePathPatterns.MobileFolderIDs.Music, GHelper.GetResourceString("MUSIC"));
            names.AddName(MobilePathPatterns.MobileFolderIDs.Videos, GHelper.GetResourceString("VIDEOS"));
        }

        /// <summary>Starts the restore asked for from the web, as GetRemoteRestoreParams left it in RemoteRestoreInfoPath.</summary>
        private bool CreateRemoteRestoreJob()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string marker = string.Empty;
                Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.RemoteRestoreInfoPath, _settingsObj._MK, ref marker);
                doc.LoadXml(marker);
                Func<string, string> text = name =>
                {
                    XmlNode node = doc.SelectSingleNode("RemoteRestore/" + name);
                    return node == null ? string.Empty : node.InnerText;
                };

                RestoreOptions options = new RestoreOptions();
                options.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(text("LocationType"));
                options.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(text("ReplaceType"));
                options.sAlternativeLocation = text("AlternativeLocation");
                options.sCurrentViewParentPath = text("ParentPath");
                options.sDownloadCacheFolder = GHelper.AddBS(GHelper.AddBS(_settingsObj._DalvoniaPaths.BackupCacheDirectory) + "DownloadCache");
                Directory.CreateDirectory(options.sDownloadCacheFolder);

                _restoreWorker = new RestoreWorkers();
                _restoreWorker.Options = options;
                _restoreWorker.IsRemoteRestore = true;
                _restoreWorker.MultiThreadedDownload = text("MultiThread") == bool.TrueString;

                MachineInfo mInfo = new MachineInfo();
                mInfo.AccountEmail = _UserInfo.UserName;
                mInfo.AccountPassWord = _UserInfo.Password;
                mInfo.MachineGUID = text("GUID");
                mInfo.Flags = (MachineInfo.FlagsNumbers)Convert.ToInt32(text("Flags"));
                _restoreWorker.SetMachineInfo(mInfo);
                _restoreWorker.TempServer = _UserInfo.Server;
                _restoreWorker.eventWorkerCopyComplete += CopyComplete;
                _restoreWorker.eventWorkerCopyProgress += CopyProgress;
                _restoreWorker.eventWorkerXDeltaComplete += XDeltaComplete;
                _restoreWorker.eventWorkerCopyChunkComplete += CopyChunkComplete;
                if (!string.IsNullOrEmpty(text("PW")))
                {
                    _restoreWorker.IsCustomEncrypted = true;
                    _restoreWorker.EncryptionPassword = text("PW");
                }

                RestoreWorkers.RestoreMachineItemInfo machine = new RestoreWorkers.RestoreMachineItemInfo();
                machine.MachineFlags = mInfo.Flags;
                foreach (XmlNode item in doc.SelectNodes("RemoteRestore/Items/Item"))
                {
                    XmlAttribute version = item.Attributes["Version"];
                    string name = item.Attributes["AlternativeName"].Value;
                    machine.Items.Add(new RestoreWorkers.RestoreItemInfo
                    {
                        Path = item.Attributes["Path"].Value,
                        Folder = item.Attributes["IsFolder"].Value == bool.TrueString,
                        Version = Convert.ToInt32(version == null ? text("FileVersion") : version.Value),
                        AlternativeName = string.IsNullOrEmpty(name) ? null : name
                    });
                }
                Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> filesToPopulate = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
                filesToPopulate[mInfo.MachineGUID] = machine;

                GotoPage(Pages.PageProgress);
                Thread populateThread = new Thread(() => StartPopulation(filesToPopulate));
                populateThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed reading the remote restore job", ex);
                return false;
            }
        }

        /// <summary>Downloads a batch: hybrid items are read from the local copy, the others through the download handler.</summary>
        private void DoDownload(List<RestoreWorkers.DownloadFileInfo> downloadList, Dictionary<ulong, RestoreFileInfoItem> hybridList)
        {
            if (hybridList != null)
            {
                foreach (KeyValuePair<ulong, RestoreFileInfoItem> hybrid in hybridList)
                {
                    RestoreFileInfoItem item = hybrid.Value;
                    item.TempCacheLocation = _restoreWorker.GetHybridPath(item);
                    _restoreWorker.AddOrUpdateItemInRestoreList(hybrid.Key, item);
                    bool found = File.Exists(item.TempCacheLocation);
                    DownloadComplete(found ? DalvoniaErrorCodes.Success : DalvoniaErrorCodes.RestoreCSAccesDenied, hybrid.Key,
                        found ? RestoreErrors.NoError : RestoreErrors.NoBackupCopyFile, found);
                }
            }
            if (downloadList != null && downloadList.Count > 0)
                _downloadHandler.DoDownload(_restoreWorker.GetMachineInfo(), downloadList);
        }

        /// <summary>One download of the batch ended: a good one goes to the copy (or delta) queue, a failed one is finished as failed.</summary>
        private void DownloadComplete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy)
        {
            lock (DownloadFinishLock)
            {
                _currentDownloadBatchFinishedIDs.Add(fileID);
            }
            ulong itemID = _restoreWorker.GetFileIdFromOffset(fileID);
            if (itemID == 0)
                itemID = fileID;
            RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(itemID);
            bool success = code == DalvoniaErrorCodes.Success || code == DalvoniaErrorCodes.Sussess;

            if (success && bNeedCopy)
            {
                if (item.IsBlockFile || item.IsBlockSource)
                {
                    ulong deltaKey = Platform.ComputeHash(item.FilePath);
                    lock (_downloadedDeltaParts)
                    {
                        _downloadedDeltaParts.Add(itemID);
                        if (_downloadedDeltaParts.Contains(deltaKey) && _downloadedDeltaParts.Contains(Platform.ComputeHash(deltaKey.ToString())))
                            _restoreWorker.AddItemToDeltaQueue(_restoreWorker.GetItemFromDeltaListByID(deltaKey));
                    }
                }
                else
                {
                    RestoreWorkers.CopyItem copy = new RestoreWorkers.CopyItem(true);
                    copy.RestoreItem = item;
                    if (item.IsRangedFile)
                    {
                        RestoreChunkInfo chunk = item.GetChunkInfoFromId(fileID);
                        copy.IsRanged = true;
                        copy.RangeOffsetId = fileID;
                        copy.RangeStart = chunk.RangeStart;
                        copy.RangeEnd = chunk.RangeEnd;
                        copy.ChunkLocation = chunk.TempCacheLocation;
                    }
                    _restoreWorker.AddItemToCopyQueue(copy);
                }
            }
            else if (!_restoreWorker.IsItemRestoreFinished(itemID))
            {
                CopyComplete(itemID, success, error);
            }

            if (_downloadBatchEvent != null)
                _downloadBatchEvent.Signal();
        }

        private void DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong FileID)
        {
            ProgressInfo info = new ProgressInfo();
            info.type = ProgressInfo.ProgressType.download;
            info.fileId = FileID;
            info.fileName = Path.GetFileName(fileName);
            info.ProgressSizeBytes = (ulong)Math.Max(0, transferred);
            info.TotalFileSizeBytes = (ulong)Math.Max(0, totalSize);
            info.Count = Math.Max(0, fileCount);
            if (!_bFormClosing)
                this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
        }

        /// <summary>The download batch failed as a whole (e.g. no connection): the feeder retries it.</summary>
        private void DownloadError(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogError("Download error: " + code);
            ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));
            _retryEvent.Set();
        }

        /// <summary>One file's restore ended (copied, or failed before copy).</summary>
        private void CopyComplete(ulong fileID, bool bSuccess, RestoreErrors err)
        {
            RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);
            RestoreWorkers.FinishedItems finished = new RestoreWorkers.FinishedItems();
            finished.IsSuccess = bSuccess;
            finished.ItemPath = string.IsNullOrEmpty(item.RestoreLocation) ? item.FilePath : item.RestoreLocation;
            finished.ItemPathHash = fileID;
            finished.ErrorCode = err;
            _restoreWorker.AddFileToFinishedList(fileID, finished);

            item.IsRestoreSuccess = bSuccess;
            _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item);
            if (_restoreWorker.bIsColdStorageRestore)
                _restoreWorker.RemoveReadyCSItemFromDB(fileID);
            if (!bSuccess)
                lock (FailedCountLock)
                {
                    if (FilesRestore)
                        ++_totalFailedCount;
                }

            ProgressInfo info = new ProgressInfo();
            info.type = ProgressInfo.ProgressType.copy;
            info.fileId = fileID;
            info.fileName = Path.GetFileName(finished.ItemPath);
            info.ProgressSizeBytes = item.FileSizeFlat;
            info.TotalFileSizeBytes = item.FileSizeFlat;
            info.bComplete = true;
            info.bSuccess = bSuccess;
            if (!_bFormClosing)
                this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
            _restoreFinishEvent.Signal();
        }

        /// <summary>Asks the server again, after a while, which cold-storage files are ready.</summary>
        private void CheckStartColdStorageListTimer()
        {
            if (IsAbort())
                return;
            if (_coldStorageListCheckTimer == null)
            {
                _coldStorageListCheckTimer = new System.Timers.Timer(COLD_STORAGE_LIST_INTERVAL_MS);
                _coldStorageListCheckTimer.AutoReset = false;
                _coldStorageListCheckTimer.Elapsed += ColdStorageCheckListElapsed;
            }
            _coldStorageListCheckTimer.Start();
        }

        private void StopColdStorageListTimer()
        {
            if (_coldStorageListCheckTimer != null)
                _coldStorageListCheckTimer.Stop();
        }

        private void ColdStorageCheckListElapsed(object sender, ElapsedEventArgs e)
        {
            if (IsAbort() || (_csListCheckThread != null && _csListCheckThread.IsAlive))
                return;
            _csListCheckThread = new Thread(CheckListThread);
            _csListCheckThread.Start();
        }

        private void CheckListThread()
        {
            if (!IsAbort())
                SendColdStorageListCheckRequest();
        }

        /// <summary>Shows an error that does not stop the restore (e.g. the connection is lost while it retries).</summary>
        private void ShowNonBlockingErrorMessage(string message, int LinkId, string LinkText)
        {
            if (InvokeRequired)
            {
                if (_nonBlockDel == null)
                    _nonBlockDel = new ShowNonBlockDel(ShowNonBlockingErrorMessage);
                BeginInvoke(_nonBlockDel, message, LinkId, LinkText);
                return;
            }
            if (_simpleMsg == null || _simpleMsg.IsDisposed)
                _simpleMsg = new Forms.SimpleErrorMessage(Forms.SimpleErrorMessage.SimpleError.UserSpecifiedError, message,
                    Forms.SimpleErrorMessage.BlockMode.NonBlock);
            _simpleMsg.SetData(message, LinkId, LinkText);
            if (!_simpleMsg.Visible)
                _simpleMsg.Show(this);
        }

        private void HideNonBlockingErrorMessage()
        {
            if (InvokeRequired)
            {
                if (_nonBlockHideDel == null)
                    _nonBlockHideDel = new HideNonBlock(HideNonBlockingErrorMessage);
                BeginInvoke(_nonBlockHideDel);
                return;
            }
            if (_simpleMsg != null && !_simpleMsg.IsDisposed)
                _simpleMsg.Hide();
        }

        private string GetRestoreErrorString(DalvoniaErrorCodes err)
        {
            return GHelper.GetResourceString(err.ToString());
        }

        private int GetRestoreErrorLinkID(DalvoniaErrorCodes err)
        {
            return LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;
        }

        private string GetRestoreErrorLinkString(DalvoniaErrorCodes err)
        {
            return string.Empty;
        }
    }
}
