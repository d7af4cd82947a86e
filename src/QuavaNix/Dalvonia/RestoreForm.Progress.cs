/*
 * Builds the restore job for the selected SQL databases, then turns byte counts reported during
 * the restore into the form's progress display. StartSQLPopulation runs a hidden PopulateFiles
 * form and polls it until it ends. On success it takes over that form's worker, sets the weighted
 * size total, replays items a resumed cold-storage restore had already finished, and starts
 * StartRestore on a new thread. Callbacks such as CopyProgress and XDeltaComplete pack their
 * numbers into a ProgressInfo and pass it through Invoke to ComputeProgress. ComputeProgress keeps
 * per-file last-seen byte counts and running totals under LockProgress, and calls UpdateProgressUI
 * at a limited rate. UpdateProgressUI draws the bar and labels and fills the snapshot that
 * GetProgressStats returns.
 */
#define LOG_ENABLED

using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;
using Dalvonia;
using QuavaNix;

using LanreNor;
using System.Globalization; 
using Dalvonia.CommonTypes;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;



namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Blocks the calling thread until population ends, polling every 500 ms. It then either
        /// ends the restore through FinalizeRestore or starts StartRestore on a new thread. It
        /// relies on _restoreWorker, _abortEvent and the form's controls being set up already,
        /// because it reads and invokes them without null checks.
        /// </summary>
        private void StartSQLPopulation(Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> SQLfilesToPopulate)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("StartPopulation -- BEGIN");

            // Set Culture Info
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            // Settings are loaded here, before the loop and the failure branch call IsSystemBackup
            // on the same instance.
            Settings.GetInstance().LoadState();

            // BeginInvoke raises the event without waiting for its handlers, so population starts
            // even if a listener is slow.
            if (RestoreStartedEvent != null)
                RestoreStartedEvent.BeginInvoke(null, null);
            QuavaNixMain.ShowTray();
            // The abort-files timer is started only for cold-storage restores.
            if (_restoreWorker.bIsColdStorageRestore)
                CheckStartCSAbortFilesTimer();

            SetCalculatingState();

            // ContinueOldCSRestore goes to the populator, which then works on resuming the earlier
            // cold-storage job rather than starting a new one.
            PopulateFiles populateFilesProcess = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore)
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Visible = false
            };
            populateFilesProcess.SetSQLFilesToPopulate(SQLfilesToPopulate);
            populateFilesProcess.SetUserInfo(_ThisForm._UserInfo);
            // Show followed at once by Hide makes WinForms create the form's window and handle
            // while the form stays invisible.
            populateFilesProcess.Show();
            populateFilesProcess.Hide();
            populateFilesProcess.StartPopulating();
            // Once set, forceCloseCS stays true for the rest of the loop, so every later restart
            // also passes it.
            bool forceCloseCS = false;
            isPopulating = true;
            // Each pass checks for abort first, then for failure, then logs state and sleeps. An
            // abort therefore takes effect within about half a second.
            while (populateFilesProcess.IsRunning())
            {
                // The abort path stops the populator and leaves the loop. The exit code read below
                // then decides whether this counts as a failure.
                if (IsAbort())
                {
                    populateFilesProcess.AbortJob();
                    break;
                }

                // A failure restarts population instead of ending the loop. Only an
                // integrity-check failure can end it here: the loop stops unless
                // IsForceCancelPreviousJobs returns true. If it does, the restart closes the old
                // cold-storage jobs and begins with an empty job-ID map. Failed is reset after the
                // restart so the next pass does not restart a second time.
                if (populateFilesProcess.Failed)
                {
                    if (populateFilesProcess.FailReason == PopulateFiles.PopulationError.Files_Integrity_Check_Failed)
                    {
                        if (IsForceCancelPreviousJobs())
                        {
                            forceCloseCS = true;
                            _restoreWorker.sColdStorageJobIDs = new Dictionary<string, string>();
                        }
                        else
                        {
                            populateFilesProcess.AbortJob();
                            break;
                        }
                    }

                    populateFilesProcess.StartPopulating(forceCloseCS);
                    // The flag is cleared only after StartPopulating returns. A failure reported
                    // during that call would be erased.
                    populateFilesProcess.Failed = false;
                }
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population still running. Waiting to finish");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed: " + populateFilesProcess.Failed.ToString());
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ExitCode: " + populateFilesProcess.GetExitCode());

                // These three log lines are written on every 500 ms pass for as long as population
                // runs.
                Thread.Sleep(500);
            }
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population finished");

            isPopulating = false;
            // Any nonzero ExitError counts as failure, aborts included, and goes down the
            // FinalizeRestore path.
            PopulateFiles.ExitCode pe = populateFilesProcess.GetExitCode();
            if ((int)(pe.ExitError) != 0)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population failed with error code: " + pe.ExitError);

                // An integrity failure while resuming a cold-storage job is handled in one of two
                // ways. In an interactive session or a system backup, the old job's state is
                // cleared and the method still finalizes as aborted below. Otherwise the app is
                // closed and the method returns without calling FinalizeRestore.
                if (ContinueOldCSRestore && populateFilesProcess.IsFailIntegrity())
                {
                    if (Environment.UserInteractive || Settings.GetInstance().IsSystemBackup())
                    {
                        _restoreWorker.ClearWorker();
                        ClearCSData();
                    }
                    else
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");
                        ForceCloseUI(false, true);
                        QuavaNixMain.CloseApp();
                        return;
                    }
                }

                // This flag is set before FinalizeRestore so that call can tell an aborted
                // population apart from a finished restore.
                _bPopulationAborted = true;
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to populate files: " + pe.ExitError);
                FinalizeRestore();
                return; // failed to populate files
            }
            else
            {
                //get restoreWorker object from populate
                _ThisForm._restoreWorker = populateFilesProcess.GetFinishedWorker();
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Filtering delta list");
                // The delta list is filtered on the worker just taken from the populator, before
                // any size totals are read from it.
                _restoreWorker.FilterDeltaList();
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Delta list filteration completed");
                // With the file total fixed at 1, the file-count share of progress can only be 0
                // or all. In SQL mode ComputeProgress keeps _totalItemsFinished at 0.
                _totalFilesCount = 1; /*currently only total progress files count is 1*/
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Total files count: " + _totalFilesCount);
                // Weights match the non-file branch in ComputeProgress: 40% copy, 20% download,
                // 40% database restore. For example, copy 1,000, download 500 and DB 2,000 bytes
                // give 400 + 100 + 800 = 1,300.
                _totalRestoreSize = (ulong)(0.4 * _restoreWorker.nTotalCopySize + 0.2 * _restoreWorker.nTotalDownloadSize + 0.4 * _restoreWorker.nTotalDBRestoreSize);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("total restore size: " + _totalRestoreSize);

                /* init restore UI */
                ProgressInfo info = new ProgressInfo();
                info.type = ProgressInfo.ProgressType.none;
                // The inner array is needed because Invoke treats its object[] as the argument
                // list, and ComputeProgress takes a single object[]. Sending type none with zero
                // bytes makes ComputeProgress recompute the totals before any real work is
                // reported.
                this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });

                /* verify items exist and update ui accordingly*/
                if (ContinueOldCSRestore)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Verifying CS restore files");
                    // These sums gather the work the resumed job had already finished, so the
                    // progress totals start from it rather than from zero.
                    ulong downloadBytes = 0;
                    ulong copyBytes = 0;
                    ulong blBytes = 0;
                    _totalFailedCount = 0;

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Verifying finished items");
                    // Each key is a file hash from the worker's finished list, looked up again in
                    // the restore list to get its sizes.
                    foreach (ulong hashKey in _restoreWorker.GetFinishedItemsKeys())
                    {
                        RestoreFileInfoItem newItem = _restoreWorker.GetItemInRestoreListByID(hashKey);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("File restore done: " + newItem.FilePath);
                        // For ranged files the fill size is counted as downloaded bytes instead of
                        // the compressed size. For example, a ranged item with FillSize 300 adds
                        // 300 whatever its compressed size is.
                        ulong cSize = newItem.IsRangedFile ? newItem.FillSize : newItem.FileSizeCompressed;
                        downloadBytes += cSize;
                        copyBytes += newItem.FileSizeFlat;
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Total download bytes finished: " + downloadBytes);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Total copy bytes finished: " + copyBytes);
                        // A block-source item counts the flat sizes of both the source and the
                        // block item of its delta entry. It adds nothing if the delta list no
                        // longer has the entry.
                        if (newItem.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem dItem = _restoreWorker.GetItemFromDeltaListByID(hashKey);
                            if (dItem != null)
                                blBytes += dItem.BlockSourceItem.FileSizeFlat + dItem.BLockItem.FileSizeFlat;
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Total BL bytes finished: " + blBytes);
                        }

                        RestoreWorkers.FinishedItems item = _restoreWorker.GetFinishedItemById(hashKey);
                        // A finished entry marked unsuccessful counts as failed only in
                        // file-restore mode. In SQL mode _totalFailedCount stays at the 0 set
                        // above.
                        if (item != null && !item.IsSuccess)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("File failed to restore: " + item.ItemPath);
                            if (FilesRestore)
                                _totalFailedCount++;
                        }
                    }

                    Thread.Sleep(1000);
                    /* update UI uccording to new values */

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Updating restore UI values");
                    // The download record is posted whenever anything is finished, even with 0
                    // bytes. That way the UI refreshes once for a resumed job.
                    if (downloadBytes > 0 || _restoreWorker.GetFinishedItemsCount() > 0)
                    {
                        // One ProgressInfo object is reused for up to three calls. Each call is
                        // marked complete and forced, so ComputeProgress folds the bytes into its
                        // totals and refreshes the UI at once, ignoring the time limit.
                        info.type = ProgressInfo.ProgressType.download;
                        info.ProgressSizeBytes = downloadBytes;
                        info.TotalFileSizeBytes = downloadBytes;
                        info.bComplete = true;
                        info.bForceRefresh = true;
                        this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
                    }
                    if (copyBytes > 0)
                    {
                        info.type = ProgressInfo.ProgressType.copy;
                        info.ProgressSizeBytes = copyBytes;
                        info.TotalFileSizeBytes = copyBytes;
                        info.bComplete = true;
                        info.bForceRefresh = true;
                        this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
                    }
                    if (blBytes > 0)
                    {
                        info.type = ProgressInfo.ProgressType.blcopy;
                        info.ProgressSizeBytes = blBytes;
                        info.TotalFileSizeBytes = blBytes;
                        info.bComplete = true;
                        info.bForceRefresh = true;
                        this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
                    }
                }

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Populating files finished. Start restore process");
                // StartRestore runs on its own thread. This method returns right after starting
                // it, and the restore itself happens there.
                this._startRestoreThread = new Thread(StartRestore);
                this._startRestoreThread.Start();
            }
        }


// /////////////////////////////////////////////////////////////////////////////

        private bool IsAbort()
        {
            // A zero timeout makes this a check that never waits. The event is set by
            // AbortRestoreAndClose.
            return _abortEvent.WaitOne(0);
        }
        
        /// <summary>
        /// Callers in this form reach this method through Invoke, so it runs on the UI thread.
        /// obj[0] must be a ProgressInfo. A null record does nothing, and any exception is caught
        /// and dropped, so a bad record loses only that update.
        /// </summary>
        private void ComputeProgress(object[] obj)
        {
            try
            {
                lock (LockProgress)
                {
                    ProgressInfo info = (ProgressInfo)obj[0];
                    if (info == null)
                        return;

                    //remove fake file id for download progress
                    ulong updateId = _restoreWorker.GetFileIdFromOffset(info.fileId);
                    if (updateId == 0)
                        updateId = info.fileId;

                    // A Count of 1 or more registers the file once in _restoreStatusCount, and a
                    // Count of 0 removes it. GetStatusString reads the size of this map as the
                    // number of files in progress.
                    if (info.Count >= 1)
                    {
                        if (!_restoreStatusCount.ContainsKey(updateId))
                            _restoreStatusCount.Add(updateId, (int)info.Count - 1);
                    }
                    else
                    {
                        try
                        {
                            if (_restoreStatusCount.ContainsKey(updateId))
                                _restoreStatusCount.Remove(updateId);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // something went wrong
                    if (info.ProgressSizeBytes > info.TotalFileSizeBytes)
                        return;

                    // Download records are keyed by their raw fileId, and all other types by the
                    // mapped updateId. The two kinds of entry for one file can therefore sit under
                    // different keys.
                    if (_currentFilesProgress.ContainsKey(info.type == ProgressInfo.ProgressType.download ? info.fileId : updateId))
                    {
                        /*update restore name status*/
                        string name = info.fileName;
                        try
                        {
                            lock (_restoreNames)
                            {
                                // Only in-progress records with a non-empty name are added.
                                // Nothing in this method removes a name.
                                if (!_restoreNames.Contains(name) && !info.bComplete && !string.IsNullOrEmpty(name))
                                    _restoreNames.Add(name);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        switch (info.type)
                        {
                            case ProgressInfo.ProgressType.copy:
                                // update copy size so far
                                ProgressBytes pBytes;
                                // Only the growth since the last report for this ID is added to
                                // the totals. For example, a last value of 300 and a new report of
                                // 500 add 200. The ulong subtraction wraps when the new value is
                                // smaller, and the cast to long turns that back into a negative
                                // number. The check then drops the record without changing the
                                // stored entry.
                                _currentFilesProgress.TryGetValue(updateId, out pBytes);
                                if (pBytes == null)
                                    pBytes = new ProgressBytes();

                                long progressUpdate = (long)(info.ProgressSizeBytes - pBytes.LastCopyProgress);
                                if (progressUpdate < 0)
                                    break;
                                else
                                    _currentCopyBytes += (ulong)(progressUpdate);

                                // A completed record removes its entry, so a later report for the
                                // same ID is handled as a first report. An unfinished record
                                // stores the new last-seen value.
                                pBytes.LastCopyProgress = info.ProgressSizeBytes;
                                /* remove pre out faulty files*/
                                if (info.bComplete)
                                    try
                                    {
                                        _currentFilesProgress.Remove(updateId);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                else
                                    _currentFilesProgress[updateId] = pBytes;

                                break;
                            case ProgressInfo.ProgressType.blcopy:
                                // update copy size so far
                                ProgressBytes tempBytes;
                                _currentFilesProgress.TryGetValue(updateId, out tempBytes);
                                if (tempBytes == null)
                                    tempBytes = new ProgressBytes();

                                // The byte growth is measured the same way as for copy. Only a
                                // tenth of the reported size is stored as the last value, though.
                                // A 1,000-byte report leaves 100 stored, so a second 1,000-byte
                                // report for the same ID adds another 900.
                                long progressUpdate2 = (long)(info.ProgressSizeBytes - tempBytes.LastCopyProgress);
                                if (progressUpdate2 < 0)
                                    break;
                                else
                                    _currentCopyBytes += (ulong)(progressUpdate2);

                                tempBytes.LastCopyProgress = (ulong)(info.ProgressSizeBytes * 0.1); //10% of BL actual size
                                /* remove pre out faulty files*/
                                if (info.bComplete)
                                    try
                                    {
                                        _currentFilesProgress.Remove(updateId);
                                    }
                                    catch (Exception) { }
                                else
                                    _currentFilesProgress[updateId] = tempBytes;

                                break;
                            case ProgressInfo.ProgressType.download:
                                // update download size from previous fileinfoitem download speed , for tmp file or multithreadcopy
                                ProgressBytes dBytes;
                                // Download entries use the raw fileId and are never removed here,
                                // even when a record is marked complete. A growth of zero or less
                                // is dropped, unlike the other types, which drop only negative
                                // growth.
                                _currentFilesProgress.TryGetValue(info.fileId, out dBytes);
                                if (dBytes == null)
                                    dBytes = new ProgressBytes();

                                long progressUpdate1 = (long)(info.ProgressSizeBytes - dBytes.LastDownloadProgress);
                                if (progressUpdate1 <= 0)
                                    break;
                                else
                                    _currentDownloadBytes += (ulong)(progressUpdate1);
                                dBytes.LastDownloadProgress = info.ProgressSizeBytes;
                                _currentFilesProgress[info.fileId] = dBytes;
                                break;

                            case ProgressInfo.ProgressType.dbrestore:
                                // This reuses the pBytes variable declared in the copy case, since
                                // all cases share one switch scope. It tracks the database-restore
                                // value instead of the copy value.
                                _currentFilesProgress.TryGetValue(updateId, out pBytes);
                                if (pBytes == null)
                                    pBytes = new ProgressBytes();

                                long progressUpdate3 = (long)(info.ProgressSizeBytes - pBytes.LastDBRestoreProgress);
                                if (progressUpdate3 < 0)
                                    break;
                                else
                                    _currentDBRestoredBytes += (ulong)(progressUpdate3);

                                pBytes.LastDBRestoreProgress = info.ProgressSizeBytes;
                                /* remove pre out faulty files*/
                                if (info.bComplete)
                                    try
                                    {
                                        _currentFilesProgress.Remove(updateId);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                else
                                    _currentFilesProgress[updateId] = pBytes;

                                break;

                            default:
                                break;
                        }
                    }
                    else
                    {
                        // For an ID seen for the first time, the whole reported size counts as new
                        // progress. The entry is stored under info.fileId, not updateId, and only
                        // if the record is not complete.
                        ProgressBytes pBytes = new ProgressBytes();
                        if (info.type == ProgressInfo.ProgressType.download)
                        {
                            pBytes.LastDownloadProgress = info.ProgressSizeBytes;
                            _currentDownloadBytes += info.ProgressSizeBytes;
                        }
                        else if (info.type == ProgressInfo.ProgressType.copy)
                        {
                            pBytes.LastCopyProgress = info.ProgressSizeBytes;
                            _currentCopyBytes += info.ProgressSizeBytes;
                        }
                        else if (info.type == ProgressInfo.ProgressType.blcopy)
                        {
                            pBytes.LastCopyProgress = info.ProgressSizeBytes;
                            _currentCopyBytes += info.ProgressSizeBytes;
                        }
                        else if (info.type == ProgressInfo.ProgressType.dbrestore)
                        {
                            pBytes.LastDBRestoreProgress = info.ProgressSizeBytes;
                            _currentDBRestoredBytes += info.ProgressSizeBytes;
                        }


                        if (!info.bComplete)
                            _currentFilesProgress[info.fileId] = pBytes;
                    }
                    /* Total progress computation */
                    if (FilesRestore)
                    {
                        _totalSizeProcessed = (ulong)(0.7 * _currentDownloadBytes);
                        _totalSizeProcessed += (ulong)(0.3 * _currentCopyBytes);
                    }
                    else
                    {
                        _totalSizeProcessed = (ulong)(0.2 * _currentDownloadBytes);
                        _totalSizeProcessed += (ulong)(0.4 * _currentCopyBytes);
                        _totalSizeProcessed += (ulong)(0.4 * _currentDBRestoredBytes);
                    }

                    /* update files count*/
                    if (info.bComplete)
                        lock (FinishedCountLock)
                        {
                            // In file mode, the finished count is read again from the worker only
                            // when a record is complete. In SQL mode it is always 0.
                            if (FilesRestore)
                                _totalItemsFinished = (ulong)(_restoreWorker == null ? 0 : _restoreWorker.GetFinishedItemsCount());
                            else
                                _totalItemsFinished = 0;
                        }

                    // in any case keep progress within its limits
                    if (_totalSizeProcessed > _totalRestoreSize || _totalItemsFinished > _totalFilesCount)
                    {
                        // Overshoot of size or item count is clamped to 100%. Otherwise progress
                        // stops at 99% until all items are done and no names are left. For
                        // example, with a total of 1,000, a processed value of 985 gives a ratio
                        // of 0.985, above 0.98, so it is set to 990. A processed value of exactly
                        // 980 is kept.
                        _totalSizeProcessed = _totalRestoreSize; //100%
                    }
                    else if (_totalItemsFinished == _totalFilesCount && _restoreNames.Count == 0)
                    {
                        //done in all cases
                    }
                    else
                    {
                        /* do not reach 100% until all finished. color holds on for 100%*/
                        if (((double)_totalSizeProcessed / _totalRestoreSize) > 0.98)
                            _totalSizeProcessed = (ulong)(0.99 * _totalRestoreSize); // 99%
                    }

                    /* Update progress bar*/
                    int refreshTime = 2000 / (Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount); //time for proper resizing
                    // The refresh interval is 2,000 ms divided by the processor count, with the
                    // count capped at 4. That gives 2,000 ms on one processor, 1,000 on two and
                    // 500 on four or more.
                    DateTime nowTime = DateTime.Now;
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, refreshTime);                
   
                    // Calls between refreshes change only the totals, unless the record forces a
                    // refresh. Nothing is drawn once the form is closing. On the UI thread, Invoke
                    // runs inline. The second lock on LockProgress in UpdateProgressUI then
                    // succeeds because Monitor locks can be re-entered by the same thread.
                    if ((nowTime >= _lastProgress + ts || info.bForceRefresh) && !_bFormClosing)
                    {
                        this.Invoke(new UpdateProgressDel(UpdateProgressUI), new object[] { new object[] { (object)_totalSizeProcessed, (object)info } });
                        _lastProgress = nowTime;
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Negative and NaN speeds are stored as 0, and fractions are cut off by the ulong cast.
        /// UpdateProgressUI reads the value under the same SpeedLock.
        /// </summary>
        private void UpdateDownloadSpeed(double dSpeedinBytes)
        {
            try
            {
                lock (SpeedLock)
                {
                    if (dSpeedinBytes < 0 || double.IsNaN(dSpeedinBytes))
                        dSpeedinBytes = 0;
                    _downloadSpeed = (ulong)dSpeedinBytes;

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true if an abort is already under way or has just been started. Returns false
        /// only when the user answers No to the warning. No warning is shown for system backups.
        /// The abort event is set first, so polling loops see it before the worker and download are
        /// stopped.
        /// </summary>
        public bool AbortRestoreAndClose()
        {
            if (IsAbort())
                return true;

             if (!Settings.GetInstance().IsSystemBackup() && DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"),
                GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1))
                return false;

            if (_abortEvent != null)
                _abortEvent.Set();


            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false);
            return true;
        }

        /// <summary>
        /// obj[0] must be a boxed ulong, since unboxing to another type throws, and obj[1] is the
        /// ProgressInfo or null. Any exception ends this update without changing what is left of
        /// the display.
        /// </summary>
        private void UpdateProgressUI(object[] obj)
        {
            try
            {
                lock (LockProgress)
                {
                    ulong soFar = (ulong)obj[0];
                    ProgressInfo info = (ProgressInfo)obj[1];
                    // The size percentage is soFar × 100 divided by the total. For example, 500 of
                    // 2,000 gives 25. With a total of 0, the divisor becomes soFar × 100, so 5
                    // processed bytes give 1.
                    int progress = (int)((float)((soFar * 100)) / ((_totalRestoreSize > 0 ? _totalRestoreSize : soFar * 100)));
                    /*fix progress animation when there is files AND size is too small*/
                    if (progress < 0)
                        progress = 0;
                    if (progress == 0 && _totalSizeProcessed > 0)
                        progress = 1; //1% so that color appears!
                    /*fix progress animation when there is no size -- only at PROGRESS_TYPE_NONE AT THE BEGINNING OR IF NO SIZE WAS RESTORED*/
                    int filesProgress = (int)((float)((_totalItemsFinished * 100)) / ((_totalFilesCount > 0 ? _totalFilesCount : _totalItemsFinished * 100)));
                    if (filesProgress < 0)
                        filesProgress = 0;
                    if (filesProgress == 0 && _totalSizeProcessed > 0)
                        filesProgress = 1; //1% so that color appears!

                    double progress_all;
                    // In file mode the label blends 70% size with 30% file count. For example, a
                    // size of 50% and files of 1% give 0.353, shown as 35%. In SQL mode only size
                    // counts.
                    if (FilesRestore)
                        progress_all = 0.7 * (progress / 100.0) /* 70% files size*/ + 0.3 * filesProgress / 100.0 /* 30% total number of files*/;
                    else
                        progress_all = progress / 100.0;

                    // The bar width is the inner panel's width scaled by the combined fraction.
                    int width = (int)((panelProgressBarInner.Width) * progress_all);
                    lblRestoreProgress.Text = string.Format("{0}%", (int)Math.Floor(progress_all * 100));
                    if (info != null)
                    {
                        if (FilesRestore)
                            lblFileNameStatus.Text = GetStatusString(info.fileName);
                        else
                        {
                            // In SQL mode the status shows the server name and the second cell of
                            // the first selected row in dgvDatabases, not a file name.
                            lblFileNameStatus.Text = _restoreWorker.SQLOptions.ServerName + @"/" +dgvDatabases.SelectedRows[0].Cells[1].Value;
                        }
                            
                    }

                   
                    // When the weighted processed value exceeds the copy total, the shown size is
                    // cut to 99% of it. For example, 1,200 against a copy total of 1,000 shows
                    // 1,188.
                    ulong size = (_totalSizeProcessed > _restoreWorker.nTotalCopySize) ? (ulong)(_totalSizeProcessed*0.99) : _totalSizeProcessed;
                    string finishedCount = String.Format("{0}/{1}", _totalItemsFinished, _totalFilesCount);
                    lblRestoredFilesCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), finishedCount);
                    lblRestoreSize.Text = String.Format("{0}/{1}", GHelper.SizeFormat(size), GHelper.SizeFormat(_restoreWorker.nTotalCopySize));

                    if (info != null && info.type == ProgressInfo.ProgressType.download)
                    {
                        lock (SpeedLock)
                        {
                            // For cold storage, speed is shown as 0 when no files or names are in
                            // progress, or when GetStatusString last found the queues empty.
                            if (_restoreWorker.bIsColdStorageRestore)
                            {
                                if (_restoreStatusCount.Count == 0 || _restoreNames.Count == 0 || _isColdStorageIdle)
                                    _downloadSpeed = 0;
                            }
                            // A speed of zero is shown as the not-available text instead of 0.
                            lblRestoreSpeed.Text = _downloadSpeed > 0 ? GHelper.SpeedFormat(_downloadSpeed) : GHelper.GetResourceString("IDS_NOT_AVAILABLE");
                        }
                    }
                    lblFailedCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), _totalFailedCount);

                    /* update progress bar visualization*/
                    Transitions.Transition transition = new Transitions.Transition(new Transitions.TransitionType_Linear(200));
                    // Over 200 ms the bar grows to the new width plus 10 px and starts 10 px left
                    // of the inner panel.
                    transition.add(panelProgressBar, "Width", width + 10);
                    transition.add(panelProgressBar, "Left", this.panelProgressBarInner.Left - 10);
                    transition.run();

                    // The snapshot is created on the first UI update, so GetProgressStats returns
                    // null until then. ProgressPercentage holds the size-only percentage, not the
                    // blended value on the label.
                    if (_progressSet == null)
                        _progressSet = new RestoreProgress();
                    
                    _progressSet.progressState = RestoreProgressState.Running;
                    _progressSet.CurrentFile = info != null ? info.fileName : "";
                    _progressSet.FailedCount = _totalFailedCount;
                    _progressSet.FinishedCount = _totalItemsFinished;
                    _progressSet.TotalCount = _totalFilesCount;
                    _progressSet.ProgressPercentage = progress;
                    _progressSet.FinishedSize = size;
                    _progressSet.TotalSize = _restoreWorker.nTotalCopySize;
                    lock (SpeedLock)
                    {
                        _progressSet.Speed = (ulong)(_downloadSpeed);
                    }
                }
                QuavaNixMain.ShowTray();
            }
            catch (Exception)
            {
            }
        }
       
        /// <summary>
        /// Returns the same object that UpdateProgressUI changes under LockProgress, not a copy,
        /// and null before the first update.
        /// </summary>
        public RestoreProgress GetProgressStats()
        {
            return _progressSet;
        }
        /// <summary>
        /// As a side effect it sets _isColdStorageIdle, which UpdateProgressUI reads for the speed
        /// label. It should therefore run before that speed check.
        /// </summary>
        private string GetStatusString(string fileName)
        {
            string retString;
            int nCount = _restoreStatusCount.Count;

            if (IsAbort())
                retString = GHelper.GetResourceString("RESTORE_STATUS_ABORTING");
            else
            {
                _nLastCount = nCount;
                retString = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"), fileName);

                string extra = string.Empty;
                // The copy queue, the delta queue and the download batches still waiting are added
                // together. A sum of zero or less marks cold storage as idle.
                int walkingQueue = _restoreWorker.GetCopyQueueCount() + _restoreWorker.GetDeltaQueueCount() +
                    (int)(_downloadBatchEvent == null ? 0 : _downloadBatchEvent.GetRemainCount());
                _isColdStorageIdle = (walkingQueue <= 0);
                bool bOnly1kCS = false;
                // Without a name in the record, the first non-empty name found in _restoreNames is
                // used. If none is found, the text falls back to the waiting or readying text
                // below.
                if (String.IsNullOrEmpty(fileName))
                {
                    lock (_restoreNames)
                    {
                        foreach (string name in _restoreNames)
                        {
                            if (!String.IsNullOrEmpty(name))
                            {
                                fileName = name;
                                retString = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"), fileName);
                                break;
                            }
                        }
                    }
                    if (String.IsNullOrEmpty(fileName))
                        bOnly1kCS = true;
                }

                // No files in progress, no name, or empty queues replace the restoring text. A
                // cold-storage job that has not yet received any item gets a separate waiting
                // text.
                if (nCount == 0 || bOnly1kCS || _isColdStorageIdle)
                {
                    if (!_isAnyCSItemReceived && _restoreWorker.bIsColdStorageRestore)
                        retString = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"));
                    else
                        retString = String.Format(GHelper.GetResourceString("RESTORE_STATUS_READYING"));
                }
                else if (nCount == 1)
                    extra = string.Empty;
                else if (nCount == 2)
                {
                    extra = " ";
                    extra += GHelper.GetResourceString("RESTOR_STATUS_RESTORING_ONE_MORE");
                }
                else if (nCount > 2)
                {
                    extra = " ";
                    extra += String.Format(GHelper.GetResourceString("RESTOR_STATUS_RESTORING_MORE_FILES"), nCount - 1);
                }
                retString += extra;
            }
            return retString;
        }
        /// <summary>
        /// Only items with a non-empty FilePath are reported, and the name shown comes from the
        /// restore location. Invoke makes the copying thread wait until ComputeProgress has handled
        /// the record.
        /// </summary>
        private void CopyProgress(ulong fileID, ulong totalSize, ulong transferredSize)
        {
            RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);
            if (!String.IsNullOrEmpty(item.FilePath))
            {
                ProgressInfo info = new ProgressInfo();
                info.type = ProgressInfo.ProgressType.copy;
                info.fileId = fileID;
                info.fileName = Path.GetFileName(item.RestoreLocation);
                //for multithreadcopy
                info.ProgressSizeBytes = transferredSize;
                info.TotalFileSizeBytes = totalSize;
                if (!_bFormClosing)
                    this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { info } });
            }

        }
        /// <summary>
        /// The finished entry is keyed by the hash of the block-source FilePath, not by
        /// sourceFileID. The block item is found by hashing the decimal text of that hash. Both
        /// items have their cache location, URL, restore location and chunks cleared, so they keep
        /// only their result.
        /// </summary>
        private void XDeltaComplete(ulong sourceFileID, bool bSuccess, RestoreErrors error)
        {
            RestoreWorkers.DeltaItem dItem = _restoreWorker.GetItemFromDeltaListByID(sourceFileID);
            if (dItem != null && !_bFormClosing)
            {
                ulong dHash = Platform.ComputeHash(dItem.BlockSourceItem.FilePath);

                RestoreWorkers.FinishedItems item = new RestoreWorkers.FinishedItems();
                item.IsSuccess = bSuccess;
                item.ItemPath = string.IsNullOrEmpty(dItem.BlockSourceItem.RestoreLocation) ? dItem.BlockSourceItem.FilePath : dItem.BlockSourceItem.RestoreLocation;
                item.ItemPathHash = dHash;
                item.ErrorCode = error;
                _restoreWorker.AddFileToFinishedList(item.ItemPathHash, item);

                RestoreFileInfoItem newItem = _restoreWorker.GetItemInRestoreListByID(dHash);
                newItem.IsRestoreSuccess = bSuccess;
                newItem.TempCacheLocation = null;
                newItem.DownloadURL = null;
                newItem.RestoreLocation = null;
                newItem.ClearChunks();
                _restoreWorker.AddOrUpdateItemInRestoreList(dHash, newItem);

                ProgressInfo info;
                object[] param;
                ulong blHash = Platform.ComputeHash(dHash.ToString());
                newItem = _restoreWorker.GetItemInRestoreListByID(blHash);
                // The block item is updated only when it has a non-empty FilePath in the restore
                // list.
                if (!String.IsNullOrEmpty(newItem.FilePath))
                {
                    newItem.IsRestoreSuccess = bSuccess;
                    newItem.TempCacheLocation = null;
                    newItem.DownloadURL = null;
                    newItem.RestoreLocation = null;
                    newItem.ClearChunks();
                    _restoreWorker.AddOrUpdateItemInRestoreList(blHash, newItem);
                }
                if (_restoreWorker.bIsColdStorageRestore)
                {
                    // The two database removals sit in separate try blocks, so the second still
                    // runs if the first throws. Failures are only logged.
                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(sourceFileID);
                    }
                    catch (Exception e)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", e); ;
                    }

                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(blHash);
                    }
                    catch (Exception e)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", e); ;
                    }

                }
                // A failed delta counts toward _totalFailedCount only in file-restore mode, under
                // FailedCountLock.
                if (!bSuccess)
                    lock (FailedCountLock)
                    {
                        if (FilesRestore)
                            ++_totalFailedCount;
                    }
                // The completion is reported as one complete blcopy record covering both flat
                // sizes. For example, sizes of 400 and 100 are reported as 500 of 500.
                info = new ProgressInfo();
                info.type = ProgressInfo.ProgressType.blcopy;
                info.fileId = sourceFileID;
                info.fileName = Path.GetFileName(dItem.BlockSourceItem.RestoreLocation);
                info.ProgressSizeBytes = dItem.BlockSourceItem.FileSizeFlat + dItem.BLockItem.FileSizeFlat;
                info.TotalFileSizeBytes = dItem.BlockSourceItem.FileSizeFlat + dItem.BLockItem.FileSizeFlat;
                info.bComplete = true;
                info.bSuccess = bSuccess;
                param = new object[1];
                param[0] = info;
                this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { param });

            }
            // The event is signaled on every call, even when no delta item was found or the form
            // is closing.
            _restoreFinishEvent.Signal();
        }
        /// <summary>
        /// The body is empty, so chunk completions change no state in this form.
        /// </summary>
        private void CopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        {
        }

        /// <summary>
        /// An empty or null path returns false. Otherwise the result comes from
        /// IsLocationAccessible, called with false as its second argument.
        /// </summary>
        private bool VerfiyDestinationAccessibility(string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath))
                return false;

            VerifyRestoreRequirements vr = new VerifyRestoreRequirements();
            if (!vr.IsLocationAccessible(destinationPath, false))
            {
                return false;
            }
            else
                return true;
        }
    }
}
