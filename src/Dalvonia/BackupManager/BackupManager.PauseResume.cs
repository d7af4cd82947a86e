/*
 * Reacts to file-system watcher events by queuing new or changed files for backup, carrying
 * renames over to the backup list, overlay icons and block-level base files, and restarting the
 * watcher in the background after a buffer overflow. For each file it also chooses whether to read
 * through a VSS snapshot, read it directly or skip it, using extension lists and sharing-violation
 * rules that ReloadExtensionsList refreshes under a lock. Pause resets the manual-reset events
 * that worker threads wait on, pauses plugins and online handlers, aborts delta and rsync work and
 * disposes the snapshot. Resume sets those events again, may return early while a network
 * connection is awaited, and zeroes the cache counters. The methods share state through
 * m_backupList, oWatcher, the plugin and handler fields and the paused, resumed and soft-abort
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Generic;
using JalteTra;
using static Dalvonia.Scanner;
using LanreNor;
using System.IO;
using Dalvonia.DataXMlHandler;
using LanreNor.DataSelectionScaner;

using Dalvonia.CommonTypes;
using VSSManager;
using System.Management;
using System.Security.Cryptography;
using Dalvonia.xDeltaManager;
using Dalvonia.DeltaManagers;


namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region Methods
        /// <summary>
        /// Handles one watcher event. Created and changed events may add the path to the backup
        /// list. NameChanged moves an existing entry and its overlay status and base file to the
        /// new path. BufferOverflow hands off to RestartWatcherAsync. Any other event type is
        /// ignored.
        /// </summary>
        private void oWatcher_eventFileChanged(LanreNor.FileChangeEvent oChangeEventParam)
        {

            if (oChangeEventParam.Event == EventChangeType.Created || oChangeEventParam.Event == EventChangeType.Chnaged)
            {
                //do not add this path
                if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, oChangeEventParam.OldPath.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                {
                    // The job-folder test is a case-insensitive prefix match over the job folder's
                    // length, so any path that begins with that text is dropped. For a job folder
                    // C:\Jobs, both C:\JOBS\a.xml and C:\Jobs2\b.txt match.
                    return;
                }
                //nor a path the scan's rules (auto-exclude lists, filters) leave out; the scan reaches a file through its
                //folders, the watcher does not: an excluded folder's rule takes all below it (no inclusion rule passed)
                ScanOptions oScanOption = new ScanOptions();
                // Options are rebuilt for every event. Changes to _autoExcludeAndFiltersPaths or
                // to the non-local-drives setting therefore apply to the next event without
                // restarting the watcher. Unlike AddQueueItems, these options leave m_Invariant
                // and m_followJunctions at their defaults.
                oScanOption.CreateExcludedPathsList();
                oScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                if (oScanOption.IsPathExcluded(oChangeEventParam.OldPath.FullName, ExcludeRule.EXCLUDE_FILE, false))
                {
                    return;
                }
                // Only paths that the versioning manager reports as needing backup are queued. The
                // populator count grows only when AddEntry returns true and a populator exists.
                if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
                {
                    
                         if (m_backupList.AddEntry(oChangeEventParam.OldPath, false, PendingReason.NotBackedUp) && oFilesPopulator != null)
                            oFilesPopulator.nPopulatedCount++;
                         
                    // bPopulatorEventSet lets the populator's start event be set at most once from
                    // here. The flag is set even when oFilesPopulator is null, so a populator that
                    // exists only later is not signaled by this method.
                    if (!bPopulatorEventSet)
                    {
                        if (oFilesPopulator != null)
                            oFilesPopulator.MrePopulaterStart.Set();

                        bPopulatorEventSet = true;
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.NameChanged)
            {
                //do not add this path
                bool bExistingPathIsRoot = false;
                bool bNewPathIsRoot = false;
                // A rename where either side is a drive root is skipped, because
                // DirectoryInfo.Parent is null only for a root such as C:\. If building either
                // DirectoryInfo throws, for example on an invalid path, both flags stay false and
                // the rename is processed normally.
                try
                {

                    DirectoryInfo diOld = new DirectoryInfo(oChangeEventParam.OldPath.FullName);
                    DirectoryInfo diNew = new DirectoryInfo(oChangeEventParam.NewPath.FullName);


                    if (diOld.Parent == null)
                        bExistingPathIsRoot = true;

                    if (diNew.Parent == null)
                        bNewPathIsRoot = true;
                }
                catch (Exception) { }

                if (bExistingPathIsRoot | bNewPathIsRoot)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName + " New File Path : " + oChangeEventParam.NewPath.FullName, LogActionStatus.Info, LogActionType.General);
                    return;
                }

                // A rename into the job folder is ignored. This uses the same prefix match as the
                // created/changed branch, but tests the new path instead of the old one.
                if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, oChangeEventParam.NewPath.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Skipping job directory rename event... Path: {0}", oChangeEventParam.NewPath.FullName));
                    return;
                }
                //readd of the file to the list

                m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName, PendingReason.NotBackedUp, true);

                // Once the backup-list entry has moved from the old path to the new one and is
                // marked not backed up, the path pair is packed into a RenamedPath. Its two fields
                // are passed to AddRenamedObjectToList with false.
                RenamedPath oNewRenamedPath = new RenamedPath();
                oNewRenamedPath.sNewFilePath = oChangeEventParam.NewPath.FullName;
                oNewRenamedPath.sOldFilePath = oChangeEventParam.OldPath.FullName;
                
                
                AddRenamedObjectToList(oNewRenamedPath.sNewFilePath,oNewRenamedPath.sOldFilePath,false);
                

                //if overlay handler != null update the new file overlay
                if (CoreStaticMembers.oIconOverlayhandler != null)
                {
                    // The old path's overlay status is read and applied to the new path, so the
                    // icon shown for the file keeps its state across the rename.
                    IconOverLyStatus oldStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + oldStatus.ToString(), LogActionStatus.Info, LogActionType.General);
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, oldStatus);
                }

                // Only files whose old extension is on the forced block-level list have a base
                // file to carry over. The extension comes from Path.GetExtension, which includes
                // the leading dot. A file with no extension never reaches the list lookup.
                string extension = Path.GetExtension(oNewRenamedPath.sOldFilePath);
                if (!String.IsNullOrEmpty(extension) && oSettings.GetForcedBlockLevelExts().Contains(extension))
                {
                    string oldBaseFileName = xdeltaManager.GetBaseFilePath(oNewRenamedPath.sOldFilePath);
                    if (File.Exists(oldBaseFileName))
                    {
                        // The base file is moved only if it exists for the old path. Its new
                        // location comes from the same GetBaseFilePath mapping applied to the new
                        // path, so later delta work on the renamed file looks there.
                        string newBaseFileName = xdeltaManager.GetBaseFilePath(oNewRenamedPath.sNewFilePath);
                        try
                        {
                            // A failed move is only logged at Info level. The rename handling
                            // above has already completed, and the old base file is left in place.
                            File.Move(oldBaseFileName, newBaseFileName);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", LogActionStatus.Info, LogActionType.ReadFile);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", oldBaseFileName, newBaseFileName), LogActionStatus.Info, LogActionType.ReadFile);
                            CoreStaticMembers.ologger.LogToFile("Rename Exception: " + ex.Message, LogActionStatus.Info, LogActionType.ReadFile);
                        }
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.BufferOverflow)
            {
                // Running the restart through RestartWatcherAsync keeps the stop-and-recreate work
                // off the callback thread. The callback can still wait there if an earlier restart
                // thread has not finished.
                RestartWatcherAsync();
            }

        }

        /// <summary>
        /// Joins any earlier restart thread before starting a new one, so restarts started from
        /// here run one after another. The calling thread blocks until the previous restart ends.
        /// The watcher timer is started with true right after the new thread starts, without
        /// waiting for it.
        /// </summary>
        private void RestartWatcherAsync()
        {
            if (_restartWatcherThread != null)
            {
                _restartWatcherThread.Join();
            }
            _restartWatcherThread = new Thread(() =>
            {
                RestartWatcher(true);
            });
            _restartWatcherThread.Start();
            StartWatcherTimer(true);
        }

        /// <summary>
        /// Every double backslash and every double slash becomes NETWORK/, the remaining
        /// backslashes become slashes, and colons are removed. For example, \\srv\share\a.txt
        /// becomes NETWORK/srv/share/a.txt, and C:\x\y becomes C/x/y.
        /// </summary>
        private string FixNetworkPathPath(String path)
        {
            return path.Replace("\\\\", "NETWORK/").Replace("//", "NETWORK/").Replace("\\", "/").Replace(":", "");
        }

        public void InitializeHybridFiltersManager()
        {
            _hybridFiltersManager.Init();
        }

        #region clear
        /// <summary>
        /// The checks run in this order. Non-local paths never use VSS, and a forced-VSS extension
        /// always does. A file that opens read-write is read directly. A writable-by-attribute file
        /// that cannot be opened for writing, matches a sharing-violation rule and was written in
        /// the last hour is skipped. A file that opens for reading is read directly. Anything else
        /// forces VSS.
        /// </summary>
        public BackupManager.VSSError EnableVSSForFile(String path)
        {
            CoreStaticMembers.ologger.LogToFile("Check Enable VSS");
            if (!LocalDrivesEnumHandler.IsDriveLocal(path))
            {
                return BackupManager.VSSError.DoNotUseVSS;
            }

            FileInfo fileInfo = new FileInfo(path);
            // The extension is lowercased and keeps its leading dot, as FileInfo.Extension returns
            // it. The forced-VSS list therefore matches only entries written in that form, such as
            // .pst.
            string extension = fileInfo.Extension.ToLower();
            if (!String.IsNullOrEmpty(extension) && aForcedVSSExtensions.Contains(extension))
            {
                return BackupManager.VSSError.ForceVSS;
            }

            CoreStaticMembers.ologger.LogToFile("Check File accessibility");

            //if read-write
            if (IsFileAccessible(path, AccessMode.ReadWrite))
            {
                //do not use VSS
                return BackupManager.VSSError.DoNotUseVSS;
            }
            // if not read-only
            if ((fileInfo.Attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly
                //& not writable
                && !IsFileAccessible(path, AccessMode.Write))
            {
                //check file modified within X seconds
                bool sharingVoilation = IsFileSharingViolation(path);
                // The argument is in seconds, so 3600 treats a file written within the last hour
                // as recently modified.
                bool modifiedRecently = IsFileModifiedWithin(path,3600);

                // Both conditions must hold. A locked file that is older than an hour, or that
                // matches no sharing-violation rule, falls through to the read probe and, if that
                // fails, to ForceVSS.
                if (sharingVoilation && modifiedRecently)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Silently (temporarily) inaccessible skipping file: " + path);
                    return BackupManager.VSSError.SkipFile;
                }
            }
            //if readable
            if (IsFileAccessible(path, AccessMode.Read))
            {
                //do not use VSS
                return BackupManager.VSSError.DoNotUseVSS;
            }
            //if would not open with all access mode
            return BackupManager.VSSError.ForceVSS;
        }

        /// <summary>
        /// Compares local now with the file's local last-write time. A last write in the future
        /// gives a negative difference and counts as recent. For a file that does not exist,
        /// FileInfo reports a placeholder time far in the past, so the result is false.
        /// </summary>
        public bool IsFileModifiedWithin(string path, uint seconds)
        {
            FileInfo fileInfo = new FileInfo(path);
            TimeSpan difference = DateTime.Now - fileInfo.LastWriteTime;
            if (difference.TotalSeconds <= seconds)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Returns true when the lowercased extension is in the handler's extension set, or when
        /// the path starts, case-insensitively, with any configured sharing-violation path. With
        /// both collections empty the result is false.
        /// </summary>
        public bool IsFileSharingViolation(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            if (rulesHandler.DicSharingViolationExtensions.Contains(fileInfo.Extension.ToLower()))
            {
                return true;
            }

            foreach (var sharingViolationPath in rulesHandler.SharingViolationPaths)
            {
                if (String.Compare(sharingViolationPath, 0, path, 0, sharingViolationPath.Length, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes access by actually opening the file with FileMode.Open in the requested mode and
        /// closing it at once. A missing file, a lock or insufficient rights is logged and yields
        /// false. An AccessMode outside the three handled cases falls back to read access.
        /// </summary>
        public bool IsFileAccessible(String path, BackupManager.AccessMode mode)
        {
            try
            {
                FileAccess FAmode = FileAccess.Read;
                switch (mode)
                {
                    case BackupManager.AccessMode.Read:
                        FAmode = System.IO.FileAccess.Read;
                        break;
                    case BackupManager.AccessMode.Write:
                        FAmode = System.IO.FileAccess.Write;
                        break;
                    case BackupManager.AccessMode.ReadWrite:
                        FAmode = System.IO.FileAccess.ReadWrite;
                        break;
                }
                try
                {
                    // This File.Open overload requests no sharing. Another process holding the
                    // file open makes the probe fail even when that process only reads it.
                    using (File.Open(path, FileMode.Open, FAmode)) { }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This outer handler covers failures outside the open itself and also ends in
                // false.
                CoreStaticMembers.ologger.LogException(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Rereads the forced-VSS and forced block-level extension lists from settings, logs each
        /// list as one semicolon-separated line, and rebuilds the sharing-violation rules. Holding
        /// extensionsLock keeps other code that takes this lock from seeing a half-reloaded set of
        /// lists.
        /// </summary>
        public void ReloadExtensionsList()
        {
            lock (extensionsLock)
            {
                // VSS
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();
                string forcedVSSExtensions = "Forced VSS extensions: ";
                foreach (string ext in aForcedVSSExtensions)
                {
                    forcedVSSExtensions += (ext + ";");
                }
                CoreStaticMembers.ologger.LogToFile(forcedVSSExtensions);

                // BL
                forcedVSSExtensions = string.Empty;
                aBLExtensions = oSettings.GetForcedBlockLevelExts();
                forcedVSSExtensions = "Forced BL extensions: ";
                foreach (string ext in aBLExtensions)
                {
                    forcedVSSExtensions += (ext + ";");
                }
                CoreStaticMembers.ologger.LogToFile(forcedVSSExtensions);

                // SHARING VIOLATION
                rulesHandler.SharingViolationPaths.Clear();
                rulesHandler.DicSharingViolationExtensions.Clear();
                // Both rule collections were just cleared, so loading replaces the previous rules
                // instead of adding to them.
                rulesHandler.LoadSharingViolationRules();
            }
        }

        /// <summary>
        /// Recreates the cold-storage validator from the data XML path only if one already exists.
        /// A null validator stays null, so this method never creates the first one. The lock keeps
        /// the swap from overlapping other code holding _coldStorageLock.
        /// </summary>
        public void ReloadColdStorageRules()
        {
            lock (_coldStorageLock)
            {
                if (null != _ColdStorageVal)
                {
                    Settings oSettings = Settings.GetInstance();
                    _ColdStorageVal = null;
                    _ColdStorageVal = new ColdStorageValidator(oSettings._DalvoniaPaths.DataXMLPath);
                }
            }
        }
        /// <summary>
        /// Follows the same rule for the OCR validator: it is rebuilt from the data XML path only
        /// when already present, under _ocrLock.
        /// </summary>
        public void ReloadOCRRules()
        {
            lock (_ocrLock)
            {
                if (null != _ocrValidator)
                {
                    Settings oSettings = Settings.GetInstance();
                    _ocrValidator = null;
                    _ocrValidator = new OCRValidator(oSettings._DalvoniaPaths.DataXMLPath);
                }
            }
        }
        #endregion

        /// <summary>
        /// Scans each added path with its own SearchDir, which writes into m_backupList. Each scan
        /// uses fresh ScanOptions carrying the current exclude rules and the non-local-drive,
        /// invariant and junction settings. The ItemType values in the dictionary are not read
        /// here.
        /// </summary>
        public void AddQueueItems(Dictionary<string, ItemType> addedItems)
        {
            foreach (var oPath in addedItems.Keys)
            {
                ScanOptions oScanOption = new ScanOptions();
                oScanOption.CreateExcludedPathsList();
                oScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
				oScanOption.m_Invariant = Settings.GetInstance().IsIntelli();
                oScanOption.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                SearchDir oSearchDir = new SearchDir(oPath, m_backupList);
                oSearchDir.oScanOption = oScanOption;
                oSearchDir.StartSearching(false);
            }
        }		

        /// <summary>
        /// Stops and drops any current watcher and creates a new one. With no backup list the new
        /// watcher is created but never started. When settings disable the watcher, it is still
        /// started, but none of this class's handlers are attached to it.
        /// </summary>
        public void RestartWatcher(bool bForceAddDrives = false)
        {
            if (oWatcher != null)
            {
                oWatcher.vStopWatcher();
                oWatcher = null;
            }

            oWatcher = new DordeLix.DordeLix();
            if (!(m_backupList == null))
            {
                if (Settings.GetInstance().EnableWatcher())
                {
                    oWatcher.eventFileChanged -= new DordeLix.DordeLixEvents.FileChangeEventDelegate(this.oWatcher_eventFileChanged);
                    oWatcher.eventFolderChanged -= new DordeLix.DordeLixEvents.FolderChangeEventDelegate(this.oWatcher_eventFolderChanged);
                    oWatcher.eventFileDeleted -= new DordeLix.DordeLixEvents.FileDeletedEventDelegate(this.oWatcher_eventFileDeleted);
                    oWatcher.eventDriveConected -= new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(this.oWatcher_eventDriveConected);

                    oWatcher.eventFileChanged += new DordeLix.DordeLixEvents.FileChangeEventDelegate(this.oWatcher_eventFileChanged);
                    oWatcher.eventFolderChanged += new DordeLix.DordeLixEvents.FolderChangeEventDelegate(this.oWatcher_eventFolderChanged);
                    oWatcher.eventFileDeleted += new DordeLix.DordeLixEvents.FileDeletedEventDelegate(this.oWatcher_eventFileDeleted);
                    oWatcher.eventDriveConected += new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(this.oWatcher_eventDriveConected);
                }
                // bForceAddDrives is passed straight through. The restart that follows a buffer
                // overflow passes true.
                oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, bForceAddDrives);
            }
        }

        /// <summary>
        /// Resetting the manual-reset events stops the populator and the other waiting threads at
        /// their next wait. Then the plugins and online handlers are paused, delta and rsync work
        /// is aborted, and the snapshot is released. The paused flags change only if every step
        /// succeeds; an exception leaves them as they were and is only logged.
        /// </summary>
        public void Pause()
        {
            try
            {
                if (this.oFilesPopulator != null && this.oFilesPopulator.MrePauseEvent != null)
                    this.oFilesPopulator.MrePauseEvent.Reset();

                if (mrePauseEvent != null)
                    mrePauseEvent.Reset();

                if(null != _ICompressorBackupPlugin)
                    _ICompressorBackupPlugin.vPause();

                if (null != _IHashGeneratorPlugin)
                    _IHashGeneratorPlugin.vPause();

                if (null != oUploadOnlineHandler)
                    oUploadOnlineHandler.vPause();

                if (null != oCheckDeDupOnlineHandler)
                    oCheckDeDupOnlineHandler.vPause();

                if (null != oThumbsUploadOnlineHandler)
                    oThumbsUploadOnlineHandler.vPause();

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... BEGIN Abort XDelta Objects ",LogActionStatus.Info,LogActionType.General);

                //To abort any processing in xDeltaManager or RSync because paused
                if (_BlManager != null)
                {
                   _BlManager.AbortXDeltaOPs();
                }

                if (_rsManager != null)
                {
                    _rsManager.AbortRSyncOPs();
                }

                // The named abort event is signaled before the snapshot is disposed under
                // VssInstanceLock. Dispose then runs only while no other holder of that lock is
                // using _VSSManager.
                AbortVSS();
                lock (VssInstanceLock)
                {
                    if (null != _VSSManager)
                    {
                        _VSSManager.DisposeSnapshot();
                    }
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... END Abort XDelta Objects ", LogActionStatus.Info, LogActionType.General);

                bBackupManagerPaused = true;
                bBackupManagerResumed = false;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not pause backup", ex);
            }
        }

        /// <summary>
        /// Clears the soft-abort flag and releases the populator first. bBackupManagerResumed is
        /// set only when CSE is off. If the network check says to wait, this returns after clearing
        /// the paused flag, while mrePauseEvent stays reset and the online handlers and plugins
        /// stay paused.
        /// </summary>
        public void Resume(bool bCheckNetworkConfig = true, bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... BEGIN ", LogActionStatus.Info, LogActionType.General);
            try
            {
                bool bCSEEnabled = this.oSettings._DalvoniaCESConfig.CESEnabled;
                bBackupManagerSoftAbortedStatus = false;
                if (!bCSEEnabled)
                     bBackupManagerResumed = true;
                
                if (this.oFilesPopulator != null && this.oFilesPopulator.MrePauseEvent != null)
                    this.oFilesPopulator.MrePauseEvent.Set();

                if (true == bCheckNetworkConfig && bHandleNetworkConnection(true)) //return to wait for network connection....
                {
                    bBackupManagerPaused = false;
                    return;
                }

               

                if (mrePauseEvent != null)
                    mrePauseEvent.Set();

                vResumeOnlineHandlers(bResumeFromCSE);

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... bCSEEnabled value :" + bCSEEnabled.ToString(), LogActionStatus.Info, LogActionType.General);

                // A resume triggered by CSE itself leaves the entry states of the backup list
                // unchanged.
                if (bCSEEnabled && !bResumeFromCSE)
                {
                    //mark all files as NP in the backuplist
                    if (m_backupList != null)
                    {
                        m_backupList.vUpdateListToNotProcessedState();
                    }
                }


                // Plugin resume failures are swallowed, so the paused flag, completion flags and
                // cache counters below are still reset.
                try
                {
                    if (_ICompressorBackupPlugin != null)
                        _ICompressorBackupPlugin.vResume();

                    if (_IHashGeneratorPlugin != null)
                        _IHashGeneratorPlugin.vResume();
                }
                catch
                {
                }

                bBackupManagerPaused = false;

                // Both completion flags are set, the check time restarts from now, and cache size
                // and count are zeroed before vGetChachCountAndSize runs, so that call starts from
                // empty totals.
                bDedupQueCompleteRecieved = true;
                bnewfolderCompleteRecieved = true;
                nLastCheckTime = DateTime.Now;
                lBackupCacheSize = 0;
                nBackupCacheFilesCount = 0;
                vGetChachCountAndSize();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not resume backup", ex);
            }
        }
        /// <summary>
        /// With CSE enabled the upload handler is neither resumed nor restarted. Otherwise, a
        /// CSE-triggered resume starts a new upload thread instead of resuming the existing
        /// handler. The dedup, rename, purge, remove and thumbnail handlers resume whenever they
        /// exist.
        /// </summary>
        public void vResumeOnlineHandlers(bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... BEGIN ", LogActionStatus.Info, LogActionType.General);

            bool bCSEEnabled = this.oSettings._DalvoniaCESConfig.CESEnabled;
             if (oUploadOnlineHandler != null && !bCSEEnabled)//To NOT resume upload if CSE manager
             {
                if(!bResumeFromCSE)
                    oUploadOnlineHandler.vResume();
                 else
                 {
                     CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ...... vResumeOnlineHandlers", LogActionStatus.Info, LogActionType.ReadFile);
                     vStartOnlineManagerUploadThread();
                 }
             }

             if (null != oCheckDeDupOnlineHandler)
                 oCheckDeDupOnlineHandler.vResume();

            if (null != oRenameOnlineHandler)
                oRenameOnlineHandler.vResume();

            if (null != oPurgeOnlineHandler)
                oPurgeOnlineHandler.vResume();

            if (null != oRemoveOnlineHandler)
                oRemoveOnlineHandler.vResume();

            if (null != oThumbsUploadOnlineHandler)
                oThumbsUploadOnlineHandler.vResume();

            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... END ", LogActionStatus.Info, LogActionType.General);
        }

        /// <summary>
        /// timerLockObject serializes this with ResetnewfolderThread and ResetOnlineThreads, so
        /// only one of these restarts runs at a time.
        /// </summary>
        public void ResetDedupThread()
        {
            CoreStaticMembers.ologger.LogToFile("Entering reset lock");

            lock (timerLockObject)
            {
                CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetDedupThread ", LogActionStatus.Info, LogActionType.General);
                CoreStaticMembers.ologger.LogToFile("STARTING CheckDeDup INSTANCE .... ResetOnlineThreads", LogActionStatus.Info, LogActionType.General);

                vStartOnlineManagerCheckDeDupThread();
                CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetDedupThread ", LogActionStatus.Info, LogActionType.General);
            }
        }

        public void ResetnewfolderThread()
        {
            CoreStaticMembers.ologger.LogToFile("Entering reset lock");

            lock (timerLockObject)
            {
                CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetnewfolderThread ", LogActionStatus.Info, LogActionType.General);
                CoreStaticMembers.ologger.LogToFile("STARTING newfolder INSTANCE .... ResetOnlineThreads", LogActionStatus.Info, LogActionType.General);

                vStartOnlineManagernewfolderThread();
                CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetnewfolderThread ", LogActionStatus.Info, LogActionType.General);
            }
        }
        /// <summary>
        /// Requests an immediate dedup check. If an upload handler exists, it waits half a second,
        /// aborts the handler and then its thread (ignoring any thread-abort failure), and starts a
        /// fresh upload thread, all under timerLockObject.
        /// </summary>
        public void ResetOnlineThreads()
        {
            CoreStaticMembers.ologger.LogToFile("Entering reset lock");

            lock (timerLockObject)
            {
                CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetOnlineThreads ", LogActionStatus.Info, LogActionType.General);
                bRunCheckDeDupNow = true;

                if (null != oUploadOnlineHandler)
                {
                    Thread.Sleep(500);
                    CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... ResetOnlineThreads", LogActionStatus.Info, LogActionType.General);
                    oUploadOnlineHandler.vAbrot();
                    CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... ResetOnlineThreads", LogActionStatus.Info, LogActionType.General);
                    
                    if (null != oUploadThread)
                    {
                        try
                        {
                            oUploadThread.Abort();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE .... ResetOnlineThreads", LogActionStatus.Info, LogActionType.General);
                    vStartOnlineManagerUploadThread();
                }
            }
            CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetOnlineThreads ", LogActionStatus.Info, LogActionType.General);
        }

        /// <summary>
        /// Reads the event name from settings and sets the existing named event. An empty name
        /// skips the call, and a failed OpenExisting or Set, for example when no such event exists,
        /// is ignored.
        /// </summary>
        public void AbortVSS()
        {
            string guid = (string)Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX", Settings.SettingsType.Unknown);
            if (!String.IsNullOrEmpty(guid))
            {
                try
                {
                    EventWaitHandle.OpenExisting(guid).Set();
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Writes the pending backup list to disk and logs an error when DumpToDisk reports
        /// failure. With no backup list it does nothing.
        /// </summary>
        public void DumpPendingFiles()
        {
            if (m_backupList != null && !m_backupList.DumpToDisk())
            {
                CoreStaticMembers.ologger.LogError("Failed dumping backup list to disk");
            }
        }
        #endregion
    }
}
