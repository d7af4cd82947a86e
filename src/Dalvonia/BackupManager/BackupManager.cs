/*
 * Coordinates a backup run across several threads: it builds a background worker and a files
 * populator that scans include paths into a shared backup list, then reacts when the scan
 * completes by collecting deleted items from the versioning manager and handing them to the purge
 * thread. A periodic status timer reads the same backup list and the versioning cache to compute a
 * protection level and the next scheduled run, then raises the UI status event. Cache folders are
 * cleared before a scanner restart, and a watcher timer keeps restarting the file watcher. Many
 * public volatile flags carry run state between the worker, timers and handlers.
 */
using System;
using System.Linq;
using System.Xml;
using DordeLix;
using System.ComponentModel;
using System.IO;
using Dalvonia.DataXMlHandler;
using static Dalvonia.Scanner;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.Versioning;
using Dalvonia.ContinueBackupManager;
using System.Security.Cryptography.X509Certificates;
using Dalvonia.xDeltaManager;
using DordeLix;
using System.Windows.Forms;
using Dalvonia.HybridBackup;

using System.Threading;

namespace Dalvonia.BackupManager
{
    //the overall file handling module, it drives the filepopulator and the watcher

    partial class BackupManager
    {
        #region constructor/destructor

        /// <summary>
        /// Running totals for the backup cache, set elsewhere in the class; the cap on cache
        /// entries is MaximumAllowedCacheCount below.
        /// </summary>
        private long lBackupCacheSize;
        private int nBackupCacheFilesCount;

        public event CheckCacheDelegate CheckCache;


        #region public sections
        public XmlDocument HashGeneratorPluginSettings
        {
            get 
            {
                return xdoc_HashGeneratorPluginSettings;
            }
            set 
            {
                xdoc_HashGeneratorPluginSettings = value;
            }
        }

        public XmlDocument CompressorPluginSettings
        {
            get
            {
                return xdoc_CompressorPluginSettings;
            }
            set 
            {
                xdoc_CompressorPluginSettings = value;
            }
        }

        public IBackupPlugin CompressorBackupPlugin
        {
            get
            {
                return _ICompressorBackupPlugin;
            }
            set
            {
                _ICompressorBackupPlugin = value;
            }
        }

        public IBackupPlugin HashGeneratorBackupPlugin
        {          
            get
            {
                return _IHashGeneratorPlugin;
            }
            set
            {
                _IHashGeneratorPlugin = value;
            }
        }

        public bool bBackupManagerCompleted;
        public virtual event BackupManagerProgress BackupManagerProgressEvent;
        public virtual event BackupManagerComplete BackupManagerCompleteEvent;
        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;
        public virtual event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;
        public virtual event BackupManagerUserFlagsUpdated BackupManagerBackupManagerUserFlagsUpdatedEvent;
        public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;
        public event ScannerCompleted MainScannerCompletedEvent;
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        #endregion public sections
        #region private declerations
        
        /// <summary>
        /// Shared pending-files list; the populator fills it and the status timer, cache checks and
        /// report callback read its count, so swapping it (constructor, ResetBackupList,
        /// RestartScanner) changes what all of them see.
        /// </summary>
        private BackupList m_backupList;
        private BackgroundWorker BackgroundBackup;
        private FilesReport _filesReportManager;

        //Dictionary of all included directories coming from the backupmanager which are being scanned
        public Dictionary<string, SearchDir> m_searchDirectories;

   
        private int nConsumedFilesCount;
        private double dCurrentSpeed;
        /// <summary>
        /// Lock object reserved for VSS snapshot work, so only one thread touches the VSS instance
        /// at a time.
        /// </summary>
        private object VssInstanceLock = new object();

        private IBackupPlugin _ICompressorBackupPlugin;
        private xdeltaManager _BlManager = new xdeltaManager();
        private Dalvonia.DeltaManagers.RSyncManager _rsManager = new Dalvonia.DeltaManagers.RSyncManager();

        private XmlDocument xdoc_HashGeneratorPluginSettings;
        private XmlDocument xdoc_CompressorPluginSettings;
        /// <summary>
        /// Cached settings instance used by most methods here; LoadRenameAutoExclude also fetches
        /// Settings.GetInstance() again into a local.
        /// </summary>
        private Settings oSettings = Settings.GetInstance();
        private IBackupPlugin _IHashGeneratorPlugin;
        
        private DataXMLHandler oCurrentIncludeHandler;
        private DordeLix.DordeLix oWatcher;
        private double dCalculatedUploadSpeed;
        private DataXMLHandler rulesHandler;
        private Thread _restartWatcherThread;
        private Thread _SyncBackupThread;
        private Thread oUploadThread;
        private Thread _uploadArchiveThread;
        private BackupDataArchiveManager _backupArchiveManager;
        
        public bool bBackupManagerWaiting = true;        //true if we dont have any files ==> the thread is waiting
        private List<DeletedFile> lstWatcherDeletedFiles = new List<DeletedFile>();
        public FilesPopulator oFilesPopulator;
        /// <summary>
        /// Set by the populator completion handler and read by other threads, hence volatile so
        /// each read sees the latest write without a lock.
        /// </summary>
        public volatile bool bPopulationFinished;
        public volatile bool bBackupManagerFinished;
        public volatile bool bBackupManagerPaused;
        public volatile bool bBackupManagerResumed; 
        public volatile bool bBackupManagerAborted;
        public volatile bool bBackupManagerAbortedStatus;
        public volatile bool bBackupManagerSoftAbortedStatus;
        public volatile bool bProcessingStarted;
        public volatile bool bScanningStarted = true;
        /// <summary>
        /// Auto-reset: each Set releases a single waiting thread and the event returns to
        /// unsignaled, so one "run now" request triggers one run.
        /// </summary>
        public readonly AutoResetEvent eventRunBackupNow = new AutoResetEvent(false);
        public bool bRunBackupNow;
        public DateTime dtiBackupStartTime;
        public DateTime dtiBackupFinishTime;
        public DateTime dtiNextBackupTime;
        /// <summary>
        /// Paired with dtiNextBackupTime under NextRunSync; while the manager is finished, on its
        /// first schedule or soft-aborted, the status timer only advances the next-run time once
        /// this equals it.
        /// </summary>
        public DateTime LastHandledIntervalTime = DateTime.MinValue;
        /// <summary>
        /// Guards the next-run calculation in oSendUIStatus_Elapsed so concurrent timer ticks don't
        /// compute dtiNextBackupTime at the same time.
        /// </summary>
        public object NextRunSync = new object();
        private bool isForceStartNextTime;
        private bool bPopulatorEventSet;
        public bool IsFirstSchedule = true;
        public double dSettingsInterval;
        /// <summary>
        /// Default cap of 10000 cache entries; AbortBackgroundWorker may replace it from the
        /// encrypted "AppConfig:MaxCacheCount" setting.
        /// </summary>
        private long MaximumAllowedCacheCount = 10000;
        /// <summary>
        /// Starts signaled, so threads waiting on it pass straight through until a pause resets it.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

        private PreviousJobRecovery oRecoveryObject;
        private VSSManager.VSSSnapshotManager _VSSManager;
        private int nUploadedCountPerBackupRun = 0;

        System.Timers.Timer oGlobalDeDupTimer;
        System.Timers.Timer onewfolderTimer;
        private System.Timers.Timer oOnlineDeleteTimer;
        System.Timers.Timer oSendUIStatus;      //sending progress
        System.Timers.Timer oCheckRestartWatcherTimer;
        System.Timers.Timer CheckUploadArchiveTimer;
        private ManualResetEvent eventCahcelimitReached;
        private Semaphore oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);
        int nFirstTime;
        /// <summary>
        /// 5 MiB, i.e. 5 * 1024 * 1024 = 5,242,880 bytes.
        /// </summary>
        const long MinBlSize = 5 * 1024 * 1024;
        /// <summary>
        /// 1 MiB copy buffer: 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const int CopyBufferSize = 1024 * 1024;
        bool bRunCheckDeDupNow;
        double dTotalProgress;

        OnlineHandlerBase oUploadOnlineHandler;
        OnlineHandlerBase oCheckDeDupOnlineHandler;
        OnlineHandlerBase onewfolderOnlineHandler;
        OnlineHandlerBase oPurgeOnlineHandler;
        OnlineHandlerBase oRemoveOnlineHandler;
        OnlineHandlerBase oThumbsUploadOnlineHandler;
        OnlineHandlerBase oRenameOnlineHandler;

        private volatile bool bShouldStartOMForUpload = true;
        private volatile bool bShouldStartOMForCheckDeDup = true;
        private volatile bool bShouldStartOMFornewfolder = true;
        private UpdateBackupDate oUpdateBackupDate;

        private volatile bool bDedupQueCompleteRecieved;
        private volatile bool bnewfolderCompleteRecieved;
        private volatile bool bShouldStartOMForPurge = true;

        private object timerLockObject = new object();

        private object _coldStorageLock = new object();
        private LanreNor.ColdStorageValidator _ColdStorageVal;
        
        private object _ocrLock = new object();
        private LanreNor.DataSelectionScaner.OCRValidator _ocrValidator;

        private readonly HybridFiltersManager _hybridFiltersManager = new HybridFiltersManager();

        private object ODeDupLockObject = new object();
        private object OnewfolderLockObject = new object();
        /// <summary>
        /// Skipped-file entries keyed by string; access should go through the same thread
        /// discipline as the other shared collections here.
        /// </summary>
        private Dictionary<string, SkippedItems> DicSkippedFiles = new Dictionary<string, SkippedItems>();
        private object DBLock = new object();
        private DateTime lastCheckTime = DateTime.MinValue;
        private bool bLastCheckResult = true;
        private object PurgeLock = new object();
        #endregion private declerations

        #region Signed Policy Checking 2015

        /// <summary>
        /// Manual-reset event: once set it stays signaled, so every reader checking for a reindex
        /// abort sees it until it is reset.
        /// </summary>
        public ManualResetEvent AbortHybridReIndexEvent;
        bool _bHybridReIndexStarted = false;

        /// <summary>
        /// Count and byte totals for a hybrid reindex, with the matching processed counters, from
        /// which reindex progress can be computed.
        /// </summary>
        private long _totalReIndexCount;
        private long _totalReindexSize;
        private long _totalReindexSizeProcessed;
        private long _totalReindexCountProcessed;

        #endregion

        /// <summary>
        /// Order matters: any old worker is torn down first, then a new worker and a new populator
        /// are wired to their completion handlers before settings, rename exclusions, the policy
        /// rules handler, VSS and the files report are set up. The populator is only constructed
        /// here, not started. On a fresh object BackgroundBackup is still null, so
        /// AbortBackgroundWorker does nothing and the cache cap stays at 10000.
        /// </summary>
        public BackupManager(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            //backup list will reset on ubdating include/exclude
            //it will reset in backup manager constructor

            AbortBackgroundWorker();
            //create back ground worker to start and cancel the backup process from guiprocess with threading

            BackgroundBackup = new BackgroundWorker();
            // DoWork runs on a thread-pool thread; RunWorkerCompleted fires after DoWork returns,
            // whether it finished, threw or was cancelled.
            BackgroundBackup.DoWork += new DoWorkEventHandler(OnBackupManager_DoWork);
            BackgroundBackup.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupManager_Completed);
            //create filepopulator who reads single include from datahandler
            //who puts found files into work queue
            oCurrentIncludeHandler = currentIncludeHandler;
            oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
            // The same completion handler is attached again in RestartScanner to each new
            // populator, so scan completion is handled the same way after a restart.
            oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
            
            m_backupList = BackupList;

            oRecoveryObject = new PreviousJobRecovery();

            vLoadBackupSettings();
            LoadRenameAutoExclude();
            
            // The rules handler reads the policy XML and shares the same backup list as the
            // populator.
            rulesHandler = new DataXMLHandler(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
            _VSSManager.SetLog(Dalvonia.CommonTypes.CoreStaticMembers.ologger);
            
            _filesReportManager = new FilesReport();
            // The files report pulls the pending count on demand through this callback instead of
            // being pushed updates.
            _filesReportManager._requestPendningCount += new FilesReport.RequestPendingCountDelegate(OnFilesReportRequestPendingCount);
        }

        #region AutoExcludeRename
        
        private List<string> _renameAutoExclude = new List<string>();
        /// <summary>
        /// Default extensions excluded from rename/delete handling, stored without dots to match
        /// the format LoadRenameAutoExclude produces from the configured list.
        /// </summary>
        private List<string> _rename_delete_excludedExtensions = new List<String> { "cdncomtdl", "crdownload", "tmp", "ess", "downloading" };

        /// <summary>
        /// Fills _renameAutoExclude from the "path" attribute of each Data/Item node in the rename
        /// auto-exclude XML, creating that file first from RenEx.xml under the root directory when
        /// it is configured but missing. If generation throws, the error is logged and the method
        /// returns early, which also skips the extension override at the end, so the default
        /// extension list stays in place.
        /// </summary>
        private void LoadRenameAutoExclude()
        {
            Settings s = Settings.GetInstance();

            if (!string.IsNullOrEmpty(s._DalvoniaPaths.RenameAutoExclude))
            {
                if (!File.Exists(s._DalvoniaPaths.RenameAutoExclude))
                {
                    //try to generate it
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(s._DalvoniaPaths.RootDirectory + "RenEx.xml");
                        Policy p = new Policy();
                        p.GenerateAutoExcludeXML(doc, s._DalvoniaPaths.RenameAutoExclude);
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(string.Format("Failed to generate rename exclude XML"));
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        return;
                    }
                }
                
                XmlDocument autoDoc = new XmlDocument();
                // Loaded from the configured path whether it already existed or was just generated
                // above; a load failure here is not caught by this method.
                autoDoc.Load(oSettings._DalvoniaPaths.RenameAutoExclude);

                XmlNodeList nds = autoDoc.SelectNodes("Data/Item");
                if (nds != null)
                {
                    foreach (XmlNode nd in nds)
                    {
                        if (nd.Attributes != null)
                        {
                            string path = nd.Attributes["path"].Value.ToString();
                            // Empty path attributes are dropped so only real paths reach the
                            // exclusion list.
                            if (!string.IsNullOrEmpty(path))
                            {
                                _renameAutoExclude.Add(path);
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(oSettings._Configurations.RenameExcludedExtensions))
            {
                // Dots are removed and the list is split on semicolons, dropping empty parts; for
                // example ".tmp;.crdownload;" becomes ["tmp", "crdownload"]. Every dot is removed,
                // so ".tar.gz" would become "targz".
                _rename_delete_excludedExtensions  = oSettings._Configurations.RenameExcludedExtensions.Replace(".", "").Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        #endregion AutoExcludeRename

        /// <summary>
        /// Callback raised by FilesReport when it needs the pending figure; answers with the
        /// current backup list count.
        /// </summary>
        void OnFilesReportRequestPendingCount()
        {
            _filesReportManager.SetPendingCount(m_backupList.GetCount());
        }

        public void SendFailedFiles()
        {
            if (_filesReportManager == null)
            {
                return;
            }
            _filesReportManager.SendFailedFiles();
        }

        /// <summary>
        /// Returns 0 when no report manager exists; otherwise the ResetCount flag is passed through
        /// to the report, which decides whether the counter restarts after this read.
        /// </summary>
        public int GetBackupCountSoFar(bool ResetCount = true)
        {
            if (_filesReportManager == null)
            {
                return 0;
            }
            return _filesReportManager.GetBackedupCount(ResetCount);
        }

        /// <summary>
        /// Finalizer, run on the finalizer thread at a time chosen by the garbage collector: stops
        /// the status timer, writes the backup list to disk and drops the reference, disconnects
        /// the hybrid DB if set and aborts the files reporter.
        /// </summary>
        ~BackupManager()
        {
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }
            if (m_backupList != null)
            {
                m_backupList.DumpToDisk();
                m_backupList = null;
            }
            if (_hybridDB != null)
            {
                _hybridDB.DisconnectDB();
            }
            if (_filesReportManager != null)
            {
                _filesReportManager.AbortFilesReporter();
            }
        }
        #endregion constructor/destructor

        #region private functions
        
        /// <summary>
        /// Cancels, disposes and drops the current worker, each step in its own try so one failure
        /// doesn't stop the rest, then reloads the cache cap. The reload happens only when a worker
        /// existed. A value of zero or below, a missing setting or an unparsable string all fall
        /// back to 10000; for example "25000" gives 25000 and "0" gives 10000.
        /// </summary>
        private void AbortBackgroundWorker()
        {
            if (BackgroundBackup != null)
            {
                try
                {
                    BackgroundBackup.CancelAsync();
                }
                catch (Exception) { }
                try
                {
                    BackgroundBackup.Dispose();
                }
                catch (Exception) { }
                try
                {
                    BackgroundBackup = null;
                }
                catch (Exception) { }

                try
                {
                    MaximumAllowedCacheCount = long.Parse((string)Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.EncryptedEntry));
                    if (MaximumAllowedCacheCount <= 0)
                    {
                        MaximumAllowedCacheCount = 10000;
                    }
                }
                catch (Exception) 
                {
                    MaximumAllowedCacheCount = 10000;
                }
            }
        }
        #endregion private functions

        /// <summary>
        /// False both when no worker exists (e.g. after AbortBackgroundWorker) and when the worker
        /// is idle.
        /// </summary>
        public bool IsBackupThreadRunning()
        {
            return (BackgroundBackup != null && BackgroundBackup.IsBusy);
        }

        /// <summary>
        /// Only the manager's reference changes; unlike RestartScanner, the populator is not
        /// rebuilt, so it keeps the list it was built with.
        /// </summary>
        public void ResetBackupList(BackupList backupList)
        {
            m_backupList = null;

            m_backupList = backupList;
        }

        /// <summary>
        /// Status tick: computes a protection level from the share of pending files, moves the
        /// next-run time forward when it has passed, and raises the UI status event. Any exception,
        /// including one from raising the event, is swallowed so nothing escapes the timer thread.
        /// </summary>
        private void oSendUIStatus_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                int nBackupListCount = m_backupList.GetCount();
                int nVersioningCacheCount = 0;
                
                // Locked on the dictionary itself so the count is read consistently with other
                // code that locks the same object.
                lock (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                {
                    nVersioningCacheCount = Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
                }

                ProtectionLevel enumCurrentPLevel = ProtectionLevel.Protection_Error;

                if (nBackupListCount > 0)
                {
                    int nTotalBackupCount = nVersioningCacheCount + nBackupListCount;
                    // Pending share of all known files. Example: 30 pending and 570 cached gives
                    // 30/600 = 5%, which is Full; 100 and 300 gives 25%, Sufficient; 60 and 40
                    // gives 60%, Error.
                    double nPercentagePending = ((double)nBackupListCount / nTotalBackupCount) * 100;

                    // Exactly 5% matches this first branch, so it counts as Full even though the
                    // next condition also includes 5.
                    if (nPercentagePending <= 5)
                    {
                        enumCurrentPLevel = ProtectionLevel.Protection_Full;
                    }
                    else if (nPercentagePending >= 5 && nPercentagePending <= 50)
                    {
                        enumCurrentPLevel = ProtectionLevel.Protection_Sufficient;
                    }
                    else
                    {
                        enumCurrentPLevel = ProtectionLevel.Protection_Error;
                    }
                }
                else
                {
                    // No pending files at all is reported as full protection regardless of the
                    // cache count.
                    enumCurrentPLevel = ProtectionLevel.Protection_Full;
                }


                if (dtiNextBackupTime < DateTime.Now)
                {
                    if (oSettings._Configurations.EnableBackupInterval)
                    {
                        lock (NextRunSync)
                        {
                            bool proceed = true;
                            // In these states the next run is only recalculated after the interval
                            // handler has recorded this exact due time in LastHandledIntervalTime;
                            // until then the past due time stays as it is.
                            if (bBackupManagerFinished || IsFirstSchedule || bBackupManagerSoftAbortedStatus)
                            {
                                if (LastHandledIntervalTime != dtiNextBackupTime)
                                    proceed = false;
                            }
                            if (proceed)
                            {
                                // Next run is the last finish time plus the interval; if that is
                                // already past, it is counted from now. Example: finish 10:00 with
                                // 3,600,000 ms gives 11:00; if it is now 11:30, it becomes 12:30.
                                dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                                if (DateTime.Now > dtiNextBackupTime)
                                {
                                    dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without an interval setting the next run comes from the Windows task
                        // scheduler instead.
                        dtiNextBackupTime = Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                    }
                }

                BackupStatus oBackupStatus = new BackupStatus();
                oBackupStatus.bPendingCountLimitReached = m_backupList.bBackupListLimitReached;
                // When the list has hit its limit, the maximum size is reported rather than the
                // live count.
                oBackupStatus.nPendingFilesCount = m_backupList.bBackupListLimitReached ? m_backupList.nMaxEntriesSize : nBackupListCount;
                oBackupStatus.enumCurrentPLevel = enumCurrentPLevel;
                oBackupStatus.dtiNextBackupRun = dtiNextBackupTime;
                oBackupStatus.dtiLastBackupRun = dtiBackupFinishTime;
                oBackupStatus.nTotalFileBackedUp = nVersioningCacheCount;
                oBackupStatus.dSpeedinBytes = dCalculatedUploadSpeed;
                oBackupStatus.skippedFilesCount = m_backupList.LongPathFilesHashes.Count;

                BackupManagerSendUIStatusEvent(oBackupStatus);
            }
            catch (Exception) { }
        }

        //variables added to control online manager
        volatile bool bShouldStartOMForRename = true;

        #region private functions
        
        //called by filepopulator when have finished loading one include! 
        public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
        {
            // Runs when the populator finishes: the scan flags are updated and
            // MainScannerCompletedEvent is raised before the abort check, so listeners learn the
            // scan ended even on an aborted run.
            bScanningStarted = false;
            bPopulationFinished = true;

            MainScannerCompletedEvent();

            if (bBackupManagerAborted)
            {
                return;
            }

            // An empty scan marks the run complete, but processing continues so deleted items are
            // still found and purged.
            if (nPopulationCount == 0)
            {
                BackupManagerCompleteEvent();
                bBackupManagerFinished = true;
            }
            
            // Without a versioning manager there is no deletion data, so the handler stops here.
            if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager == null)
            {
                return;
            }
                //get delted itmes from versioning db

            Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.GetDeletedItems();
                
            RenamedFilesDetector oRenameFileDetector = new RenamedFilesDetector();
            List<RenamedPath> lstRenamedItems = null;
            var lstRenamedFolders = (List<RenamedPath>)null;

            if (lstRenamedItems != null)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleRenamedItems(lstRenamedItems);

                lstRenamedFolders = oRenameFileDetector.vDetectRenamedFolder(lstRenamedItems);
                if (lstRenamedFolders != null)
                {

                    foreach (RenamedPath rPath in lstRenamedFolders)
                    {
                        if (Directory.Exists(rPath.sNewFilePath) && m_backupList.GetEntry(rPath.sNewFilePath, true) != null)
                        {
                            rPath.sNewFilePath = "";
                            rPath.sOldFilePath = "";
                        }
                        else
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------");
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(rPath.sNewFilePath + " ---> " + rPath.sOldFilePath);
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------");
                        }
                    }

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Concat("**************** Renamed Files   **************** ::: ", lstRenamedFolders.Count));
                }
            }

            // Deleted items are loaded by GetDeletedItems above and then resolved here; the
            // result, null or not, is passed to the purge thread.
            var lstDeletedFiles = (List<DeletedFile>)Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.HandleDeletedItems();

            if (lstDeletedFiles != null)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Concat("**************** Deleted Files   **************** ::: ", lstDeletedFiles.Count));
            }
            
            vStartOnlineManagerPurgeThread((List<DeletedFile>)lstDeletedFiles);
            
            if (lstRenamedFolders != null)
            {
                vStartOnlineManagerRenameThread((List<RenamedPath>)lstRenamedFolders);
            }
        }

        #endregion private functions
        #region Clean Cache Folders

        /// <summary>
        /// Deletes leftover files from the backup cache, dedup temp and thumbs cache folders,
        /// keeping the .gsxml/._gsxml metadata files and any file that still has such a sidecar;
        /// the folders temp directory is emptied without these checks. Extensions are compared
        /// case-insensitively.
        /// </summary>
        public void CleanCacheFolders()
        {
            DirectoryInfo dirInfoCache = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory),
                            dirdeduptemp = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath),
                            dirThumbsCache = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath),
                            dirTempCache = new DirectoryInfo(oSettings._DalvoniaPaths.FoldersTempFolderPath);

            List<string> files = new List<string>();
            if (dirInfoCache.Exists)
            {
                FileInfo[] arrFileCacheDir = dirInfoCache.GetFiles("*.*");
                foreach (FileInfo fi in arrFileCacheDir)
                {
                    if (string.Compare(fi.Extension, ".gsxml", true) != 0 && string.Compare(fi.Extension, "._gsxml", true) != 0)
                    {
                        files.Add(fi.FullName);
                    }
                }
            }
            if (dirdeduptemp.Exists)
            {
                FileInfo[] arrFileCacheDir = dirdeduptemp.GetFiles("*.*");
                foreach (FileInfo fi in arrFileCacheDir)
                {
                    if (string.Compare(fi.Extension, ".gsxml", true) != 0 && string.Compare(fi.Extension, "._gsxml", true) != 0)
                    {
                        files.Add(fi.FullName);
                    }
                }
            }
            if (dirThumbsCache.Exists)
            {
                FileInfo[] arrFileCacheDir = dirThumbsCache.GetFiles("*.*");
                foreach (FileInfo fi in arrFileCacheDir)
                {
                    if (string.Compare(fi.Extension, ".gsxml", true) != 0 && string.Compare(fi.Extension, "._gsxml", true) != 0)
                    {
                        files.Add(fi.FullName);
                    }
                }
            }

            if (dirTempCache.Exists)
            {
                // Files here are deleted straight away inside the loop, without the per-file
                // try/catch used for the other folders.
                FileInfo[] arrFileCacheDir = dirTempCache.GetFiles("*.*");       //we do not need exclusion in this one
                foreach (FileInfo fi in arrFileCacheDir)
                {
                        File.Delete(fi.FullName);
                }
            }

            foreach (string delete_file in files)
            {
                try
                {
                    string file = Path.GetFileName(delete_file);
                    if (file == null)
                        continue;
                    // The sidecar is searched in all three folders, not only the file's own; for
                    // example "a.bin" in the cache is kept if "a.bin.gsxml" exists in the thumbs
                    // folder.
                    string check1 = Path.Combine(dirInfoCache.FullName, file) + ".gsxml";
                    string check2 = Path.Combine(dirInfoCache.FullName, file) + "._gsxml";
                    string check3 = Path.Combine(dirdeduptemp.FullName, file) + ".gsxml";
                    string check4 = Path.Combine(dirdeduptemp.FullName, file) + "._gsxml";
                    string check5 = Path.Combine(dirThumbsCache.FullName, file) + ".gsxml";
                    string check6 = Path.Combine(dirThumbsCache.FullName, file) + "._gsxml";
                    if (File.Exists(check1) || File.Exists(check2) || File.Exists(check3) || File.Exists(check4) || File.Exists(check5) || File.Exists(check6))
                    {
                        continue;
                    }
                    File.Delete(delete_file);
                }
                catch (Exception ex)
                {
                    // Failures are logged per file so one locked file doesn't stop the rest from
                    // being removed.
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message);
                }
            }
        }

        #endregion Clean Cache Folders

        #region RestartScanner After cancel and no cancel
        
        /// <summary>
        /// Cancels the running populator, clears cache folders, then swaps in the given backup list
        /// and starts a new populator wired to the same completion handler. A cache cleanup failure
        /// is logged and the restart still proceeds; any other failure is logged and leaves the
        /// populator as it was at that point.
        /// </summary>
        public void RestartScanner(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            try
            {
                oFilesPopulator.Cancel();

                try
                {
                    CleanCacheFolders();
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", ex);
                }

                m_backupList = BackupList;
                oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
                oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
                oFilesPopulator.Start(true);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Starting file scanner");
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed restarting file scanner: ", ex);
            }
        }
        #endregion RestartScanner After cancel and no cancel

        #region ZS-6993
        private DateTime nLastCheckTime = new DateTime(0);
        #endregion ZS-6993

        /// <summary>
        /// Creates the watcher restart timer when none exists or when forced, then starts it. The
        /// interval depends on whether a backup list exists at creation: 1 minute (60,000 ms)
        /// without one, which also forces recreation on the next tick, or 24 hours (86,400,000 ms)
        /// with one. Both sides of the | are evaluated, since it is the non-short-circuit operator.
        /// </summary>
        private void StartWatcherTimer(bool bForceNew = false)
        {
            if (oCheckRestartWatcherTimer == null | bForceNew)
            {
                if (oCheckRestartWatcherTimer != null)
                {
                    oCheckRestartWatcherTimer.Stop();
                    oCheckRestartWatcherTimer = null;
                }

                oCheckRestartWatcherTimer = new System.Timers.Timer();
                oCheckRestartWatcherTimer.Elapsed -= oCheckRestartWatcherTimer_Elapsed;
                oCheckRestartWatcherTimer.Elapsed += oCheckRestartWatcherTimer_Elapsed;

                if (m_backupList == null)
                {
                    oCheckRestartWatcherTimer.Interval = 60*1*1000;
                    isForceStartNextTime = true;
                }
                else
                {
                    oCheckRestartWatcherTimer.Interval = 24*60*60*1000;
                    isForceStartNextTime = false;                    
                }
            }

            // Reached on every call, so an existing timer is restarted with its existing interval
            // when no new one is built.
            oCheckRestartWatcherTimer.Start();
        }

        /// <summary>
        /// Stops the timer so ticks don't overlap during the restart, restarts the watcher without
        /// resetting the cache, then re-arms. Example: first started with no list gives 1 minute
        /// and force true; on the tick a new timer is built, and if the list now exists it gets 24
        /// hours and force false, so later ticks just restart that same timer.
        /// </summary>
        void oCheckRestartWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (oCheckRestartWatcherTimer != null)
            {
                oCheckRestartWatcherTimer.Stop();
            }

            RestartWatcher(false);                    //parameter false indicates it should not reset cache during restart watcher

            StartWatcherTimer(isForceStartNextTime);
        }

        #region DataSection

        /// <summary>
        /// Lock object for the extension lists below, which can be read and replaced from different
        /// threads.
        /// </summary>
        object extensionsLock = new object();
        List<string> aForcedVSSExtensions = new List<string>();
        private List<string> aBLExtensions = new List<string>();
        #endregion DataSection
    }
}
