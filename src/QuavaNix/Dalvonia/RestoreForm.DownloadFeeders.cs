/*
 * Feeds restore downloads to a DownloadHandler in batches from two sources: cold storage jobs
 * whose files the server reports as ready, and the plain restore list.
 * SendColdStorageListCheckRequest asks the server about every pending cold storage job and records
 * failed files. It then starts ColdStorageDownloadFeeder on a new thread, re-checks at once,
 * reschedules its timer, or ends the restore when nothing is left. Both feeders build
 * DownloadFileInfo entries, write cache paths back into the worker's restore and delta lists, and
 * hand each batch to DoDownload on its own thread. The feeding thread then blocks on the batch,
 * retry and abort handles, and on retry restarts the batch without the files already recorded in
 * _currentDownloadBatchFinishedIDs.
 */
namespace Dalvonia
{
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Threading;
    using System.Windows.Forms;
    using Transitions;
    using Dalvonia.CommonTypes;
    using LanreNor;

    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Polls the server once per entry in sColdStorageJobIDs and merges the answers: ready keys
        /// go to a feeder thread, failed keys are marked failed, and the outcome decides whether to
        /// re-check, wait for the timer or end the restore.
        /// </summary>
        private void SendColdStorageListCheckRequest()
        {
            CoreStaticMembers.ologger.LogToFile("Checking if any cold storage job has completed");
            Settings settings = Settings.GetInstance();
            // The online settings are loaded with the account and machine of the restore worker
            // before any handler receives them, so every request below uses that account.
            settings.LoadOnlineSettings(this._restoreWorker.GetMachineInfo().AccountEmail, this._restoreWorker.GetMachineInfo().AccountPassWord, this._restoreWorker.GetMachineInfo().MachineGUID, "", "", "", "");
            this._csListCompHandler = null;
            // An empty progress record of type Unknown is posted before the check so the progress
            // display is refreshed while the server is being queried.
            ProgressInfo progress = new ProgressInfo {
                type = ProgressInfo.ProgressType.Unknown,
                fileId = 0UL,
                fileName = string.Empty,
                ProgressSizeBytes = 0UL,
                TotalFileSizeBytes = 0UL
            };
            ComputeProgressDelegate del = new ComputeProgressDelegate(this.ComputeProgress);
            object[] args = new object[] { progress };
            // BeginInvoke runs ComputeProgress on the UI thread without blocking this one; args is
            // wrapped once more so the whole array arrives as the delegate's single parameter.
            base.BeginInvoke(del, new object[] { args });
            List<ulong> successKeys = new List<ulong>();
            List<ulong> failedKeys = new List<ulong>();
            // Holds the number of failures the server reported without a key; it is summed over
            // all jobs and later turned into finish signals by UpdateCSFailedFiles.
            ulong nUnknownFailsCount = 0UL;
            // Keeps the error of the most recent job request only; the checks after the loop read
            // this value, so an earlier failed job does not by itself stop a later successful one
            // from being processed.
            DalvoniaErrorCodes err = DalvoniaErrorCodes.Sussess;
            List<ulong> success = new List<ulong>();
            List<ulong> failed = new List<ulong>();
            Dictionary<string, List<int>> lastCSIDs = new Dictionary<string, List<int>>();
            ulong failedCount = 0UL;
            // Starts true so that, if no job is iterated, the code falls through to rescheduling
            // the timer rather than ending the restore.
            bool thereMore = true;
            // Becomes true once any job reports received data and then stays true for the rest of
            // the loop, because later jobs are not allowed to reset it.
            bool anyData = false;
            foreach (KeyValuePair<string, string> item in this._restoreWorker.sColdStorageJobIDs)
            {
                success.Clear();
                failed.Clear();
                failedCount = 0UL;
                // A fresh handler is created for each job, so the keys, counts and last IDs read
                // below belong to that job alone.
                this._csListCompHandler = new ColdStorageListCompleteHandler();
                settings._Configurations.TempServiceURL = this._restoreWorker.TempServer;
                this._csListCompHandler.SetSettings(settings);
                this._csListCompHandler.SetWorker(this._restoreWorker);
                // Passes the IDs received before but not yet confirmed, so the handler can send
                // them with the request for this job.
                this._csListCompHandler.SetLastReceivedIDs(this._lastNonConfirmedIDs);
                this._csListCompHandler.vSendOnlineHandlerRequest(this._restoreWorker.GetMachineInfo(), item.Key);
                err = this._csListCompHandler.GetLastError();
                success = this._csListCompHandler.GetSuccessKeys();
                failed = this._csListCompHandler.GetFailedKeys();
                failedCount = this._csListCompHandler.GetFailedCount();
                lastCSIDs = this._csListCompHandler.GetLastCSIDs();
                thereMore = this._csListCompHandler.IsThereMore();
                if (!anyData)
                {
                    anyData = this._csListCompHandler.IsAnyDataReceived;
                }
                // Results of a failed request are discarded, and the previous unconfirmed IDs for
                // that job are kept unchanged for the next attempt.
                if (err == DalvoniaErrorCodes.Sussess)
                {
                    successKeys.AddRange(success);
                    failedKeys.AddRange(failed);
                    nUnknownFailsCount += failedCount;
                    // The job's unconfirmed ID list is replaced: the old entry is dropped and a
                    // new list is filled with the IDs from this answer, or left empty when the
                    // answer had none for the job.
                    this._lastNonConfirmedIDs.Remove(item.Key);
                    if (!this._lastNonConfirmedIDs.ContainsKey(item.Key))
                    {
                        this._lastNonConfirmedIDs[item.Key] = new List<int>();
                    }
                    if (!lastCSIDs.ContainsKey(item.Key))
                    {
                        lastCSIDs[item.Key] = new List<int>();
                    }
                    this._lastNonConfirmedIDs[item.Key].AddRange(lastCSIDs[item.Key]);
                }
            }
            // An abort raised while the server was being queried ends the check before any state
            // is changed or a new thread is started.
            if (this.IsAbort())
            {
                return;
            }
            if (err == DalvoniaErrorCodes.Sussess)
            {
                // A successful answer clears any earlier connection error message shown to the
                // user.
                this.HideNonBlockingErrorMessage();
                if ((failedKeys.Count > 0) || (nUnknownFailsCount > 0L))
                {
                    this.UpdateCSFailedFiles(failedKeys, nUnknownFailsCount);
                }
                // Ready files stop the list timer and are downloaded by a new feeder thread; the
                // timer is not restarted here, because the feeder triggers the next check when it
                // ends.
                if (successKeys.Count > 0)
                {
                    this.StopColdStorageListTimer();
                    this._ThisForm._downloadFeederThread = new Thread(delegate () {
                        this.ColdStorageDownloadFeeder(successKeys);
                    });
                    this._ThisForm._downloadFeederThread.Start();
                    // Blocks until the new feeder thread reports IsAlive, polling every 500 ms.
                    while (!this._ThisForm._downloadFeederThread.IsAlive)
                    {
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    // Three cases when nothing is ready: data arrived, so check again at once; the
                    // server says there is nothing more, so end the restore; otherwise wait for
                    // the next timer tick.
                    if (anyData)
                    {
                        this.ColdStorageCheckListElapsed(null, null);
                    }
                    else if (!thereMore)
                    {
                        // Files already downloaded may still be copied to their destination, so
                        // the restore is only ended once the worker stops processing them, checked
                        // every 500 ms.
                        while (this._restoreWorker.IsProcessingFiles())
                        {
                            Thread.Sleep(500);
                        }
                        CoreStaticMembers.ologger.LogToFile("No more files to restore, server is done and no pending copy files found.... Aborting Restore!!!");
                        if (this._abortEvent != null)
                        {
                            // Setting the abort event wakes any feeder waiting in
                            // WaitHandle.WaitAny on it, before the worker itself is aborted.
                            this._abortEvent.Set();
                        }
                        if (this._restoreWorker != null)
                        {
                            this._restoreWorker.AbortWorker();
                        }
                    }
                    else
                    {
                        this.CheckStartColdStorageListTimer();
                    }
                }
            }
            else
            {
                // A failed request is reported to the user without blocking the restore, and the
                // timer is restarted so the check is repeated later.
                CoreStaticMembers.ologger.LogError("Failed to list completed Cold Storage files. Possible connection error");
                CoreStaticMembers.ologger.LogError("Error listing CS files: " + err.ToString());
                this.ShowNonBlockingErrorMessage(this.GetRestoreErrorString(err), this.GetRestoreErrorLinkID(err), this.GetRestoreErrorLinkString(err));
                this.CheckStartColdStorageListTimer();
            }
        }

        /// <summary>
        /// Marks every failed cold storage key as a failed restore item and releases the waits that
        /// counted on those files.
        /// </summary>
        private void UpdateCSFailedFiles(IEnumerable<ulong> failedKeys, ulong nUnknownFailsCount)
        {
            foreach (ulong key in failedKeys)
            {
                // A key may be the offset of a chunk rather than a file ID; zero from
                // GetFileIdFromOffset means the key is already the file ID. For example, a chunk
                // key that maps to file 42 updates item 42, while an unmapped key 42 updates
                // itself.
                ulong fileID = this._restoreWorker.GetFileIdFromOffset(key);
                if (fileID == 0L)
                {
                    fileID = key;
                }
                RestoreFileInfoItem itemInRestoreListByID = this._restoreWorker.GetItemInRestoreListByID(fileID);
                itemInRestoreListByID.IsRestoreSuccess = false;
                // The item is written back with IsRestoreSuccess false before completion is
                // reported, so DownloadComplete sees the failed state.
                this._restoreWorker.AddOrUpdateItemInRestoreList(fileID, itemInRestoreListByID, true);
                // DownloadComplete is only called for items not yet finished, so a file already
                // counted is not counted twice.
                if (!this._restoreWorker.IsItemRestoreFinished(fileID))
                {
                    this.DownloadComplete(DalvoniaErrorCodes.RestoreCSAccesDenied, fileID, RestoreErrors.CSFileNotFound, false);
                }
                // Adding the file to the abort list is done for every failed key, including items
                // already finished.
                this.AddCSFileToAbortList(fileID);
            }
            // Failures without a key cannot be tied to an item, so they only adjust the counters.
            if (nUnknownFailsCount > 0L)
            {
                CoreStaticMembers.ologger.LogError("Unknown failed files detected");
                lock (FailedCountLock)
                {
                    // When FilesRestore is set, the failed total grows by one for the whole group
                    // of unknown failures, under FailedCountLock because other threads update the
                    // same counter.
                    if (FilesRestore)
                    {
                        this._totalFailedCount += 1L;
                    }
                }
                // Signals the restore finish event once per unknown failure; with
                // nUnknownFailsCount 3 it is signalled three times, as three files that will never
                // finish normally.
                for (ulong i = 0; i < nUnknownFailsCount; i += 1L)
                {
                    this._restoreFinishEvent.Signal();
                }
            }
        }

        /// <summary>
        /// Resets the consecutive list retry counter after a successful list; none of the passed
        /// results are read here.
        /// </summary>
        private void CSListComplete(DalvoniaErrorCodes code, List<ulong> successKeys, List<ulong> failedKeys, ulong nUnknownFailsCount, bool IsThereMore)
        {
            this._nConsecutiveListRetries = 0;
        }

        private void CSListError(DalvoniaErrorCodes code)
        {
        }

        /// <summary>
        /// Downloads the cold storage keys that are ready, in batches of at most
        /// RestoreWorkers.MAX_FILES_PER_DOWNLOAD, and starts a new list check when all keys are
        /// handled. The caller passes a non-empty list, because the last key is read by index.
        /// </summary>
        private void ColdStorageDownloadFeeder(List<ulong> keys)
        {
            // The thread runs with the invariant culture, so formatting of IDs and log text does
            // not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");
            // _feederLock keeps two feeder threads from sharing DownloadList batches,
            // _downloadThread and _downloadHandler at the same time.
            lock (this._feederLock)
            {
                List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();
                // The last key marks where the final, possibly partial batch must be flushed.
                ulong Last = ((List<ulong>)keys)[((List<ulong>)keys).Count - 1];
                Settings settings = Settings.GetInstance();
                settings.LoadOnlineSettings(this._restoreWorker.GetMachineInfo().AccountEmail, this._restoreWorker.GetMachineInfo().AccountPassWord, this._restoreWorker.GetMachineInfo().MachineGUID, "", "", "", "");
                // Records that at least one cold storage item arrived during this restore.
                this._isAnyCSItemReceived = true;
                foreach (ulong id in keys)
                {
                    // Every ready key is stored in the database first and then committed, so the
                    // records exist before any download of the batch starts.
                    this._restoreWorker.InsertCSReadyItemInDB(id);
                }
                this._restoreWorker.ForceCommitAllPendingTransactions(true);
                foreach (ulong id in keys)
                {
                    // Keys may be chunk offsets; the parent file ID is used for the restore list,
                    // while the key itself names the download and its cache file.
                    ulong ParrentID = this._restoreWorker.GetFileIdFromOffset(id);
                    if (ParrentID == 0L)
                    {
                        ParrentID = id;
                    }
                    RestoreFileInfoItem item = this._restoreWorker.GetItemInRestoreListByID(ParrentID);
                    // Items marked FakeComplete are reported as copied without being downloaded
                    // and are not added to the batch.
                    if (item.FakeComplete)
                    {
                        CopyComplete(ParrentID, true, RestoreErrors.NoError);
                    }
                    else
                    {
                        string URL = item.DownloadURL;
                        // For a ranged file the chunk's own URL replaces the file URL, but only
                        // when the chunk info for this key is valid.
                        if (item.IsRangedFile == true)
                        {
                            RestoreChunkInfo chunkInfo = item.GetChunkInfoFromId(id);
                            if (chunkInfo.IsValid == true)
                            {
                                URL = chunkInfo.DownloadURL;
                            }
                        }

                        RestoreWorkers.DownloadFileInfo z = new RestoreWorkers.DownloadFileInfo
                        {
                            sURL = URL,
                            fileID = id,
                            size = item.FileSizeCompressed,
                            sDownloadDestination = this._restoreWorker.Options.sDownloadCacheFolder + id.ToString()
                        };
                        if ((item.IsRangedFile == true))
                        {

                            RestoreChunkInfo chunkInfo = item.GetChunkInfoFromId(id);

                            // A chunk without valid info or URL fails the whole parent file.
                            // Skipping continues with the next key, but on the last key it jumps
                            // to the flush so the batch already collected is still downloaded.
                            if ((chunkInfo.IsValid == false) || (string.IsNullOrEmpty(chunkInfo.DownloadURL) == true))
                            {
                                CoreStaticMembers.ologger.LogError("Could not get chunk download URL.... File: " + item.FilePath);
                                CoreStaticMembers.ologger.LogError("Skipping File: " + item.FilePath);
                                if (!this._restoreWorker.IsItemRestoreFinished(ParrentID))
                                {
                                    this.DownloadComplete(DalvoniaErrorCodes.RestoreCSAccesDenied, ParrentID, RestoreErrors.CSFileNotFound, false);
                                }
                                this.AddCSFileToAbortList(ParrentID);
                                if (id != Last)
                                {
                                    continue;
                                }
                                goto FlushBatch;
                            }

                            // The chunk's cache location is stored on the chunk info and written
                            // back into the item, because the chunk info is read back later
                            // through the item.
                            chunkInfo.TempCacheLocation = z.sDownloadDestination;

                            item.AddOrUpdateChunkInfo(id, chunkInfo);
                        }
                        else
                        {
                            // A non-ranged file without a URL is failed the same way as an invalid
                            // chunk, including the jump to the flush on the last key.
                            if (string.IsNullOrEmpty(URL) == true)
                            {
                                CoreStaticMembers.ologger.LogError("File to be downloaded has no download URL: " + item.FilePath);
                                if (!this._restoreWorker.IsItemRestoreFinished(ParrentID))
                                {
                                    this.DownloadComplete(DalvoniaErrorCodes.RestoreCSAccesDenied, ParrentID, RestoreErrors.CSFileNotFound, false);
                                }
                                this.AddCSFileToAbortList(ParrentID);
                                if (id != Last)
                                {
                                    continue;
                                }
                                goto FlushBatch;
                            }
                            item.TempCacheLocation = z.sDownloadDestination;
                        }

                        // Block-level files get a per-file delta folder: the cache folder, then
                        // DeltaCache, then the parent ID, joined with PathHelper.AddBS between
                        // parts.
                        if ((item.IsBlockFile == true) || (item.IsBlockSource == true))
                        {
                            item.TempDeltaRepository = this._restoreWorker.Options.sDownloadCacheFolder;
                            item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                            item.TempDeltaRepository = item.TempDeltaRepository + "DeltaCache";
                            item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                            item.TempDeltaRepository = item.TempDeltaRepository + ParrentID.ToString();
                            // The delta list is keyed by the parent ID for a block source, but by
                            // the hash of the file path for a block file, so each kind finds its
                            // entry by a different key.
                            if (item.IsBlockSource == true)
                            {
                                RestoreWorkers.DeltaItem deltaItem = this._restoreWorker.GetItemFromDeltaListByID(ParrentID);
                                if (deltaItem != null)
                                {
                                    deltaItem.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                    deltaItem.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;
                                    this._restoreWorker.AddOrUpdateItemInDeltaList(ParrentID, deltaItem, true);
                                }
                            }
                            else
                            {
                                ulong mainFileKey = Platform.ComputeHash(item.FilePath);
                                RestoreWorkers.DeltaItem deltaItem = this._restoreWorker.GetItemFromDeltaListByID(mainFileKey);
                                if (deltaItem != null)
                                {
                                    deltaItem.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                    deltaItem.BLockItem.TempCacheLocation = item.TempCacheLocation;
                                    this._restoreWorker.AddOrUpdateItemInDeltaList(mainFileKey, deltaItem, true);
                                }
                            }
                        }
                        CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", item.FilePath, item.TempCacheLocation));
                        if ((item.IsBlockFile == true) || (item.IsBlockSource == true))
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", item.TempDeltaRepository));
                        }


                        // The updated item is persisted before it joins the batch, so the download
                        // callbacks find its cache paths.
                        this._restoreWorker.AddOrUpdateItemInRestoreList(ParrentID, item, true);
                        DownloadList.Add(z);
                    }
                    // Both skip paths above reach this label on the last key. A batch is flushed
                    // when it is full or when the last key is reached, so 7 keys with a limit of 3
                    // flush after the 3rd, after the 6th, and at the 7th.
                    FlushBatch:
                        if ((DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD) || (id == Last))
                        {
                            if ((DownloadList.Count > 0))
                            {
                                // The list timer is stopped while a batch downloads, and pending
                                // database changes are committed before the download thread reads
                                // them.
                                this.StopColdStorageListTimer();
                                this._restoreWorker.ForceCommitAllPendingTransactions(true);
                                bool retry = false;
                                do
                                {
                                    // A download thread left from an earlier batch or attempt is
                                    // stopped and joined before a new handler takes over the
                                    // shared fields.
                                    if ((this._downloadThread != null) && this._downloadThread.IsAlive)
                                    {
                                        if (this._downloadHandler != null)
                                        {
                                            this._downloadHandler.vDownloadAbort(true);
                                        }
                                        this._downloadThread.Abort();
                                        this._downloadThread.Join();
                                    }
                                    this._downloadHandler = null;
                                    GC.Collect();
                                    // A new handler is built for every attempt and subscribed to
                                    // the form's completion, progress, error and speed callbacks,
                                    // with the temporary server URL set first.
                                    this._downloadHandler = new DownloadHandler();
                                    this._downloadHandler.IsRestore = true;
                                    this._downloadHandler.IsRemoteRestore = this._restoreWorker.IsRemoteRestore;
                                    this._downloadHandler.MultiThreadedDownload = this._restoreWorker.MultiThreadedDownload;
                                    settings._Configurations.TempServiceURL = this._restoreWorker.TempServer;
                                    this._downloadHandler.SetSettings(settings);
                                    this._downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(this.DownloadComplete);
                                    this._downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(this.DownloadProgress);
                                    this._downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(this.DownloadError);
                                    this._downloadHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(this.UpdateDownloadSpeed);
                                    // The expected download count is set under the same lock used
                                    // by other code reading it.
                                    object _ndownloadcountlock = this._ndownloadcountlock;
                                    lock (_ndownloadcountlock)
                                    {
                                        this._ncdownloadCount = DownloadList.Count;
                                        CoreStaticMembers.ologger.LogToFile(string.Format("*********** Download Count: {0} *******************", this._ncdownloadCount));
                                    }
                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST BEGIN");
                                    foreach (RestoreWorkers.DownloadFileInfo i in DownloadList)
                                    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("{0} ***** {1}", i.fileID, i.sURL));
                                    }
                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST END");
                                    // The countdown starts at the batch size, and its handle is
                                    // awaited below as the sign that the batch is done.
                                    this._downloadBatchEvent = new GCountdownEvent((long) DownloadList.Count);
                                    this._downloadThread = new Thread(delegate () {
                                        this.DoDownload(DownloadList, null);
                                    });
                                    this._downloadThread.Start();

                                    // WaitAny returns 0 for the finished batch, 1 for a retry
                                    // request and 2 for an abort; if several are set at once it
                                    // returns the lowest index, so a finished batch wins over a
                                    // retry.
                                    int index = WaitHandle.WaitAny(new WaitHandle[] { this._downloadBatchEvent.GetHandle(), this._retryEvent, this._abortEvent });

                                    switch (index)
                                    {
                                        // Batch finished: the record of finished IDs and the batch
                                        // are cleared, the handler and any live download thread
                                        // are stopped, and the loop ends.
                                        case 0:
                                            lock (DownloadFinishLock)
                                            {
                                                this._currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            if (this._downloadHandler != null)
                                            {
                                                this._downloadHandler.vDownloadAbort(true);
                                            }

                                            if (this._downloadThread.IsAlive)
                                            {
                                                this._downloadThread.Abort();
                                                this._downloadThread.Join();
                                            }
                                            DownloadList.Clear();
                                            // _restoreNames is locked while cleared because
                                            // download callbacks on other threads use it as well.
                                            lock (this._restoreNames)
                                            {
                                                this._restoreNames.Clear();
                                            }

                                            retry = false;
                                            this._restoreWorker.ForceCommitAllPendingTransactions(true);
                                            break;

                                        // Retry: files already reported finished are removed from
                                        // the batch under DownloadFinishLock, so a batch of 5 with
                                        // 2 finished restarts with 3 and a countdown of 3.
                                        case 1:
                                            CoreStaticMembers.ologger.LogToFile("Retrying download");

                                            lock (DownloadFinishLock)
                                            {
                                                // The batch is iterated through a copy because
                                                // entries are removed from DownloadList inside the
                                                // loop.
                                                foreach (RestoreWorkers.DownloadFileInfo item2 in new List<RestoreWorkers.DownloadFileInfo>(DownloadList))
                                                {
                                                    if (this._currentDownloadBatchFinishedIDs.Contains(item2.fileID))
                                                    {
                                                        DownloadList.Remove(item2);
                                                    }
                                                }
                                                this._currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            if (this._downloadHandler != null)
                                            {
                                                this._downloadHandler.vDownloadAbort(true);
                                                this._downloadHandler = null;
                                            }

                                            if (this._downloadThread.IsAlive)
                                            {
                                                this._downloadThread.Abort();
                                                this._downloadThread.Join();
                                            }

                                            // The retry event is reset before the loop repeats,
                                            // otherwise WaitAny would return 1 again at once.
                                            this._retryEvent.Reset();
                                            retry = true;
                                            lock (this._restoreNames)
                                            {
                                                this._restoreNames.Clear();
                                            }
                                            this._restoreWorker.ForceCommitAllPendingTransactions(true);
                                            break;

                                        // Abort: the download is stopped and the loop ends without
                                        // clearing the batch or committing.
                                        case 2:
                                            CoreStaticMembers.ologger.LogToFile("Download aborted");
                                            if (this._downloadHandler != null)
                                            {
                                                this._downloadHandler.vDownloadAbort(true);
                                            }

                                            if (this._downloadThread.IsAlive)
                                            {
                                                this._downloadThread.Abort();
                                                this._downloadThread.Join();
                                            }
                                            lock (this._restoreNames)
                                            {
                                                this._restoreNames.Clear();
                                            }
                                            retry = false;
                                            break;
                                    }
                                }
                                while (retry);
                            }
                        }
                }
                // Unless the restore was aborted, a new list check starts as soon as feeding ends,
                // to pick up jobs that completed meanwhile.
                if (!IsAbort())
                {
                    ColdStorageCheckListElapsed(null, null);
                    _restoreWorker.ForceCommitAllPendingTransactions(true);
                }
                // The last handler is stopped when the feed ends.
                if (this._downloadHandler != null)
                {
                    this._downloadHandler.vDownloadAbort(true);
                }

                CoreStaticMembers.ologger.LogToFile("END Download feed");
            }
        }

        /// <summary>
        /// Downloads every item in the restore list in batches, after verifying each one, and
        /// serves items found in the hybrid location from there instead. The restore list must hold
        /// at least one key, since the last key is read by index.
        /// </summary>
        private void DownloadFeeder()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");
            List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();
            Dictionary<ulong, RestoreFileInfoItem> HybridList = new Dictionary<ulong, RestoreFileInfoItem>();
            List<ulong> RestoreKeys = _restoreWorker.GetRestoreListKeys();
            ulong last = RestoreKeys[RestoreKeys.Count - 1];
            Settings settings = Settings.GetInstance();
            settings.LoadOnlineSettings(
                this._restoreWorker.GetMachineInfo().AccountEmail,
                this._restoreWorker.GetMachineInfo().AccountPassWord,
                this._restoreWorker.GetMachineInfo().MachineGUID,
                "", "", "", "");
            foreach (ulong id in RestoreKeys)
            {
                RestoreFileInfoItem item = this._restoreWorker.GetItemInRestoreListByID(id);
                RestoreWorkers.DownloadVerificationError werror;

                // Verification is serialised through _lockVerify and may change the item through
                // the ref argument, which is why the item is written back when it fails.
                lock (_lockVerify)
                {
                    werror = this._restoreWorker.VerifyFileDownload(ref item, false);
                }

                if (werror != RestoreWorkers.DownloadVerificationError.None)
                {
                    this._restoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
                    bool CopyFileFail = false;
                    // A missing download URL or upload ID counts as a missing backup copy,
                    // reported with RestoreCSAccesDenied and NoBackupCopyFile; any other
                    // verification error is reported as Sussess with CrossLinkedFile.
                    if ((werror == RestoreWorkers.DownloadVerificationError.NoDownloadUrl) ||
                       (werror == RestoreWorkers.DownloadVerificationError.NoUploadId))
                    {
                        CopyFileFail = true;
                    }
                    if (!this._restoreWorker.IsItemRestoreFinished(id))
                    {
                        DownloadComplete(CopyFileFail ? DalvoniaErrorCodes.RestoreCSAccesDenied : DalvoniaErrorCodes.Sussess, id, CopyFileFail ? RestoreErrors.NoBackupCopyFile : RestoreErrors.CrossLinkedFile, false);
                    }

                    // Of the items with a missing copy, only ranged files are added to the abort
                    // list.
                    if (CopyFileFail == true)
                    {
                        if (item.IsRangedFile == true)
                        {
                            AddCSFileToAbortList(id);
                        }
                    }
                }

                if (werror == RestoreWorkers.DownloadVerificationError.None)
                {
                    RestoreWorkers.DownloadFileInfo z = new RestoreWorkers.DownloadFileInfo
                    {
                        sURL = item.DownloadURL,
                        fileID = id,
                        size = item.FileSizeCompressed,
                        sDownloadDestination = this._restoreWorker.Options.sDownloadCacheFolder + id.ToString()
                    };

                    // A restore other than a files restore takes its download cache folder from
                    // SQLOptions instead of Options.
                    if (this._restoreWorker.IsFilesRestore == false)
                    {
                        z.sDownloadDestination = Path.Combine(this._restoreWorker.SQLOptions.sDownloadCacheFolder, id.ToString());
                    }

                    item.TempCacheLocation = z.sDownloadDestination;

                    // Block-level files get a delta folder made of the Options cache folder,
                    // DeltaCache and the item ID, and the matching delta list entry receives the
                    // same paths.
                    if ((item.IsBlockFile == true) || (item.IsBlockSource == true))
                    {
                        item.TempDeltaRepository = this._restoreWorker.Options.sDownloadCacheFolder;
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository = item.TempDeltaRepository + "DeltaCache";
                        item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                        item.TempDeltaRepository = item.TempDeltaRepository + id.ToString();
                        if (item.IsBlockSource == true)
                        {
                            // A block source is looked up in the delta list by its own ID, a block
                            // file by the hash of its path.
                            RestoreWorkers.DeltaItem blockItem = this._restoreWorker.GetItemFromDeltaListByID(id);
                            if (blockItem != null)
                            {
                                blockItem.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                blockItem.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;
                                this._restoreWorker.AddOrUpdateItemInDeltaList(id, blockItem, true);
                            }
                        }
                        else
                        {
                            ulong mainFileKey = Platform.ComputeHash(item.FilePath);
                            RestoreWorkers.DeltaItem blockItem = this._restoreWorker.GetItemFromDeltaListByID(mainFileKey);
                            if (blockItem != null)
                            {
                                blockItem.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                blockItem.BLockItem.TempCacheLocation = item.TempCacheLocation;
                                this._restoreWorker.AddOrUpdateItemInDeltaList(mainFileKey, blockItem, true);
                            }
                        }
                    }
                    CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", item.FilePath, item.TempCacheLocation));
                    if ((item.IsBlockFile == true) || (item.IsBlockSource == true))
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", item.TempDeltaRepository));
                    }


                    this._restoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
                    bool delayDownload = false;
                    // The hybrid copy is considered only when hybrid restore is on, a hybrid
                    // location is set, and this is not a version restore.
                    if (_restoreWorker.Options.sRestoreHybrid && !string.IsNullOrEmpty(_restoreWorker.Options.sHybridLocation) && !this._restoreWorker.IsVersionRestore)
                    {
                        string sHybridPath = this._restoreWorker.GetHybridPath(item);

                        if (File.Exists(sHybridPath))
                        {
                            var fileInfo = new System.IO.FileInfo(sHybridPath);
                            CoreStaticMembers.ologger.LogToFile("hybrid file Modification date:  "
                                + fileInfo.LastWriteTime.ToShortDateString() + " " + fileInfo.LastWriteTime.ToShortTimeString());
                            CoreStaticMembers.ologger.LogToFile("server file Modification date:  "
                                + item.ModDate.ToShortDateString() + " " + item.ModDate.ToShortTimeString());
                            // The local copy is used when its write time is within 300 seconds of
                            // the server's modification date in either direction: a 240 second gap
                            // uses the hybrid file, while 360 seconds downloads from the server.
                            double lastModTimeDiff = Math.Abs((fileInfo.LastWriteTime - item.ModDate).TotalSeconds);
                            CoreStaticMembers.ologger.LogToFile("Time diff in secs between files = " + lastModTimeDiff.ToString());

                            if (lastModTimeDiff <= 300)  // accepted gap of 5 mins
                            {
                                delayDownload = true;
                                // A hybrid item is copied from its local path, kept there after
                                // the copy, and goes to HybridList instead of the download batch.
                                item.TempCacheLocation = sHybridPath;
                                item.DeleteAfterCopy = false;
                                this._restoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
                                HybridList.Add(id, item);
                            }

                            else
                            {
                                CoreStaticMembers.ologger.LogToFile("Time difference between files is too high. Will revert to server file and skip hybrid");
                            }
                        }
                    }
                    if (!delayDownload)
                    {
                        DownloadList.Add(z);
                    }

                    
                }
                // A batch is flushed when the download list is full or the last key is reached;
                // hybrid items do not count toward the limit.
                if ((DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD) || (id == last))
                {
                    // A batch of only hybrid items is still handed to DoDownload, so they are
                    // processed even when nothing needs downloading.
                    if ((DownloadList.Count > 0) || (HybridList.Count > 0))
                    {
                        bool retry = false;
                        do
                        {

                            // Any download thread still running from an earlier batch is stopped
                            // and joined before the shared handler and thread fields are replaced.
                            if ((this._downloadThread != null) && this._downloadThread.IsAlive)
                            {
                                if (this._downloadHandler != null)
                                {
                                    this._downloadHandler.vDownloadAbort(true);
                                }
                                this._downloadThread.Abort();
                                this._downloadThread.Join();
                            }
                            this._downloadHandler = null;
                            GC.Collect();
                            this._downloadHandler = new DownloadHandler();
                            this._downloadHandler.IsRestore = true;
                            this._downloadHandler.IsRemoteRestore = _restoreWorker.IsRemoteRestore;
                            this._downloadHandler.MultiThreadedDownload = _restoreWorker.MultiThreadedDownload;

                            settings._Configurations.TempServiceURL = _restoreWorker.TempServer;
                            this._downloadHandler.SetSettings(settings);
                            this._downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(this.DownloadComplete);
                            this._downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(this.DownloadProgress);
                            this._downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(this.DownloadError);
                            this._downloadHandler.ReportSpeedEvent += new DownloadHandler.ReportSpeedDelegate(this.UpdateDownloadSpeed);
                            // The countdown covers downloads and hybrid items together, so the
                            // batch only counts as done when both are handled.
                            this._downloadBatchEvent = new GCountdownEvent(DownloadList.Count + HybridList.Count);
                            this._downloadThread = new Thread(() => this.DoDownload(DownloadList, HybridList));
                            this._downloadThread.Start();
                            // Index 0 is the finished batch, 1 a retry request and 2 an abort;
                            // with several set the lowest index is returned.
                            int index = WaitHandle.WaitAny(new WaitHandle[] { this._downloadBatchEvent.GetHandle(), this._retryEvent, this._abortEvent });

                            switch (index)
                            {
                                // Batch finished: both lists and the finished ID record are
                                // cleared and the handler is stopped before the next key is read.
                                case 0:
                                    lock (DownloadFinishLock)
                                    {
                                        this._currentDownloadBatchFinishedIDs.Clear();
                                    }

                                    DownloadList.Clear();
                                    HybridList.Clear();


                                    if (this._downloadHandler != null)
                                    {
                                        this._downloadHandler.vDownloadAbort(true);
                                    }

                                    lock (this._restoreNames)
                                    {
                                        this._restoreNames.Clear();
                                    }
                                    retry = false;
                                    break;

                                // Retry: only DownloadList drops the files already reported
                                // finished; HybridList is kept whole and handed to the next
                                // attempt.
                                case 1:
                                    CoreStaticMembers.ologger.LogToFile("Retrying download");

                                    lock (DownloadFinishLock)
                                    {
                                        foreach (RestoreWorkers.DownloadFileInfo item2 in new List<RestoreWorkers.DownloadFileInfo>(DownloadList))
                                        {
                                            if (this._currentDownloadBatchFinishedIDs.Contains(item2.fileID))
                                            {
                                                DownloadList.Remove(item2);
                                            }
                                        }
                                        this._currentDownloadBatchFinishedIDs.Clear();
                                    }

                                    if (this._downloadHandler != null)
                                    {
                                        this._downloadHandler.vDownloadAbort(true);
                                        this._downloadHandler = null;
                                    }

                                    if (this._downloadThread.IsAlive)
                                    {
                                        this._downloadThread.Abort();
                                        this._downloadThread.Join();
                                    }

                                    lock (this._restoreNames)
                                    {
                                        this._restoreNames.Clear();
                                    }

                                    // The retry event is reset before the loop repeats, otherwise
                                    // the next wait would return at once.
                                    this._retryEvent.Reset();
                                    retry = true;
                                    break;

                                // Abort: the download thread and handler are stopped and the loop
                                // ends, leaving both lists as they are.
                                case 2:
                                    CoreStaticMembers.ologger.LogToFile("Download aborted");

                                    if (this._downloadThread.IsAlive)
                                    {
                                        this._downloadThread.Abort();
                                        this._downloadThread.Join();
                                    }
                                    if (this._downloadHandler != null)
                                    {
                                        this._downloadHandler.vDownloadAbort(true);
                                    }

                                    lock (this._restoreNames)
                                    {
                                        this._restoreNames.Clear();
                                    }
                                    retry = false;
                                    break;
                            }
                        }
                        while (retry);
                    }
                }
            }
        }
    }
}
