/*
 * Runs a restore in two stages. StartPopulation drives a hidden PopulateFiles form until the
 * restore list is built, then hands the resulting worker to StartRestore on a new thread.
 * StartRestore starts ReportStatusThread and then either feeds downloads directly or follows the
 * cold storage path, which verifies files, queues aborts and waits for ready files. It waits on
 * _restoreFinishEvent and _abortEvent, then restores databases and calls FinalizeRestore on the UI
 * thread. Threads share _restoreWorker, the countdown, _sendCompleteResponse and _abortList, which
 * a five-minute timer flushes to the server under _abortFileLock.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Security.AccessControl;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;

using Dalvonia;
using QuavaNix;
using Dalvonia.CommonTypes;

using System.Timers;
using System.Security.Principal;
using QuavaNix;
using LanreNor;
using System.IO;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Web;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Subscribed to every report handler ReportStatusThread creates. A zero code marks the
        /// first success as the start report and any later success as the completion report, and
        /// these two flags end the two loops in ReportStatusThread. A nonzero code changes nothing.
        /// </summary>
        void OnStatusReportSuccess(DalvoniaErrorCodes code)
        {
            if (code == 0)
            {
                if (!_startReportSent)
                {
                    _startReportSent = true;
                    return;
                }
                _stopReportSent = true;
            }
        }
        /// <summary>
        /// A failed send leaves both flags unset, so ReportStatusThread sends the same report again
        /// after its five-second pause.
        /// </summary>
        void OnStatusReportFailed(DalvoniaErrorCodes code)
        {
        }
        /// <summary>
        /// Runs on the thread StartRestore starts. The first loop sends a RestoreStarted report
        /// once the progress or finish page is showing. The second loop sends RestoreCompleted once
        /// _sendCompleteResponse is signaled. Both loops stop early when _bFormClosing is set, and
        /// each retries every five seconds until OnStatusReportSuccess sets its flag.
        /// </summary>
        void ReportStatusThread()
        {
            // The empty culture name gives the invariant culture, so formatting on this thread
            // does not follow the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            StatusReport sReport = null;
            StatusReport sReport2 = null;
            while (!_startReportSent && !_bFormClosing)
            {
                try
                {
                    if (_CurrentPage == Pages.PageProgress || _CurrentPage == Pages.PageFinish)
                    {
                        // The report is built once and reused on every retry, so ReportDateUTC
                        // keeps the time of the first attempt.
                        if (sReport == null)
                        {
                            sReport = new StatusReport();
                            sReport.Type = StatusReport.ReportType.RestoreStarted;
                            sReport.ReportDateUTC = DateTime.UtcNow;
                        }
                        MachineInfo _mInfo = _restoreWorker.GetMachineInfo();
                        // A report is sent only when the machine info has an account email, a
                        // password and a machine GUID; otherwise nothing is sent on this pass.
                        if (_mInfo != null && !(string.IsNullOrEmpty(_mInfo.AccountEmail) || string.IsNullOrEmpty(_mInfo.AccountPassWord) || string.IsNullOrEmpty(_mInfo.MachineGUID)))
                        {
                            
                            var settings = Settings.GetInstance();
                            // The shared Settings instance is reloaded with this machine's account
                            // before each attempt, and its temp service URL is pointed at the
                            // worker's temp server. The blank strings fill the remaining
                            // parameters.
                            settings.LoadOnlineSettings(_mInfo.AccountEmail, _mInfo.AccountPassWord, _mInfo.MachineGUID, "", "", "",
                                "");
                            settings._Configurations.TempServiceURL = _restoreWorker.TempServer;
                            StatusReportOnlineHandler statusReportHandler = new StatusReportOnlineHandler(settings);

                            statusReportHandler.SetStatus(sReport);
                            // A new handler is created on every attempt, and the success event
                            // routes its result code into OnStatusReportSuccess.
                            statusReportHandler.eventStatusReportComplete +=
                                new StatusReportOnlineHandler.StatusReportCompleteDelegate(OnStatusReportSuccess);
                            statusReportHandler.eventStatusReportError +=
                                new StatusReportOnlineHandler.StatusReportErrorDelegate(OnStatusReportFailed);
                            statusReportHandler.vSendOnlineHandlerRequest(_mInfo);
                        }
                        else
                        {
                            // Jumps straight back to the loop condition and skips the five-second
                            // pause below.
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is only logged, and the loop tries again after the pause.
                    CoreStaticMembers.ologger.LogException("Exception sending restore start report", ex);
                }
                // The flags are checked again so the thread does not sleep once the report has
                // gone out or the form is closing.
                if (!_startReportSent && !_bFormClosing)
                {
                    Thread.Sleep(5000);
                }
            }
            while (!_stopReportSent && !_bFormClosing)
            {
                try
                {
                    // A zero timeout polls the event without blocking. StartRestore creates the
                    // event unsignaled, so this loop sends nothing until something sets it.
                    if (_sendCompleteResponse.WaitOne(0))
                    {
                        if (sReport2 == null)
                        {
                            sReport2 = new StatusReport();
                            sReport2.Type = StatusReport.ReportType.RestoreCompleted;
                            sReport2.ReportDateUTC = DateTime.UtcNow;
                            // Count and size are taken from _stopReportCount and _stopReportSize
                            // when the report is first built; later retries resend the same
                            // values.
                            sReport2.JobRunCount = _stopReportCount;
                            sReport2.JobRunSize = _stopReportSize;
                        }
                        MachineInfo _mInfo = _restoreWorker.GetMachineInfo();
                        if (_mInfo != null && !(string.IsNullOrEmpty(_mInfo.AccountEmail) || string.IsNullOrEmpty(_mInfo.AccountPassWord) || string.IsNullOrEmpty(_mInfo.MachineGUID)))
                        {
                            var settings = Settings.GetInstance();
                            settings.LoadOnlineSettings(_mInfo.AccountEmail, _mInfo.AccountPassWord, _mInfo.MachineGUID,
                                "","","","");
                            settings._Configurations.TempServiceURL = _restoreWorker.TempServer;
                            StatusReportOnlineHandler statusReportHandler = new StatusReportOnlineHandler(settings);

                            statusReportHandler.SetStatus(sReport2);
                            statusReportHandler.eventStatusReportComplete +=
                                new StatusReportOnlineHandler.StatusReportCompleteDelegate(OnStatusReportSuccess);
                            statusReportHandler.eventStatusReportError +=
                                new StatusReportOnlineHandler.StatusReportErrorDelegate(OnStatusReportFailed);
                            statusReportHandler.vSendOnlineHandlerRequest(_mInfo);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception sending restore stop report", ex);
                }
                if (!_stopReportSent && !_bFormClosing)
                {
                    Thread.Sleep(5000);
                }
            }
        }
        /// <summary>
        /// Checks every restore list entry before a cold storage restore. Each item is verified and
        /// written back to the list. Items flagged DVE_RemovedFromS3 are completed and queued for
        /// abort instead of being returned. Items with an up-to-date copy in the hybrid location
        /// are pointed at that copy, completed and queued for abort. The result holds, by list key,
        /// only items that failed with any other verification error.
        /// </summary>
        Dictionary<ulong, RestoreWorkers.NonRestorableItems> GetNonRestorableItems()
        {
            CoreStaticMembers.ologger.LogToFile("Verifying files download requirements");
            Dictionary<ulong, RestoreWorkers.NonRestorableItems> NonRestorableList = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>();
            foreach (ulong key in _restoreWorker.GetRestoreListKeys())
            {
                if (IsAbort())
                {
                    // On abort the partial result is dropped, so the caller receives an empty
                    // dictionary.
                    NonRestorableList.Clear();
                    break;
                }
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(key);
                // When continuing an earlier cold storage restore, items already finished are
                // skipped without being verified again.
                if (ContinueOldCSRestore && _restoreWorker.IsItemRestoreFinished(key))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has been restored", item.RestoreLocation));
                    continue;
                }

                RestoreWorkers.DownloadVerificationError fileError;
                 // Verification is serialized on _lockVerify. The item is passed by ref, so any
                 // change the verifier makes is stored back into the restore list on the next
                 // line.
                 lock (_lockVerify)
                {

                    fileError = _restoreWorker.VerifyFileDownload(ref item, false);
                }
                _restoreWorker.AddOrUpdateItemInRestoreList(key, item, true);

                if (fileError != RestoreWorkers.DownloadVerificationError.DVE_None)
                {
                    // DVE_RemovedFromS3 items never reach the user. An unfinished one is first
                    // completed with IncompleteDownload, and every such item is queued for abort
                    // on the server.
                    if (fileError == RestoreWorkers.DownloadVerificationError.DVE_RemovedFromS3)
                    {
                        if (!_restoreWorker.IsItemRestoreFinished(key))
                        {
                            DownloadComplete(DalvoniaErrorCodes.Success, key, RestoreErrors.IncompleteDownload, false);
                            AddCSFileToAbortList(key);
                        }
                        else
                        {
                            AddCSFileToAbortList(key);
                        }
                    }

                    else
                    {
                        var nonRItem = new RestoreWorkers.NonRestorableItems
                        {
                            Item = item,
                            ListKey = key,
                            PreRestoreErr = fileError,
                        };
                        NonRestorableList.Add(key, nonRItem);
                    }
                }
                else if (!_restoreWorker.IsItemRestoreFinished(key))
                {
                    var settings = Settings.GetInstance();
                    // The hybrid location is used only when hybrid restore is enabled, a location
                    // is set and this is not a version restore.
                    if (_restoreWorker.Options.sRestoreHybrid &&
                        !string.IsNullOrEmpty(_restoreWorker.Options.sHybridLocation) &&
                        !_restoreWorker.IsVersionRestore)
                    {
                        string hybrid = _restoreWorker.GetHybridPath(item);
                        if (File.Exists(hybrid))
                        {
                            FileInfo f = new FileInfo(hybrid);
                            // The hybrid copy is accepted only if its last write time is within 60
                            // seconds of the item's ModDate, either way. Example: ModDate 10:00:00
                            // and file 10:00:45 gives 45 seconds, so it is used; a file at
                            // 10:01:30 gives 90 seconds, so the item is left alone.
                            if (Math.Abs((f.LastWriteTime - item.ModDate).TotalSeconds) <= 60)
                            {
                                item.TempCacheLocation = hybrid;
                                // The hybrid file is used as the cache source in place, so it must
                                // not be deleted after the copy.
                                item.DeleteAfterCopy = false;

                                if (item.IsBlockFile || item.IsBlockSource)
                                {
                                    // The delta repository becomes the download cache folder, then
                                    // DeltaCache, then the list key, with AddBS applied after each
                                    // folder part.
                                    item.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                                    item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                                    item.TempDeltaRepository += "DeltaCache";
                                    item.TempDeltaRepository = PathHelper.AddBS(item.TempDeltaRepository);
                                    item.TempDeltaRepository += key.ToString();
                                    // The matching delta list entry gets the same locations. A
                                    // block source entry is stored under this key, while a block
                                    // file's entry is stored under the hash of its FilePath.
                                    if (item.IsBlockSource)
                                    {
                                        RestoreWorkers.DeltaItem deltaItm = _restoreWorker.GetItemFromDeltaListByID(key);
                                        if (deltaItm != null)
                                        {
                                            deltaItm.BlockSourceItem.TempDeltaRepository = item.TempDeltaRepository;
                                            deltaItm.BlockSourceItem.TempCacheLocation = item.TempCacheLocation;
                                            _restoreWorker.AddOrUpdateItemInDeltaList(key, deltaItm, true);
                                        }
                                    }
                                    else
                                    {
                                        ulong id = Platform.ComputeHash(item.FilePath);
                                        RestoreWorkers.DeltaItem deltaItm = _restoreWorker.GetItemFromDeltaListByID(id);
                                        if (deltaItm != null)
                                        {
                                            deltaItm.BLockItem.TempDeltaRepository = item.TempDeltaRepository;
                                            deltaItm.BLockItem.TempCacheLocation = item.TempCacheLocation;
                                            _restoreWorker.AddOrUpdateItemInDeltaList(id, deltaItm, true);
                                        }
                                    }
                                }
                                // The item is completed with a Success code, the BadFile reason
                                // and a true flag if it was not finished yet. It is queued for
                                // abort in either case.
                                if (!_restoreWorker.IsItemRestoreFinished(key))
                                {
                                    DownloadComplete(DalvoniaErrorCodes.Success, key, RestoreErrors.BadFile, true);
                                }
                                AddCSFileToAbortList(key);
                            }
                        }
                    }
                }
            }
            return NonRestorableList;
        }

        /// <summary>
        /// Shows the non-restorable items dialog modally. If the dialog returns a finished worker,
        /// that worker replaces _restoreWorker. Each skipped file is then completed with
        /// RestoreSkippedNotRestorable and a mapped reason and queued for abort. Verified files
        /// that came back DVE_RemovedFromS3 are handled as in GetNonRestorableItems. A null worker
        /// leaves everything unchanged.
        /// </summary>
        void PromptNonRestorableItems(Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableList)
        {
            NonRestorableItemsDialog badItemsDialog = new NonRestorableItemsDialog(nonRestorableList, _restoreWorker);
            badItemsDialog.StartPosition = FormStartPosition.CenterParent;
            badItemsDialog.ShowInTaskbar = true;
            badItemsDialog.ShowDialog();
            RestoreWorkers resultWorker = badItemsDialog.GetFinishedWorker();
            if (resultWorker != null)
            {
                _restoreWorker = resultWorker;
                foreach (ulong skippedKey in badItemsDialog.GetSkippedFiles())
                {
                    RestoreWorkers.NonRestorableItems item;
                    // Skipped keys missing from the list passed in, or mapped to null, are
                    // ignored.
                    if (nonRestorableList.TryGetValue(skippedKey, out item) && item != null)
                    {
                        // DVE_NoBlock maps to NoBlocks and DVE_FailedContents maps to CheckSum;
                        // any other error is reported as Unknown.
                        RestoreErrors reason = RestoreErrors.Unknown;
                        switch (item.PreRestoreErr)
                        {
                            case RestoreWorkers.DownloadVerificationError.DVE_NoBlock:
                                reason = RestoreErrors.NoBlocks;
                                break;
                            case RestoreWorkers.DownloadVerificationError.DVE_FailedContents:
                                reason = RestoreErrors.CheckSum;
                                break;
                            default:
                                break;
                        }
                        // The finished check runs against the worker returned by the dialog, not
                        // the one in use before it.
                        if (!_restoreWorker.IsItemRestoreFinished(skippedKey))
                        {
                            DownloadComplete(DalvoniaErrorCodes.RestoreSkippedNotRestorable, skippedKey, reason, false);
                        }
                        AddCSFileToAbortList(skippedKey);
                    }
                }

                foreach (KeyValuePair<ulong, RestoreWorkers.DownloadVerificationError> verifiedFile in badItemsDialog.GetVerifiedFiles())
                {
                    if (verifiedFile.Value == RestoreWorkers.DownloadVerificationError.DVE_RemovedFromS3)
                    {
                        if (!_restoreWorker.IsItemRestoreFinished(verifiedFile.Key))
                        {
                            DownloadComplete(DalvoniaErrorCodes.Success, verifiedFile.Key, RestoreErrors.IncompleteDownload, false);
                        }

                        AddCSFileToAbortList(verifiedFile.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Called from worker threads. Invoke blocks until the UI thread has run the same method
        /// again, and on that thread the status label shows the cold storage wait text.
        /// </summary>
        void SetCSIdleState()
        {
            if (this.InvokeRequired)
            {
                SetCSIdleDelegate del = new SetCSIdleDelegate(SetCSIdleState);
                this.Invoke(del, null);
            }
            else
            {
                lblFileNameStatus.Text = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT", true));
            }
        }

        /// <summary>
        /// Runs on the UI thread, marshalling itself there with Invoke. If the worker holds cold
        /// storage job IDs, the AbortCSJob dialog runs modally, hidden when bHide is true. The
        /// local CS restore job folder is then deleted, and the job is marked aborted.
        /// </summary>
        void AbortColdStorageJob(bool bHide=false)
        {
            if (this.InvokeRequired)
            {
                AbortCSJobDelegate ab = new AbortCSJobDelegate(AbortColdStorageJob);
                this.Invoke(ab, new object[] { bHide });
                return;
            }
            Settings settings;

            if (_restoreWorker.sColdStorageJobIDs.Any())
            {
                AbortCSJob csAbort = new AbortCSJob();
                if (bHide)
                {
                    // The hidden flag is set both as Visible and as IsHidden before ShowDialog, so
                    // the dialog itself knows it runs unseen.
                    csAbort.Visible = false;
                }
                csAbort.SetWorker(_restoreWorker);
                csAbort.StartPosition = FormStartPosition.CenterScreen;
                csAbort.IsHidden = bHide;
                csAbort.ShowDialog();
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Cannot Abort CSJob, the job ID does not exist");
            }
            settings = Settings.GetInstance();
            if (Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                int nTrials = 0;
                bool bSucceded = false;
                // Deletion is tried up to five times with no pause between attempts. The loop ends
                // at the first success or after five failures.
                do
                {
                    try
                    {
                        PathHelper.EmptyDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(settings._DalvoniaPaths.CSRestoreJobPath);
                        bSucceded = true;
                        try
                        {
                            // Written with true only after the job folder is gone; StartRestore
                            // writes false when it creates a new job. A failure here is ignored
                            // and does not count as a failed attempt.
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        nTrials++;
                    }
                } while (nTrials < 5 && !bSucceded);
            }
            // Set even when there was no job ID or every deletion attempt failed.
            _bIsCSJobAlreadyAborted = true;
        }
        /// <summary>
        /// Runs on _startRestoreThread, started by StartPopulation. With a non-empty restore list,
        /// it starts the status report thread and sizes the countdown. It then starts the download
        /// feeder, or for cold storage verifies files and starts either the ready-file feeder or
        /// the list check thread. It waits until the restore finishes or is aborted. Unless the
        /// form is closing, it then restores databases if needed and calls FinalizeRestore on the
        /// UI thread.
        /// </summary>
        [STAThread]
        void StartRestore()
        {
            CoreStaticMembers.ologger.LogToFile("StartRestore -- BEGIN");

            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            if (_ThisForm._restoreWorker.GetRestoreListSize() > 0)
            {
                if (_progressSet == null)
                {
                    _progressSet = new RestoreProgress();
                }
                _progressSet.progressState = RestoreProgressState.Running;

                // Created unsignaled before ReportStatusThread starts, because that thread's
                // second loop polls it.
                _sendCompleteResponse = new ManualResetEvent(false);

                _statusReportThread = new Thread(ReportStatusThread);
                _statusReportThread.Start();

                if (_BrowserCache != null)
                {
                    _BrowserCache.Clear();
                }

                if (VisitedDirs != null)
                {
                    VisitedDirs.Clear();
                }

                // The count covers only items still to do that are not delta list entries.
                // Example: 100 list items, 10 delta entries and 30 finished items give an initial
                // count of 60.
                _ThisForm._restoreFinishEvent = 
                    new GCountdownEvent(_ThisForm._restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize() - _restoreWorker.GetFinishedItemsCount());

                if (!_ThisForm._restoreWorker.bIsColdStorageRestore)
                {
                    _ThisForm._downloadFeederThread = new Thread(DownloadFeeder);
                    _ThisForm._downloadFeederThread.Start();
                }
                else
                {
                    // When continuing an earlier cold storage job, the wait text is not shown and
                    // no new job XML or registry command is written.
                    if (!ContinueOldCSRestore)
                    {
                        SetCSIdleState();
                    }

                    if (!ContinueOldCSRestore)
                    {
                        _restoreWorker.CreateCSRestoreJobXml();
                        // Outside server mode the run command is written with false, and any
                        // exception from it is ignored.
                        if (!_settingsObj.IsServerMode())
                        {
                            try
                            {
                                Policy.WriteRestoreRunCommandInRegistry(false);
                            }
                            catch (Exception)
                            {
                                
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Getting non-restorable items");
                    // Besides returning items, verification updates restore list entries and
                    // queues removed or hybrid-found files for abort. Only the count is used here.
                    Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableItems = GetNonRestorableItems();
                    CoreStaticMembers.ologger.LogToFile("Non-restorableitems count: " + nonRestorableItems.Count);

                    nonRestorableItems.Clear();
                    if (!IsAbort())
                    {
                        // Pending transactions are committed before PendingCSReadyIDs is read.
                        _restoreWorker.ForceCommitAllPendingTransactions(true);
                        if (_restoreWorker.PendingCSReadyIDs.Count > 0)
                        {
                            // The lambda reads _restoreWorker.PendingCSReadyIDs when the thread
                            // runs, not when the thread is created.
                            _ThisForm._downloadFeederThread = new Thread(() => ColdStorageDownloadFeeder(_restoreWorker.PendingCSReadyIDs));
                            _ThisForm._downloadFeederThread.Start();
                        }
                        else
                        {
                            // If nothing is left to restore, because the countdown is at zero or
                            // every item is finished, the cold storage job is aborted and its data
                            // cleared. Otherwise CheckListThread runs.
                            if (_restoreFinishEvent.GetRemainCount() == 0L || _restoreWorker.GetFinishedItemsCount() == _restoreWorker.GetRestoreListSize())
                            {
                                AbortColdStorageJob();
                                ClearCSData();
                            }
                            else
                            {
                                _ThisForm._csListCheckThread = new Thread(CheckListThread);
                                _ThisForm._csListCheckThread.Start();
                            }
                        }
                    }
                }
                // Forces one download progress refresh. Invoke blocks this thread until
                // ComputeProgress has run on the UI thread.
                ProgressInfo t = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.DownloadProgress,
                    bForceRefresh = true,
                };

                    // The ProgressInfo array is wrapped in a second array so Invoke passes it to
                    // ComputeProgress as one argument instead of spreading it.
                    this.Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { t } });
                
                if (_restoreWorker.bIsColdStorageRestore)
                {
                    // The cold storage wait does not use the countdown handle. It wakes every 500
                    // ms to check _abortEvent, and leaves when abort fires or when the finished
                    // count reaches the restore list size.
                    if (_restoreFinishEvent.GetRemainCount() != 0)
                    {
                        WaitHandle[] w = new WaitHandle[] { _abortEvent };
                        int handle = WaitHandle.WaitTimeout;
                        do
                        {
                            bool bRet = false;
                            handle = WaitHandle.WaitAny(w, 500);
                            // Index 0 is _abortEvent. When it fires, the list timer stops,
                            // transactions are committed with false, and the loop ends because the
                            // handle is no longer WaitTimeout.
                            if (handle == (int)0)
                            {
                                StopColdStorageListTimer();
                                _restoreWorker.ForceCommitAllPendingTransactions(false);
                                CoreStaticMembers.ologger.LogToFile("Restore Aborted/Done");
                                bRet = true;
                            }
                            // bRet keeps the finished-count check from running once abort has been
                            // handled.
                            if(!bRet && _restoreWorker.GetFinishedItemsCount() == _restoreWorker.GetRestoreListSize())
                            {
                                break;
                            }
                        } while (handle == WaitHandle.WaitTimeout);
                    }
                }
                else
                {
                    // Blocks with no timeout until the countdown handle or the abort event is
                    // signaled. If both are already set, WaitAny returns the lowest index, so the
                    // restore is logged as finished.
                    WaitHandle[] w = new WaitHandle[] { _restoreFinishEvent.GetHandle(), _abortEvent };
                    switch (WaitHandle.WaitAny(w))
                    {
                        case 0:
                            CoreStaticMembers.ologger.LogToFile("Restore Finished");
                            break;
                        case 1:
                            CoreStaticMembers.ologger.LogToFile("Restore Aborted");
                            break;
                        default:
                            break;
                    }
                }
            }

            // Reached also when the restore list was empty, so an empty restore still finalizes
            // unless the form is closing.
            if (!_bFormClosing)
            {
                if (!FilesRestore && !IsAbort())
                {
                    // the database backups are downloaded: restore them (FinalizeRestore then recovers the database)
                    RestoreSQLDB();
                }
                // Close progress UI and show finish UI
                FinishDelegate fd = new FinishDelegate(FinalizeRestore);
                this.Invoke(fd, null);
            }
        }

        /// <summary>
        /// True before any countdown exists, or once its handle is signaled. The zero timeout means
        /// this check never blocks.
        /// </summary>
        bool IsRestoreDone()
        {
            return (_restoreFinishEvent == null || _restoreFinishEvent.GetHandle().WaitOne(0));
        }
        
        /// <summary>
        /// IDs are queued under _abortFileLock, the same lock CSAbortFilesElapsed holds while
        /// copying and clearing, so no ID added in between is lost.
        /// </summary>
        void AddCSFileToAbortList(ulong fileid)
        {
                lock (_abortFileLock)
                {
                    _abortList.Add(fileid);
                }
        }

        void AddCSFilesToAbortList(List<ulong> fileIds)
        {
            lock (_abortFileLock)
            {
                _abortList.AddRange(fileIds);
            }
        }
        
        /// <summary>
        /// Creates the timer on first call only, with a 300000 ms (five-minute) interval, and
        /// starts it each call. With no synchronizing object set, Elapsed runs on a thread pool
        /// thread.
        /// </summary>
        void CheckStartCSAbortFilesTimer()
        {
            if (_abortFilesTimer == null)
            {
                _abortFilesTimer = new System.Timers.Timer();
                _abortFilesTimer.Interval = 300000;
                _abortFilesTimer.Elapsed += new ElapsedEventHandler(CSAbortFilesElapsed);
            }
            _abortFilesTimer.Start();
        }

        /// <summary>
        /// The queue is copied and cleared under the lock, so the server calls in CSAbortFiles run
        /// outside it while other threads keep queueing IDs.
        /// </summary>
        void CSAbortFilesElapsed(object sender, ElapsedEventArgs e)
        {
            List<ulong> files;
            lock (_abortFileLock)
            {
                files = new List<ulong>(_abortList);
                _abortList.Clear();
            }
            if (files.Count > 0)
            {
                CSAbortFiles(files);
            }
        }

        /// <summary>
        /// Translates restore list keys to server file IDs. Keys with no item or a zero CSFileID
        /// are held back and queued again. The mapped IDs go to every cold storage job of the
        /// worker.
        /// </summary>
        void CSAbortFiles(List<ulong>files)
        {
            // the server knows a file of its cold job by its ID there (CSFileID, given when it lists the file)
            List<ulong> ids = new List<ulong>(), notSent = new List<ulong>();
            foreach (ulong key in files)
            {
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(key);
                if (item == null || item.CSFileID == 0)
                    notSent.Add(key);
                else
                    ids.Add(item.CSFileID);
            }
            // Each job gets its own handler, the shared settings pointed at the temp server, and
            // the same ID list.
            foreach (KeyValuePair<string, string> job in _restoreWorker.sColdStorageJobIDs)
            {
                AbortCSFilesHandler abortFiles = new AbortCSFilesHandler();
                Settings settings = Settings.GetInstance();
                settings._Configurations.TempServiceURL = _restoreWorker.TempServer;
                abortFiles.SetSettings(settings);
                abortFiles.SetWorker(_restoreWorker);
                abortFiles.SetFiles(ids);
                abortFiles.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo(), job.Key);
                if (abortFiles.GetAbortResult() != AbortCSFilesHandler.AbortFilesResult.AbortSucess)
                {
                    CoreStaticMembers.ologger.LogError("Failed aborting cold storage files of job: " + job.Key);
                    // After any failed job, the whole input list, including IDs already accepted
                    // by other jobs, is queued again for the next tick.
                    notSent = files;
                }
            }
            if (notSent.Count > 0)
            {
                AddCSFilesToAbortList(notSent); // sent on the next tick
            }
        }

        void StopAbortFilesTimer()
        {
            if (_abortFilesTimer != null)
            {
                _abortFilesTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. It shows placeholder texts for counts, size, speed
        /// and failures, picks the status text by restore kind, and sets the progress state to
        /// Calculating, creating the progress object first if needed.
        /// </summary>
        void SetCalculatingState()
        {
            if (this.InvokeRequired)
            {
                SetCSCalculatingDelegate del = new SetCSCalculatingDelegate(
                    SetCalculatingState);
                this.Invoke(del, null);
            }
            else
            {
                this.lblFileNameStatus.Text =
                   GHelper.GetResourceString(_restoreWorker.bIsColdStorageRestore ?
                   "IDS_RESTORE_CS_WAIT" : "RESTORE_STATUS_READYING",
                   true);
                this.lblRestoredFilesCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
                this.lblRestoreSize.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
                this.lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
                this.lblFailedCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
                if (_progressSet == null)
                {
                    _progressSet = new RestoreProgress();
                }
                _progressSet.progressState = RestoreProgressState.Calculating;
            }
        }

        /// <summary>
        /// True only when the user answers Yes in the notification dialog.
        /// </summary>
        bool IsForceCancelPreviousJobs()
        {
            AbortPreviousJobsNotification ab = new AbortPreviousJobsNotification();
            return (ab.ShowDialog() == DialogResult.Yes);
        }

        /// <summary>
        /// Prepares state, starts the abort timer for cold storage restores and runs a hidden
        /// PopulateFiles form, polling it every 500 ms. On a population error it marks the
        /// population aborted and finalizes at once. On success it takes the populated worker,
        /// computes totals, replays progress of already finished items when continuing a cold
        /// storage restore, and starts StartRestore on a new thread.
        /// </summary>
        void StartPopulation(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> filesToPopulate)
        {
            CoreStaticMembers.ologger.LogToFile("StartPopulation -- BEGIN");
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            Settings.GetInstance().LoadState();

            if (RestoreStartedEvent != null)
            {
                // The delegate's BeginInvoke fires the event asynchronously, so this method does
                // not wait for its handlers.
                RestoreStartedEvent.BeginInvoke(null, null);
            }

            QuavaNixMain.ShowTray();

            if (_restoreWorker.bIsColdStorageRestore)
            {
                CheckStartCSAbortFilesTimer();
            }
            SetCalculatingState();

            // Show followed by Hide on a form created with Visible false gives it a window while
            // keeping it out of sight.
            PopulateFiles populateFileWorker = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore) { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Visible = false };
            populateFileWorker.SetFilesToPopulate(filesToPopulate);
            populateFileWorker.SetUserInfo(_ThisForm._UserInfo);
            populateFileWorker.Show();
            populateFileWorker.Hide();
            populateFileWorker.StartPopulating(false);
            bool bForceCancel = false;
            
            isPopulating = true;
            // While population runs: an abort stops it; in system backup mode any failure stops
            // it; an instance-running failure asks whether to cancel previous jobs; any other
            // failure simply restarts population.
            while (populateFileWorker.IsRunning())
            {
                if (IsAbort())
                {
                    populateFileWorker.AbortJob();
                    break;
                }
                if (populateFileWorker.Failed)
                {
                    if (Settings.GetInstance().IsSystemBackup())
                    {
                        populateFileWorker.AbortJob();
                        break;
                    }
                    if (populateFileWorker.FailReason == PopulateFiles.PopulationError.PE_InstanceRunningError)
                    {
                        if (IsForceCancelPreviousJobs())
                        {
                            bForceCancel = true;//for restore window case
                            // Previous job IDs are dropped, and the true flag stays set for every
                            // later restart in this loop.
                            _restoreWorker.sColdStorageJobIDs = new Dictionary<string, string>();
                        }
                        else
                        {
                            populateFileWorker.AbortJob();
                            break;
                        }
                    }
                    populateFileWorker.StartPopulating(bForceCancel);
                    // Failed is cleared after the restart so the same failure is not handled again
                    // on the next pass.
                    populateFileWorker.Failed = false;
                }
                CoreStaticMembers.ologger.LogToFile("Population still running. Waiting to finish");
                CoreStaticMembers.ologger.LogToFile("Failed: "+populateFileWorker.Failed.ToString());
                CoreStaticMembers.ologger.LogToFile("ExitCode: " + populateFileWorker.GetExitCode());

                Thread.Sleep(500);
            }
            CoreStaticMembers.ologger.LogToFile("Population finished");
            isPopulating = false;
            PopulateFiles.ExitCode whyStop = populateFileWorker.GetExitCode();
            if (whyStop.ExitError != PopulateFiles.PopulationError.PE_None)
            {
                CoreStaticMembers.ologger.LogToFile("Population failed with error code: " + whyStop.ExitError);
                // A failed integrity check while continuing an earlier cold storage restore clears
                // the worker and cold storage data when running interactively or as a system
                // backup. Otherwise the UI and the application are closed, and the method returns
                // without finalizing.
                if (ContinueOldCSRestore && populateFileWorker.IsFailIntegrity())
                {
                    if (System.Environment.UserInteractive || Settings.GetInstance().IsSystemBackup())
                    {
                        _restoreWorker.ClearWorker();
                        ClearCSData();
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");
                        ForceCloseUI(false, true);
                        QuavaNixMain.CloseApp();
                        return;
                    }
                }
                // Any population error ends the run here: FinalizeRestore is called directly on
                // this thread, and StartRestore is never started.
                _bPopulationAborted = true;
                CoreStaticMembers.ologger.LogToFile("Failed to populate files: " +whyStop.ExitError.ToString());
                FinalizeRestore();
                return;
            }
            else
            {
                // The populated worker must replace the current one before the totals below are
                // read from it.
                _ThisForm._restoreWorker = populateFileWorker.GetFinishedWorker();
                CoreStaticMembers.ologger.LogToFile("Filtering delta list");
                _restoreWorker.FilterDeltaList(false);
                CoreStaticMembers.ologger.LogToFile("Delta list filteration completed");
                // Delta list entries are not counted as files.
                _totalFilesCount = (ulong)(_restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize());
                CoreStaticMembers.ologger.LogToFile("Total files count: " + _totalFilesCount);
                // Total size weights copy at 30% and download at 70%, truncated to a whole number.
                // Example: 1000 copy bytes and 2000 download bytes give 300 + 1400 = 1700.
                _totalRestoreSize = (ulong)((float)(0.3 * _restoreWorker.nTotalCopySize) + (float)(0.7 * _restoreWorker.nTotalDownloadSize));
                CoreStaticMembers.ologger.LogToFile("total restore size: "  + _totalRestoreSize);
                
                ProgressInfo zeroProgress = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.UpdateTextProgess,
                };

                    ComputeProgressDelegate computeDelegate = new ComputeProgressDelegate(ComputeProgress);
                    this.Invoke(computeDelegate, new object[] { new object[] { zeroProgress } });
                
                // When continuing, sizes of already finished items are summed so the progress
                // display starts from the work already done.
                if (ContinueOldCSRestore)
                {
                    CoreStaticMembers.ologger.LogToFile("Verifying CS restore files");
                    ulong nRestoreSize = 0;
                    ulong nFlatSize = 0;
                    ulong nDeltaSize = 0;
                    _totalFailedCount = 0;
                    CoreStaticMembers.ologger.LogToFile("Verifying finished items");
                    foreach (ulong key in _restoreWorker.GetFinishedItemsKeys())
                    {
                        RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(key);
                        CoreStaticMembers.ologger.LogToFile("File restore done: "+item.FilePath);
                        // Ranged files count their FillSize and other files their compressed size.
                        ulong fileSize = item.IsRangedFile ? item.FillSize : item.FileSizeCompressed;
                        nRestoreSize += fileSize;
                        nFlatSize += item.FileSizeFlat;
                        CoreStaticMembers.ologger.LogToFile("Total download bytes finished: " + nRestoreSize);
                        CoreStaticMembers.ologger.LogToFile("Total copy bytes finished: " + nFlatSize);

                        if (item.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetItemFromDeltaListByID(key);
                            // A block source adds the flat sizes of both the source and the block
                            // item of its delta entry.
                            if (deltaItem != null)
                                nDeltaSize += deltaItem.BlockSourceItem.FileSizeFlat + deltaItem.BLockItem.FileSizeFlat;
                            CoreStaticMembers.ologger.LogToFile("Total BL bytes finished: " + nDeltaSize);
                        }

                        RestoreWorkers.FinishedItems finishItem = _restoreWorker.GetFinishedItemById(key);
                        if (finishItem != null && !finishItem.IsSuccess)
                        {
                            CoreStaticMembers.ologger.LogToFile("File failed to restore: " + finishItem.ItemPath);
                            // Failed items count toward the failed total only in a files restore.
                            if (FilesRestore)
                            {
                                ++_totalFailedCount;
                            }
                        }
                    }
                    Thread.Sleep(1000);
                    
                        CoreStaticMembers.ologger.LogToFile("Updating restore UI values");
                        // Each nonzero total is sent as a completed step with progress equal to
                        // total. The same ProgressInfo is reused safely because each Invoke
                        // returns only after the UI thread has handled it.
                        if (nRestoreSize > 0 || _restoreWorker.GetFinishedItemsCount() > 0)
                        {
                            zeroProgress.type = ProgressInfo.ProgressType.DownloadProgress;
                            zeroProgress.ProgressSizeBytes = nRestoreSize;
                            zeroProgress.TotalFileSizeBytes = nRestoreSize;
                            zeroProgress.bComplete = true;
                            zeroProgress.bForceRefresh = true;
                            this.Invoke(computeDelegate, new object[] { new object[] { zeroProgress } });
                        }
                        if (nFlatSize > 0)
                        {
                            zeroProgress.type = ProgressInfo.ProgressType.FlatProgress;
                            zeroProgress.ProgressSizeBytes = nFlatSize;
                            zeroProgress.TotalFileSizeBytes = nFlatSize;
                            zeroProgress.bComplete = true;
                            zeroProgress.bForceRefresh = true;
                            this.Invoke(computeDelegate, new object[] { new object[] { zeroProgress } });

                        }
                        if (nDeltaSize > 0)
                        {
                            zeroProgress.type = ProgressInfo.ProgressType.DeltaProgress;
                            zeroProgress.ProgressSizeBytes = nDeltaSize;
                            zeroProgress.TotalFileSizeBytes = nDeltaSize;
                            zeroProgress.bComplete = true;
                            zeroProgress.bForceRefresh = true;
                            this.Invoke(computeDelegate, new object[] { new object[] { zeroProgress } });

                        }
                    }
                CoreStaticMembers.ologger.LogToFile("Populating files finished. Start restore process");
                // StartRestore continues on its own thread, and this method returns right after
                // starting it.
                _startRestoreThread = new Thread(StartRestore);
                _startRestoreThread.Start();
                
            }
        }
    }
}
