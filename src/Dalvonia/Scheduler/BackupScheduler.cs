/*
 * Coordinates a file-backup manager and a SQL-backup manager. It builds each one on a worker
 * thread, relays their events to its own public events, and drives repeated runs with a timer.
 * Nearly every public method forwards to the BackupManager, BackupList or DataXMLHandler that
 * InitializeAndStartBackup creates, so that method must run first. The static
 * eventBackupInitilaized is signalled when setup ends, whether it succeeded or failed, and it then
 * works as a gate for pausing and for run-now requests. Once the manager reports its main scan
 * finished, a second timer reloads the include rules and restarts the watcher, and removal
 * requests clear the pending list, versioning database, hybrid copies and shell overlays together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;

using Dalvonia.DataXMlHandler;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

using JalteTra;
using System.IO;

using LanreNor;
using Dalvonia.SQLBackupManager;
using Dalvonia.Versioning;
using Dalvonia.HybridBackup;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// Holds at most one BackupManager and one SQLBackupManager at a time; starting either again
    /// stops the previous instance before building a replacement.
    /// </summary>
    public class BackupScheduler
    {
        public delegate void SendMessage(string sMessage);

        /// <summary>
        /// Both locks are static, so every scheduler instance shares them. _backupThreadLock is
        /// held while InitializeAndStartBackup tears down and creates the worker thread, and also
        /// by IsBackupInitialized. It is not held while the worker itself runs.
        /// </summary>
        private static readonly object _backupThreadLock = new object();
        /// <summary>
        /// Guards creation of the SQL worker thread in InitializeAndStartSQLBackup and the read in
        /// IsSQLBackupInitialized, in the same way as the file-backup lock above.
        /// </summary>
        private static readonly object _sqlBackupThreadLock = new object();

        /// <summary>
        /// Written only by the scheduler tick. A tick that finds the previous run still busy sets
        /// it to true. A tick that finds the run finished, soft-aborted or first-scheduled sets it
        /// to false.
        /// </summary>
        private bool m_bIsBackupRunning;
        /// <summary>
        /// Lets the first scheduler tick start a run even though the manager has not reported
        /// finishing. It is cleared by that tick and by vRunBackupNow, and copied into each new
        /// manager.
        /// </summary>
        private bool bIsFirstSchedule = true;
        /// <summary>
        /// Delay in milliseconds before the next scheduler tick; 300000 is 5 * 60 * 1000.
        /// </summary>
        private double dTimerInterval = 300000;//5 min                             
        private DataXMLHandler m_currentIncludeHandler;
        private Dalvonia.BackupManager.BackupManager m_currentBM;
        private Dalvonia.SQLBackupManager.SQLBackupManager m_sqlCurrentBM;
        private BackupList m_backupList;
        /// <summary>
        /// Configured spacing between interval runs, in milliseconds. When interval scheduling is
        /// enabled it is replaced with BackupInterval * 60 * 1000, so 30 minutes becomes 1,800,000.
        /// </summary>
        private double dSettingsInterval = 300000; //5 min
        private CPUModesHandler oCPUModesHandler;
        private System.Timers.Timer oSchedulerTimer;
        private Settings oSettings;
        /// <summary>
        /// Static, so each new BackupScheduler replaces it. As an AutoResetEvent, every successful
        /// WaitOne consumes the signal, and PauseCurrentBackup and vRunBackupNow set it again when
        /// they finish. That makes those two methods wait for each other and for initialization to
        /// complete.
        /// </summary>
        public static AutoResetEvent eventBackupInitilaized;
        private System.Timers.Timer oManualWatchTimer;
        /// <summary>
        /// True only while the init worker loads the versioning database. During that window
        /// GetBackupManagerStatus reports Scanning, and IsBackupInitialized can report true once a
        /// manager instance exists.
        /// </summary>
        private bool bLoadingDBStarted = false;
        private Thread _backupThread;
        private Thread _sqlBackupThread;

        /// <summary>
        /// Signalled by the init worker once the compressor and hash-generator settings documents
        /// are attached to the new manager. StopCurrentBackup resets it unless the stop is an error
        /// abort.
        /// </summary>
        public AutoResetEvent eventCompressorSettingsLoaded = new AutoResetEvent(false);
        /// <summary>
        /// Serializes OnDBLoadCount, which the versioning manager can raise repeatedly while it
        /// loads.
        /// </summary>
        private readonly object _countLock=new object();
        public event SendMessage SendMessageEvent;
        
        /// <summary>
        /// Outward events fed by the relay handlers further down. Completion and error events from
        /// both managers reach _actionComplete and _actionError. File-manager status goes to
        /// _SendUIStatus, SQL status to _SendSQLUIStatus, and progress from both managers passes
        /// through the priority filter before reaching _SendBackupProgress.
        /// </summary>
        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        public event LanreNor.SharedEvents.ActionProgressDelegate _actionProgress;
        public event LanreNor.SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event LanreNor.SharedEvents.BackupManagerSendUIStatusDelegate _SendSQLUIStatus;
        public event LanreNor.SharedEvents.BackupProgressDelegate _SendBackupProgress;
        public event LanreNor.SharedEvents.UserFlagsUpdate _UserFlagsUpdated;
        public event LanreNor.SharedEvents.DeletedFilesFromWebRecieved _DeletedFilesFromWebRecievedEvent;
        public event LanreNor.SharedEvents.CheckCacheDelegate CheckCache;

        /// <summary>
        /// Cleared at the start of every InitializeAndStartBackup call and set by its worker only
        /// after the manager has started and CPU listeners are running.
        /// </summary>
        public bool BackupInitialized = false;
        /// <summary>
        /// Set just after the Paused check in InitializeAndStartBackup and cleared in the worker's
        /// finally block; it is read without a lock.
        /// </summary>
        public bool BackupInitializationInProgress = false;

        /// <summary>
        /// Set after SQLBackupManager.Initialize succeeds and StartSQLBkp is called; set back to
        /// false when the SQL worker catches an exception.
        /// </summary>
        public bool SQLBackupInitialized = false;
        public bool SQLBackupInitializationInProgress = false;
        /// <summary>
        /// The progress state the filter treats as most important.
        /// m_currentBM_BackupManagerProgressEvent recomputes it from settings on every event, so
        /// this initial value only matters before the first event.
        /// </summary>
        private BackupProgressState enumTopPrirotyState = BackupProgressState.VersioningEntriesRecover;
        private BackupProgressState enumLastState;
        private BackupProgressState enumSecondaryPrirotyState;
        /// <summary>
        /// While true, the progress filter lets through events outside the top and secondary
        /// states. It is cleared whenever a prioritized event is shown, and set again after five
        /// seconds without top-priority progress.
        /// </summary>
        private bool bForceShowPreparing=true;
        /// <summary>
        /// Default DateTime values are DateTime.MinValue, so the first five-second comparisons
        /// against these timestamps always pass.
        /// </summary>
        private DateTime dtLastTopPriorotyProgress = new DateTime();
        private DateTime dtLastSecondaryPriorityProgress = new DateTime();
        private DateTime dtLastDBBackupProgress = new DateTime();
        /// <summary>
        /// Loads the settings singleton and its features XML, then replaces the static
        /// initialization gate with an unsignalled event. It also creates the scheduler timer with
        /// no handler attached; vStartScheduler sets its interval and handler later.
        /// </summary>
        public BackupScheduler()
        {
            oSettings = Settings.GetInstance();
            oSettings.LoadFeaturesXML();
            
            eventBackupInitilaized = new AutoResetEvent(false);
            m_bIsBackupRunning = false;
            if (oSchedulerTimer != null)
            {
                oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }

            oSchedulerTimer = new System.Timers.Timer();
        }

        /// <summary>
        /// When the instance is finalized, the scheduler timer is disabled so it raises no further
        /// ticks.
        /// </summary>
        ~BackupScheduler()
        {
            if (oSchedulerTimer != null)
            {
                oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }
        }
        /// <summary>
        /// Converts FullScanInterval from minutes to milliseconds; 60 gives 60 * 60 * 1000 =
        /// 3,600,000. The timer is created disabled, and m_currentBM_MainScannerCompletedEvent
        /// enables it after the manager's main scan completes.
        /// </summary>
        public void vInitializeManualWatcher()
        {
            double interval = (Double)(oSettings._Configurations.FullScanInterval) * 60 * 1000;
            CoreStaticMembers.ologger.LogToFile("BackupScheduler ---- vINitializeManualWatcher ---- ManualWatcher Interval in MilliSeconds = " + interval);

            CoreStaticMembers.ologger.LogToFile("Manual Watcher Interval: " + interval);            
            // Any earlier watch timer is stopped and dropped before the new one is created, so
            // only the new timer drives rescans.
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Stop();
                oManualWatchTimer = null;
            }
            oManualWatchTimer = new System.Timers.Timer(interval);
            oManualWatchTimer.Elapsed += new ElapsedEventHandler(oManualWatchTimer_Elapsed);
            CoreStaticMembers.ologger.LogToFile("Manual watcher timer created, not started");
        }
        
        /// <summary>
        /// Disables and disposes the watch timer. Calling it when no timer exists does nothing, and
        /// it can be called again safely.
        /// </summary>
        public void vStopManualWatcher()
        
        {
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Enabled = false;
                oManualWatchTimer.Dispose();
                oManualWatchTimer = null;
            }
        
        }
        /// <summary>
        /// Runs on a thread-pool thread, so the culture is set to the invariant culture, which is
        /// what an empty name selects, before any formatting happens. vStartManualWatcherNow
        /// disables the timer, and FullScanInterval is then read again so a changed setting applies
        /// the next time the timer is enabled.
        /// </summary>
        void oManualWatchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {            
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            vStartManualWatcherNow();

            double interval = (Double)(oSettings._Configurations.FullScanInterval) * 60 * 1000;
            oManualWatchTimer.Interval = interval;
        }
        /// <summary>
        /// A no-op before InitializeAndStartBackup has created the manager.
        /// </summary>
        public void ReloadColdStorageRules()
        {
            if (m_currentBM != null)
            {
                m_currentBM.ReloadColdStorageRules();
            }
        }

        /// <summary>
        /// Forwards straight to the manager, so it can only be used after InitializeAndStartBackup
        /// has created one.
        /// </summary>
        public void ReloadExtensionsList()
        {
            m_currentBM.ReloadExtensionsList();
        }
        /// <summary>
        /// Same precondition as ReloadExtensionsList: the manager must already exist.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            m_currentBM.vChangeBackupCacheDestination();
        }
        /// <summary>
        /// Only the destination flag is passed on, and nothing happens when no manager exists yet.
        /// </summary>
        public void vResetCompressorBackupDestination(bool bIsCSEDestination, CSEStatus enumCurrentStatus = CSEStatus.Stopped)
        {
            if (m_currentBM != null)
                m_currentBM.vResetCompressorBackupDestination(bIsCSEDestination);
        }
        /// <summary>
        /// Hands the manager a set of paths keyed to whether each one is a file or a directory
        /// item.
        /// </summary>
        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            m_currentBM.AddQueueItems(AddedItems);
        }
        /// <summary>
        /// A lighter reload than vStartManualWatcherNow. It re-reads only the auto-exclude and
        /// filter XML, plus OCR filters when that feature is enabled, without reparsing the data
        /// XML or merging rules. It then gives the manager the handler's current path collection.
        /// </summary>
        public void ReloadFilters()
        {
            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                m_currentIncludeHandler.ReadOCRFilters();
            m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;
        }

        public void RestartWatcher(bool bForceAddDrives = false)
        {
            m_currentBM.RestartWatcher(bForceAddDrives);
        }

        /// <summary>
        /// Rebuilds the pending list and rule handler from scratch, then passes both to the
        /// manager's own scanner restart. The old list's dump data is deleted first so no stale
        /// entries are reused. Rule building follows the same order as the init worker: parse,
        /// generate rules, read exclusions and OCR filters, merge, read extensions, then load
        /// special and stream rules.
        /// </summary>
        public void RestartScanner()
        {
            if (m_backupList != null)
            {
                m_backupList.DeleteDumpData();
                m_backupList = null;
            }

            m_backupList = new Dalvonia.BackupManager.BackupList();
            m_currentIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            m_currentIncludeHandler.ReparseDataXML();
            m_currentIncludeHandler.vGenerateRulesFromDataXMl();
            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                m_currentIncludeHandler.ReadOCRFilters();
            m_currentIncludeHandler.MergeRules();
            m_currentIncludeHandler.vReadExtenstionsFromDataXML();

            // When the rules file is missing, the bundled Rules.xml under RootDirectory is copied
            // to RulesXMLPath, overwriting any file there. This gives vFillSpecialRulesExtensions
            // a file to read.
            if (!File.Exists(CoreStaticMembers.oSettings.RulesXMLFilePath))
                File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
            m_currentIncludeHandler.vFillSpecialRulesExtensions(CoreStaticMembers.oSettings.RulesXMLFilePath);
            m_currentIncludeHandler.vLoadStreamRules();

            m_currentBM.RestartScanner(m_currentIncludeHandler, m_backupList);
        }

        /// <summary>
        /// Any exception, including a NullReferenceException before the manager exists, is
        /// swallowed and reported as a count of 0.
        /// </summary>
        public int GetBackupCountSoFar(bool resetCount)
        {
            try
            {
                return m_currentBM.GetBackupCountSoFar(resetCount);
            }
            catch (Exception)
            {
            }

            return 0;
        }

        public void SendFailedFiles()
        {
            m_currentBM.SendFailedFiles();
        }
        /// <summary>
        /// The first matching condition decides the result. A database load in progress reports
        /// Scanning. With no managers it reports waiting. The SQL manager's flags are checked
        /// before the file manager's, so a paused SQL manager reports Paused even while the file
        /// manager scans. If no flag matches, the result is Running.
        /// </summary>
        public BackupManagerStatus GetBackupManagerStatus()
        {
            if (bLoadingDBStarted)
                return BackupManagerStatus.Scanning;

            if (m_currentBM == null && m_sqlCurrentBM == null)
                return BackupManagerStatus.WaitingFOrNextSchedule;

            if (m_sqlCurrentBM != null)
            {
                if (m_sqlCurrentBM.bSQLBackupManagerPaused)
                    return BackupManagerStatus.Paused;
                if (m_sqlCurrentBM.bSQLBackupRunning)
                    return BackupManagerStatus.Running;
                if (m_sqlCurrentBM.bBackupManagerAbortedStatus)
                    return BackupManagerStatus.Aborted;
                if (m_sqlCurrentBM.bBackupManagerSoftAbortedStatus)
                    return BackupManagerStatus.SoftAborted;
            }
            if (m_currentBM != null)
            {
                if (m_currentBM.bBackupManagerPaused)
                    return BackupManagerStatus.Paused;
                if (m_currentBM.bProcessingStarted)
                    return BackupManagerStatus.Running;
                if (m_currentBM.bScanningStarted)
                    return BackupManagerStatus.Scanning;
                if (m_currentBM.bBackupManagerWaiting)
                    return BackupManagerStatus.WaitingFOrNextSchedule;
                if (m_currentBM.bBackupManagerAbortedStatus)
                    return BackupManagerStatus.Aborted;
                if (m_currentBM.bBackupManagerSoftAbortedStatus)
                    return BackupManagerStatus.SoftAborted;
            }
            return BackupManagerStatus.Running;
        }

        /// <summary>
        /// Reloads the data XML and filters, then merges rules and restarts the watcher without
        /// forcing drives to be added. The reloaded handler goes to the files populator before a
        /// full populator pass starts.
        /// </summary>
        public void vStartManualWatcherNow()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... BEGIN Reload DataXML and Filters and Auto Exlude  ", LogActionStatus.Failed, LogActionType.MethodCall);
                m_currentIncludeHandler.ReparseDataXML();
                m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                    m_currentIncludeHandler.ReadOCRFilters();
                m_currentIncludeHandler.MergeRules();
                m_currentBM.RestartWatcher(false);
                m_currentBM.oFilesPopulator.m_currentIncludeHandler = m_currentIncludeHandler;
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... END Reload DataXML and Filters and Auto Exlude  ", LogActionStatus.Failed, LogActionType.MethodCall);
            }

            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ...    Excpetion :::  " + e.Message, LogActionStatus.Failed, LogActionType.MethodCall);
            }

            // Outside the try block, so the populator pass starts even when the rule reload above
            // threw.
            m_currentBM.oFilesPopulator.Start(false);

            // Disabling the watch timer means the next rescan is scheduled only when
            // m_currentBM_MainScannerCompletedEvent re-enables it.
            oManualWatchTimer.Enabled = false;
        }

        private void CheckLibraryChanges()
        {
        }

        /// <summary>
        /// Pages through pending entries. marker and limit are passed to
        /// BackupList.SearchPendingEntries, which returns the marker for the next page through
        /// lastMarker and whether more entries exist through IsThereMore. An uninitialized list or
        /// a failed search yields an empty list.
        /// </summary>
        public List<PendingViewItem> SearchPendingFiles(string filter, ViewMode viewMode, out long lastMarker, out bool IsThereMore , long marker = 0, int limit = 1000)
        {
            List<PendingViewItem> retVal = new List<PendingViewItem>();
            // Both out parameters get values before anything can fail, so every return path,
            // including the early one and the exception path, gives defined values.
            lastMarker = 0;
            IsThereMore = false;

            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return retVal;
                }

                // eventWaitForBulkProcessing stays reset for the length of the search, so anything
                // waiting on it is held until the finally block sets it again.
                if (m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Reset();

                retVal = m_backupList.SearchPendingEntries(filter, viewMode, out lastMarker, out IsThereMore, limit, marker);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed searching pending files", e);
            }
            finally
            {
                // The null check on the list matters because the early return for an uninitialized
                // list also passes through this finally block.
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Set();
            }

            return retVal;
        }

        /// <summary>
        /// Walks the whole pending list from its first entry and builds at most 1000 unique view
        /// items, each with the pending reason that was fetched alongside it. An empty filter
        /// includes everything; otherwise entries are kept only when WildcardMatch.IsLike matches
        /// the full path.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            List<PendingViewItem> retVal = new List<PendingViewItem>();
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return retVal;
                }

                if (m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Reset();

                List<string> sEntryToShow = new List<string>();
                PendingReason rsn = PendingReason.NotBackedUp;

                int iCount = m_backupList.GetCount();

                BackupItem bItem = null;
                bItem = m_backupList.FetchFirstWithReason(out rsn);
                // A do-while loop, so a null first fetch still leads to one FetchNextWithReason
                // call before the loop condition ends it.
                do
                {
                    if (bItem != null)
                    {
                        string sFileName = bItem.fsiFile.FullName;

                        if (!string.IsNullOrEmpty(filter))
                        {
                            if (!WildcardMatch.IsLike(filter, sFileName))
                            {
                                bItem = m_backupList.FetchNextWithReason(out rsn);
                                // In a do-while loop, continue jumps to the while condition, so
                                // the entry fetched here is tested for null before the next pass.
                                continue;
                            }
                        }

                        PendingViewItem item = new PendingViewItem(sFileName, rsn);
                        // Duplicates are found by a linear scan with String.CompareTo, which
                        // compares case-sensitively using the current culture. Each entry can
                        // therefore cost up to 1000 comparisons.
                        if (retVal.FindAll(p => p.Path.CompareTo(sFileName) == 0).Count == 0)
                        {
                            // The cap is checked only for new paths. Hitting it ends the walk with
                            // the first 1000 unique paths in fetch order.
                            if (retVal.Count >= 1000)
                            {
                                break;
                            }
                            retVal.Add(item);
                            sEntryToShow.Add(sFileName);
                        }
                    }

                    bItem = m_backupList.FetchNextWithReason(out rsn);
                } while (bItem != null);
                return retVal;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("lstGetPendingFilesList Exception ....  " + e.Message, LogActionStatus.Failed, LogActionType.MethodCall);
            }
            finally
            {
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Set();
            }
            return retVal;
        }

        /// <summary>
        /// Drops the paths from the pending list, then aborts any in-progress handling with false
        /// passed to vAbrotFile. Unlike vRemoveFileFromBackup, it writes no exclude entries and
        /// starts no online removal.
        /// </summary>
        public void vSkipFileFromPendingList(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... BEGIN REMOVE FILES ", LogActionStatus.Failed, LogActionType.MethodCall);
            m_backupList.vBulkRemove(sFilePaths);
            m_currentBM.vAbrotFile(sFilePaths, false);
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... END REMOVE FILES ", LogActionStatus.Failed, LogActionType.MethodCall);
        }
        /// <summary>
        /// Feeds a list of paths into the manager's handler for deletions made on the web, as
        /// though that handler's event had fired. It does nothing before the manager exists.
        /// </summary>
        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (m_currentBM != null)
                m_currentBM.OnlineHandler_WebDeletedFilesCompleteEvent(sFilePath);
        }

        /// <summary>
        /// Removes the given file IDs from the shared versioning manager; the IDs are passed
        /// through unchanged.
        /// </summary>
        public void RemoveFilesFromDB(List<ulong> fileIDs)
        {
            CoreStaticMembers.oVersioningManager.RemoveMultiItemsHashIds(fileIDs);
        }

        /// <summary>
        /// Every file key contributes its own path. Every directory key contributes its path plus
        /// its backed-up children from the versioning database and its pending children from the
        /// BackupList. The combined list is then aborted, bulk-removed, optionally auto-excluded
        /// and overlay-cleared, while online removal receives only the top-level keys. Hybrid
        /// copies are deleted per item, and a failed hybrid delete is logged without stopping the
        /// loop.
        /// </summary>
        public void vRemoveFileFromBackup(Dictionary<string, ItemType> Items, bool bAddToAutoExclude = true, bool bRemoveOnline = true)
        {
            HybridDBManager hybridDB = null;
            try
            {
                Settings instanceSettings = Settings.GetInstance();
                // The hybrid database is opened only when its file exists, hybrid backup is
                // enabled and a hybrid folder is configured. Otherwise hybridDB stays null and the
                // DeleteFile calls below are skipped.
                if (File.Exists(instanceSettings._DalvoniaPaths.HybridDBPath) && instanceSettings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(instanceSettings._Configurations.HybridBackupFolder))
                    hybridDB = new HybridDBManager(instanceSettings._DalvoniaPaths.HybridDBPath);

                if (hybridDB != null)
                {
                    // The connection goes through these three calls before any DeleteFile call
                    // below, and the finally block disconnects it on every path.
                    hybridDB.ConnectDB();
                    hybridDB.CheckInitWriters();
                    hybridDB.ForceCommitTransactions(true);
                }

                List<string> DeletedItems = new List<string>();
                List<string> lstRemovedDirectories = new List<string>();
                List<string> lstRemovedDirectoriesForRemovingProcess = new List<string>();
                foreach (string sItemFullPath in Items.Keys)
                {
                    if (Items[sItemFullPath] == ItemType.FileItem)
                    {
                        DeletedItems.Add(sItemFullPath);
                        lstRemovedDirectoriesForRemovingProcess.Add(sItemFullPath);
                        #region Hybrid Backup Options
                        if (instanceSettings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(instanceSettings._Configurations.HybridBackupFolder))
                        {
                            // Maps a source path into the hybrid folder by removing the colon. For
                            // example, C:\Docs\a.txt with hybrid folder D:\Hybrid becomes
                            // D:\Hybrid\C\Docs\a.txt. If that file is absent, the same path with
                            // .zip appended is deleted instead; File.Delete does not throw for a
                            // file that does not exist.
                            string str = sItemFullPath.Replace(":", "");
                            string hybridPath = Path.Combine(instanceSettings._Configurations.HybridBackupFolder, str);
                            if (!File.Exists(hybridPath))
                                hybridPath += ".zip";
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid file: " + hybridPath);
                                File.Delete(hybridPath);
                                if (hybridDB != null)
                                    hybridDB.DeleteFile(sItemFullPath, false);
                            }
                            catch (Exception hDe)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid file:: ", hDe);
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Directory keys are normalized by PathHelper.AddBS before use. The
                        // overlay calls below trim trailing backslashes from the result again.
                        string dirPath = PathHelper.AddBS(sItemFullPath);

                        DeletedItems.Add(dirPath);
                        lstRemovedDirectoriesForRemovingProcess.Add(dirPath);
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            Dictionary<ulong, VersioningInfoEx> CachedFiles;
                            // Adds the full path of every backed-up file the versioning database
                            // holds under this directory, so their entries are aborted, removed
                            // and excluded along with the directory.
                            CoreStaticMembers.oVersioningManager.GetBackedUpDirectoryChildren(dirPath, out CachedFiles);
                            DeletedItems.AddRange(CachedFiles.Select(CachedFile => CachedFile.Value.m_sItemFullPath));
                        }

                        List<string> lstRemovedItems = new List<string>();
                        // Removes the directory's pending entries from the list immediately and
                        // returns their paths through the ref list, so they join the abort and
                        // exclude steps below.
                        m_backupList.RemoveDirectoryListing(dirPath, ref lstRemovedItems);
                        DeletedItems.AddRange(lstRemovedItems);

                        lstRemovedDirectories.Add(dirPath);

                        #region Overlay Handler
                        if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                        {
                            // Clears overlay and shell-notify state for the directory itself. Its
                            // subdirectories are handled later by UpdateRemovedDirectoriesOverlay,
                            // once all removals are done.
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(dirPath.TrimEnd('\\'));
                            CoreStaticMembers.oShellNotifyHandler.vRemoveItem(dirPath.TrimEnd('\\'), false);
                        }
                        #endregion
                        #region Hybrid Backup Options
                        if (instanceSettings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(instanceSettings._Configurations.HybridBackupFolder))
                        {
                            string str = dirPath.Replace(":", "");
                            string hybridPath = Path.Combine(instanceSettings._Configurations.HybridBackupFolder, str);
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid Directory: " + hybridPath);
                                // The directory is emptied first because Directory.Delete without
                                // the recursive flag throws on a non-empty directory.
                                PathHelper.EmptyDirectory(hybridPath);
                                Directory.Delete(hybridPath);
                                if (hybridDB != null)
                                    hybridDB.DeleteFile(dirPath, true);
                            }
                            catch (Exception hDe)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid Directory:: ", hDe);
                            }
                        }
                        #endregion
                    }
                }
                // With an empty dictionary nothing is collected, so apart from opening and closing
                // the hybrid database the call has no effect.
                if (DeletedItems.Count > 0)
                {
                    // In-progress handling of every collected path is aborted (with true passed to
                    // vAbrotFile) before the same paths are bulk-removed from the pending list.
                    m_currentBM.vAbrotFile(DeletedItems, true);
                    m_backupList.vBulkRemove(DeletedItems);

                    // DataXMLGenerator receives the expanded list, so each child path gets its own
                    // exclude entry as well as its directory.
                    if (bAddToAutoExclude)
                        new DataXMLGenerator(false).vAddExcludeFile(DeletedItems);

                    // Online removal gets lstRemovedDirectoriesForRemovingProcess, which holds
                    // only the original keys, with directories in their AddBS form, and none of
                    // the expanded children.
                    if (bRemoveOnline)
                        m_currentBM.vStartOnlineManagerRemoveThread(lstRemovedDirectoriesForRemovingProcess);

                    #region Remove Overlay
                    foreach (string dirPath in lstRemovedDirectories)
                    {
                        UpdateRemovedDirectoriesOverlay(dirPath);
                    }
                    #endregion
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Excpetion removing file from backup: ", e);
            }
            finally
            {
                if (hybridDB != null)
                {
                    hybridDB.DisconnectDB();
                    hybridDB = null;
                }
            }
        }

        /// <summary>
        /// Walks the subtree below sDirectory depth-first with an explicit stack instead of
        /// recursion, clearing overlay and shell-notify state for each subdirectory it finds.
        /// Directories that deny access or have disappeared are skipped. When DontFollowJunctions
        /// is false, a reparse point's overlay is cleared on its target path when a target is
        /// returned, and an inaccessible reparse point is skipped entirely.
        /// </summary>
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                // 20 is only the starting capacity; the stack grows as deeper trees are pushed.
                Stack<string> m_dirsToSize = new Stack<string>(20);
                m_dirsToSize.Push(sDirectory);

                while (m_dirsToSize.Count > 0)
                {
                    string currentDir = m_dirsToSize.Pop();

                    string[] dirs = null;

                    try
                    {
                        dirs = Directory.GetDirectories(currentDir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string folder in dirs)
                    {
                        try
                        {
                            DirectoryInfo nDir = new DirectoryInfo(folder);
                            if (!Settings.GetInstance()._Configurations.DontFollowJunctions)
                            {
                                if ((nDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                                {
                                    try
                                    {
                                        if (JunctionPoint.IsReparsePointAccessible(folder))
                                        {
                                            string folderTarget = JunctionPoint.GetTarget(folder, true);
                                            if (!string.IsNullOrEmpty(folderTarget))
                                                nDir = new DirectoryInfo(folderTarget);
                                        }
                                        else
                                        {
                                            // This continue applies to the foreach, so an
                                            // inaccessible reparse point gets no overlay update
                                            // and is not pushed, and its subtree is never visited.
                                            continue;
                                        }
                                    }
                                    catch (Exception eX)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + nDir.FullName, LogActionStatus.Failed, LogActionType.FileWriting);
                                        CoreStaticMembers.ologger.LogToFile("Exception: " + eX.Message, LogActionStatus.Failed, LogActionType.FileWriting);
                                    }
                                }
                            }
                            #region overlay
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(nDir.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(nDir.FullName, false);
                            }
                            #endregion
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + folder, LogActionStatus.Failed, LogActionType.FileWriting);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Failed, LogActionType.FileWriting);
                        }
                        // The original folder path is pushed, not the junction target, so
                        // traversal continues under the path as it appears in the removed tree.
                        // This push also runs after an error was logged for that folder.
                        m_dirsToSize.Push(folder);
                    }
                }
            }
            catch (Exception exc2)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Failed, LogActionType.FileWriting);
                CoreStaticMembers.ologger.LogToFile("Exception: " + exc2.Message, LogActionStatus.Failed, LogActionType.FileWriting);
            }
        }

        /// <summary>
        /// List overload for plain paths. There is no directory expansion and no hybrid cleanup,
        /// and it always writes exclude entries and starts online removal. Here the paths are
        /// removed from the pending list before vAbrotFile is called, the reverse of the dictionary
        /// overload.
        /// </summary>
        public void vRemoveFileFromBackup(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... BEGIN REMOVE FILES ", LogActionStatus.Failed, LogActionType.MethodCall);
            m_backupList.vBulkRemove(sFilePaths);
            m_currentBM.vAbrotFile(sFilePaths, true);
            new DataXMLGenerator(false).vAddExcludeFile(sFilePaths);
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... END REMOVE FILES ", LogActionStatus.Failed, LogActionType.MethodCall);

            m_currentBM.vStartOnlineManagerRemoveThread(sFilePaths);
        }

        /// <summary>
        /// Only disables the timer; its Elapsed handler stays attached, and vStartScheduler enables
        /// it again.
        /// </summary>
        public void vStopScheduleTimer()
        {
            if (oSchedulerTimer != null)
                oSchedulerTimer.Enabled = false;
        }

        /// <summary>
        /// Schedules the first tick for when the last finished run plus the interval falls due.
        /// With a 30-minute interval and a finish 10 minutes ago, the delay is 20 minutes
        /// (1,200,000 ms). A finish 40 minutes ago gives a negative value, so the full 30 minutes
        /// is used instead. If m_currentBM is null, the exception is logged and the timer is left
        /// as it was.
        /// </summary>
        private void vStartScheduler()
        {
            try
            {
                double lastInterval = (m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now).TotalMilliseconds;

                dTimerInterval = lastInterval < 0 ? dSettingsInterval : lastInterval;
                CoreStaticMembers.ologger.LogToFile("Settings Interval : " + dSettingsInterval / 60 / 1000 + " LastBackupDate : " + m_currentBM.dtiBackupFinishTime + " Schedule Interval : " + dTimerInterval / 60 / 1000, LogActionStatus.Failed, LogActionType.MethodCall);
                oSchedulerTimer.Interval = dTimerInterval;
                // Removing the handler before adding it means repeated calls leave exactly one
                // subscription, because delegate removal matches on target and method.
                oSchedulerTimer.Elapsed -= new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                oSchedulerTimer.Elapsed += new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                oSchedulerTimer.Enabled = true;
            }

            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("vStartScheduler Excpetion .... Ex .Message : " + e.Message, LogActionStatus.Failed, LogActionType.MethodCall);

            }

        }

        /// <summary>
        /// Reloads the configuration, then makes sure each cache and temporary folder exists.
        /// Creation failures are only logged, so initialization carries on without the folder.
        /// </summary>
        private void CheckCacheFolders()
        {
            Settings instanceSettings = Settings.GetInstance();
            instanceSettings.LoadConfigXML(null, false, false);
            CoreStaticMembers.ologger.LogToFile("Current Cache Folder: " + instanceSettings._DalvoniaPaths.BackupCacheDirectory);
            if (!String.IsNullOrEmpty(instanceSettings._Configurations.CacheFolder))
            {
                if (!Directory.Exists(instanceSettings._Configurations.CacheFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(instanceSettings._Configurations.CacheFolder);
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._Configurations.CacheFolder);
                    }

                    DirectoryInfo di = System.IO.Directory.GetParent(instanceSettings._Configurations.CacheFolder);
                    if (di != null && !String.IsNullOrEmpty(di.FullName))
                    {
                        // Directory.CreateDirectory returns the parent's DirectoryInfo whether or
                        // not the parent already existed, and Hidden is added to its attributes.
                        // This step runs only when the custom cache folder itself was missing.
                        Directory.CreateDirectory(di.FullName).Attributes |= FileAttributes.Hidden;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._Configurations.CacheFolder);
                }
            }

            // Each remaining folder below gets the same treatment: created when missing, with
            // failure only logged, or logged as existing.
            if (!Directory.Exists(instanceSettings._DalvoniaPaths.BackupCacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.BackupCacheDirectory);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.BackupCacheDirectory);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.BackupCacheDirectory);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.ThumbsCacheFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.ThumbsCacheFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.ThumbsCacheFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.DeDupTempFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.DeDupTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.DeDupTempFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.DeDupTempFolderPath);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.FoldersTempFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.FoldersTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.FoldersTempFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.FoldersTempFolderPath);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.OnlineTempPath))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.OnlineTempPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.OnlineTempPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.OnlineTempPath);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.xDeltaTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.xDeltaTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.xDeltaTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.xDeltaTempFolder);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.RSyncTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.RSyncTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.RSyncTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.RSyncTempFolder);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.RAWImagesCach))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.RAWImagesCach);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.RAWImagesCach);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.RAWImagesCach);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.VSSCache))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.VSSCache);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.VSSCache);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.VSSCache);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.CESTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.CESTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.CESTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.CESTempFolder);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.CESSignTemp))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.CESSignTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.CESSignTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.CESSignTemp);
            }

            if (!Directory.Exists(instanceSettings._DalvoniaPaths.xDeltaBlocksTemp))
            {
                try
                {
                    Directory.CreateDirectory(instanceSettings._DalvoniaPaths.xDeltaBlocksTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + instanceSettings._DalvoniaPaths.xDeltaBlocksTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + instanceSettings._DalvoniaPaths.xDeltaBlocksTemp);
            }
        }

        /// <summary>
        /// Counts the database-load phase as initialized, but only once a manager instance exists.
        /// On the very first start m_currentBM is null during loading, so the result is false until
        /// setup completes.
        /// </summary>
        public bool IsBackupInitialized()
        {
            lock (_backupThreadLock)
            {
                return (BackupInitialized || bLoadingDBStarted) && m_currentBM != null;
            }
        }

        /// <summary>
        /// True only after the SQL worker has initialized and started a manager that is still
        /// referenced.
        /// </summary>
        public bool IsSQLBackupInitialized()
        {
            lock(_sqlBackupThreadLock)
            {
                return SQLBackupInitialized && m_sqlCurrentBM != null;
            }
        }

        /// <summary>
        /// Subscribed to the versioning manager's load counter during database loading. It pushes a
        /// status through the normal UI-status path with only the loaded count filled in and the
        /// other fields at zero, LatestVersionOnly or DateTime.MinValue.
        /// </summary>
        private void OnDBLoadCount(int count)
        {
            lock(_countLock)
            {
                BackupStatus oStatus = new BackupStatus();

                oStatus.bPendingCountLimitReached = false;

                oStatus.nPendingFilesCount = 0;
                oStatus.enumCurrentPLevel = ProtectionLevel.LatestVersionOnly;
                oStatus.dtiNextBackupRun = DateTime.MinValue;
                oStatus.dtiLastBackupRun = DateTime.MinValue;
                oStatus.nTotalFileBackedUp = count;
                oStatus.dSpeedinBytes = 0;

                m_currentBM_BackupManagerSendUIStatusEvent(oStatus);
            }
        }

        /// <summary>
        /// Returns the flag without locking, so a caller may see it a moment before or after the
        /// worker changes it.
        /// </summary>
        public bool IsBackupInitializing()
        {
            return BackupInitializationInProgress;
        }

        public bool IsSQLBackupInitializing()
        {
            return SQLBackupInitializationInProgress;
        }

        /// <summary>
        /// Does nothing without a manager; otherwise the run is requested with true only when the
        /// manager is not paused.
        /// </summary>
        private void RunBackup()
        {
            if (m_currentBM == null)
                return;

            m_currentBM.RunBackup(!m_currentBM.bBackupManagerPaused);
        }

        /// <summary>
        /// Runs SQL backup setup on its own thread. An existing manager is stopped first, and
        /// stopped again inside the thread if one is present. When database backup is enabled, a
        /// new manager is created, its events are wired, and it is initialized and started. A
        /// failed Initialize throws, and the worker logs it and leaves SQLBackupInitialized false.
        /// </summary>
        public void InitializeAndStartSQLBackup()
        {
            lock (_sqlBackupThreadLock)
            {
                if (_sqlBackupThread != null && m_sqlCurrentBM != null)
                {
                    try
                    {
                        m_sqlCurrentBM.Stop(false);
                        m_sqlCurrentBM = null;
                    }
                    catch (Exception)
                    {
                        //nothing to do here
                    }
                }

                bool bStart = true;
                _sqlBackupThread = new Thread(() =>
                {
                    try
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                        CoreStaticMembers.ologger.LogToFile("***************************** New SQL Backup Thread ***********************************");

                        if (m_sqlCurrentBM != null)
                        {
                            try
                            {
                                m_sqlCurrentBM.Stop(false);
                                m_sqlCurrentBM = null;
                            }
                            catch (Exception) { }
                        }

                        if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                        {
                            if (m_sqlCurrentBM != null)
                            {
                                m_sqlCurrentBM.Stop(false);
                                m_sqlCurrentBM = null;
                            }

                            m_sqlCurrentBM = new SQLBackupManager.SQLBackupManager();
                            // SQL progress goes through the same priority filter as file-backup
                            // progress, and its UI status goes to _SendSQLUIStatus.
                            m_sqlCurrentBM.SQLBackupManagerProgressEvent += m_currentBM_BackupManagerProgressEvent;
                            m_sqlCurrentBM.SQLBackupManagerCompleteEvent += m_sqlCurrentBM_SQLBackupManagerCompleteEvent;
                            m_sqlCurrentBM.SQLBackupManagerErrorOcurredEvent += m_sqlCurrentBM_SQLBackupManagerErrorOcurredEvent;
                            m_sqlCurrentBM.SQLBackupManagerSendUIStatusEvent += m_currentBM_SQLBackupManagerSendUIStatusEvent;

                            if (m_sqlCurrentBM.Initialize())
                            {
                                m_sqlCurrentBM.StartSQLBkp();
                                SQLBackupInitialized = true;
                            }
                            else
                            {
                                throw new Exception("Failed to initialize backup in SQLBackupManager.Initialize()");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception initializing SQL Backup: ", e);
                        bStart = false;
                        SQLBackupInitialized = false;
                    }
                    finally
                    {
                        SQLBackupInitializationInProgress = false;
                    }
                });

                if(bStart)
                    _sqlBackupThread.Start();
            }
        }

        /// <summary>
        /// Before a manager exists it returns the current time, so the time elapsed since the last
        /// upload comes out as about zero.
        /// </summary>
        public DateTime GetLastUploadProgressDate()
        {
            if (m_currentBM == null)
                return DateTime.Now;

            return m_currentBM.GetLastUploadProgress();
        }

        /// <summary>
        /// Rebuilds the whole file-backup pipeline on a new worker thread. A Paused activation
        /// state returns immediately. Otherwise any previous worker and manager are stopped under
        /// the lock, volumes are loaded, and the worker opens and patches the database and builds
        /// the rules, plugin settings and manager. It then schedules and starts the manager and
        /// signals eventBackupInitilaized, which it also signals on failure.
        /// </summary>
        public void InitializeAndStartBackup(Dalvonia.BackupManager.ScanType scanType, bool startBackupNow)
        {
            // Cleared before the Paused check, so even a call that returns early leaves
            // IsBackupInitialized false unless a database load is running.
            BackupInitialized = false;
            CoreStaticMembers.ologger.LogToFile("Current logical Cores : " + CoreStaticMembers.oSettings.NumberofCPUCores, LogActionStatus.Failed, LogActionType.MethodCall);
            CoreStaticMembers.ologger.LogToFile("********************* Initialize and start backup *********************************************");
            if (Settings.GetInstance()._State == Settings.ActivationState.Paused)
                return;

            BackupInitializationInProgress = true;
            lock (_backupThreadLock)
            {
                if (_backupThread != null)
                {
                    if (_backupThread.IsAlive)
                    {
                        try
                        {
                            if (m_currentBM != null)
                                StopCurrentBackup(false, false);
                            // Abort raises ThreadAbortException in the old worker and Join waits
                            // for it to end. Any exception during this teardown is swallowed and
                            // the rebuild continues.
                            _backupThread.Abort();
                            _backupThread.Join();
                        }
                        catch (Exception)
                        {
                            //nothing to do here
                        }
                    }

                    if (m_currentBM != null)
                    {
                        try
                        {
                            m_currentBM.Stop(false, true);
                            m_currentBM = null;
                        }
                        catch (Exception)
                        {
                            //nothing to do here
                        }
                    }

                    _backupThread = null;
                }
                // Volumes are loaded on the calling thread before the new worker is created.
                VolumesPopulator.Instance().LoadVolumes();
                bool bStart = true;
                _backupThread = new Thread(() =>
                {
                    BackupInitializationInProgress = true;
                    try
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                        CoreStaticMembers.ologger.LogToFile("***************************** New Backup Thread ***********************************");


                        bLoadingDBStarted = true;

                         LanreNor.BackupProgressInfo oInfo = new LanreNor.BackupProgressInfo();
                         oInfo.enumProgressState = LanreNor.BackupProgressState.FileListingInitialization;
                         // The FileListingInitialization progress is sent before the database load
                         // begins, so listeners see the phase change first.
                         _SendBackupProgress(oInfo);      
                        CoreStaticMembers.ologger.LogToFile("Loading Data Base Start ...", LogActionStatus.Starting, LogActionType.MethodCall);

                        CoreStaticMembers.ologger.LogToFile("Database path: " + CoreStaticMembers.oSettings.DataBasePath);
                        // Records whether the database file existed before DBVersioningManager
                        // opens it. That decides whether old records are cleaned during the patch
                        // below.
                        bool bDBCreated = File.Exists(CoreStaticMembers.oSettings.DataBasePath);
                        CoreStaticMembers.oVersioningManager = new DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, bDBCreated);

                        bool bDBPatched = false;
                        // A database that fails the XCeed compression-engine check is patched in
                        // sequence. First CreateCompressionEngineVersionTable(XCeed) runs, then
                        // DeleteCorruptPSTFiles runs if the file existed beforehand, then the
                        // table call repeats with true. Any step returning false throws, which the
                        // catch block turns into a failed initialization.
                        if (!CoreStaticMembers.oVersioningManager.IsNewCompressionEngineVersion(VersioningManager.CompEngEnum.XCeed))
                        {
                            CoreStaticMembers.ologger.LogToFile("Old DB found... updating to latest version");
                            if (!CoreStaticMembers.oVersioningManager.CreateCompressionEngineVersionTable(VersioningManager.CompEngEnum.XCeed))
                            {
                                throw new Exception("Failed updating DB with new compression engine table. Aborting backup...");
                            }
                            CoreStaticMembers.ologger.LogToFile("DB updated with new comp table");
                            bDBPatched = true;
                        }

                        if (bDBPatched)
                        {                            
                            if (bDBCreated)
                            {
                                //DELETE PST FILES VERSIONING FROM the DB
                                CoreStaticMembers.ologger.LogToFile("Begin updating db records");
                                bool bSuccess = CoreStaticMembers.oVersioningManager.DeleteCorruptPSTFiles();
                                CoreStaticMembers.ologger.LogToFile("End updating db records. Success: " + bSuccess);
                                if (!bSuccess)
                                {
                                    throw new Exception("Failed removing non xceed files from DB");
                                }
                            }
                            if (!CoreStaticMembers.oVersioningManager.CreateCompressionEngineVersionTable(VersioningManager.CompEngEnum.XCeed, true))
                            {
                                throw new Exception("Failed updating DB with new compression engine table. Aborting backup...");
                            }
                            CoreStaticMembers.ologger.LogToFile("Updated compt table with latest version");


                        }

                        // The counter handler is attached before DeserializeFrom so load progress
                        // reaches the UI through OnDBLoadCount. WaitTillProcessingFinish then
                        // blocks this worker until the load completes.
                        CoreStaticMembers.oVersioningManager.LoadCounterEvent += OnDBLoadCount;
                        CoreStaticMembers.oVersioningManager.DeserializeFrom(CoreStaticMembers.oSettings.DataBasePath);
                        CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();

                        CoreStaticMembers.ologger.LogToFile("Loading Data Base End ...", LogActionStatus.Successful, LogActionType.MethodCall);

                        // Cleared only after a successful load. From here until BackupInitialized
                        // is set, IsBackupInitialized returns false.
                        bLoadingDBStarted = false;

                        CheckCacheFolders();

                        // The same rule-building sequence as RestartScanner, creating the list and
                        // handler that the new manager will share.
                        m_backupList = new Dalvonia.BackupManager.BackupList();
                        m_currentIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
                        m_currentIncludeHandler.ReparseDataXML();
                        m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                        m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                        if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                            m_currentIncludeHandler.ReadOCRFilters();
                        m_currentIncludeHandler.MergeRules();
                        m_currentIncludeHandler.vReadExtenstionsFromDataXML();

                        if (!File.Exists(CoreStaticMembers.oSettings.RulesXMLFilePath))
                            File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
                        m_currentIncludeHandler.vFillSpecialRulesExtensions(CoreStaticMembers.oSettings.RulesXMLFilePath);
                        m_currentIncludeHandler.vLoadStreamRules();
                        // Builds the compressor plugin's settings as an in-memory XML document
                        // with a Root/Settings tree. It holds a 65536 copy buffer, the cache
                        // destination folder, PreserveSourceFileName False, IsEncrypted True only
                        // when a password is set, CompressionLevel 0, the password (empty when
                        // none) and DiskSpaceLimit.
                        XmlDocument BackupDoc = new XmlDocument();
                        XmlNode BackupDeclarationNode = BackupDoc.CreateNode(System.Xml.XmlNodeType.XmlDeclaration, "", "");
                        BackupDoc.AppendChild(BackupDeclarationNode);
                        XmlElement BackupRootNode = BackupDoc.CreateElement("Root");
                        BackupDoc.AppendChild(BackupRootNode);
                        XmlElement BackupSettingNode = BackupDoc.CreateElement("Settings");
                        BackupRootNode.AppendChild(BackupSettingNode);
                        XmlElement BackupBufferNode = BackupDoc.CreateElement("CopyBufferSize");

                        BackupBufferNode.InnerText = 65536.ToString();
                        BackupSettingNode.AppendChild(BackupBufferNode);
                        XmlElement BackupDestination = BackupDoc.CreateElement("DestinationFolderPath");

                        BackupDestination.InnerText = CoreStaticMembers.oSettings.BackupCacheFolderPath;
                        BackupSettingNode.AppendChild(BackupDestination);
                        XmlElement BackupPreserveNode = BackupDoc.CreateElement("PreserveSourceFileName");

                        BackupPreserveNode.InnerText = "False";
                        BackupSettingNode.AppendChild(BackupPreserveNode);
                        XmlElement BackupIsEncrypedNode = BackupDoc.CreateElement("IsEncrypted");

                        BackupIsEncrypedNode.InnerText = (oSettings._OnlineSettings.EncryptionPassword == null) ? "False" : "True";
                        BackupSettingNode.AppendChild(BackupIsEncrypedNode);
                        XmlElement BackupCompressionLevelNode = BackupDoc.CreateElement("CompressionLevel");

                        BackupCompressionLevelNode.InnerText = (0).ToString();
                        BackupSettingNode.AppendChild(BackupCompressionLevelNode);
                        XmlElement BackupEncryptionPasswordNode = BackupDoc.CreateElement("EncryptionPassWord");

                        BackupEncryptionPasswordNode.InnerText = (oSettings._OnlineSettings.EncryptionPassword == null) ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                        BackupSettingNode.AppendChild(BackupEncryptionPasswordNode);

                        // The default is 100 * 1024 * 1024 = 104,857,600. A non-empty
                        // AppConfig:DiskSpaceLimit online setting replaces it, and a non-numeric
                        // value makes Convert.ToInt64 throw, which fails the whole initialization.
                        Int64 DiskSpaceLimit = 100 * 1024 * 1024;
                        if ((string)oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Online) != string.Empty)
                            DiskSpaceLimit = Convert.ToInt64(oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Online));

                        XmlElement BackupDiskSpaceLimitNode = BackupDoc.CreateElement("DiskSpaceLimit");

                        BackupDiskSpaceLimitNode.InnerText = DiskSpaceLimit.ToString();
                        BackupSettingNode.AppendChild(BackupDiskSpaceLimitNode);

                        // The hash generator gets its own document with a 1024 * 1024 = 1,048,576
                        // copy buffer, the encryption flag, and the plain and hashed passwords,
                        // each written as an empty string when null.
                        XmlDocument HashGeneratorDoc = new XmlDocument();
                        XmlNode HashGeneratorDeclarationNode = HashGeneratorDoc.CreateNode(System.Xml.XmlNodeType.XmlDeclaration, "", "");
                        HashGeneratorDoc.AppendChild(HashGeneratorDeclarationNode);
                        XmlElement HashGeneratorRootNode = HashGeneratorDoc.CreateElement("Root");
                        HashGeneratorDoc.AppendChild(HashGeneratorRootNode);
                        XmlElement HashGeneratorSettingNode = HashGeneratorDoc.CreateElement("Settings");
                        HashGeneratorRootNode.AppendChild(HashGeneratorSettingNode);
                        XmlElement HashGeneratorBufferNode = HashGeneratorDoc.CreateElement("CopyBufferSize");

                        HashGeneratorBufferNode.InnerText = (1024 * 1024).ToString();
                        HashGeneratorSettingNode.AppendChild(HashGeneratorBufferNode);
                        XmlElement HashGeneratorIsEncrypedNode = HashGeneratorDoc.CreateElement("IsEncrypted");

                        HashGeneratorIsEncrypedNode.InnerText = (oSettings._OnlineSettings.EncryptionPassword == null) ? "False" : "True";
                        HashGeneratorSettingNode.AppendChild(HashGeneratorIsEncrypedNode);
                        XmlElement HashGeneratorEncryptionPasswordNode = HashGeneratorDoc.CreateElement("EncryptionPassWord");

                        HashGeneratorEncryptionPasswordNode.InnerText = (oSettings._OnlineSettings.EncryptionPassword == null) ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                        HashGeneratorSettingNode.AppendChild(HashGeneratorEncryptionPasswordNode);
                        XmlElement HashGeneratorHasedEncryptionPasswordNode = HashGeneratorDoc.CreateElement("HasedEncryptionPassWord");

                        HashGeneratorHasedEncryptionPasswordNode.InnerText = (oSettings._OnlineSettings.HashedEncryptionPassword == null) ? string.Empty : oSettings._OnlineSettings.HashedEncryptionPassword;
                        HashGeneratorSettingNode.AppendChild(HashGeneratorHasedEncryptionPasswordNode);

                        // Stops any manager that was assigned after the teardown at the top of
                        // InitializeAndStartBackup, so only the instance created next stays
                        // referenced.
                        if (m_currentBM != null)
                        {
                            try
                            {
                                m_currentBM.Stop(false, true);
                                m_currentBM = null;
                            }
                            catch (Exception)
                            {
                                //nothing to do here
                            }
                        }
                        // The new manager shares m_currentIncludeHandler and m_backupList with
                        // this scheduler, and every later forwarding method acts on those same
                        // instances.
                        m_currentBM = new Dalvonia.BackupManager.BackupManager(m_currentIncludeHandler, m_backupList);
                        m_currentBM.IsFirstSchedule = bIsFirstSchedule;
                        m_currentBM.BackupManagerCompleteEvent += m_currentBM_BackupManagerCompleteEvent;
                        m_currentBM.BackupManagerProgressEvent += m_currentBM_BackupManagerProgressEvent;
                        m_currentBM.BackupManagerSendUIStatusEvent += m_currentBM_BackupManagerSendUIStatusEvent;
                        m_currentBM.BackupManagerErrorOcurredEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerErrorOcurred(m_currentBM_BackupManagerErrorOcurredEvent);
                        m_currentBM.BackupManagerBackupManagerUserFlagsUpdatedEvent += m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent;
                        m_currentBM.MainScannerCompletedEvent += m_currentBM_MainScannerCompletedEvent;
                        m_currentBM.WebDeletedfilesRecievedEvent += m_currentBM_WebDeletedfilesRecievedEvent;
                        m_currentBM.CheckCache += m_currentBM_CheckCache;

                        m_currentBM.CompressorBackupPlugin = new FileCompressor();
                        m_currentBM.CompressorPluginSettings = BackupDoc;

                        m_currentBM.HashGeneratorBackupPlugin = new FilesHashGenerator();
                        m_currentBM.HashGeneratorPluginSettings = HashGeneratorDoc;

                     

                        m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;

                        m_currentBM.m_searchDirectories = m_currentIncludeHandler.m_searchDirectories;
                        CoreStaticMembers.ologger.LogToFile("DBFile Exist : bDBCreated :" + bDBCreated, LogActionStatus.Failed, LogActionType.MethodCall);

                        // Signalled once the plugin settings are attached, before any run is
                        // started.
                        eventCompressorSettingsLoaded.Set();
                        m_currentBM.dtiBackupStartTime = System.DateTime.Now;

                        if (Settings.GetInstance().IsSystemBackup())
                            NetworkCredentialsManager.Instance.ReloadCredentials();

                        // There are two scheduling modes. With interval scheduling, an optional
                        // immediate run is requested and then the timer is armed from
                        // BackupInterval minutes, so 60 becomes 3,600,000 ms. Otherwise the next
                        // and last run times come from the Windows Task Scheduler, and a failed
                        // lookup leaves the manager's existing values.
                        if (oSettings._Configurations.EnableBackupInterval)
                        {
                            if (startBackupNow)
                            {                               
                                RunBackup();
                            }

                            dSettingsInterval = oSettings._Configurations.BackupInterval * 60 * 1000;
                            m_currentBM.dSettingsInterval = dSettingsInterval;

                            vStartScheduler();
                        }
                        else
                        {
                            try
                            {
                                m_currentBM.dtiNextBackupTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                m_currentBM.dtiBackupFinishTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerLastRun();
                            }
                            catch
                            {
                                //nothing to do here
                            }
                        }
                        // Start runs after scheduling, so with startBackupNow the run request
                        // above is made before the scan starts.
                        m_currentBM.Start(scanType);

                        // A new CPUModesHandler replaces the reference on every initialization
                        // before its Windows event listeners are set up.
                        oCPUModesHandler = new CPUModesHandler();
                        oCPUModesHandler.vIntializeWindowsEventsListiners();
                        // BackupInitialized is set before the gate is signalled, so a waiter
                        // released by the gate sees it as true. The catch block also signals the
                        // gate so waiters are not blocked forever when setup fails.
                        BackupInitialized = true;
                        eventBackupInitilaized.Set();
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception initializing Backup: ", e);
                        bStart = false;
                        eventBackupInitilaized.Set();
                    }
                    finally
                    {
                        BackupInitializationInProgress = false;
                    }
                });

                if(bStart)
                    _backupThread.Start();
            }
        }

       /// <summary>
       /// Relays SQL completion with OperationSucceeded and a dictionary whose "ErrorMessage" key
       /// holds the completion text, the same shape the file manager's completion uses.
       /// </summary>
       private void m_sqlCurrentBM_SQLBackupManagerCompleteEvent()
       {
            Dictionary<string, string> msg = new Dictionary<string, string>();
            msg.Add("ErrorMessage", "Backup completed !!!");
            _actionComplete(LanreNor.DalvoniaErrorCodes.OperationSucceeded, msg);
       }


       /// <summary>
       /// The raw message is logged, while listeners receive it with an "Error While Backing Up : "
       /// prefix under the "ErrorMessage" key.
       /// </summary>
       private void m_sqlCurrentBM_SQLBackupManagerErrorOcurredEvent(LanreNor.DalvoniaErrorCodes enumErroCode, string sErrorMessage)
       {
           Dictionary<string, string> msg = new Dictionary<string, string>();
           msg.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);
           CoreStaticMembers.ologger.LogError(sErrorMessage);
           _actionError(enumErroCode, msg);
       }

       private void m_sqlCurrentBM_SQLBackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
       {
           _SendSQLUIStatus(oBackupStatus);
       }

       /// <summary>
       /// This is the handler the SQL worker subscribes for UI status; it passes the status on to
       /// _SendSQLUIStatus unchanged.
       /// </summary>
       private void m_currentBM_SQLBackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
       {
           _SendSQLUIStatus(oBackupStatus);
       }

        /// <summary>
        /// Relayed only when someone has subscribed to CheckCache.
        /// </summary>
        void m_currentBM_CheckCache()
        {
            if (CheckCache != null)
                CheckCache();
        }

        private void m_currentBM_WebDeletedfilesRecievedEvent(List<string> lstWebDeletedfiles)
        {
            if (_DeletedFilesFromWebRecievedEvent != null)
                _DeletedFilesFromWebRecievedEvent(lstWebDeletedfiles);
        }

        /// <summary>
        /// The first main scan completing starts the periodic rescan cycle. Each rescan in
        /// vStartManualWatcherNow disables the timer again until this event re-enables it.
        /// </summary>
        void m_currentBM_MainScannerCompletedEvent()
        {
            if (oManualWatchTimer != null)
                oManualWatchTimer.Enabled = true;
        }

        /// <summary>
        /// Relays the manager's flag value unchanged, and only when a subscriber exists.
        /// </summary>
        void m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent(int nFlags)
        {
            if (_UserFlagsUpdated != null)
                _UserFlagsUpdated(nFlags);
        }


        /// <summary>
        /// True only when a manager exists and reports bBackupManagerAborted; otherwise false,
        /// including when no manager exists.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (m_currentBM != null)
            {
                if (m_currentBM.bBackupManagerAborted == true)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", LogActionStatus.Successful, LogActionType.MethodCall);
                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Reflects only what the last scheduler tick saw, not the manager's live state.
        /// </summary>
        public bool IsBackupRunning()
        {
            return m_bIsBackupRunning;
        }

        public void DumpPendingFiles()
        {
            if (m_currentBM != null)
                m_currentBM.DumpPendingFiles();
        }

        #region Cold Validation Methods

        public void VerifyBlockLevelFilesStorage()
        {
            if (m_currentBM != null)
                m_currentBM.VerifyBlockLevelFilesStorage();

        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            if (m_currentBM != null)
                m_currentBM.VerifyBlockLevelSingleFileStorage(info,coldVal);
        }

        #endregion


        /// <summary>
        /// Fallback for when a graceful stop hangs or fails. It drops the manager references, then
        /// aborts the backup thread and waits at most 5000 ms for it to end; any failure is logged.
        /// </summary>
        private void ForceTerminateBackupManager()
        {
            try
            {
                m_currentBM = null;
                if (_backupThread != null && _backupThread.IsAlive)
                {
                    _backupThread.Abort();
                    _backupThread.Join(5000);
                }
                try
                {
                    m_sqlCurrentBM = null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed destroying sql backup manager" ,ex);
                }
                
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed terminating backup instance", e);
            }
        }
        
        /// <summary>
        /// Queues one SQL job by ID and backup type; the call is ignored when no SQL manager
        /// exists.
        /// </summary>
        public void StartSQLBackup(string jobID,SQLBackupManager.SharedClass.BackupType type)
        {
            if (m_sqlCurrentBM != null)
            {
                m_sqlCurrentBM.vAddJob(jobID,type);
            }
        }
        /// <summary>
        /// Stops the running SQL backup using the manager's own backupLocation.
        /// </summary>
        public void AbortSQLBackup()
        {
            if (m_sqlCurrentBM != null)
            {
                m_sqlCurrentBM.StopSQLBkp(m_sqlCurrentBM.backupLocation);
            }
        }

        public void StopMSSQLBackup(bool bErrorAbort,bool bStopFromCSE = false)
        {
            if (m_sqlCurrentBM != null)
            {
                m_sqlCurrentBM.Stop(bErrorAbort);
            }

        }
        /// <summary>
        /// Stops the CPU event listeners, then runs the manager's Stop on a task and waits up to
        /// 30000 ms. A timeout or a failure leads to ForceTerminateBackupManager. For a normal stop
        /// it also shuts down the shell-notify handler and resets the gates, and it marks the
        /// manager finished so the next scheduler tick treats the run as done.
        /// </summary>
        public void StopCurrentBackup(bool bErrorAbort, bool bStopFromCSE = false)
        {
            try
            {
                if (oCPUModesHandler != null)
                    oCPUModesHandler.vStopWindowsEventsListiners();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed stopping event listeners", e);
            }

            if (m_currentBM != null)
            {
                try
                {
                    Task stopTask = Task.Factory.StartNew(() =>
                    {
                        m_currentBM.Stop(bErrorAbort, bStopFromCSE);
                    });

                    if(stopTask != null)
                    {
                        // Wait returns false on timeout. If Stop itself throws, Wait rethrows it
                        // wrapped in an AggregateException, which the catch block below handles
                        // the same way.
                        if (!stopTask.Wait(30000))
                        {
                            CoreStaticMembers.ologger.LogToFile("Forcefully terminating backup manager");
                            ForceTerminateBackupManager();
                        }
                    }                    
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed stopping backup", e);
                    ForceTerminateBackupManager();
                }
            }
            if (!bErrorAbort)
            {
                try
                {
                    if (CoreStaticMembers.oShellNotifyHandler != null)
                        CoreStaticMembers.oShellNotifyHandler.vStopShellNotifyHandler();
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Failed terminating shell notification handler");
                }
            }

            // After a forced termination m_currentBM is null, so this flag is set only on the
            // manager that stopped in time.
            if (m_currentBM != null)
            {
                m_currentBM.bBackupManagerFinished = true;
            }

            try
            {
                // Whatever bStopFromCSE is, a stop without bErrorAbort resets both events, and an
                // error abort leaves them untouched. Once reset, PauseCurrentBackup and
                // vRunBackupNow block until initialization or ResumeCurrentBackup sets the gate
                // again.
                if (!bStopFromCSE)
                {
                    if (!bErrorAbort)
                    {
                        eventBackupInitilaized.Reset();
                    }
                }
                if (!bErrorAbort)
                {
                    eventBackupInitilaized.Reset();
                    eventCompressorSettingsLoaded.Reset();
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("failed resetting events", e);
            }

        }

        /// <summary>
        /// Waits on the initialization gate, consuming its signal, then pauses both managers and
        /// sets the gate again. If initialization never signals, or a stop has reset the gate, this
        /// call blocks.
        /// </summary>
        public void PauseCurrentBackup()
        {
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... BEGIN  ", LogActionStatus.Failed, LogActionType.MethodCall);
            eventBackupInitilaized.WaitOne();
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  PauseCurrentBackup ... AFTER WAIT ONE ()  ", LogActionStatus.Failed, LogActionType.MethodCall);
            if (m_currentBM != null)
            {
                m_currentBM.Pause();
            }
            if (m_sqlCurrentBM != null)
            {
                m_sqlCurrentBM.Pause();
            }
            eventBackupInitilaized.Set();
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... END  ", LogActionStatus.Failed, LogActionType.MethodCall);
        }

        /// <summary>
        /// Resumes the existing manager, or runs a full InitializeAndStartBackup with ScanType.None
        /// and an immediate run when none exists. It then resumes the SQL manager, restarts the CPU
        /// event listeners, and sets the gate.
        /// </summary>
        public void ResumeCurrentBackup(bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... BEGIN  ", LogActionStatus.Failed, LogActionType.MethodCall);
            if (m_currentBM != null)
            {
                m_currentBM.Resume(true, bResumeFromCSE);
            }
            else
            {
                InitializeAndStartBackup(ScanType.None, true);
            }

            if (m_sqlCurrentBM != null)
            {
                m_sqlCurrentBM.Resume(true);
            }
            if (oCPUModesHandler == null)
                oCPUModesHandler = new CPUModesHandler();
            oCPUModesHandler.vIntializeWindowsEventsListiners();
            eventBackupInitilaized.Set();
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... END  ", LogActionStatus.Failed, LogActionType.MethodCall);


        }

        /// <summary>
        /// Passes the window message through by reference to the manager's device-change handling;
        /// it does nothing before a manager exists.
        /// </summary>
        public void vHandleDeviceChange(ref Message m)
        {
            if (m_currentBM != null)
            {
                m_currentBM.vHandleDeviceChange(ref m);
            }
        }

        public DateTime WhenNextBackup()
        {
            return new DateTime();
        }


        /// <summary>
        /// Holds the gate for the whole request. The manager's online threads are reset unless it
        /// is waiting for the next schedule, then a run is requested. Afterwards the first-schedule
        /// flags are cleared, the start time recorded and bBackupManagerCompleted set to true
        /// before the gate is released.
        /// </summary>
        public void vRunBackupNow()
        {
            if (eventBackupInitilaized != null)
            {
                eventBackupInitilaized.WaitOne();
            }
            if (m_currentBM != null)
            {
                m_currentBM.bRunBackupNow = true;
                //if backupis running or scanning or running - force reset, else let it finish
                if (GetBackupManagerStatus() != BackupManagerStatus.WaitingFOrNextSchedule)
                {
                    m_currentBM.ResetOnlineThreads();
                }
                RunBackup();
                bIsFirstSchedule = false;
                m_currentBM.IsFirstSchedule = false;
                m_currentBM.dtiBackupStartTime = System.DateTime.Now;

                m_currentBM.bBackupManagerCompleted = true;
            }
            if (eventBackupInitilaized != null)
            {
                eventBackupInitilaized.Set();
            }
        }

        /// <summary>
        /// Removes the progress handler before adding it, so repeated re-index calls keep a single
        /// subscription. It returns early, after logging, when no manager exists.
        /// </summary>
        public void ReIndexHybridBackup()
        {
            if(m_currentBM == null)
            {
                CoreStaticMembers.ologger.LogError("Backup Manager is not initialized, aborting");
                return;
            }
            try
            {
                m_currentBM.HybridReindexProgressEvent -= new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);
                m_currentBM.HybridReindexProgressEvent += new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);
                m_currentBM.StartHybridReIndex();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception during Hybrid Re-Indexing" ,ex);
            }
        }

        /// <summary>
        /// False when no manager exists.
        /// </summary>
        public bool IsAnyItemFailed()
        {
            if (m_currentBM == null)
                return false;

            return m_currentBM.IsAnyItemFailed();
        }

        public void AbortHybridReIndexing()
        {
            if (m_currentBM != null)
                m_currentBM.AbortHybridReIndexing();
        }
        /// <summary>
        /// Re-index progress as a percentage together with running file and size totals.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        /// <summary>
        /// Exceptions thrown by subscribers are swallowed so they do not propagate back into the
        /// manager's re-index.
        /// </summary>
        private void HybridReindexProgressCallBack(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if (HybridReindexProgressEvent != null)
                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the raw message and relays it to _actionError with an "Error While Backing Up : "
        /// prefix.
        /// </summary>
        private void m_currentBM_BackupManagerErrorOcurredEvent(LanreNor.DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {
            Dictionary<string, string> msg = new Dictionary<string, string>();
            msg.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);
            CoreStaticMembers.ologger.LogError(sErrorMessage);
            _actionError(enumErroCode, msg);
        }

        /// <summary>
        /// Decides which progress events reach the UI. The top state is CES when CES is enabled,
        /// otherwise HybridBackup, SQLBackup (secondary VersioningEntriesRecover) or
        /// VersioningEntriesRecover (secondary Unknown); with CES or hybrid the secondary keeps its
        /// last value. Events without a file name always pass, and top-state events always pass.
        /// Other events are held back while top progress is recent. For example, with hybrid
        /// enabled, a hybrid event at 0 s shows, a copy event at 2 s is dropped, one at 6 s re-arms
        /// bForceShowPreparing, and one at 7 s shows.
        /// </summary>
        private void m_currentBM_BackupManagerProgressEvent(BackupProgressInfo oProgressInfo)
        {
            #region Check Primary Priority
            if (oSettings._DalvoniaCESConfig.CESEnabled)
                enumTopPrirotyState = BackupProgressState.CES;
            else if(oSettings._Configurations.EnbaleHybridBackup)
                enumTopPrirotyState = BackupProgressState.HybridBackup;
            else if (oSettings._OnlineSettings.IsDBBackupEnabled())
            {
                enumTopPrirotyState = BackupProgressState.SQLBackup;
                enumSecondaryPrirotyState = BackupProgressState.VersioningEntriesRecover;
            }
            else
            {
                enumTopPrirotyState = BackupProgressState.VersioningEntriesRecover;
                enumSecondaryPrirotyState = BackupProgressState.Unknown;
            }
            #endregion
            if (_SendBackupProgress != null)
            {                
                // Set to the current event's state, so the BackupCopyProgress test below checks
                // the event being handled.
                enumLastState = oProgressInfo.enumProgressState;
                if (!string.IsNullOrEmpty(oProgressInfo.sFileName))
                {
                    if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                    {                        
                        _SendBackupProgress(oProgressInfo);
                        if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                        {
                            dtLastTopPriorotyProgress = DateTime.Now;
                            bForceShowPreparing = false;
                        }
                    }
                    else if (oProgressInfo.enumProgressState == enumSecondaryPrirotyState)
                    {
                        // A secondary-state event shows only when at least five seconds have
                        // passed since the last top-priority event. An event 3 s after one is
                        // dropped; one 6 s after is shown and stamps the secondary time.
                        if ((DateTime.Now - dtLastTopPriorotyProgress) >= new TimeSpan(0, 0, 0, 5))
                        {                            
                            _SendBackupProgress(oProgressInfo);
                            dtLastSecondaryPriorityProgress = DateTime.Now;
                            bForceShowPreparing = false;
                        }
                    }
                    else
                    {
                        // With the flag set, copy progress shows immediately. Any other state
                        // shows only five seconds after the last secondary event, and showing one
                        // clears the flag.
                        if (bForceShowPreparing)
                        {
                            if (enumLastState == BackupProgressState.BackupCopyProgress)
                            {
                                _SendBackupProgress(oProgressInfo);
                            }
                            else
                            {
                                if ((DateTime.Now - dtLastSecondaryPriorityProgress) >= new TimeSpan(0, 0, 0, 5))
                                {
                                    _SendBackupProgress(oProgressInfo);
                                    dtLastDBBackupProgress = DateTime.Now;
                                    bForceShowPreparing = false;
                                }
                            }
                        }
                        else
                        {
                            // With the flag clear, nothing is shown, but once five seconds pass
                            // without top-priority progress the flag is set again so a later event
                            // can get through.
                            if ((DateTime.Now - dtLastTopPriorotyProgress) >= new TimeSpan(0, 0, 0, 5))
                            {
                                if (enumLastState != enumTopPrirotyState)
                                    bForceShowPreparing = true;
                            }
                        }
                    }                   
                }
                else
                {
                    _SendBackupProgress(oProgressInfo);
                }
            }
        }

        /// <summary>
        /// Relays completion with OperationSucceeded and the completion text under the
        /// "ErrorMessage" key.
        /// </summary>
        private void m_currentBM_BackupManagerCompleteEvent()
        {
            Dictionary<string, string> msg = new Dictionary<string, string>();
            msg.Add("ErrorMessage", "Backup completed !!!");
            _actionComplete(LanreNor.DalvoniaErrorCodes.OperationSucceeded, msg);
        }

        /// <summary>
        /// Passes file-manager status through unchanged; OnDBLoadCount also uses this path during
        /// database loading.
        /// </summary>
        private void m_currentBM_BackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
        {
            _SendUIStatus(oBackupStatus);
        }

        /// <summary>
        /// The timer is stopped first so a slow tick cannot overlap with the next one. A run is
        /// considered only when the last one finished, is soft-aborted, or this is the first
        /// schedule; otherwise the tick records that a backup is running and re-arms with the full
        /// interval. Any exception, such as a missing manager, is logged and the timer restarts
        /// with the settings interval.
        /// </summary>
        private void oSchedulerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            oSchedulerTimer.Stop();
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                CoreStaticMembers.ologger.LogToFile("Backup Manager Finished: " + m_currentBM.bBackupManagerFinished);
                CoreStaticMembers.ologger.LogToFile("Is First Schedule: " + bIsFirstSchedule);
                CoreStaticMembers.ologger.LogToFile("Current BM soft abort: " + m_currentBM.bBackupManagerSoftAbortedStatus);
                CoreStaticMembers.ologger.LogToFile("Current BM paused: " + m_currentBM.bBackupManagerPaused);

                if (m_currentBM.bBackupManagerFinished || bIsFirstSchedule || m_currentBM.bBackupManagerSoftAbortedStatus)
                {
                    bIsFirstSchedule = false;
                    m_bIsBackupRunning = false;

                    m_currentBM.IsFirstSchedule = false;

                    if (m_currentBM.bBackupManagerFinished)
                    {
                        // Time left until the last finish plus the interval. A finish at 10:00
                        // with a 15-minute interval, checked at 10:05, gives 600,000 ms; a result
                        // at or below zero uses the full interval. On soft-abort or first-schedule
                        // ticks dTimerInterval keeps its previous value.
                        double lastInterval = (m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now).TotalMilliseconds;

                        dTimerInterval = lastInterval <= 0 ? dSettingsInterval : lastInterval;
                    }
                    // Reads the next run time under the manager's NextRunSync lock.
                    lock (m_currentBM.NextRunSync)
                    {
                        CoreStaticMembers.ologger.LogToFile("Next Backup Run: " + m_currentBM.dtiNextBackupTime);
                        double secondsToWait = (m_currentBM.dtiNextBackupTime - DateTime.Now).TotalSeconds;
                        CoreStaticMembers.ologger.LogToFile("Seconds to Wait: " + secondsToWait);

                        // A run starts if the next run time has passed or is at most 30 seconds
                        // away. For example, a next run 20 seconds ahead starts now instead of
                        // waiting a full timer period.
                        if (m_currentBM.dtiNextBackupTime <= DateTime.Now || secondsToWait <= 30)
                        {
                            m_currentBM.LastHandledIntervalTime = m_currentBM.dtiNextBackupTime;

                            // A soft-aborted manager is resumed, and so is the SQL manager, unless
                            // each is paused. A manager that is not soft-aborted and not paused
                            // instead has its online, dedup and new-folder threads reset before
                            // the run.
                            if (m_currentBM.bBackupManagerSoftAbortedStatus)
                            {
                                if (!m_currentBM.bBackupManagerPaused)
                                    m_currentBM.Resume();

                                if (m_sqlCurrentBM != null && !m_sqlCurrentBM.bSQLBackupManagerPaused)
                                    m_sqlCurrentBM.Resume();
                            }
                            else if (!m_currentBM.bBackupManagerPaused)
                            {
                                CoreStaticMembers.ologger.LogToFile("Resetting online threads");
                                m_currentBM.ResetOnlineThreads();
                                m_currentBM.ResetDedupThread();
                                m_currentBM.ResetnewfolderThread();
                            }

                            m_currentBM.dtiBackupStartTime = System.DateTime.Now;

                            RunBackup();
                            // Cleared after requesting the run, so the next tick sees it as
                            // unfinished until the manager or StopCurrentBackup sets the flag
                            // again.
                            m_currentBM.bBackupManagerFinished = false;
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Schedule Elapsed ...  Schedule Next Interval : " + dTimerInterval / 60 / 1000, LogActionStatus.Failed, LogActionType.MethodCall);
                    oSchedulerTimer.Stop();
                    // Timer intervals must be positive, so a zero or negative computed value falls
                    // back to the settings interval.
                    oSchedulerTimer.Interval = dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval;
                    oSchedulerTimer.Start();
                }
                else
                {
                    // The previous run has not finished, so this tick only records that a backup
                    // is running and checks again after one full settings interval.
                    m_bIsBackupRunning = true;

                    dTimerInterval = dSettingsInterval;

                    oSchedulerTimer.Stop();
                    oSchedulerTimer.Interval = dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval;
                    oSchedulerTimer.Start();
                }
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while oSchedulerTimer_Elapsed Ex Message " + exc.Message, LogActionStatus.Failed, LogActionType.MethodCall);
                if (m_currentBM != null)
                    m_currentBM.dtiBackupStartTime = System.DateTime.Now;
                oSchedulerTimer.Stop();
                oSchedulerTimer.Interval = dSettingsInterval;
                oSchedulerTimer.Start();

            }


        }


    }
}
