/*
 * Handles the end of a restore in the restore form: resetting the progress and finish panels,
 * finalizing a run, building an HTML report, and aborting or closing the window. FinalizeRestore
 * is the main path. It reads the shared counters (finished, failed, total, sizes) to fill the
 * finish page and a RestoreProgress snapshot. Then ClearData and ClearCSData wipe those counters,
 * the download caches and the cold-storage job folder. The abort, finish and close handlers stop
 * the same workers (_restoreWorker, _downloadHandler and helper threads) and lead into
 * ForceCloseUI or Close. ShowLog and FinalizeRestore move themselves onto the UI thread before
 * touching controls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Timers;


using Dalvonia;
using Dalvonia.CommonTypes;


using System.ServiceModel;
using System.ServiceModel.Description;
using LanreNor;
using QuavaNix;
using JalteTra;



namespace Dalvonia
{
    /////////////////////////////////////////////////////////////////////////////
    //////////////////////// RESTORE FINISHED PANEL /////////////////////////////
    /////////////////////////////////////////////////////////////////////////////
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Fills the finish page with localized captions and zero placeholders and draws its bar
        /// full. FinalizeRestore later overwrites the restored, size, speed and failed labels with
        /// the real results of the run.
        /// </summary>
        private void InitializeRestoreFinishPanel()
        {
            lblRestoreFinishedPanelTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");

            lblRestoreFinishedStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblRestoreFinishedState.Text = GHelper.GetResourceString("RESTORE_FINISHED");
            lblRestoreFinishedRestoredTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoreFinishedSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreFinishedSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            lblRestoreFinishedFailedTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");

            // The count format string receives preformatted text: 0/0 for the restored count and a
            // bare 0 for the failed count.
            lblRestoreFinishedRestored.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreFinishedSize.Text = GHelper.SizeFormat(0);
            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);
            lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");

            lblFinishProgressPercent.Text = "100%";
            // Making the bar as wide as its container, with their left edges aligned, renders it
            // at 100%, matching the percent label above.
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

            btnShowLog.Text = GHelper.GetResourceString("VIEW_LOG");

            btnFinish.Image = (Image)GHelper.GetResourceImage("IMG_DONE", this);
            btnFinish.Text = GHelper.GetResourceString("DONE");
            RestoreTip.SetToolTip(btnFinish, GHelper.GetResourceString("DONE"));

            LoadFinishColors();
        }
    }

    /////////////////////////////////////////////////////////////////////////////
    ///////////////////////// RESTORE PROGRESS PAGE /////////////////////////////
    /////////////////////////////////////////////////////////////////////////////
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Resets the progress page before a run. The bar starts at zero width, and each per-run
        /// collection and counter is cleared so numbers from an earlier restore do not carry into
        /// this one.
        /// </summary>
        private void InitializeRestoreProgressPanel()
        {
            panelProgressBar.Width = 0;
            panelProgressBar.Left = panelProgressBarInner.Left;

            // The name list and the finished and failed counters are reset under the same locks
            // that ClearData uses, since other threads may touch them. _totalFilesCount is left as
            // it is here, unlike in ClearData.
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();
            _currentDownloadBatchFinishedIDs.Clear();

            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }
            lblPanelProgressRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");

            lblRestoreStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblFileNameStatus.Text = GHelper.GetResourceString("RESTORE_STATUS_READYING");
            lblRestoredCountTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoredFilesCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreSize.Text = GHelper.SizeFormat(0);
            lblRestoreSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            // Speed shows the not-available text instead of a zero rate until progress reports
            // arrive.
            lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            lblFailedCountTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");
            lblFailedCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");
            lblRestoreProgress.Text = "0%";

            btnAbortRestore.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
            btnAbortRestore.Text = GHelper.GetResourceString("LBL_ABORT");
            RestoreTip.SetToolTip(btnAbortRestore, GHelper.GetResourceString("LBL_ABORT"));

            ImgRunningLoader.Image = (Image)GHelper.GetResourceImage("DASH_LOADER_WHITE", this);
            ImgRunningLoader.SizeMode = PictureBoxSizeMode.Zoom;

            LoadProgressColors();
        }
    }


    /////////////////////////////////////////////////////////////////////////////
    //////////////////////// RESTORE AND FINISH PANEL ///////////////////////////
    /////////////////////////////////////////////////////////////////////////////
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Opens the restore log. When called off the UI thread, it re-invokes itself synchronously
        /// through a cached delegate and returns, so BtnShowLogClick runs on the thread that owns
        /// the form.
        /// </summary>
        private void ShowLog()
        {
            if (InvokeRequired)
            {
                if (_delShowLog == null)
                    _delShowLog = new ShowLogDelegate(ShowLog);
                Invoke(_delShowLog, new object[] { });

                return;
            }

            BtnShowLogClick(null, null);


        }
        /// <summary>
        /// Maps a RestoreErrors value to the localized text shown beside a failed row in the log.
        /// Success and any value not listed here give an empty string.
        /// </summary>
        private string GetErrorString(RestoreErrors err)
        {

            switch (err)
            {
                case RestoreErrors.Success: return string.Empty;
                case RestoreErrors.BadRestorePermissions: return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS");
                case RestoreErrors.DestinationPathTooLong: return GHelper.GetResourceString("IDS_ERR_DEST_TOO_LONG");
                case RestoreErrors.FailedReadingBFile: return GHelper.GetResourceString("IDS_ERR_RESTORE_BL_FAIL");
                case RestoreErrors.FailedReadingCopy: return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_FAIL");
                case RestoreErrors.FailedWritingAfterCopy: return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_CHK_FAIL");
                case RestoreErrors.FileCorruptOnDownload: return GHelper.GetResourceString("IDS_ERR_RESTORE_DOWNLOAD_FAIL");
                case RestoreErrors.FileRestoreAborted: return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_ABORTED");
                case RestoreErrors.Mismatch: return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED");
                case RestoreErrors.MissingBlockFiles: return GHelper.GetResourceString("IDS_ERR_RESTORE_NOT_FOUND");
                case RestoreErrors.MissingNfoFiles: return GHelper.GetResourceString("IDS_ERR_RESTORE_MISSING_NFO");
                default: return string.Empty;

            }
        }

        /// <summary>
        /// Builds the log for completed job and returns the address
        /// </summary>
        /// <returns> The log path </returns>
        private string BuildRestoreLog()
        {
            // The log is RestoreLog.htm in the data folder. An empty return value tells the caller
            // that no log exists: the data folder is unknown, the old file could not be deleted,
            // or writing failed.
            string logPathHtm = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
            if (string.IsNullOrEmpty(logPathHtm))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get data folder path, unable to generate log", LogActionStatus.Error, LogActionType.SaveFile);
                return "";
            }

            logPathHtm = LanreNor.PathHelper.AddBS(logPathHtm);
            logPathHtm += "RestoreLog.htm";

            //If log already exists, we have to delete it so fresh data can be added to it
            if (File.Exists(logPathHtm))
            {
                // A stale log that cannot be deleted stops the build and returns an empty path, so
                // an older report is not handed back as this run's result.
                try
                {
                    File.Delete(logPathHtm);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + logPathHtm, LogActionStatus.Error, LogActionType.WriteFile);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.WriteFile);
                    return "";
                }
            }

            // The keys are copied into a new list before iterating, so the loop walks a snapshot
            // of the worker's restore list.
            List<UInt64> keys = new List<UInt64>(_restoreWorker.GetRestoreListKeys());

            //Header and footer section of the log
            StringBuilder srbHeader = new StringBuilder();

            srbHeader.Append(@"<!doctype html public ""-//w3c//dtd html 4.0 transitional//en""><html><head><title>");
            srbHeader.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));
            srbHeader.Append(@"</title><style>body{font-family:arial;margin:0px;padding:0px;}td{padding-left:15px;padding-top:5px;padding-bottom:5px;border-bottom:solid 1px #dddddd;font-size:14px;}span{color:#999999; font-size:12px; padding-left:10px;}</style></head><body><table style=""width:100%;"" cellpadding=""0"" cellspacing=""0""><tr><td colspan=""2"" style=""background-color:#3897d6;width:100%;height:40px;color:white;"">");
            srbHeader.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));
            srbHeader.Append("</td></tr>");
            
            //Success list section of the log
            StringBuilder srbSuccess = new StringBuilder();
            
            
            //Fail list section of the log
            StringBuilder srbFail = new StringBuilder();
            // Each item becomes one table row. Successes go to srbSuccess and failures to srbFail,
            // so the page lists all successes before all failures whatever the key order.
            foreach (UInt64 key in keys)
            {
                RestoreFileInfoItem restItem = _restoreWorker.GetItemInRestoreListByID(key);
                // Block files are left out of the report unless they are marked as block sources.
                if (restItem.IsBlockFile && !restItem.IsBlockSource)
                    continue;

                // An item the worker has not finished has no recorded error of its own, so it is
                // reported with FileRestoreAborted.
                RestoreErrors error = (_restoreWorker.IsItemRestoreFinished(key))
                    ? _restoreWorker.GetRestoreError(key)
                    : RestoreErrors.FileRestoreAborted;
                string errorMsg = GetErrorString(error);

                // The shown path falls back from RestoreLocation to the item's original FilePath.
                // For a finished item, the worker's recorded ItemPath replaces both when it is not
                // empty.
                string fillDestination = !string.IsNullOrEmpty(restItem.RestoreLocation) ? restItem.RestoreLocation : restItem.FilePath;
                if (_restoreWorker.IsItemRestoreFinished(key))
                {
                    RestoreWorkers.FinishedItems fItem = _restoreWorker.GetFinishedItemById(key);
                    if (!string.IsNullOrEmpty(fItem.ItemPath))
                        fillDestination = fItem.ItemPath;
                }

                //If success go forward
                if (restItem.IsRestoreSuccess)
                {
                    // Fixing a bug in nfo's in source location
                    string newFillDestination = fillDestination;
                    // For example, D:\data\\a.txt becomes D:\data\a.txt; a doubled forward slash
                    // collapses the same way on the next line.
                    newFillDestination = newFillDestination.Replace(@"\\",@"\");
                    newFillDestination = newFillDestination.Replace(@"//", @"/");

                    srbSuccess.Append("<tr><td>");
                    srbSuccess.Append(newFillDestination);
                    // An item marked successful but carrying a non-Success error is still listed
                    // in green, labelled as skipped rather than restored.
                    if(error == RestoreErrors.Success)
                        srbSuccess.Append(string.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("RESTORE_LOG_SUCCESS")));
                    else
                        srbSuccess.Append(string.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("IDS_ERR_RESTORE_SKIPPED")));
                    
                }
                    //If Fail go Back
                else
                {
                    // Fixing a bug in nfo's in source location
                    string newRestoreItemFilePath = fillDestination;
                    newRestoreItemFilePath = newRestoreItemFilePath.Replace(@"\\", @"\");
                    newRestoreItemFilePath = newRestoreItemFilePath.Replace(@"//", @"/");

                    srbFail.Append("<tr><td>");
                    srbFail.Append(newRestoreItemFilePath);
                    // A failed row shows the localized failed label in red, followed by the
                    // GetErrorString text in silver.
                    srbFail.Append(string.Format(" <span style=\"color:red;\" >({0})<span>&nbsp;<span style=\"color:silver;\">({1})</span></td>", GHelper.GetResourceString("RESTORE_LOG_FAILED"), errorMsg));
                }
            }
            // The closing table, body and html tags are appended to the fail section because that
            // section is written last.
            srbFail.Append("</table></body></html>");


            //Writte file
            try
            {
                StringBuilder strSb = new StringBuilder();
                strSb.Append(srbHeader);
                strSb.Append(srbSuccess.ToString());
                strSb.Append(srbFail);
                // The sections are joined as header, then successes, then failures, and written as
                // UTF-8 in place of the file deleted above.
                File.WriteAllText(logPathHtm, strSb.ToString(), Encoding.UTF8);
                GC.Collect();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to write to file: " + logPathHtm, LogActionStatus.Error, LogActionType.WriteFile);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.WriteFile);
                logPathHtm = "";
            }
            return logPathHtm;
        }
        /// <summary>
        /// Rebuilds the log on every click, so it reflects the worker's current list, and then asks
        /// the system to open the .htm file.
        /// </summary>
        private void BtnShowLogClick(object sender, EventArgs e)
        {
            
                string logPath = BuildRestoreLog();
                bool succeeded = false;

                try
                {
                    // The first attempt uses the plain path overload. Only if it throws does the
                    // second attempt below run.
                    Process.Start(logPath);
                    succeeded = true;
                }
                catch(Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc);
                }

                if(!succeeded)
                {
                    // The retry sets UseShellExecute and turns on ErrorDialog, so if the file
                    // still cannot be opened, the system error dialog is shown to the user as well
                    // as being logged.
                    ProcessStartInfo psi = new ProcessStartInfo(logPath);
                    psi.ErrorDialog = true;
                    psi.UseShellExecute = true;
                    try
                    {
                        Process.Start(psi);
                    }
                    catch(Exception exc)
                    {
                        CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc);
                    }
                }
        }

        public bool IsRestoreAndContinueSuccess()
        {
            return _restoreAndContinueSuccess;
        }

        /// <summary>
        /// True when population has ended and either the run was not aborted, or it was aborted
        /// only after every file finished. Example: aborted with 7 of 10 finished gives false. Not
        /// aborted gives true once population ends, whatever the counters hold.
        /// </summary>
        private bool AllFilesProcessed()
        {
            return (!IsAbort() || _totalItemsFinished == _totalFilesCount) && (!isPopulating);
        }

        /// <summary>
        /// Runs when a restore ends. Off the UI thread it re-invokes itself there and returns, so
        /// every label and page change below happens on the form's thread.
        /// </summary>
        private void FinalizeRestore()
        {
            if (InvokeRequired)
            {
                if (_delFinalize == null)
                    _delFinalize = new FinalizeRestoreDelegate(FinalizeRestore);
                Invoke(_delFinalize);
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Finalize Restore");

            // The tray icon is shown again at the end of each run.
            QuavaNixMain.ShowTray();

            // For a database restore (FilesRestore false), the SQL database named in SQLOptions is
            // recovered before any result is reported.
            if (!FilesRestore)
            {
                _restoreWorker._SQLRestore.RecoverDatabase(_restoreWorker.SQLOptions.DBName, _restoreWorker.SQLOptions.ServerName);
            }

            // BeginInvoke raises the completion event asynchronously, so its handlers do not hold
            // up this UI-thread method.
            if (RestoreCompletedEvent != null)
                RestoreCompletedEvent.BeginInvoke(null, null);

            // Counts are read here, before ClearData below resets them to zero. Example: an abort
            // with 7 of 10 finished gives a stop count of 7 and the label 7/10; a full run of 10
            // gives 10 and 10/10.
            _stopReportCount = (long)(AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished);
            string restoredCount = "";
            // A database restore is shown as one item: 1/1 when everything was processed, 0/1
            // otherwise.
            if (!FilesRestore)
            {
                restoredCount = string.Format("{0}/{1}",
                                            ((AllFilesProcessed()) ? 1 : 0).ToString(),
                                            1.ToString());
            }
            else
            {
                restoredCount = string.Format("{0}/{1}",
                                            ((AllFilesProcessed()) ? _totalFilesCount : _totalItemsFinished).ToString(),
                                            _totalFilesCount.ToString());

            }
            lblRestoreFinishedRestored.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), restoredCount);

            // The total size prefers the worker's nTotalCopySize when a worker exists and that
            // value is above zero. With nTotalCopySize at 0, _totalRestoreSize is used instead.
            UInt64 totalSize = !Equals(_restoreWorker, null) && _restoreWorker.nTotalCopySize > 0
                ? _restoreWorker.nTotalCopySize
                : _totalRestoreSize;

            // After a full run the processed size is reported as the total, for example 2 GB/2 GB,
            // even if _totalSizeProcessed stopped short of it.
            _stopReportSize = (long)(AllFilesProcessed() ? totalSize : _totalSizeProcessed);
            lblRestoreFinishedSize.Text =
                string.Format("{0}/{1}", GHelper.SizeFormat(AllFilesProcessed() ? totalSize : _totalSizeProcessed), GHelper.SizeFormat(totalSize));
            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);
            // We need to know if all data copied or not, and show failed as 1 in case of db restore
            if (!FilesRestore)
                lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), (AllFilesProcessed()) ? _totalFailedCount > 0 ? 1 : 0 : (_totalFilesCount > _totalItemsFinished) ? 1 : 0);
            else
                lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), (AllFilesProcessed()) ? _totalFailedCount : (_totalFilesCount > _totalItemsFinished) ? (_totalFilesCount - _totalItemsFinished) : 0);

            lblFinishProgressPercent.Text = "100%";
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

            // The RestoreProgress snapshot is created on demand if no earlier step made one, then
            // filled with the final state below.
            if(_progressSet == null)
                _progressSet = new RestoreProgress();

            // Only system-backup runs attach a log path. The log is built here, while the worker
            // still holds its item list.
            if (Settings.GetInstance().IsSystemBackup())
            {
                _progressSet.LogPath = BuildRestoreLog();
            }

            _progressSet.progressState = RestoreProgressState.Finished;
            _progressSet.CurrentFile = "";
            // Without a full run, each unfinished item counts as failed: 10 total with 7 finished
            // gives FailedCount 3 and FinishedCount 7.
            _progressSet.FailedCount = (AllFilesProcessed()) ? _totalFailedCount : _totalFilesCount - _totalItemsFinished;
            _progressSet.FinishedCount = (AllFilesProcessed()) ? _totalFilesCount : _totalItemsFinished;
            _progressSet.TotalCount = _totalFilesCount;
            _progressSet.ProgressPercentage = 100;
            _progressSet.FinishedSize = AllFilesProcessed() ? totalSize : _totalSizeProcessed;
            _progressSet.TotalSize = totalSize;
            _progressSet.Speed = 0;

            // ClearData zeroes _totalFailedCount, so the value needed by the migration check below
            // is saved first.
            var failedCountBeforeClear = _totalFailedCount;
            ClearData();
            //some data has to be deleted in case of restore without finished page
            ClearCSData();

            // With no interactive user and no system backup, nobody will see the finish page. The
            // UI is stopped as a non-user close and the application exits without reaching the
            // code below.
            if (false == QuavaNixMain.IsInteractive() && false == Settings.GetInstance().IsSystemBackup())
            {
                ForceCloseUI(false);
                _bFormClosing = true;
                QuavaNixMain.CloseApp();
                return;
            }

            //Show migration restore fail frame if have unrestored files
            if (!Settings.GetInstance().IsSystemBackup() && _backupContinueOpts != null)
            {
                // The failure dialog appears only for a restore-and-continue run whose population
                // was not aborted and which had at least one failure. Its log button routes to
                // ShowLog.
                if (_backupContinueOpts.IsRestoreAndContinue && !_bPopulationAborted && failedCountBeforeClear > 0)
                {
                    QuavaNix.MigrationRestoreFail fail = new QuavaNix.MigrationRestoreFail();
                    fail.eventShowLog += new QuavaNix.MigrationRestoreFail.ShowRestoreLogDelegate(ShowLog);
                    fail.StartPosition = FormStartPosition.CenterParent;

                    fail.ShowDialog();
                    // Choosing Retry returns to the browse page instead of the finish page. This
                    // skips the second cleanup, the completion signal and the timer below.
                    if (fail.Code == QuavaNix.MigrationRestoreFail.ExitCode.Retry)
                    {
                        ClearData();
                        GotoPage(Pages.PageBrowse);
                        return;
                    }
                }
            }

            // Cleanup runs again here, and the cold-storage job folder is removed on every
            // interactive finish.
            ClearData();
            //some data has to be deleted in case of restore without finished page
            ClearCSData();

            // _sendCompleteResponse is signalled only after cleanup, so whatever waits on it
            // resumes once the counters and caches are reset.
            if (null != _sendCompleteResponse)
                _sendCompleteResponse.Set();

            GotoPage(Pages.PageFinish);

            if(_progressSet == null)
                _progressSet = new RestoreProgress();

            // The timer keeps re-selecting the finish page every five seconds.
            StartFinsishedTimer();
        }
        /// <summary>
        /// Starts a five-second System.Timers.Timer. If a timer already exists and is enabled, the
        /// call does nothing, so repeated finalization does not stack timers.
        /// </summary>
        private void StartFinsishedTimer()
        {
            if (_finTimer != null && _finTimer.Enabled)
                return;

            _finTimer = new System.Timers.Timer();
            _finTimer.Interval = 5000;
            _finTimer.Elapsed += new ElapsedEventHandler(_finTimer_Elapsed);
            _finTimer.Start();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread because no SynchronizingObject is set. The timer
        /// is stopped while GotoPage runs and then restarted, so ticks do not overlap.
        /// </summary>
        void _finTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _finTimer.Stop();
            GotoPage(Pages.PageFinish);
            _finTimer.Start();
        }
        /// <summary>
        /// Deletes the cold-storage restore job folder: it is emptied and then removed. If an
        /// exception is thrown, it tries again immediately, up to five attempts in total.
        /// </summary>
        private void ClearCSData()
        {
            if (System.IO.Directory.Exists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
            {
                int nTryCount = 0;
                bool isDelted = false;
                do
                {
                    try
                    {
                        LanreNor.PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        System.IO.Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        isDelted = true;
                        // Once the folder is gone, a registry run command is written through
                        // Policy. Any exception from that write is swallowed, so it cannot count
                        // as a failed delete and trigger another attempt.
                        try
                        {
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    catch (Exception exp)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", exp);
                        nTryCount++;
                    }
                }
                while (nTryCount < 5 && !isDelted);
            }
        }
        /// <summary>
        /// Stops downloads and the cold-storage list and abort-files timers. Empties the file and
        /// SQL download caches unless an older cold-storage restore is being continued. Deletes the
        /// remote restore info file, ignoring any failure.
        /// </summary>
        private void RemoveJobTemp()
        {
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);

            StopColdStorageListTimer();
            StopAbortFilesTimer();

            if (Directory.Exists(_restoreWorker.Options.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                LanreNor.PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);
            }
            if (Directory.Exists(_restoreWorker.SQLOptions.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                LanreNor.PathHelper.EmptyDirectory(_restoreWorker.SQLOptions.sDownloadCacheFolder);
            }
            try
            {
                File.Delete(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Resets all per-run state: names, status tallies, byte counters and item counts,
        /// including _totalFilesCount. It then performs the same download stop and cache cleanup as
        /// RemoveJobTemp.
        /// </summary>
        private void ClearData()
        {
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();
            _currentDownloadBatchFinishedIDs.Clear();

            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;
            _currentDBRestoredBytes = 0;
            _totalFilesCount = 0;
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);

            StopColdStorageListTimer();
            StopAbortFilesTimer();

            if (Directory.Exists(_restoreWorker.Options.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                LanreNor.PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);
            }
            if (Directory.Exists(_restoreWorker.SQLOptions.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                LanreNor.PathHelper.EmptyDirectory(_restoreWorker.SQLOptions.sDownloadCacheFolder);
            }
            try
            {
                // A missing or locked remote restore info file is not treated as an error here;
                // the exception is discarded.
                File.Delete(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Stops everything the restore runs. The form is flagged as closing, the abort event is
        /// signalled for waiting threads, then the worker, downloads, browser manager and the fetch
        /// and machine-list threads are stopped. Join waits for each aborted thread to end. Every
        /// path returns true.
        /// </summary>
        public bool ForceCloseUI(bool bAbortedByUser = true, bool bForceInvoke = true)
        {
            CoreStaticMembers.ologger.LogToFile("Force close UI detected");

            _bFormClosing = true;

            if (_abortEvent != null)
                _abortEvent.Set();

            if (null != _restoreWorker)
            {
                _restoreWorker.AbortWorker();
            }
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);

            if (browserManager != null)
            {
                browserManager.Abort();
            }
            if (null != _FetchFilesthread && _FetchFilesthread.IsAlive)
            {
                _FetchFilesthread.Abort();
                _FetchFilesthread.Join();
            }
            if (null != _GetMachinesThread && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }
            // For a cold-storage restore, the flag decides what happens to the job. A non-user
            // close commits pending transactions and clears the worker only when the database is
            // connected, and leaves counters and the job folder alone. A user abort clears the
            // worker, the counters and the job folder.
            if(null != _restoreWorker && _restoreWorker.bIsColdStorageRestore)
            {
                if (!bAbortedByUser)
                {
                    if (_restoreWorker.IsDBConnected)
                    {
                        _restoreWorker.ForceCommitAllPendingTransactions(false);
                        _restoreWorker.ClearWorker();
                    }
                }
                else
                {
                    _restoreWorker.ClearWorker();
                    ClearData();
                    ClearCSData();
                }

            }

            return true;
        }

        #region Form Events

        /// <summary>
        /// Reports a run in progress only while the progress page is showing.
        /// </summary>
        public bool IsRunning()
        {
            return _CurrentPage == Pages.PageProgress;
        }

        /// <summary>
        /// Closing handler. When a hybrid restore with credentials was set up, the network location
        /// is disconnected first.
        /// </summary>
        private void OnFormClose(object sender, FormClosingEventArgs e)
        {
            if(ckbResOptHybrid.Checked && sRestoreHybridCredentialsEnabled)
                HybridBackup.HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation(txtResOptHybridPath.Text);

            // While a restore runs, a user close is cancelled and passed to
            // QuavaNixMain.UIClosing, and the window is only hidden. A Windows shutdown or
            // application exit call instead stops the UI as a non-user close and exits the app.
            if (_CurrentPage == Pages.PageProgress)
            {
                CoreStaticMembers.ologger.LogToFile("Close reason: " + e.CloseReason.ToString());
            
                if(e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    e.Cancel = true;
                    QuavaNixMain.UIClosing();
                }else
                {
                    ForceCloseUI(false);
                    _bFormClosing = true;

                    QuavaNixMain.CloseApp();
                }
                Hide();
                return;
            }

            // On other pages, if the restore is neither done nor aborted, an interactive session
            // asks for confirmation, and No cancels the close. System-backup runs, shutdowns and
            // exit calls skip the question.
            if (false == Settings.GetInstance().IsSystemBackup() && !IsRestoreDone() && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
            {
                if (!IsAbort())
                {
                    if (Environment.UserInteractive)
                    {
                        if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
            }

            Hide();

            // ForceCloseUI is called here as a user abort, so for cold storage the job data and
            // folder are removed on this path.
            if (!ForceCloseUI(true, true))
            {
                if (e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (null != _restoreWorker)
            {
                _restoreWorker.AbortWorker();
            }
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);
            // ForceCloseUI does not touch _downloadThread, so that thread is aborted here before
            // the application closes.
            if (null != _downloadThread && _downloadThread.IsAlive)
                _downloadThread.Abort();
            

            _bFormClosing = true;

            QuavaNixMain.CloseApp();
        }

        /// <summary>
        /// A click while an abort is already under way does nothing. Outside a system backup, the
        /// window is brought to the front, and the user must confirm before anything is stopped.
        /// </summary>
        private void BtnAbortRestoreClick(object sender, EventArgs e)
        {
            if (IsAbort())
                return;

            if (!Settings.GetInstance().IsSystemBackup())
            {
                Show();
                GMessageBox.Win32.SetForegroundWindow(this.Handle);

                if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                    return;
            }
            CoreStaticMembers.ologger.LogToFile("Aborting Restore");
            if (_abortEvent != null)
                _abortEvent.Set();

            if (null != _restoreWorker)
            {
                _restoreWorker.AbortWorker();
            }
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);
            // A cold-storage restore also drops its chunk cache and removes the local job folder,
            // after the server is asked to abort the job.
            if(null != _restoreWorker && _restoreWorker.bIsColdStorageRestore)
            {
				_restoreWorker.ClearChunkCache();
                // Send abort request to server
                AbortColdStorageJob();
                ClearCSData();
            }
        }

        /// <summary>
        /// Finish button: stops the worker and downloads, cleans up a cold-storage job, disconnects
        /// the hybrid location, and closes the form, which then runs OnFormClose.
        /// </summary>
        private void BtnFinishClick(object sender, EventArgs e)
        {
            if (null != _restoreWorker)
            {
                _restoreWorker.AbortWorker();
            }
            if (null != _downloadHandler)
                _downloadHandler.vDownloadAbort(false);

            if (null != _restoreWorker && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                //bug #2789 : we should call this only if restore is not done yet or it's running
                if(!_bIsCSJobAlreadyAborted)
                    AbortColdStorageJob();
                ClearCSData();
            }
            if (ckbResOptHybrid.Checked && sRestoreHybridCredentialsEnabled)
                HybridBackup.HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation(txtResOptHybridPath.Text);

            Close();
        }

        /// <summary>
        /// Shows a blocking SQL error dialog with Retry and Cancel buttons, centred on screen. The
        /// dialog object stays in _RstMsg after it closes.
        /// </summary>
        private void ShowSQLErrorMsg(string msg)
        {
            _RstMsg = new Forms.SimpleErrorMessage(
                Dalvonia.Forms.SimpleErrorMessage.SimpleError.SQLException,
                msg,
                Forms.SimpleErrorMessage.BlockMode.Blocking,
                Forms.SimpleErrorMessage.MessageButtons.ButtonsRetryCancel);
            _RstMsg.StartPosition = FormStartPosition.CenterScreen;
            _RstMsg.ShowDialog();
        }
        #endregion
    }
    
}
