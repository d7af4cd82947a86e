/*
 * Shuts down a running backup engine, removes individual files from it, and holds the
 * background-worker callbacks and the server notification that follows a run. Stop has two modes.
 * A soft abort pauses most online handlers and plugins rather than aborting them. A full stop
 * dumps pending files, stops timers, aborts handlers, terminates the versioning manager and
 * releases the backup list. vAbrotFile pulls named files out of the hashing, compression and
 * upload stages and deletes their temporary copies; RunBackup wakes the worker through
 * eventRunBackupNow and can start one thread that reports the backup date to the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Threading;
using JalteTra;
using System.IO;
using DordeLix;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;
using System.Security.Cryptography;
using Xceed.Zip;
using System.Globalization;
using VSSManager;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Dalvonia.HybridBackup;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region Public Function

        /// <summary>
        /// The whole body runs inside a catch-all, so an exception in any step silently skips every
        /// step after it. bSoftAbort picks the pausing branch; bStopFromCSE only has an effect in
        /// that branch, and only when CES is enabled.
        /// </summary>
        public void Stop(bool bSoftAbort = false, bool bStopFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("Stop Backup");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
            CoreStaticMembers.ologger.LogToFile("Soft Abort: " + bSoftAbort.ToString());
            try
            {
                if (bSoftAbort)
                {
                    // Processing is flagged off first. Resetting mrePauseEvent then leaves
                    // anything that waits on it blocked until the event is set again.
                    bProcessingStarted = false;
                    if (mrePauseEvent != null)
                    {
                        mrePauseEvent.Reset();
                    }
                    bBackupManagerSoftAbortedStatus = true;

                    // The CES setting decides what happens to the upload handler. With CES on, the
                    // handler is aborted unless the stop came from CES, in which case it is left
                    // untouched. With CES off, it is only paused.
                    bool isCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;

                    CoreStaticMembers.ologger.LogToFile("OnlineHandlerSet: " + (oUploadOnlineHandler != null).ToString());
                    if (oUploadOnlineHandler != null)
                    {
                        
                        if (isCSEEnabled)
                        {
                            if (!bStopFromCSE)
                            {
                                CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... BackupManager Stop", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                                oUploadOnlineHandler.vAbrot();
                                CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... BackupManager Stop", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                                // Any exception from aborting the upload thread is swallowed, so
                                // the pauses that follow still run.
                                if (oUploadThread != null)
                                {
                                    try
                                    {
                                        oUploadThread.Abort();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Pausing online handler");
                            oUploadOnlineHandler.vPause();
                        }
                    }

                    // Unlike the upload handler, the dedup, purge, thumbnail and rename handlers
                    // and the compressor and hash plugins are paused on every soft abort, whatever
                    // the CES settings.
                    if (oCheckDeDupOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                        oCheckDeDupOnlineHandler.vPause();
                    }

                    if (oPurgeOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing purge handler");
                        oPurgeOnlineHandler.vPause();
                    }

                    if (oThumbsUploadOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing thumbs handler");
                        oThumbsUploadOnlineHandler.vPause();
                    }

                    if (oRenameOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing rename handler");
                        oRenameOnlineHandler.vPause();
                    }

                    if (_ICompressorBackupPlugin != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing compressor handler");
                        _ICompressorBackupPlugin.vPause();
                    }

                    if (_IHashGeneratorPlugin != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing Hash generator handler");
                        _IHashGeneratorPlugin.vPause();
                    }
                    CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    // xdelta and rsync work is aborted before the VSS snapshot is disposed. The
                    // dispose runs under VssInstanceLock, so it cannot overlap other code that
                    // takes the same lock while using _VSSManager.
                    if (_BlManager != null) _BlManager.AbortXDeltaOPs();
                    if (_rsManager != null) _rsManager.AbortRSyncOPs();

                    AbortVSS();
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager != null) _VSSManager.DisposeSnapshot();
                    }
                    // The hybrid DB is disconnected and the field cleared. If DisconnectDB throws,
                    // the field keeps its reference and the exception is only logged.
                    if (_hybridDB != null)
                    {
                        try
                        {
                            _hybridDB.DisconnectDB();
                            _hybridDB = null;
                        }
                        catch (Exception exp)
                        {
                            CoreStaticMembers.ologger.LogException("Excpetion disconnecting Hybrid DB", exp);
                        }
                    }
                    CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);

                    // Cache cleanup runs only when the upload handler was aborted above, that is
                    // with CES on and a stop not coming from CES. Every file in
                    // BackupCacheDirectory is deleted. For .gsxml files, matched
                    // case-insensitively, the source path is first read back so its backup-list
                    // entry returns to NotProcessed. Example: a cache holding x.GSXML and y.tmp
                    // resets the entry for x's source and deletes both files.
                    if (isCSEEnabled && !bStopFromCSE)
                    {
                        if (!String.IsNullOrEmpty(oSettings._DalvoniaPaths.BackupCacheDirectory))
                        {
                            string[] oFiles = Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory);

                            foreach (String sFile in oFiles)
                            {
                                try
                                {
                                    if (String.Equals(Path.GetExtension(sFile), ".gsxml", StringComparison.OrdinalIgnoreCase))
                                    {
                                        String originalFilePath = String.Empty;
                                        originalFilePath = sGetFilePathFromGSXMl(sFile);
                                        // When the returned path is empty, no entry is reset, but
                                        // the file is still deleted below.
                                        if (originalFilePath != String.Empty)
                                        {
                                            // If GetEntry or the status write throws, the outer
                                            // catch logs the file name and the delete below is
                                            // skipped for that file.
                                            m_backupList.GetEntry(originalFilePath, false).enumFileStatus = BackupItemStatus.NotProcessed;
                                        }
                                    }
                                    try
                                    {
                                        // Delete failures are swallowed here, so only failures
                                        // while reading a .gsxml or resetting its entry reach the
                                        // log below.
                                        File.Delete(sFile);
                                    }
                                    catch
                                    {

                                    }
                                }
                                catch (Exception)
                                {
                                    CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... Exception while deleting file from backupcache : File Name " + sFile, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Full stop: pending files are dumped before any timer, handler or worker is
                    // stopped.
                    bProcessingStarted = false;

                    CoreStaticMembers.ologger.LogToFile("Dump Pending files Start");
                    DumpPendingFiles();

                    CoreStaticMembers.ologger.LogToFile("Dump Pending files END");

                    if (eventCahcelimitReached != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Set event cache limit Start");
                        // Setting the cache-limit event releases threads that wait on it for cache
                        // space.
                        eventCahcelimitReached.Set();

                        CoreStaticMembers.ologger.LogToFile("Set event cache limit END");
                    }

                    if (oSendUIStatus != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop UI STATUS TIMER Start");
                        oSendUIStatus.Stop();
                        // Only this timer and the restart-watcher timer are set to null. The
                        // delete, rename, dedup and archive-upload timers are stopped but keep
                        // their references.
                        oSendUIStatus = null;
                        CoreStaticMembers.ologger.LogToFile("Stop UI STATUS TIMER END");
                    }

                    if (oOnlineDeleteTimer != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop Delete Timer");
                        oOnlineDeleteTimer.Stop();
                    }


                    if (oOnlineRenameTimer != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop Rename Timer");
                        oOnlineRenameTimer.Stop();
                    }

                    if (oFilesPopulator != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Cancel Files populator");
                        oFilesPopulator.Cancel();
                    }

                    if (oGlobalDeDupTimer != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop Dedup Timer");
                        oGlobalDeDupTimer.Stop();
                    }

                    if (CheckUploadArchiveTimer != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop Archive Upload Timer");
                        CheckUploadArchiveTimer.Stop();
                    }

                    if (_backupArchiveManager != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Archive backup");
                        _backupArchiveManager.AbortArchive();
                    }

                    // RunBackup signals eventRunBackupNow; notifyServer is false while
                    // bBackupManagerPaused is set. bBackupManagerAborted is still false at this
                    // point, so vStartOnlineSyncThread does not return early because of it.
                    RunBackup(!bBackupManagerPaused);

                    // From here the manager counts as aborted. The soft-abort flag is cleared, and
                    // bBackupManagerAborted makes later vStartOnlineSyncThread calls return
                    // without starting a thread.
                    bBackupManagerAbortedStatus = true;
                    bBackupManagerSoftAbortedStatus = false;
                    bBackupManagerAborted = true;

                    if (oUploadOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Upload handler");
                        oUploadOnlineHandler.vAbrot();
                        CoreStaticMembers.ologger.LogToFile("Abort Upload handler -- DONE");

                        try
                        {
                            CoreStaticMembers.ologger.LogToFile("Abort Upload thread");
                            // oUploadThread has no null check of its own; a null reference or any
                            // other abort error is caught and ignored.
                            oUploadThread.Abort();
                            CoreStaticMembers.ologger.LogToFile("Abort Upload thread -- DONE");
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (oCheckDeDupOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Check Dedup");
                        oCheckDeDupOnlineHandler.vAbrot();
                        CoreStaticMembers.ologger.LogToFile("Abort Check Dedup -- DONE");
                    }

                    if (oPurgeOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Purge");
                        oPurgeOnlineHandler.vAbrot();
                        CoreStaticMembers.ologger.LogToFile("Abort Purge -- DONE");
                    }

                    if (oRenameOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Online rename");
                        oRenameOnlineHandler.vAbrot();
                        CoreStaticMembers.ologger.LogToFile("Abort Online rename -- DONE");
                    }

                    // As in the soft abort, the compressor and hash plugins receive vPause, not an
                    // abort call.
                    if (_ICompressorBackupPlugin != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Compressor");
                        _ICompressorBackupPlugin.vPause();
                        CoreStaticMembers.ologger.LogToFile("Abort Compressor -- DONE");
                    }

                    if (_IHashGeneratorPlugin != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Hash generator");
                        _IHashGeneratorPlugin.vPause();
                        CoreStaticMembers.ologger.LogToFile("Abort Hash generator -- DONE");
                    }

                    if (oWatcher != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Watcher");
                        oWatcher.vStopWatcher();

                        // The restart-watcher timer is stopped and released only when a watcher
                        // exists.
                        if (oCheckRestartWatcherTimer != null)
                        {
                            oCheckRestartWatcherTimer.Stop();
                            oCheckRestartWatcherTimer = null;
                        }

                        CoreStaticMembers.ologger.LogToFile("Abort Watcher -- DONE");
                    }

                    // The shared versioning manager is terminated and its static reference
                    // cleared, so later code that reads CoreStaticMembers.oVersioningManager sees
                    // null until it is assigned again.
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Versioning manager");
                        CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
                        CoreStaticMembers.oVersioningManager = null;
                        CoreStaticMembers.ologger.LogToFile("Abort Versioning manager -- DONE");
                    }

                    // The populated count is reset so a later run starts counting from zero.
                    if (oFilesPopulator != null)
                        oFilesPopulator.nPopulatedCount = 0;

                    // Closing the semaphore releases its handle; after this, any WaitOne or
                    // Release on it throws ObjectDisposedException.
                    oDeDupTempLimitSemaphore.Close();

                    CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    // The delta aborts and the VSS dispose repeat the soft-abort sequence, here
                    // run after the handlers, watcher and versioning manager have been stopped.
                    if (_BlManager != null) _BlManager.AbortXDeltaOPs();
                    if (_rsManager != null) _rsManager.AbortRSyncOPs();

                    AbortVSS();
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager != null) _VSSManager.DisposeSnapshot();
                    }
                    CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);

                    try
                    {
                        // Setting the populator's pause event releases a populator that is waiting
                        // on it; any error doing so is ignored.
                        if (oFilesPopulator != null)
                            oFilesPopulator.MrePauseEvent.Set();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Worker abort errors are swallowed so that the backup list is still
                        // terminated below.
                        AbortBackgroundWorker();
                    }
                    catch (Exception)
                    { }

                    if (m_backupList != null)
                    {
                        // The backup list is terminated and released; after this, m_backupList is
                        // null.
                        m_backupList.Terminate();
                        m_backupList = null;
                    }

                    // mrePauseEvent is set last, releasing anything that waits on it after all
                    // components have been stopped.
                    if (mrePauseEvent != null)
                        mrePauseEvent.Set();
                }
            }
            catch (System.Exception)
            { }
        }

        /// <summary>
        /// Removes each listed path from the pipeline. For each file, a failure in any step is
        /// logged, the remaining steps for that file are skipped, and the loop moves on. When
        /// bExcludeFromWatcher is set, the items are also removed from versioning, their overlay
        /// status is cleared and the paths are added to the watcher's exclude filter. Otherwise the
        /// manual-watch entry is force-updated instead.
        /// </summary>
        public void vAbrotFile(List<string> lstFilePath, bool bExcludeFromWatcher)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... BEGIN REMOVE FILES ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);

            // The whole list is removed from versioning in one call, before any per-file work.
            if (bExcludeFromWatcher)
                CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFilePath);

            foreach (String sFilePath in lstFilePath)
            {
                try
                {
                    _IHashGeneratorPlugin.vAbortFile(sFilePath);

                    _ICompressorBackupPlugin.vAbortFile(sFilePath);

                    try
                    {
                        // Temp names are built as the ComputeHashEx result for the full path, then
                        // the original extension, then a suffix. For example, C:\data\a.txt
                        // becomes that hash followed by .txt._GSXML. The folder path is
                        // concatenated directly, so it must end with a separator.
                        string _temp = oSettings._DalvoniaPaths.DeDupTempFolderPath +
                                Platform.ComputeHashEx(sFilePath) + Path.GetExtension(sFilePath) + "._GSXML";
                        File.Delete(_temp);
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + sFilePath, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    }
                    try
                    {
                        string _temp = oSettings._DalvoniaPaths.FoldersTempFolderPath +
                                Platform.ComputeHashEx(sFilePath) + Path.GetExtension(sFilePath) + "._GSXML";
                        File.Delete(_temp);
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + sFilePath, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    }

                    // With exclusion, the overlay handler clears the file's status. Without it,
                    // the manual-watch entry is force-updated so the file stays tracked.
                    if (bExcludeFromWatcher)
                    {
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(sFilePath);
                    }
                    else
                    {
                         CoreStaticMembers.oVersioningManager.ForceUpdateManualWatchEntry(sFilePath);
                    }

                    // Skipped-file keys are compared in lower case, so removal matches whatever
                    // casing the path was given in. The lock serialises this access with other
                    // code that locks DicSkippedFiles.
                    lock (DicSkippedFiles)
                    {
                        if (DicSkippedFiles.ContainsKey(sFilePath.ToLower()))
                            DicSkippedFiles.Remove(sFilePath.ToLower());
                    }
                    try
                    {
                        // Only the file count is decremented here. The cache size is merely
                        // clamped back to zero when it has gone negative.
                        if (lBackupCacheSize < 0) Interlocked.Exchange(ref lBackupCacheSize, 0);
                        Interlocked.Decrement(ref nBackupCacheFilesCount);
                    }
                    catch
                    { }

                    // When bBackupCachelimitReached(false) reports that the limit is not reached,
                    // the cache-limit event is set to release waiting threads.
                    if (!bBackupCachelimitReached(false))
                    {
                        eventCahcelimitReached.Set();
                    }
                }
                catch (System.Exception exp)
                {
                    CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :  " + sFilePath + " Exc Message :::  " + exp.Message, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                }
            }
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... END REMOVE FILES ", JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);

            try
            {
                // The dedup handler is paused while the upload handler drops the files and the
                // cached copies are deleted, and it is resumed at the end.
                if (oCheckDeDupOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                    oCheckDeDupOnlineHandler.vPause();
                }

                // The upload handler gets the whole list in one call, after the per-file loop.
                if (oUploadOnlineHandler != null)
                    oUploadOnlineHandler.vAbortFile(lstFilePath);

                if ((bExcludeFromWatcher) && (oWatcher != null))
                {
                    CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... BEGIN REMOVE FILES ",
                        JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    // Adding the paths to the watcher's exclude filter happens only after the
                    // files have left the hashing, compression and upload stages.
                    oWatcher.vAddExcludeFileFilter(lstFilePath);
                    CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... END REMOVE FILES ",
                       JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                }
            }
            catch (Exception exp)
            {                
                CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :    Exc Message :::  " + exp.Message, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
            }

            try
            {
                // This second pass deletes the .GSXML in BackupCacheDirectory and the raw temp
                // copies, named as the hash plus the extension with no suffix, in the dedup and
                // folders temp folders. Each failed delete is logged and the next delete still
                // runs.
                foreach (String sFilePath in lstFilePath)
                {
                    try
                    {
                        File.Delete(oSettings._DalvoniaPaths.BackupCacheDirectory + Platform.ComputeHashEx(sFilePath) + Path.GetExtension(sFilePath) + ".GSXML");
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the GSXML for the file  :  " + sFilePath, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO); 
                    }
                    try
                    {
                        File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + Platform.ComputeHashEx(sFilePath) + Path.GetExtension(sFilePath));
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + sFilePath, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    }
                    try
                    {
                        File.Delete(oSettings._DalvoniaPaths.FoldersTempFolderPath + Platform.ComputeHashEx(sFilePath) + Path.GetExtension(sFilePath));
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + sFilePath, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);
                    }
                }
            }
            catch (Exception)
            {
            }
     
            // Resumes the dedup handler that was paused above.
            if (oCheckDeDupOnlineHandler != null)
                oCheckDeDupOnlineHandler.vResume();
        }

        #endregion Public Functions
        #region Private fucntions
        
        /// <summary>
        /// Worker-thread entry point. It sets the invariant culture (new CultureInfo("")) on this
        /// thread, so culture-sensitive formatting and parsing in DoBackup do not follow the
        /// machine's regional settings.
        /// </summary>
        private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            DoBackup();
        }

        /// <summary>
        /// Handles the RunWorkerCompleted event of the BackupManager_ backgroundWorker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void OnBackupManager_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // On failure, the error's message and stack are logged. When the error has no inner
            // exception, a placeholder exception is passed instead. The error event is then raised
            // with ERRORS_SYNC_BACKUP.
            if (e.Error != null)
            {
                CoreStaticMembers.ologger.LogException("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace, e.Error.InnerException ?? new Exception("No Exception found"));
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.ERRORS_SYNC_BACKUP, e.Error.Message);
            }

            // The run is flagged as completed whether it succeeded or failed.
            bBackupManagerCompleted = true;
            CoreStaticMembers.ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_SLOW_INFO);

        }
        /// <summary>
        /// Checks every block-level file reported by the versioning manager against one validator
        /// built from DataXMLPath. Any exception, including one from a null versioning manager,
        /// ends the whole check silently.
        /// </summary>
        public void VerifyBlockLevelFilesStorage()
        {
            try
            {
                Dictionary<ulong, VersioningInfoEx> lst = new Dictionary<ulong, VersioningInfoEx>();
                CoreStaticMembers.oVersioningManager.GetBlockLevelFiles(out lst);

                ColdStorageValidator coldVal = new ColdStorageValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);

                foreach (KeyValuePair<ulong, VersioningInfoEx> kValue in lst)
                {
                    VerifyBlockLevelSingleFileStorage(kValue.Value, coldVal);
                }     
            }
            catch (Exception)
            { 
            
            }
        }
        /// <summary>
        /// Compares the item's recorded cold-zone bit (0x40000 in m_flags) with what the validator
        /// decides now. On a mismatch it deletes the stored delta reference: the RSync signature
        /// when bit 0x800000 is set, otherwise the xdelta base file. Example: flags 0x840000 with
        /// shouldBeInCold false mismatch, so the signature file is deleted. Flags 0x40000 with
        /// shouldBeInCold true match, so nothing is deleted.
        /// </summary>
        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            try
            {
                bool isItmeInColdZone = (info.m_flags & 0x40000UL) == 0x40000UL;
                // Junctions are followed unless DontFollowJunctions is set. The validator's answer
                // passes through Settings.ValidateColdStorageitem before the comparison.
                bool shouldBeInCold = Settings.ValidateColdStorageitem(coldVal.IsColdStorageFile(info.m_sItemFullPath, !Settings.GetInstance()._Configurations.DontFollowJunctions));
                if (isItmeInColdZone != shouldBeInCold)
                {
                    if ((info.m_flags & 0x800000UL) == 0x800000UL)
                    {
                        // remove RSync file signature
                        string sigFile = RSyncManager.GetSignatureFilePath(info.m_sItemFullPath);
                        File.Delete(sigFile);
                    }
                    else
                    { 
                        // remove the XDel base file
                        string baseFile = xdeltaManager.GetBaseFilePath(info.m_sItemFullPath);
                        File.Delete(baseFile);
                    }                    
                }
            }
            catch (Exception)
            { 
            
            }
        }
        /// <summary>
        /// Does nothing when eventRunBackupNow is null. Otherwise it wakes the waiting backup,
        /// connects the hybrid network location when both hybrid backup and its password protection
        /// are enabled, and starts the server date update when notifyServer is true.
        /// </summary>
        public void RunBackup( bool notifyServer)
        {
            if (eventRunBackupNow != null)
            {
                eventRunBackupNow.Set();
                if (Settings.GetInstance()._Configurations.EnbaleHybridBackup && Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection)
                    HybridNetworkLocationsAccess.INSTANCE.ConnectToRemoteNetworkLocation();
                if (notifyServer)
                    vStartOnlineSyncThread();
            }
        }
        /// <summary>
        /// Returns without starting a thread after a full stop, or while a sync thread started
        /// earlier from here is still alive.
        /// </summary>
        private void vStartOnlineSyncThread()
        {
            if (bBackupManagerAborted)
                return;

            if ((_SyncBackupThread != null) && _SyncBackupThread.IsAlive)            
                return;

            _SyncBackupThread = new Thread(new ThreadStart(vCallOnlineBackupSync));
            _SyncBackupThread.Start();
        }      

        /// <summary>
        /// Each run creates a new UpdateBackupDate, subscribes both result handlers before sending,
        /// and sends the machine info loaded from disk. Exceptions are logged with a timeout action
        /// type.
        /// </summary>
        private void vCallOnlineBackupSync()
        {
            try
            {
                oUpdateBackupDate = new UpdateBackupDate();
                oUpdateBackupDate.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oSyncBackup_OnlineHandlerActionCompleteEvent);
                oUpdateBackupDate.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oSyncBackup_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();                               
                oMachineInfo.bloadMachineInfoFromDisk();
                oUpdateBackupDate.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start UpdateBackupDate instance ... Ex.Message " + exp.Message, JalteTra.LogActionStatus.ACTION_SKIPPED, JalteTra.LogActionType.ACTION_TimeOut);
            }
        }

        /// <summary>
        /// Both result callbacks only log, so a failed date update changes no backup state.
        /// </summary>
        void oSyncBackup_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogError("UpdateBackupDate Failed with error: " + enumErrorCode);
        }

        void oSyncBackup_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("UpdateBackupDate Success");            
        }

        #endregion Private Functions
    }
}
