/*
 * Wraps one BackupScheduler behind a façade that the rest of the program calls. The constructor
 * first sets up the process-wide logger and settings held in CoreStaticMembers, then creates the
 * scheduler and relays each scheduler event to a matching public event on this class. Most public
 * methods forward to the scheduler after a null check. The rest handle a few jobs of their own:
 * the CES start and stop sequence that pauses, re-targets and resumes the backup, and the
 * schedule-window test in IsRunBackupNow. They also run two chained online workflows, LMF then CMF
 * and Verify then ConfirmVerify, each tracked by a ManualResetEvent and retried every five minutes
 * by replaceable timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Dalvonia;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using LanreNor;
using Dalvonia.SQLBackupManager;
using System.Runtime.Remoting.Contexts;
using Dalvonia.DeleteFix;

namespace Dalvonia
{
    /// <summary>
    /// Each instance owns one scheduler for its whole life, but logger, settings, overlay handler
    /// and CSEHandler are static members of CoreStaticMembers shared by every instance, guarded
    /// only during initialization by _LogInitLock.
    /// </summary>
    public class DalvoniaBackupManager
    {
        /// <summary>
        /// These events are raised only from the relay handlers below, each of which checks for
        /// subscribers first, so raising with no listener is a no-op; _actionOnPendingsComplete is
        /// raised with DalvoniaErrorCodes.Undefined and a null dictionary after pending-list
        /// removals.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SharedEvents.ActionProgressDelegate _actionProgress;
        public event SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event SharedEvents.BackupManagerSendUIStatusDelegate _SendSQLUIStatus;
        public event SharedEvents.BackupProgressDelegate _BackupProgress;
        public event SharedEvents.ActionCompeleteDelegate _actionOnPendingsComplete;
        public event SharedEvents.UserFlagsUpdate _UserUpdateFlagsComplete;
        public event SharedEvents.CheckCacheDelegate CheckCache;

        private BackupScheduler oScheduler;
        /// <summary>
        /// Holds the enum default until vStartCESJob sets Running; its value before that assignment
        /// is what vResetCompressorBackupDestination receives, and vStopCESJob and the
        /// finalizing-complete handler move it to Finalizing and then Stopped.
        /// </summary>
        private CSEStatus enumCurrentCSEStatus;
        /// <summary>
        /// Counts signature files handled by the most recent vStopCESJob; zero makes that method
        /// finish the CES stop itself instead of uploading.
        /// </summary>
        private int nSigFileCount;
        /// <summary>
        /// Null until LMFInit runs or after LMFInit fails to set up; otherwise unsignaled while the
        /// LMF/CMF chain is in progress and set by a successful CMF confirm, which is what
        /// IsLMFRunning reads.
        /// </summary>
        ManualResetEvent _reauthSuccess;
        /// <summary>
        /// Both reauth timers are recreated on every failure, so at most one pending retry per step
        /// is referenced at a time; the LMF step uses _reauthRetryTimer and the CMF step
        /// _reauthConfirmRetryTimer.
        /// </summary>
        System.Timers.Timer _reauthRetryTimer;
        System.Timers.Timer _reauthConfirmRetryTimer;

        /// <summary>
        /// Plays the same role for the Verify/ConfirmVerify chain as _reauthSuccess does for
        /// LMF/CMF, and is read by IsVerifyBackupRunning; its two timers retry the Verify and
        /// ConfirmVerify steps respectively.
        /// </summary>
        ManualResetEvent _verifySuccess;
        System.Timers.Timer _verifyRetryTimer;
        System.Timers.Timer _verifyConfirmRetryTimer;

        /// <summary>
        /// Static so that every instance and the static InitLogAndSettings serialize on the same
        /// object when creating or reloading the shared logger and settings.
        /// </summary>
        private static object _LogInitLock = new object();
        /// <summary>
        /// Signature used to pass the scheduler's hybrid re-index progress (percentage, file count,
        /// byte size) straight through to this class's listeners.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);
        public event DalvoniaBackupManager.HybridReindexProgressDelegate HybridReindexProgressEvent;
        /// <summary>
        /// Logging and settings are initialized before the scheduler exists, then one relay handler
        /// is attached per scheduler event; nothing detaches them, so the scheduler's events keep
        /// references to this manager for as long as the scheduler lives.
        /// </summary>
        public DalvoniaBackupManager()
        {
            InitLogAndSettings();
            oScheduler = new BackupScheduler();
            oScheduler._actionError += new SharedEvents.ActionErrorDelegate(oScheduler__actionError);
            oScheduler._actionComplete += new SharedEvents.ActionCompeleteDelegate(oScheduler__actionComplete);
            oScheduler._actionProgress += new SharedEvents.ActionProgressDelegate(oScheduler__actionProgress);
            oScheduler._SendUIStatus += new SharedEvents.BackupManagerSendUIStatusDelegate(oScheduler___SendUIStatus);
            oScheduler._SendSQLUIStatus += new SharedEvents.BackupManagerSendUIStatusDelegate(oScheduler___SendSQLStatus);
            oScheduler._SendBackupProgress += new SharedEvents.BackupProgressDelegate(oScheduler__SendBackupProgress);
            oScheduler._UserFlagsUpdated += new SharedEvents.UserFlagsUpdate(oScheduler__UserFlagsUpdated);
            oScheduler._DeletedFilesFromWebRecievedEvent += new SharedEvents.DeletedFilesFromWebRecieved(oScheduler__DeletedFilesFromWebRecievedEvent);
            oScheduler.CheckCache += new SharedEvents.CheckCacheDelegate(oScheduler_CheckCache);
        }

        /// <summary>
        /// BeginInvoke starts the listeners asynchronously on a thread-pool thread with no
        /// callback, so the scheduler's thread does not wait for the cache check.
        /// </summary>
        private void oScheduler_CheckCache()
        {
            if (CheckCache != null)
                CheckCache.BeginInvoke(null, null);
        }
        /// <summary>
        /// Builds a DataQueueHandler bound to this manager and queues one item each time the
        /// scheduler reports deletions received from the web.
        /// </summary>
        private void oScheduler__DeletedFilesFromWebRecievedEvent(List<string> lstWebDeletedfiles)
        {
            DataQueueHandler oDqHandler = new DataQueueHandler(this);
            oDqHandler.AddQueueItem();
        }
        /// <summary>
        /// Raised when User/Machine Flag update is completed to inform user.
        /// </summary>
        /// <param name="nFlags">Flag Bits as SettingTypes from settings</param>
        void oScheduler__UserFlagsUpdated(int nFlags)
        {
            if (this._UserUpdateFlagsComplete != null)
                this._UserUpdateFlagsComplete(nFlags);
        }
        /// <summary>
        /// Runs on the garbage collector's finalizer thread at an unpredictable time and stops the
        /// scheduler's manual watcher and schedule timer if they are still running.
        /// </summary>
        ~DalvoniaBackupManager()
        {
            if (this.oScheduler != null)
            {
                this.oScheduler.vStopManualWatcher();
                this.oScheduler.vStopScheduleTimer();
            }
        }
        /// <summary>
        /// Does nothing when overlays are disabled, because InitLogAndSettings leaves the overlay
        /// handler null in that case; any exception from saving is discarded.
        /// </summary>
        public void vSaveOvelrayStatePath()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
            }
            catch (Exception exp) { }
        }
        public void vStopOvelrayEngine()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vStopOvelrayEngine();
            }
            catch (Exception exp) { }
        }
        /// <summary>
        /// Under the shared lock, copies EnableLog from the configuration into the live logger,
        /// then reloads global settings using the fixed name MainLog.txt; the load's result code is
        /// not checked and exceptions are discarded.
        /// </summary>
        public void vReloadLogSettings()
        {
            try
            {
                lock (_LogInitLock)
                {
                    CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                    CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
                }
            }
            catch { }
        }
        void oScheduler__SendBackupProgress(BackupProgressInfo oProgressInfo)
        {
            if (_BackupProgress != null)
            {
                _BackupProgress(oProgressInfo);
            }
        }
        /// <summary>
        /// Does work only while both the shared logger and the shared settings are null, so every
        /// later call is a no-op. Once oSettings has been assigned, a failure in a later step still
        /// leaves it non-null, and further calls skip initialization. All exceptions end in the
        /// empty catch, so callers such as the constructor never see a failure here.
        /// </summary>
        public static void InitLogAndSettings(string sLogFileName = "MainLog.txt")
        {
            lock (_LogInitLock)
            {
                try
                {
                    if (CoreStaticMembers.ologger == null && CoreStaticMembers.oSettings == null)
                    {
                        CoreStaticMembers.oSettings = new GlobalSettings();
                        int nResult = CoreStaticMembers.oSettings.nLoadGlobalSettings(sLogFileName);
                        // A result of -99 from nLoadGlobalSettings is treated as a read failure;
                        // the exception carries the settings' ErrorMessage but is swallowed by the
                        // outer catch.
                        if (nResult == -99)
                        {
                            throw new Exception("Error While Reading Settings Ex Message ::: " + CoreStaticMembers.oSettings.ErrorMessage);
                        }
                        // The logger is built from the loaded settings' logSettings, which is why
                        // settings must load successfully before this line.
                        CoreStaticMembers.ologger = new JalteTra.Logger("DalvoniaCore", CoreStaticMembers.oSettings.logSettings);
                        CoreStaticMembers.ologger.LogToFile("Log Init");

                        // Environment details are written once per process, right after the logger
                        // is created, since this block does not run again.
                        CoreStaticMembers.ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
                        CoreStaticMembers.ologger.LogToFile("Machine Name: " + Environment.MachineName);
                        CoreStaticMembers.ologger.LogToFile("Processor Count: " + Environment.ProcessorCount.ToString());
                        CoreStaticMembers.ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                        CoreStaticMembers.ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

                        Settings oSettings = Settings.GetInstance();
                        // The overlay handler is created only if none exists yet; if starting its
                        // engine throws, the error is logged as a warning and initialization
                        // continues with the CSEHandler.
                        if (oSettings.EnableOverlay())
                        {
                            if (CoreStaticMembers.oIconOverlayhandler == null)
                            {
                                try
                                {
                                    CoreStaticMembers.oIconOverlayhandler = new IconOverlyHandler();
                                    CoreStaticMembers.oIconOverlayhandler.vStartIconOvelyEngine(oSettings._DalvoniaPaths.OvelayStateXMLPath);
                                }
                                catch (Exception exp)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Error on starting IconOverly ..... " + exp.Message, JalteTra.LogActionStatus.eActionStatus_Warning, JalteTra.LogActionType.eActionType_File);
                                }
                            }
                        }
                        else
                        {
                            // Clearing the handler turns vSaveOvelrayStatePath and
                            // vStopOvelrayEngine into no-ops.
                            CoreStaticMembers.oIconOverlayhandler = null;
                        }
                        // vStartCESJob and vStopCESJob use this shared CSEHandler without a null
                        // check, so they depend on initialization having reached this step.
                        if (CoreStaticMembers.oCSHandler == null)
                        {
                            CoreStaticMembers.oCSHandler = new BackupManager.CSEHandler();
                        }
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Status queries return a fixed fallback, false here, when no scheduler is present.
        /// </summary>
        public bool IsBackupInitialized()
        {
            if (oScheduler == null)
            {
                return false;
            }
            return oScheduler.IsBackupInitialized();
        }

        public bool IsSQLBackupInitialized()
        {
            if (oScheduler == null)
            {
                return false;
            }

            return oScheduler.IsSQLBackupInitialized();
        }


        /// <summary>
        /// Unlike most forwarders this calls the scheduler without a null check; resetCount is
        /// passed through unchanged.
        /// </summary>
        public int GetBackupRunCountSoFar(bool resetCount)
        {
            return oScheduler.GetBackupCountSoFar(resetCount);
        }

        public void SendFailedFiles()
        {
            oScheduler.SendFailedFiles();
        }

        public BackupManagerStatus GetBackupManagerStatus()
        {
            // The result is also stored in the shared
            // CoreStaticMembers.oCurrentBackupManagerState, so each query refreshes the state
            // other code reads from there, and the assignment's value is returned.
            return CoreStaticMembers.oCurrentBackupManagerState = oScheduler.GetBackupManagerStatus();
        }

        /// <summary>
        /// Returns pagable footprint in terms of (sthg like service providers like facebook and twitter)
        /// </summary>
        /// <param name="marker">Marker is a position holder going forward. Start with marker=0, and if result.IsThereMore=true, make next call with result.Marker=0</param>
        /// <param name="limit">Number of items in one call</param>
        /// <param name="filter"></param>
        /// <param name="lastMarker"></param>
        /// <param name="IsThereMore"></param>
        /// <returns></returns>
        public List<PendingViewItem> lstGetPendingFilesListWithMarker(string filter, long marker, Int32 limit, out long lastMarker, out bool IsThereMore)
        {
            lastMarker = 0;
            // The view mode comes from the static BackupList.SelectedMode rather than from a
            // parameter, so the same filter and marker can yield different pages depending on what
            // is currently selected; lastMarker and IsThereMore are overwritten by the scheduler's
            // search.
            ViewMode CurrentMode = BackupList.SelectedMode;
            return oScheduler.SearchPendingFiles(filter, CurrentMode, out lastMarker, out IsThereMore, marker, limit);
        }
        /// <summary>
        /// Returns all items in one call
        /// May cause big memory footprint
        /// Besides that, this api must be called and fetch the data from disk I/O, so try to use lstGetPendingFilesListWithMarker when possible
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            long lastMarker = 0;
            bool IsThereMore = false;

            ViewMode CurrentMode = BackupList.SelectedMode;
            // Skipped mode, or any non-empty filter, goes to the search with marker 0 and limit
            // 1000, so only the first page is asked for. Example: filter "" in period mode falls
            // through to the full list, while filter "doc" in the same mode asks for 1000 items
            // from marker 0.
            if (CurrentMode == ViewMode.skippedMode)
                return oScheduler.SearchPendingFiles(filter, CurrentMode, out lastMarker, out IsThereMore, 0, 1000);
            if (!String.IsNullOrEmpty(filter))
                return oScheduler.SearchPendingFiles(filter, CurrentMode, out lastMarker, out IsThereMore, 0, 1000);
            // A null filter also arrives here, since String.IsNullOrEmpty treats null like "".
            return oScheduler.lstGetPendingFilesList(filter);// else @period mode
        }
        
        /// <summary>
        /// The argument is typed object but is cast to List&lt;string&gt;, so any other type throws
        /// InvalidCastException; the completion event is raised even when there is no scheduler.
        /// </summary>
        public void vSkipFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vSkipFileFromPendingList((List<string>)sFilePath);
            }
            if (this._actionOnPendingsComplete != null)
            {
                this._actionOnPendingsComplete(DalvoniaErrorCodes.Undefined, null);
            }
        }

        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vPassDeletedFiles(sFilePath);
            }
        }

        /// <summary>
        /// Same contract as vSkipFileFromPending: the object must be a List&lt;string&gt;, and
        /// _actionOnPendingsComplete fires afterwards in every case that does not throw.
        /// </summary>
        public void vRemoveFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vRemoveFileFromBackup((List<string>)sFilePath);
            }
            if (this._actionOnPendingsComplete != null)
            {
                this._actionOnPendingsComplete(DalvoniaErrorCodes.Undefined, null);
            }
        }

        public void AddQueueItems(Dictionary<string, BackupManager.ItemType> AddedItems)
        {
            if (oScheduler != null)
            {
                oScheduler.AddQueueItems(AddedItems);
            }
        }
        public void RestartWatcher(bool bForceAddDrives = false)
        {
            if (oScheduler != null)
            {
                oScheduler.RestartWatcher(bForceAddDrives);
            }
        }
        public void RestartScanner()
        {
            if (oScheduler != null)
            {
                oScheduler.RestartScanner();
            }
        }
        //received from CMFLMF
        public void RemoveItems(Dictionary<string, Scheduler.ItemType> Items, bool AddToAutoExclude = false, bool bRemoveOnline = true)
        {
            // AddToAutoExclude and bRemoveOnline are passed straight to the scheduler;
            // LMF_eventComplete calls this with bRemoveOnline false.
            if (oScheduler != null)
            {
                oScheduler.vRemoveFileFromBackup(Items, AddToAutoExclude, bRemoveOnline);
            }
            if (this._actionOnPendingsComplete != null)
            {
                this._actionOnPendingsComplete(DalvoniaErrorCodes.Undefined, null);
            }
        }

        /// <summary>
        /// Used by Verify_eventComplete to drop the file IDs the Verify step reported as missing.
        /// </summary>
        public void DeleteFilesFromDB(List<ulong> fileIDs)
        {
            if (oScheduler != null)
            {
                oScheduler.RemoveFilesFromDB(fileIDs);
            }
        }

        #region Backup Manager Events
        /// <summary>
        /// Each relay forwards the scheduler's arguments unchanged on whatever thread the scheduler
        /// raised the event from, so UI listeners must marshal to their own thread.
        /// </summary>
        void oScheduler___SendUIStatus(BackupStatus oBackupStatus)
        {
            if (_SendUIStatus != null)
            {
                _SendUIStatus(oBackupStatus);
            }
        }
        void oScheduler___SendSQLStatus(BackupStatus oBackupStatus)
        {
            if (_SendSQLUIStatus != null)
            {
                _SendSQLUIStatus(oBackupStatus);
            }
        }
        void oScheduler__actionProgress(LanreNor.DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionProgress != null)
                _actionProgress(errorCode, param);
        }
        void oScheduler__actionComplete(LanreNor.DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionComplete != null)
                _actionComplete(errorCode, param);
        }
        void oScheduler__actionError(LanreNor.DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionError != null)
                _actionError(errorCode, param);
        }
        public bool IsBackupInitializing()
        {
            if (oScheduler == null)
            {
                return false;
            }
            return oScheduler.IsBackupInitializing();
        }
        public bool IsSQLBackupInitializing()
        {
            if (oScheduler == null)
            {
                return false;
            }
            return oScheduler.IsSQLBackupInitializing();
        }
        /// <summary>
        /// Without a scheduler the current time is returned, so a caller measuring time since the
        /// last upload progress sees roughly zero elapsed.
        /// </summary>
        public DateTime GetLastUploadProgressDate()
        {
            if (oScheduler == null)
            {
                return DateTime.Now;
            }
            return oScheduler.GetLastUploadProgressDate();
        }
        public void vStartSQLBackup()
        {
            try
            {

                // SQL backup is skipped silently for the Free activation state and when the online
                // settings have DB backup disabled; exceptions from starting are logged, not
                // rethrown.
                if (Settings.GetInstance()._State == Settings.ActivationState.Free)
                {
                    return;
                }
                if (!Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                    return;
                if (oScheduler != null)
                {
                    oScheduler.InitializeAndStartSQLBackup();
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed starting SQL backup thread", exp);
            }
        }
        public void vStartBackup(Dalvonia.BackupManager.ScanType scanType = ScanType.None, bool startBackupNow = true)
        {
            try
            {
                // The BEGIN line is logged before the Free-state check, so a Free install logs
                // BEGIN with no stack or END.
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack BEGIN");
                if (Settings.GetInstance()._State == Settings.ActivationState.Free)
                {
                    return;
                }
                // Builds one "Type::Method" line per stack frame, leaving out frames named
                // vStartBackup; a frame with no ReflectedType is logged as "::Method".
                StackTrace st = new StackTrace();
                var tmp = string.Empty;
                foreach (var m in st.GetFrames())
                {
                    var method = m.GetMethod();
                    if (!method.Name.Equals(@"vStartBackup"))
                        tmp += string.Format("{0}::{1}", method.ReflectedType != null ? method.ReflectedType.Name : string.Empty, method.Name) + Environment.NewLine;
                }
                CoreStaticMembers.ologger.LogToFile(tmp);
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack END");


                if (oScheduler != null)
                {
                    // The scheduler is started first; the watcher and timer setup that follows
                    // depends on the interval setting read afterwards.
                    oScheduler.InitializeAndStartBackup(scanType, startBackupNow);
                }
                // With interval backups enabled the manual watcher is started; otherwise both the
                // schedule timer and the manual watcher are stopped.
                if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                {
                    if (oScheduler != null)
                    {
                        oScheduler.vInitializeManualWatcher();
                    }
                }
                else
                {
                    if (oScheduler != null)
                    {
                        oScheduler.vStopScheduleTimer();
                        oScheduler.vStopManualWatcher();
                    }
                }

                // Passing false keeps vStartCESJob from calling InitializeAndStartBackup a second
                // time, since it was just called above.
                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    vStartCESJob(false);
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Message: ", exp);
            }
        }
        /// <summary>
        /// The order matters: a new GUID is created, then the call waits on the scheduler's
        /// eventCompressorSettingsLoaded and blocks until it is signaled. The current backup is
        /// stopped, its compressor destination is reset using the status held before this call, the
        /// backup is resumed, and the event is set again. Only after that is the status marked
        /// Running.
        /// </summary>
        public void vStartCESJob(bool startBackupThread = true)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... BEGIN  ");
                CoreStaticMembers.oCSHandler.vCreateNewGUID();
                this.oScheduler.eventCompressorSettingsLoaded.WaitOne();
                this.oScheduler.StopCurrentBackup(true, false);
                this.oScheduler.vResetCompressorBackupDestination(true, this.enumCurrentCSEStatus);
                this.oScheduler.ResumeCurrentBackup(false);
                this.oScheduler.eventCompressorSettingsLoaded.Set();
                
                this.enumCurrentCSEStatus = CSEStatus.Running;
                // When asked to start the backup thread it repeats vStartBackup's start and
                // watcher steps, except that with intervals off only the manual watcher is stopped
                // here.
                if (startBackupThread)
                {
                    if (oScheduler != null)
                    {
                        oScheduler.InitializeAndStartBackup(ScanType.None, true);
                    }
                    if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                    {
                        if (oScheduler != null)
                        {
                            oScheduler.vInitializeManualWatcher();
                        }
                    }
                    else
                    {
                        if (oScheduler != null)
                        {
                            oScheduler.vStopManualWatcher();
                        }
                    }
                }
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... END  ");
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaBackupManager ....vStartCESJob ... Ex.Message  ", exp);
            }
        }
        /// <summary>
        /// The status becomes Finalizing and the backup is stopped. A signature XML is generated
        /// for each file in the CESSignTemp folder, and they are uploaded when there is at least
        /// one; with none, the finalizing-complete handler runs directly. The compressor
        /// destination is then reset with Stopped. An exception stops the remaining steps and is
        /// only logged.
        /// </summary>
        public void vStopCESJob()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStopCESJob ... BEGIN  ");
                this.enumCurrentCSEStatus = CSEStatus.Finalizing;
                this.oScheduler.StopCurrentBackup(true, true);
                CoreStaticMembers.oCSHandler.CSEFinializingCompleteEvent += new BackupManager.CSEHandler.CSEFinializingComplete(oCSHandler_CSEFinializingCompleteEvent);
                this.nSigFileCount = 0;
                foreach (String sFile in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.CESSignTemp))
                {
                    if (File.Exists(sFile))
                    {
                        // The cluster ID is the second '_'-separated part of the file name, and
                        // empty parts are dropped. Example: "sig_CL7.xml" splits into "sig" and
                        // "CL7.xml", giving "CL7.xml" with its extension. A name with no
                        // underscore throws IndexOutOfRangeException, which ends the method in the
                        // catch.
                        String sMountedClusterID = Path.GetFileName(sFile).Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        CoreStaticMembers.oCSHandler.vGenerateCompleteSigXML(sFile, sMountedClusterID);
                        this.nSigFileCount++;
                    }
                }
                // The upload receives the folder and the count of files processed, so the count
                // must be complete before this call.
                if (this.nSigFileCount > 0)
                {
                    CoreStaticMembers.oCSHandler.vUploadSigXMLzToServer(Settings.GetInstance()._DalvoniaPaths.CESSignTemp, this.nSigFileCount);
                }
                if (this.nSigFileCount == 0)
                {
                    this.oCSHandler_CSEFinializingCompleteEvent();
                }
                this.oScheduler.vResetCompressorBackupDestination(false, CSEStatus.Stopped);
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStopCESJob ... END  ");
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaBackupManager ....vStopCESJob ... Ex.Message  ", exp);
            }
        }
        /// <summary>
        /// Clears every stored CES setting (configured, drive, enabled, password) and saves them,
        /// resumes the backup with true, and marks the status Stopped; vStopCESJob calls it
        /// directly when there are no signature files.
        /// </summary>
        void oCSHandler_CSEFinializingCompleteEvent()
        {
            Settings oSettings = Settings.GetInstance();
            {
                oSettings._DalvoniaCESConfig.CESConfigured = false;
                oSettings._DalvoniaCESConfig.CESDrive = String.Empty;
                oSettings._DalvoniaCESConfig.CESEnabled = false;
                oSettings._DalvoniaCESConfig.CESPass = String.Empty;
                oSettings.SaveCESSettings();
            }
            if (oScheduler != null)
            {
                this.oScheduler.ResumeCurrentBackup(true);
            }
            this.enumCurrentCSEStatus = CSEStatus.Stopped;
        }
        public CSEStatus enumGetCSEStatus()
        {
            return this.enumCurrentCSEStatus;
        }
        /// <summary>
        /// The Windows message is passed by reference so the scheduler's device-change handling can
        /// read and alter it.
        /// </summary>
        public void vHandleDeviceChanged(ref System.Windows.Forms.Message m)
        {
            if (oScheduler != null)
            {
                oScheduler.vHandleDeviceChange(ref m);
            }

        }
        public void vStartManualWatcherNow()
        {
            if (oScheduler != null)
            {
                oScheduler.vStartManualWatcherNow();
            }
        }
        public void vStopWatcher()
        {
            if (oScheduler != null)
            {
                oScheduler.vStopManualWatcher();
            }
        }
        public void vChangeBackupCacheDestination()
        {
            if (oScheduler != null)
            {
                oScheduler.vChangeBackupCacheDestination();
            }
        }
        public void vPauseBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... BEGIN  ", JalteTra.LogActionStatus.eActionStatus_Message, JalteTra.LogActionType.eActionType_Backup);
            if (oScheduler != null)
            {
                oScheduler.PauseCurrentBackup();
            }
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... END  ", JalteTra.LogActionStatus.eActionStatus_Message, JalteTra.LogActionType.eActionType_Backup);
        }
        /// <summary>
        /// Resumes with false, while the CES finalizing handler resumes with true.
        /// </summary>
        public void vResumeBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... BEGIN  ", JalteTra.LogActionStatus.eActionStatus_Message, JalteTra.LogActionType.eActionType_Backup);
            if (oScheduler != null)
            {
                oScheduler.ResumeCurrentBackup(false);
            }
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... END  ", JalteTra.LogActionStatus.eActionStatus_Message, JalteTra.LogActionType.eActionType_Backup);
        }

        public void VerifyBlockLevelFilesStorage()
        {
            if (oScheduler != null)
            {
                oScheduler.VerifyBlockLevelFilesStorage();
            }
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            if(oScheduler != null)
            {
                oScheduler.VerifyBlockLevelSingleFileStorage(info, coldVal);
            }
        }

        public void DumpPendingFiles()
        {
            if (oScheduler != null)
            {
                oScheduler.DumpPendingFiles();
            }
        }

        /// <summary>
        /// The caller's ErrorAbort goes in as the first argument and false as the second;
        /// vStopCESJob instead calls StopCurrentBackup(true, true).
        /// </summary>
        public void vAbortbackup(bool ErrorAbort = false)
        {
            if (oScheduler != null)
            {
                oScheduler.StopCurrentBackup(ErrorAbort, false);
            }
        }
        public void vAbortSQLbackup(bool ErrorAbort = false)
        {
            if (oScheduler != null)
            {
                oScheduler.StopMSSQLBackup(ErrorAbort, false);
            }
        }

        public void StartSQLBackup(string jobID, SQLBackupManager.SharedClass.BackupType type)
        {
            if (oScheduler != null)
            {
                oScheduler.StartSQLBackup(jobID, type);
            }
        }

        public void AbortSQLBackup()
        {
            if (oScheduler != null)
            {
                oScheduler.AbortSQLBackup();
            }
        }

        public void ReloadColdStorageRules()
        {
            if (oScheduler != null)
            {
                oScheduler.ReloadColdStorageRules();
            }
        }

        public void ReloadFilters()
        {
            if (oScheduler != null)
            {
                oScheduler.ReloadFilters();
            }
        }


        /// <summary>
        /// With interval backups on, this is always true. Otherwise the start and end times are
        /// minutes after today's midnight, and an end of 0 means no end (DateTime.MaxValue).
        /// Example: start 1320 and end 360 give 22:00 and 06:00. At 02:00 the start moves back to
        /// yesterday 22:00; at 23:00 the end moves to tomorrow 06:00. Either way the current time
        /// lies inside the window.
        /// </summary>
        public bool IsRunBackupNow()
        {
            Configurations cSettings = Settings.GetInstance()._Configurations;
            if (!cSettings.EnableBackupInterval)
            {
                DateTime Today = DateTime.Now.Date;
                DateTime StartTime = Today.AddMinutes(cSettings.ScheduleStartTime);
                DateTime StopTime = cSettings.ScheduleEndTime > 0 ?
                                                    Today.AddMinutes(cSettings.ScheduleEndTime) :
                                                    DateTime.MaxValue;
                CoreStaticMembers.ologger.LogToFile(@"Time Origin Today: " + Today.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile(@"Backup Start Time: " + StartTime.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile(@"Backup End Time: " + StopTime.ToLongTimeString());
                if (StartTime > StopTime && StopTime != DateTime.MaxValue)
                {
                    if (DateTime.Now < StopTime)
                        StartTime = StartTime.AddDays(-1);
                    else
                        StopTime = StopTime.AddDays(1);
                }
                CoreStaticMembers.ologger.LogToFile(@"Backup End Time: " + StopTime.ToLongTimeString());
                // The day must match one listed case: a single weekday compared against today's
                // date, or EVERYDAY. Any other stored value leaves bWorkOnToday false.
                Dalvonia.DaysOfWeek.enumDaysOfTheWeek DayPattern = (Dalvonia.DaysOfWeek.enumDaysOfTheWeek)cSettings.ScheduleDays;
                bool bWorkOnToday = false;
                switch (DayPattern)
                {
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.FRI:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Friday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.SAT:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Saturday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.SUN:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Sunday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.MON:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Monday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.TUE:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Tuesday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.WED:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Wednesday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.THU:
                        bWorkOnToday = Today.DayOfWeek == DayOfWeek.Thursday;
                        break;
                    case Dalvonia.DaysOfWeek.enumDaysOfTheWeek.EVERYDAY:
                        bWorkOnToday = true;
                        break;
                }
                // Both comparisons are strict, so exactly at StartTime or StopTime the result is
                // false.
                if (bWorkOnToday && DateTime.Now > StartTime && DateTime.Now < StopTime)
                {
                    return true;
                }
                return false;
            }
            return true;
        }
        public void vStartBackupNow()
        {
            if (oScheduler != null)
            {
                oScheduler.vRunBackupNow();
            }
        }
        public void ReloadExtensionLists()
        {
            if (oScheduler != null)
            {
                oScheduler.ReloadExtensionsList();
            }
        }
        public void vReloadBackupSettings()
        {
        }
        /// <summary>
        /// Toggles the mode: SmartMode becomes TurboMode and any other mode becomes SmartMode;
        /// bUserForce is stored every time, so a non-forced toggle clears an earlier forced flag.
        /// </summary>
        public void vChangeCPUMode(bool bUserForce = false)
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.SmartMode)
            {
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
            }
            else
            {
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.SmartMode;
            }

            CoreStaticMembers.oSettings.UserForcedCPUMode = bUserForce;
        }

        /// <summary>
        /// Setting a mode explicitly always marks it as user-forced, unlike vChangeCPUMode, which
        /// records whatever flag it is given.
        /// </summary>
        public void SetBackupMode(eunmCPUMode mode)
        {
            CoreStaticMembers.oSettings.CPUMode = mode;
            CoreStaticMembers.oSettings.UserForcedCPUMode = true;
        }
        public eunmCPUMode vGetCurrentCPUMode()
        {
            return CoreStaticMembers.oSettings.CPUMode;
        }
        /// <summary>
        /// Re-indexing runs synchronously on the caller's thread between a full stop and a restart,
        /// and then the earlier state is restored. Example: a backup that was Paused is restarted
        /// by vStartBackup and then paused again; Running or Scanning leads to an immediate
        /// vStartBackupNow. Any other earlier state gets no extra action.
        /// </summary>
        public void ReIndexHybridBackup()
        {
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup Begin");
            if (this.oScheduler == null)
            {
                CoreStaticMembers.ologger.LogError("Scheduler not initialized.. Aborting");
                return;
            }            
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Aborting Backup");
            // The status must be captured before aborting, because the abort changes what the
            // scheduler reports.
            var backupStatus = this.GetBackupManagerStatus();
            this.vAbortbackup(true);
            this.vAbortSQLbackup(true);
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Backup Aborted");

            // Removing before adding keeps exactly one subscription even when re-indexing is run
            // several times.
            this.oScheduler.HybridReindexProgressEvent -= new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);
            this.oScheduler.HybridReindexProgressEvent += new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);
            CoreStaticMembers.ologger.LogToFile("Starting Re-Index Process");
            this.oScheduler.ReIndexHybridBackup();
            CoreStaticMembers.ologger.LogToFile("Ending Re-Index Process");

            CoreStaticMembers.ologger.LogToFile("Restarting Backup After Hybrid Re-Indexing");
            this.vStartBackup(ScanType.None, true);

            switch (backupStatus)
            {
                case BackupManagerStatus.Running:
                case BackupManagerStatus.Scanning:
                    this.vStartBackupNow();
                    break;
                case BackupManagerStatus.Paused:
                    this.vPauseBackup();
                    break;
                default:
                    // no action here
                    break;
            }

            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup End");

        }

        /// <summary>
        ///  We are checking if any item has failed to be backedup.. 
        ///  used in hybrid re-indexing
        /// </summary>
        /// <returns></returns>
        public bool IsAnyItemFailed()
        {
            if (oScheduler == null)
            {
                return false;
            }
            return oScheduler.IsAnyItemFailed();
        }
        public void AbortHybridReIndexing()
        {
            if (oScheduler != null)
            {
                oScheduler.AbortHybridReIndexing();
            }
        }
        /// <summary>
        /// Exceptions thrown by listeners are discarded so they cannot break the scheduler's
        /// re-index loop.
        /// </summary>
        private void HybridReindexProgress(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if (this.HybridReindexProgressEvent != null)
                {

                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
                }
            }
            catch (Exception exp)
            { }
        }
        /// <summary>
        /// True only while LMFInit's event exists and is not yet set; WaitOne(0) tests the state
        /// without blocking.
        /// </summary>
        public bool IsLMFRunning()
        {
            if (_reauthSuccess == null)
                return false;
            return !_reauthSuccess.WaitOne(0);
        }
        /// <summary>
        /// Runs on its own thread. Its outcome arrives through CMFComplete or
        /// OnlineHandlerErrorEvent, which schedule retries; an exception thrown while setting up is
        /// discarded and schedules nothing.
        /// </summary>
        private void CMFInit()
        {
            try
            {
                CMF oCMF = new CMF();
                oCMF.CMFComplete += new Dalvonia.CMF.ReauthConfirmCompleteDelegate(CMF_ReauthConfirmComplete);
                oCMF.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(CMF_OnlineHandlerErrorEvent);

                Dalvonia.CommonTypes.MachineInfo oMachineInfo = new Dalvonia.CommonTypes.MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                oCMF.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception exp)
            { }
        }
        /// <summary>
        /// Creating a fresh unsignaled event makes IsLMFRunning report true from here on. On
        /// success, LMF_eventComplete removes the returned items locally and starts CMFInit, whose
        /// success sets the event. If setup throws, the event is cleared so nothing appears to be
        /// running.
        /// </summary>
        public void LMFInit()
        {
            try
            {
                _reauthSuccess = new ManualResetEvent(false);
                LMF oLMF = new LMF();
                oLMF.eventLMFComplete += new LMF.LMFComplete(LMF_eventComplete);
                oLMF.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(LMF_OnlineHandlerErrorEvent);
                Dalvonia.CommonTypes.MachineInfo oMachineInfo = new Dalvonia.CommonTypes.MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                oLMF.GetFilesList(oMachineInfo);
            }
            catch (Exception exp)
            {
                _reauthSuccess = null;
            }
        }
        /// <summary>
        /// The previous timer is stopped and replaced before a new five-minute retry is armed, so
        /// repeated errors leave a single pending retry.
        /// </summary>
        void CMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthConfirmRetryTimer != null)
            {
                _reauthConfirmRetryTimer.Stop();
                _reauthConfirmRetryTimer = null;
            }
            _reauthConfirmRetryTimer = new System.Timers.Timer(300000); // 5 minutes
            _reauthConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CMFRetryTimer_Elapsed);
            _reauthConfirmRetryTimer.Start();
        }
        /// <summary>
        /// Undefined is treated as success: the LMF/CMF chain is marked finished, LastSuccessScan
        /// is set to DateTime.MinValue and the configuration is saved. Any other code arms the CMF
        /// retry timer.
        /// </summary>
        void CMF_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.Undefined)
            {
                if (_reauthSuccess != null)
                    _reauthSuccess.Set();
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_reauthConfirmRetryTimer != null)
                {
                    _reauthConfirmRetryTimer.Stop();
                    _reauthConfirmRetryTimer = null;
                }
                _reauthConfirmRetryTimer = new System.Timers.Timer(300000); // 5 minutes
                _reauthConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CMFRetryTimer_Elapsed);
                _reauthConfirmRetryTimer.Start();
            }
        }
        /// <summary>
        /// System.Timers.Timer repeats by default, so it is stopped before the step is rerun on a
        /// new thread.
        /// </summary>
        void _CMFRetryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _reauthConfirmRetryTimer.Stop();
            Thread t = new Thread(CMFInit);
            t.Start();
        }
        /// <summary>
        /// On success the returned items are removed with bRemoveOnline false and the CMF confirm
        /// step starts on a new thread; otherwise the LMF step is retried in five minutes.
        /// </summary>
        void LMF_eventComplete(DalvoniaErrorCodes code, Dictionary<string, Scheduler.ItemType> items)
        {
            if (code == DalvoniaErrorCodes.Undefined)
            {
                this.RemoveItems(items, bRemoveOnline: false);
                Thread t = new Thread(CMFInit);
                t.Start();
            }
            else
            {
                if (_reauthRetryTimer != null)
                {
                    _reauthRetryTimer.Stop();
                    _reauthRetryTimer = null;
                }
                _reauthRetryTimer = new System.Timers.Timer(300000); // 5 minutes
                _reauthRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_LMFRetry_Elapsed);
                _reauthRetryTimer.Start();
            }
        }
        /// <summary>
        /// Stops the repeating timer, then reruns LMFInit on a new thread, which replaces
        /// _reauthSuccess with a fresh unsignaled event.
        /// </summary>
        void _LMFRetry_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _reauthRetryTimer.Stop();
            Thread t = new Thread(LMFInit);
            t.Start();
        }
        void LMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthRetryTimer != null)
            {
                _reauthRetryTimer.Stop();
                _reauthRetryTimer = null;
            }
            _reauthRetryTimer = new System.Timers.Timer(300000); // 5 minutes
            _reauthRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_LMFRetry_Elapsed);
            _reauthRetryTimer.Start();
        }
        /// <summary>
        /// True only while VerifyInit's event exists and is not yet set by a successful
        /// ConfirmVerify.
        /// </summary>
        public bool IsVerifyBackupRunning()
        {
            if (_verifySuccess == null)
                return false;
            return !_verifySuccess.WaitOne(0);
        }
        /// <summary>
        /// Resets the verify event, then calls GetFilesList with true and with false before
        /// VerifyDone. Completion flows through Verify_eventComplete, then DeleteFilesFromDB, then
        /// VerifyConfirmInit. A setup exception clears the event so IsVerifyBackupRunning reports
        /// false.
        /// </summary>
        public void VerifyInit()
        {
            try
            {
                _verifySuccess = new ManualResetEvent(false);
                Dalvonia.DeleteFix.Verify oVerify = new Dalvonia.DeleteFix.Verify();
                oVerify.eventVerifyComplete += new Verify.VerifyComplete(Verify_eventComplete);
                oVerify.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(Verify_OnlineHandlerErrorEvent);
                Dalvonia.CommonTypes.MachineInfo oMachineInfo = new Dalvonia.CommonTypes.MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                oVerify.GetFilesList(oMachineInfo, true);
                oVerify.GetFilesList(oMachineInfo, false);
                oVerify.VerifyDone();
            }
            catch (Exception exp)
            {
                _verifySuccess = null;
            }
        }
        /// <summary>
        /// On success the reported missing IDs are deleted from the local database before the
        /// confirm step starts on a new thread; any other code retries the whole Verify step in
        /// five minutes.
        /// </summary>
        void Verify_eventComplete(DalvoniaErrorCodes code, List<ulong> missingFiles)
        {
            if (code == DalvoniaErrorCodes.Undefined)
            {
                this.DeleteFilesFromDB(missingFiles);
                Thread t = new Thread(VerifyConfirmInit);
                t.Start();
            }
            else
            {
                if (_verifyRetryTimer != null)
                {
                    _verifyRetryTimer.Stop();
                    _verifyRetryTimer = null;
                }
                _verifyRetryTimer = new System.Timers.Timer(300000); // 5 minutes
                _verifyRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyRetry_Elapsed);
                _verifyRetryTimer.Start();
            }
        }
        void Verify_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyRetryTimer != null)
            {
                _verifyRetryTimer.Stop();
                _verifyRetryTimer = null;
            }
            _verifyRetryTimer = new System.Timers.Timer(300000); // 5 minutes
            _verifyRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyRetry_Elapsed);
            _verifyRetryTimer.Start();
        }
        /// <summary>
        /// Stops the repeating timer and reruns VerifyInit on a new thread, which resets
        /// _verifySuccess.
        /// </summary>
        void _VerifyRetry_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _verifyRetryTimer.Stop();
            Thread t = new Thread(VerifyInit);
            t.Start();
        }
        /// <summary>
        /// Runs on its own thread; results arrive through CMFComplete or the error event, and an
        /// exception during setup is discarded without scheduling a retry.
        /// </summary>
        private void VerifyConfirmInit()
        {
            try
            {
                Dalvonia.DeleteFix.ConfirmVerify oConfirmVerify = new Dalvonia.DeleteFix.ConfirmVerify();
                oConfirmVerify.CMFComplete += new ConfirmVerify.ReauthConfirmCompleteDelegate(VerifyConfirm_ReauthConfirmComplete);
                oConfirmVerify.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(VerifyConfirm_OnlineHandlerErrorEvent);

                Dalvonia.CommonTypes.MachineInfo oMachineInfo = new Dalvonia.CommonTypes.MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                oConfirmVerify.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception exp)
            { }
        }
        void VerifyConfirm_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyConfirmRetryTimer != null)
            {
                _verifyConfirmRetryTimer.Stop();
                _verifyConfirmRetryTimer = null;
            }
            _verifyConfirmRetryTimer = new System.Timers.Timer(300000); // 5 minutes
            _verifyConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
            _verifyConfirmRetryTimer.Start();
        }
        /// <summary>
        /// Undefined means the confirm succeeded: the verify event is set, LastSuccessScan is set
        /// to DateTime.MinValue and saved. Otherwise only the confirm step is retried, not the
        /// whole Verify step.
        /// </summary>
        void VerifyConfirm_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.Undefined)
            {
                if (_verifySuccess != null)
                    _verifySuccess.Set();
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_verifyConfirmRetryTimer != null)
                {
                    _verifyConfirmRetryTimer.Stop();
                    _verifyConfirmRetryTimer = null;
                }
                _verifyConfirmRetryTimer = new System.Timers.Timer(300000); // 5 minutes
                _verifyConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
                _verifyConfirmRetryTimer.Start();
            }
        }
        /// <summary>
        /// Stops the repeating timer before rerunning only the ConfirmVerify request on a new
        /// thread.
        /// </summary>
        void _VerifyConfirmRetryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _verifyConfirmRetryTimer.Stop();
            Thread t = new Thread(VerifyConfirmInit);
            t.Start();
        }
        #endregion
    }
}
