/*
 * Starts a backup run and reacts to file-system changes while it runs. Start wires the compressor
 * and hash-generator plugins, creates the folder watcher, and uses the scan type and last scan
 * time to decide whether the file populator scans. It then launches the background backup worker
 * and arms the UI, rename, delete and archive-upload timers. Watcher callbacks feed shared state:
 * deletes go to lstWatcherDeletedFiles and the backup list, renames go through
 * AddRenamedObjectToList into _lstWatcherRenamedFiles, and new folders or reconnected drives start
 * a SearchDir scan into m_backupList. bBackupCachelimitReached and vGetChachCountAndSize track the
 * local cache against size and count limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Timers;
using JalteTra;
using static Dalvonia.Scanner;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using Timer = System.Timers.Timer;
using System.Net.NetworkInformation;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Methods
        /// <summary>
        /// Prepares and launches one backup run; the order matters because the populator gate is
        /// closed before plugins and scanning are set up, and the background worker must be running
        /// before the timers that feed it are created. If the background worker fails to start, the
        /// method returns early. In that case the watcher timer, UI and online timers, counter
        /// resets and network subscription are all skipped.
        /// </summary>
        public void Start(ScanType scanType)
        {
            CoreStaticMembers.ologger.LogToFile("Start Backup");
            // Logs the full call stack so the log shows which code path triggered this run.
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
            CoreStaticMembers.ologger.LogToFile("Scan Type: " + scanType.ToString());

            //###### Icon Overly Part Logic
            if (Settings.GetInstance().EnableOverlay())
            {
                // A new shell notify handler is created on every Start when overlays are on; when
                // they are off, the shared reference is cleared so other code sees no handler.
                CoreStaticMembers.oShellNotifyHandler = new ShellNotifyHandler();
                CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20000;
                CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();
            }
            else
            {
                CoreStaticMembers.oShellNotifyHandler = null;
            }
            // Preventing population thread start before backup plugin thread
            oFilesPopulator.MrePopulaterStart.Reset();

            //###### Compressor Part Settings 
            _ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent;
            // The compressor's completion, progress and speed events each go to
            // compressor-specific handlers, while its error event is shared with the hash
            // generator below.
            _ICompressorBackupPlugin.FileProcessingCompletedEvent += _ICompressorBackupPlugin_FileProcessingCompletedEvent;
            _ICompressorBackupPlugin.ReportedProgressEvent += _ICompressorBackupPlugin_ReportedProgressEvent;
            _ICompressorBackupPlugin.ReportedSpeedEvent += _ICompressorBackupPlugin_ReportedSpeedEvent;

            // Settings are pushed from the XML document each run, so edits made to
            // xdoc_CompressorPluginSettings by vChangeBackupCacheDestination or
            // vResetCompressorBackupDestination take effect here too.
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            // Both plugins receive the same streaming-rules extension dictionary from the current
            // include handler, so the two stages classify files by the same rules.
            _ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

            //###### HashGenerator Part Settings 
            _IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent;
            // The hash generator reports errors through the compressor's error handler, but
            // completion, progress and speed go to its own handlers.
            _IHashGeneratorPlugin.FileProcessingCompletedEvent += _IHashGeneratorPlugin_FileProcessingCompletedEvent;
            _IHashGeneratorPlugin.ReportedProgressEvent += _IHashGeneratorPlugin_ReportedProgressEvent;
            _IHashGeneratorPlugin.ReportedSpeedEvent += _IHashGeneratorPlugin_ReportedSpeedEvent;

            _IHashGeneratorPlugin.bSetSettings(xdoc_HashGeneratorPluginSettings);
            _IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

            //###### File Watcher Part Settings

            bPopulationFinished = false;
            // A fresh watcher is built on every Start. Its change events are hooked only when the
            // watcher setting is enabled, but vStartWatcher is still called either way with the
            // data XML and auto-exclude XML paths.
            oWatcher = new DordeLix.DordeLix();
            if(Settings.GetInstance().EnableWatcher())
            {
                oWatcher.eventFileChanged += oWatcher_eventFileChanged;
                oWatcher.eventFolderChanged += oWatcher_eventFolderChanged;
                oWatcher.eventFileDeleted += oWatcher_eventFileDeleted;
                oWatcher.eventDriveConected += oWatcher_eventDriveConected;
            }
  
            //Edit WatchFolder Path Sample and AutoExclude Folder Path 
            oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);
            try
            {
                // Reads the cache file-count limit from the Pro settings; a value of zero or
                // below, or a value that fails to parse (for example "abc"), falls back to 10000.
                MaximumAllowedCacheCount = long.Parse((string)Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Pro));
                if (MaximumAllowedCacheCount <= 0)
                    MaximumAllowedCacheCount = 10000;
            }
            catch (Exception)
            {
                //incase of failure get it from code
                MaximumAllowedCacheCount = 10000;
            }

            // An existing backup list is kept across runs, and only the first Start creates one;
            // the scan-type branches below then load or wipe its dump data.
            if (m_backupList == null)
            {
                m_backupList = new BackupList();
            }
            
            try
            {
                // Failure to clean the cache folders is logged but does not stop the run.
                CleanCacheFolders();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", ex);
            }

            CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType.ToString());
            // Chooses how the file populator starts. Continue and Reset always scan,
            // ResetDontStart never scans, and None scans only on first run or when the full-scan
            // interval has passed. Every branch that skips the scan opens the populator gate,
            // marks population finished and raises MainScannerCompletedEvent itself.
            switch (scanType)
            {
                case ScanType.Continue:
                    // A failed load is only logged; the scan still starts, so the list is rebuilt
                    // by the populator.
                    if (!m_backupList.LoadFromDisk(-1))
                    {
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    }

                    oFilesPopulator.Start(true);
                    bScanningStarted = true;
                    vSendGenericUIProgress(LanreNor.BackupProgressState.ScanningStartedByBackupLastRun);
                    break;
                // Both reset types discard the saved dump data; only Reset rescans, while
                // ResetDontStart leaves the list empty and reports the scan as done.
                case ScanType.Reset:
                case ScanType.ResetDontStart:
                    m_backupList.DeleteDumpData();
                    if (scanType == ScanType.Reset)
                    {
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
                        vSendGenericUIProgress(LanreNor.BackupProgressState.ScanningStartedByBackupLastRun);
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("No scan will occur");
                        // Opening the gate here lets anything waiting on the populator proceed
                        // even though no scan runs.
                        oFilesPopulator.MrePopulaterStart.Set();
                        bScanningStarted = false;
                        //Mark population as finished so that source selection always goes on when ResetDontStart is used
                        bPopulationFinished = true;
                        // Raised directly because no scanner will run to raise it.
                        MainScannerCompletedEvent();
                    }
                    break;
                case ScanType.None:
                    // As with Continue, a failed load is logged and the run goes on.
                    if (!m_backupList.LoadFromDisk(-1))
                    {
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    }

                    CoreStaticMembers.ologger.LogToFile("Last success scan: " + Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
                    //Only if never happened
                    if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
                    {
                        // LastSuccessScan still at DateTime.MinValue means no scan has ever
                        // succeeded, so a full scan is forced.
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
						vSendGenericUIProgress(LanreNor.BackupProgressState.ScanningStartedByBackupLastRun);
                    }
                    else
                    {
                        bool forceScan = false;
                        if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                        {
                            CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                            // Elapsed time since the last successful scan in milliseconds,
                            // compared against FullScanInterval, which is given in minutes. For
                            // example, an interval of 1440 becomes 86,400,000 ms, so a last scan
                            // 25 hours ago forces a scan and one 23 hours ago does not.
                            double total = (DateTime.UtcNow - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;
                            double scanInterval = oSettings._Configurations.FullScanInterval * 60 * 1000;
               
                            CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + total);
                            CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + scanInterval);
                            //First condition is normal, second should never happen since we always save the scan time in UTC but put it anyway.
                            if (total > scanInterval || total <= 0)
                            {
                                CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                               
                                oFilesPopulator.Start(true);
                                bScanningStarted = true;
                                vSendGenericUIProgress(LanreNor.BackupProgressState.ScanningStartedByBackupLastRun);
                                forceScan = true;
                            }
                        }

                        // Reached when interval checking is off or the interval has not yet
                        // elapsed; the run then proceeds without scanning, with the same
                        // bookkeeping as ResetDontStart.
                        if (!forceScan)
                        {
                            CoreStaticMembers.ologger.LogToFile("No scan will occur");
                            oFilesPopulator.MrePopulaterStart.Set();
                            bScanningStarted = false;
                            bPopulationFinished = true;
                            MainScannerCompletedEvent();
                        }
                    }
                    break;
            }

            //####### All backup is running in the backgroundThred
            try
            {
                // If starting the worker throws, Start returns at once. In that case none of the
                // timers below are created, and the per-run counters are not reset.
                BackgroundBackup.RunWorkerAsync();
            }
            catch (Exception)
            {
                return;
            }


            // Called only after the background worker is running.
            StartWatcherTimer(true);

            // Any timer left from a previous Start is stopped and dropped before a new one-second
            // UI status timer replaces it.
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }

            oSendUIStatus = new System.Timers.Timer {Interval = 1000};
            oSendUIStatus.Elapsed += oSendUIStatus_Elapsed;
            oSendUIStatus.Enabled = true;
            // A new non-signalled event is created each run; bBackupCachelimitReached resets it
            // whenever the cache is full.
            eventCahcelimitReached = new ManualResetEvent(false);

            // The old rename timer is stopped and discarded so only one instance fires
            // oRenameTimer_Elapsed after this call.
            if (oOnlineRenameTimer != null)
            {
                try
                {
                    oOnlineRenameTimer.Stop();
                    oOnlineRenameTimer = null;
                }
                catch (Exception)
                { }
            }
            
            // The rename timer fires every 30 seconds to process entries gathered in
            // _lstWatcherRenamedFiles.
            oOnlineRenameTimer = new Timer();
            // 30 seconds
            oOnlineRenameTimer.Interval = 30000;
            oOnlineRenameTimer.Elapsed += oRenameTimer_Elapsed;
            oOnlineRenameTimer.Enabled = true;

            // Same replacement pattern as the rename timer, for the delete timer.
            if (oOnlineDeleteTimer != null)
            {
                try
                {
                    oOnlineDeleteTimer.Stop();
                    oOnlineDeleteTimer = null;

                }
                catch (Exception)
                { }
            }

            // The delete timer fires every 5 seconds to process items queued by
            // oWatcher_eventFileDeleted.
            oOnlineDeleteTimer = new System.Timers.Timer();
            // 5 seconds
            oOnlineDeleteTimer.Interval = 5 * 1000;
            oOnlineDeleteTimer.Elapsed += oDeleteTimer_Elapsed;
            oOnlineDeleteTimer.Enabled = true;

            int iArchiveUploadCheckMins = 60; //Default Value
            try
            {
                // The setting is in minutes; any value that fails to convert falls back to 60.
                iArchiveUploadCheckMins =
                    System.Convert.ToInt32(
                        Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins", Settings.SettingsType.Pro));
            }
            catch (Exception)
            {
                iArchiveUploadCheckMins = 60;
            }

            CheckUploadArchiveTimer = new System.Timers.Timer();
            // Converts minutes to milliseconds: the default 60 gives 3,600,000 ms, so the archive
            // upload check runs once an hour.
            CheckUploadArchiveTimer.Interval = iArchiveUploadCheckMins * 60 * 1000;
            CheckUploadArchiveTimer.Elapsed += OnCheckUploadArchive;
            CheckUploadArchiveTimer.Enabled = true;


            nConsumedFilesCount = 0;
            nUploadedCountPerBackupRun = 0;
            // Releases nMaxEntriesSize - 1 slots on the de-dup temp semaphore at the start of each
            // run.
            oDeDupTempLimitSemaphore.Release(nMaxEntriesSize - 1);
            if (oSettings._Configurations.EnableBackupInterval)
            {
                // The next backup time is the last finish time plus the interval in milliseconds.
                // If that moment is already past, it is counted from now instead. For example, a
                // finish at 10:00 with 3,600,000 ms gives 11:00, but if it is already 12:15, the
                // next time becomes 13:15.
                dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                if (DateTime.Now > dtiNextBackupTime)
                {
                    dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                }
            }

            // Per-run state is cleared so skipped files and abort flags from an earlier run do not
            // carry over.
            DicSkippedFiles.Clear();
            bBackupManagerAbortedStatus = false;
            bBackupManagerSoftAbortedStatus = false;
            bBackupManagerAborted = false;
            nLastCheckTime = DateTime.Now;
            // The size counter is zeroed here and vGetChachCountAndSize refills only the file
            // count, so the cache size restarts from zero for this run.
            lBackupCacheSize = 0;
            nBackupCacheFilesCount = 0;
            vGetChachCountAndSize();

            try
            {
                // A failed network-change subscription is logged but does not stop the backup.
                NetworkChange.NetworkAddressChanged += NetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
            }
        }

        /// <summary>
        /// Handles Device change for removable media
        /// </summary>
        /// <param name="m"></param>
        public void vHandleDeviceChange(ref System.Windows.Forms.Message m)
        {
            // Forwards the Windows device-change message to the watcher; before the first Start
            // there is no watcher and the message is ignored.
            if (oWatcher != null)
            {
                oWatcher.vHandleDriveChange(ref m);
            }
        }

        /// <summary>
        /// Points the compressor output back at the configured backup cache directory, reapplies
        /// the plugin settings and reloads global settings; any failure is swallowed, leaving the
        /// previous destination in place.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            try
            {
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText =
                    oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Switches compressor output between the local backup cache and the CES drive, and sets
        /// the encryption flag and password to match.
        /// </summary>
        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
            string cesDestinationFolder = string.Empty;
            if (bIsCESDestination)
            {
                Settings settings = Settings.GetInstance();
                string productName = settings._brandingVars.IsBranded ? settings._brandingVars.ProductName : "Dalvonia";
                // The CES folder is the CES drive plus the product name, followed by the HDGUID
                // folder. For example, a CESDrive of "E:" on an unbranded install gives
                // E:\Dalvonia\<HDGUID>.
                cesDestinationFolder = Path.Combine(oSettings._DalvoniaCESConfig.CESDrive + "\\" + productName, CoreStaticMembers.oCSHandler.HDGUID);
                CoreStaticMembers.ologger.LogToFile("BackupManager... vResetCompressorBackupDestination ... CESDrive : " + oSettings._DalvoniaCESConfig.CESDrive, LogActionStatus.Success, LogActionType.Info);
                try
                {
                    // Errors creating the folder are swallowed, so the destination is set even if
                    // the folder could not be made.
                    Directory.CreateDirectory(cesDestinationFolder);
                }
                catch (Exception)
                { }
            }
            string cesPassword = oSettings._DalvoniaCESConfig.CESPass;

            string passwordToUse = string.Empty;
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText =
                bIsCESDestination ? cesDestinationFolder : oSettings._DalvoniaPaths.BackupCacheDirectory;
            // The encryption flag follows only the online encryption password being set, even when
            // the CES destination is chosen.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText =
                oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
            // A CES destination uses the CES password. Otherwise the online encryption password is
            // used, or an empty string when none is set.
            if (bIsCESDestination)
            {
                passwordToUse = cesPassword;
            }
            else
            {
                if (oSettings._OnlineSettings.EncryptionPassword == null)
                {
                    passwordToUse = string.Empty;
                }
                else
                {
                    passwordToUse = oSettings._OnlineSettings.EncryptionPassword;
                }
            }

            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText =
                passwordToUse;

            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            // The same password is copied to the CS handler, keeping file encryption in step with
            // the compressor settings.
            CoreStaticMembers.oCSHandler.FilesEncryptionPWD = passwordToUse;
        }

        private bool bCheckForAbortStatus()
        {
            if (bBackupManagerAborted)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", LogActionStatus.Success, LogActionType.Info);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether the local cache is full. When CES is enabled it always returns false.
        /// When bWaitforMinute is true and the last check was at most 30 seconds ago, it also
        /// returns false without checking. Any exception returns false.
        /// </summary>
        private bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            try
            {
                if(oSettings._DalvoniaCESConfig.CESEnabled)
                {
                    return false;
                }
                if (bWaitforMinute && (DateTime.Now - nLastCheckTime) <= new TimeSpan(0, 0, 30))
                {
                    return false;
                }
                nLastCheckTime = DateTime.Now;

                long BackupCacheMax = 0;
                // Free space is measured on the drive that holds the backup cache folder.
                long DiskFreeSpace = new DriveInfo(Path.GetPathRoot(CoreStaticMembers.oSettings.BackupCacheFolderPath)).AvailableFreeSpace;

                // The cache may use at most 43 GiB, or half the free space when less is free. For
                // example, 100 GiB free gives a 43 GiB cap, while 20 GiB free gives 10 GiB.
                if (DiskFreeSpace > 43L * 1024 * 1024 * 1024)
                {
                    BackupCacheMax = 43L * 1024 * 1024 * 1024;
                }
                else
                {
                    BackupCacheMax = DiskFreeSpace / 2;
                }

                if (lBackupCacheSize >= BackupCacheMax || nBackupCacheFilesCount >= MaximumAllowedCacheCount)
                {
                    CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount, LogActionStatus.Fail, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize, LogActionStatus.Fail, LogActionType.Info);
                    // Puts the cache-limit event into the non-signalled state, so threads that
                    // wait on it block until it is set again.
                    eventCahcelimitReached.Reset();

                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the number of files directly in the cache folder to nBackupCacheFilesCount.
        /// Subfolders are not searched, files with the exact ".gsxml" extension are skipped, and
        /// the size counter is left untouched. On error the count stays at whatever was reached.
        /// </summary>
        private void vGetChachCountAndSize()
        {
            try
            {
                DirectoryInfo DI = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath);
                FileInfo[] files = DI.GetFiles();

                foreach (var FI in files)
                {
                    if (FI.Extension != ".gsxml")
                    {
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }
            }
            catch
            {
                ;
            }
        }
        #region Watcher
        /// <summary>
        /// Handles a delete reported by the watcher. It ignores drive roots, items under the job
        /// folder and paths that still exist. Otherwise it removes the entry from the backup list,
        /// then queues a DeletedFile record either from the versioning manager or, for tracked
        /// files and folders, after removing their versioning records.
        /// </summary>
        private void oWatcher_eventFileDeleted(LanreNor.DeleteChangeEvent oFileDeleteEventParam)
        {
            CoreStaticMembers.ologger.LogToFile("Deleted File Event From Watcher : " + oFileDeleteEventParam.Path, LogActionStatus.Fail, LogActionType.Info);

            bool bSkipDeleteEvent = false;

            //skip delete events on drive roots
            try 
            {
                // A DirectoryInfo with no parent is a drive root such as C:\, and deletes there
                // are ignored. If the path cannot be parsed, the event is processed normally.
                DirectoryInfo di = new DirectoryInfo(oFileDeleteEventParam.Path.FullName);
                if (di.Parent == null)
                {
                    bSkipDeleteEvent = true;
                }
            }
            catch (Exception)
            {
               
            }
            if (bSkipDeleteEvent)
            {
                CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName, LogActionStatus.Fail, LogActionType.Info);
                return;
            }
                

            try
            {
                //check if the rename or delete event if for the zoolzjob sources
                if (String.Compare(LanreNor.PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0,
                                   oFileDeleteEventParam.Path.FullName, 0,
                                   Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                    return;

                // If the path still exists, the event is ignored, so a delete immediately followed
                // by a recreate is not queued.
                if (File.Exists(oFileDeleteEventParam.Path.FullName) ||
                    Directory.Exists(oFileDeleteEventParam.Path.FullName))
                    return;

                // Blocks until the backup list signals that bulk processing is not running before
                // the entry is removed.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(oFileDeleteEventParam.Path);

                // A non-null result means the versioning manager recognised the deleted item; it
                // is queued unless its extension is in the rename/delete exclusion set.
                DeletedFile oDeletedFile = CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName, false);
                if (oDeletedFile != null)
                {
                    // The extension is the text after the last dot in the full path, lower-cased
                    // and trimmed before the lookup.
                    int nSepIndex = oFileDeleteEventParam.Path.FullName.LastIndexOf('.');
                    if (nSepIndex != -1)
                    {
                        string sExtension = oFileDeleteEventParam.Path.FullName.Substring(nSepIndex + 1);
                        if (_rename_delete_excludedExtensions.Contains(sExtension.ToLower().Trim()))
                        {
                            CoreStaticMembers.ologger.LogToFile("DELETE::Extension is excluded: " + oFileDeleteEventParam.Path.FullName);
                            return;
                        }
                    }
                    lstWatcherDeletedFiles.Add(oDeletedFile);
                }
                else
                {
                    List<String> lstSearchFolder = new List<string>();
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        ulong nHashCode = Platform.ComputeHashEx(oFileDeleteEventParam.Path.FullName);
                        // A path whose hash is in the cached DB records is treated as a single
                        // known file; otherwise it is treated as a folder and its child items are
                        // looked up through HandleDeletedFolderItems.
                        if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(nHashCode))
                        {
                            int nSepIndex = oFileDeleteEventParam.Path.FullName.LastIndexOf('.');
                            if (nSepIndex != -1)
                            {
                                string sExtension = oFileDeleteEventParam.Path.FullName.Substring(nSepIndex + 1);
                                if (_rename_delete_excludedExtensions.Contains(sExtension.ToLower().Trim()))
                                {
                                    CoreStaticMembers.ologger.LogToFile("DELETE::Extension is excluded: " + oFileDeleteEventParam.Path.FullName);
                                    return;
                                }
                            }
                            lstSearchFolder.Add(oFileDeleteEventParam.Path.FullName);
                            CoreStaticMembers.ologger.LogToFile(
                           "Add file to Deleted items  : " + oFileDeleteEventParam.Path.FullName +
                           "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName,
                           LogActionStatus.Fail, LogActionType.Info);
                        }
                        else
                        {
							CoreStaticMembers.ologger.LogToFile("Adding folder to delted list: " + oFileDeleteEventParam.Path.FullName);
							oDeletedFile = null;
	
							 oDeletedFile = CoreStaticMembers.oVersioningManager.HandleDeletedFolderItems(oFileDeleteEventParam.Path.FullName, false);
							 if (oDeletedFile != null)
							 	lstWatcherDeletedFiles.Add(oDeletedFile);
						    lstSearchFolder.Add(oFileDeleteEventParam.Path.FullName);
						    CoreStaticMembers.ologger.LogToFile("Deleted items count: " + lstWatcherDeletedFiles.Count);
                        }
                    }

                    // For both the file and the folder case, the versioning records are removed in
                    // one call. A placeholder DeletedFile is then queued, keyed by the hash of the
                    // network-fixed path, with zeroed sizes and an empty name.
                    if (lstSearchFolder.Count > 0)
                    {
                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstSearchFolder);

                        String sDeletedFileHashCode = Platform.ComputeHashEx(FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();

                        lstWatcherDeletedFiles.Add(new DeletedFile(sDeletedFileHashCode, sDeletedFileHashCode, 0, 0, "", 0, 0,0));
                    }
                }
            }
            catch (Exception exe)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + exe.Message,
                                 LogActionStatus.Fail, LogActionType.Error);
                return;
            }

        }

        /// <summary>
        /// When a drive connects, every search directory whose root matches the connected drive
        /// (case-insensitive) is rescanned into m_backupList with freshly built scan options.
        /// </summary>
        private void oWatcher_eventDriveConected(LanreNor.FolderChangeEvent oChangeEventParam)
        {
            try
            {
                List<string> lstSearchPath = new List<string>();

                foreach (String sPath in m_searchDirectories.Keys)
                {

                    String Root = Directory.GetDirectoryRoot(sPath);
                    if (Root.ToLower() == oChangeEventParam.OldPath.ToString().ToLower())
                    {
                        lstSearchPath.Add(sPath);
                    }
                }

                Scanner.ScanOptions oScanOption = new Scanner.ScanOptions();
                oScanOption.CreateExcludedPathsList();
                oScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                oScanOption.m_Invariant = Settings.GetInstance().IsIntelli();
                oScanOption.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                foreach (String sSearchPath in lstSearchPath)
                {
                    (new SearchDir(sSearchPath, m_backupList) { oScanOption = oScanOption }).StartSearching(false);
                }
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventDriveConected ..... Exception  " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
            }
        }

        /// <summary>
        /// Records a rename in _lstWatcherRenamedFiles, keyed by the hash of the current new path,
        /// under a lock on that dictionary. Chained renames merge into one entry: A→B and then B→C
        /// finds the entry under hash(B), sets its new path to C, keeps A as the old path, counts
        /// two hits and re-keys it under hash(C).
        /// </summary>
        private void AddRenamedObjectToList(string newPath, string oldPath, bool isFolder = false)
        {
            lock (_lstWatcherRenamedFiles)
            {
                if (isFolder)
                {
                    // Folders get a trailing backslash on both paths, so prefix matches against
                    // children below cannot hit sibling names that only share a prefix.
                    newPath = LanreNor.PathHelper.AddBS(newPath);
                    oldPath = LanreNor.PathHelper.AddBS(oldPath);
                }

                CoreStaticMembers.ologger.LogToFile("Adding renamed path to list: " + oldPath + " new path: " + newPath);
                ulong nHashOld = Platform.ComputeHashEx(oldPath);
                ulong nHashNew = Platform.ComputeHashEx(newPath);

                RenameObject oRenameObject = null;
                if (_lstWatcherRenamedFiles.TryGetValue(nHashOld, out oRenameObject))
                {
                    CoreStaticMembers.ologger.LogToFile("Old path found, updating entry");
                    oRenameObject.lastRenameTime = DateTime.Now;
                    oRenameObject.renamedPath.sNewFilePath = newPath;
                    ++oRenameObject.HitsDetected;

                    CoreStaticMembers.ologger.LogToFile("Rename object updated#### Old path: " + oRenameObject.renamedPath.sOldFilePath + " new path: " + oRenameObject.renamedPath.sNewFilePath);

                    //remove previous key and add it again with the hashcode of the new path
                    _lstWatcherRenamedFiles.Remove(nHashOld);
                    // The entry must be re-keyed because later lookups hash the newest path;
                    // leaving it under the old hash would stop the next rename in the chain from
                    // being found.
                    _lstWatcherRenamedFiles[nHashNew] = oRenameObject;
                }
                else
                {
                    oRenameObject = new RenameObject();
                    oRenameObject.renamedPath = new RenamedPath();
                    oRenameObject.renamedPath.sNewFilePath = newPath;
                    oRenameObject.renamedPath.sOldFilePath = oldPath;
                    oRenameObject.lastRenameTime =
                        oRenameObject.firstRenameTime =
                        DateTime.UtcNow;
                    oRenameObject.renamedPath.RenameTime = oRenameObject.firstRenameTime;
                    oRenameObject.HitsDetected = 1;

                    //Keep the lookup on the NEW path
                    _lstWatcherRenamedFiles[nHashNew] = oRenameObject;
                    CoreStaticMembers.ologger.LogToFile("Rename object added#### Old path: " + oRenameObject.renamedPath.sOldFilePath + " new path: " + oRenameObject.renamedPath.sNewFilePath);

                }

                

                //Handle children
                if (isFolder)
                {

                    // For a folder rename, any pending entry whose new path lies under the old
                    // folder path is moved to the new folder. For example, with oldPath C:\Docs\
                    // and newPath C:\Papers\, an entry for C:\Docs\x.txt becomes C:\Papers\x.txt
                    // and is re-keyed by that hash.
                    Dictionary<ulong, RenameObject> oAdditionalEntries = new Dictionary<ulong,RenameObject>();
                    foreach (KeyValuePair<ulong, RenameObject> oPair in _lstWatcherRenamedFiles)
                    {
                        string oNewPath = oPair.Value.renamedPath.sNewFilePath;
                        //Its not our case if its equal or if its shorter or if its not the same path
                        if (String.Compare(oNewPath, 0, oldPath, 0, oldPath.Length, true) == 0 && oNewPath.Length != oldPath.Length)
                        {
                            RenameObject oRenameObj = oPair.Value;
                            oRenameObj.renamedPath.sNewFilePath = oRenameObj.renamedPath.sNewFilePath.Replace(oldPath, newPath);
                            oRenameObj.renamedPath.sOldFilePath = oRenameObj.renamedPath.sOldFilePath.Replace(oldPath, newPath);
                            oRenameObj.lastRenameTime = DateTime.UtcNow;
                            // Children get a first-rename time 10 ms after now, so they sort after
                            // the parent folder's own entry.
                            oRenameObj.firstRenameTime = DateTime.UtcNow.AddMilliseconds(10);

                            //Update in a secondary dictionary, since we are iterating now
                            oAdditionalEntries[oPair.Key] = oRenameObj;
                        }
                    }
                    
                    // Re-keying happens in a second pass because changing a Dictionary while
                    // enumerating it throws InvalidOperationException.
                    foreach(KeyValuePair<ulong, RenameObject> oPair in oAdditionalEntries)
                    {
                        RenameObject oRenameObj = oPair.Value;
                        ulong nHashCode = Platform.ComputeHashEx(oRenameObj.renamedPath.sNewFilePath);
                        _lstWatcherRenamedFiles.Remove(oPair.Key);
                        _lstWatcherRenamedFiles[nHashCode] = oRenameObj;
                        CoreStaticMembers.ologger.LogToFile("child object updated#### Old path: " + oRenameObj.renamedPath.sOldFilePath + " new path: " + oRenameObj.renamedPath.sNewFilePath);
                    }

                    oAdditionalEntries.Clear();
                }
            }
        }

        /// <summary>
        /// Handles folder events. A rename is recorded and applied to the backup list and icon
        /// overlays. An add starts a scan of the new folder unless it lies under the job folder or
        /// is excluded.
        /// </summary>
        private void oWatcher_eventFolderChanged(LanreNor.FolderChangeEvent oChangeEventParam)
        {
           
            if (oChangeEventParam.Event == LanreNor.EventChangeType.EventRenamed)
            {
                CoreStaticMembers.ologger.LogToFile("Folder rename event received by backup manager");
                //check if the rename event if for the zoolzjob sources
                if (String.Compare(LanreNor.PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0,
                                   LanreNor.PathHelper.AddBS(oChangeEventParam.OldPath.FullName), 0,
                                   Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                    return;

                RenamedPath currRenamedPath = new RenamedPath();
                currRenamedPath.sNewFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.NewPath.FullName);
                currRenamedPath.sOldFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.OldPath.FullName);

                // The rename is recorded before the backup list is updated, so the rename timer
                // sees it even if the list has no entry for the old path.
                AddRenamedObjectToList(currRenamedPath.sNewFilePath, currRenamedPath.sOldFilePath, true);

                // Only folders already present in the backup list get their path updated and
                // marked NotBackedUp.
                if (m_backupList.GetEntry(currRenamedPath.sOldFilePath, true) != null)
                { 
                    m_backupList.UpateEntryPath(currRenamedPath.sNewFilePath,currRenamedPath.sOldFilePath, PendingReason.NotBackedUp,true);
                }

                try
                {
                    List<string> excludedPaths = new List<string>(); ;
                    if (Settings.GetInstance().EnableOverlay())
                    {
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName,
                                                                                 IconOverLyStatus.OLS_FOLDER_INCLOUD);
                            // Marks the renamed folder as in the cloud. The overlay handler fills
                            // excludedPaths with paths under the new folder, and each of those is
                            // then given the old folder's entry and icon state.
                            CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(oChangeEventParam.NewPath.FullName, ref excludedPaths);
                        }
                    }
                    else
                    {
                        CoreStaticMembers.oIconOverlayhandler = null;
                    }

                    foreach (String sPath in excludedPaths)
                    {
                        // The old path is rebuilt by cutting the new folder path and one separator
                        // from the child path, then joining the remainder to the old folder. For
                        // example, with new folder C:\B, a child C:\B\sub\f.txt gives sub\f.txt,
                        // which becomes C:\A\sub\f.txt under old folder C:\A.
                        string sOldPath = Path.Combine(oChangeEventParam.OldPath.FullName,sPath.Remove(sPath.IndexOf(oChangeEventParam.NewPath.FullName), oChangeEventParam.NewPath.FullName.Length + 1));

                        m_backupList.UpateEntryPath(sPath, sOldPath, PendingReason.NotBackedUp, true);
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            // The child keeps the overlay icon state recorded for its old path.
                            IconOverLyStatus nFileState = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(sOldPath);
                            CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + nFileState.ToString(),LogActionStatus.Fail, LogActionType.Info);
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sPath, nFileState);
                        }

                    }
                   
                }
                catch(Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventDriveConected .....  Exception ::: " + ex.Message, LogActionStatus.Fail, LogActionType.Info);
                }
            }
            else if (oChangeEventParam.Event == LanreNor.EventChangeType.EventAdd)
            {
                // For add events, OldPath holds the added folder; additions under the job folder
                // are ignored.
                if (String.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0,
                                   oChangeEventParam.OldPath.FullName, 0,
                                   Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                    return;

                Scanner.ScanOptions oScanOption = new Scanner.ScanOptions();
                oScanOption.CreateExcludedPathsList();
                oScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                oScanOption.m_Invariant = Settings.GetInstance().IsIntelli();
                oScanOption.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                //the new folder itself, as the scan checks each folder it enters (all below an excluded folder)
                if (oScanOption.IsPathExcluded(oChangeEventParam.OldPath.FullName, Scanner.ExcludeRule.EXCLUDE_FOLDER, false))
                    return;
                (new SearchDir(oChangeEventParam.OldPath.ToString(), m_backupList) { oScanOption = oScanOption }).StartSearching(false);
            }
        }
        #endregion
        #endregion



    }
}
