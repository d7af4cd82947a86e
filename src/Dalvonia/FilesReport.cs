/*
 * Collects per-file backup outcomes and reports them to a server through two online handlers, one
 * for backed-up files and one for failed files. AddFile puts successes into a queue capped at 1000
 * entries and failures into a list kept newest first; a success also removes a matching failed
 * entry. On each timer tick the queue is merged into _tempBackedupList, which also keeps the files
 * of a report that has not yet succeeded, and that list is sent on a new thread. Failed files are
 * sent only when SendFailedFiles is called.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using System.Data;
using System.Windows.Forms;
using System.Data.SQLite;
using LanreNor;
using System.Threading;
using System.Timers;
using System.Data.SqlClient;
using System.Collections;

namespace Dalvonia
{
    class FilesReport
    {
        /// <summary>
        /// This is the upper bound for queued successes. AddFile drops the oldest entry once the
        /// queue grows past it, and the timer merge keeps leftover entries only while the queue is
        /// below it.
        /// </summary>
        private const int QueueCount = 1000;
        
        /// <summary>
        /// These are running totals since the last reset and are changed with Interlocked. They do
        /// not follow the list sizes, which get trimmed and cleared.
        /// </summary>
        private int _backedupFilesCount;
        private int _failedFilesCount;
        /// <summary>
        /// Set only while GetPendingCount runs, by a _requestPendningCount subscriber calling
        /// SetPendingCount.
        /// </summary>
        private int _pendingCount;
        
        private readonly Queue<FilesReportHelper.ReportFileInfo> _backedupFiles;
        private readonly List<FilesReportHelper.ReportFileInfo> _failedFiles;

        private readonly System.Timers.Timer _reportTimer;
        private readonly FilesReportOnlineHandler _reportHandler;
        private readonly FilesReportOnlineHandler _failedReportHandler;
        private Thread _onlineReportThread;

        /// <summary>
        /// Holds the files of the report being sent, or of the last report that did not succeed. It
        /// is guarded by the _backedupFiles lock and cleared only on a successful completion, so
        /// the files of a failed send are retried on the next tick.
        /// </summary>
        private readonly List<FilesReportHelper.ReportFileInfo> _tempBackedupList;

        #region Constructor/Destructor
        public FilesReport()
        {
            _backedupFilesCount = _failedFilesCount = 0;
            
            _backedupFiles = new Queue<FilesReportHelper.ReportFileInfo>(QueueCount);
            _failedFiles = new List<FilesReportHelper.ReportFileInfo>(QueueCount);

            _tempBackedupList = new List<FilesReportHelper.ReportFileInfo>();

            // The setting is read in minutes and converted to milliseconds, so 30 becomes
            // 1,800,000. If the value is missing or not an integer, the exception is swallowed and
            // 900,000 ms stays.
            int interval = 900000;//Default is 15 mins
            try
            {
                interval = int.Parse((string)Settings.GetInstance().GetValue("AppConfig:FilesReportInterval", Settings.SettingsType.AppConfig));
                interval *= 60000;
            }
            catch (Exception) { }

            // Each handler keeps its own file list and events, so a backed-up report and a failed
            // report can be in flight at the same time.
            _reportHandler = new FilesReportOnlineHandler(Settings.GetInstance(), FilesReportOnlineHandler.RequestType.BackedUp);
            _reportHandler.eventFilesReportComplete += OnReportHandlerComplete;
            _reportHandler.eventFilesReportError += OnReportHandlerError;

            _failedReportHandler = new FilesReportOnlineHandler(Settings.GetInstance(), FilesReportOnlineHandler.RequestType.Failed);
            _failedReportHandler.eventFilesReportComplete += OnFailedReportHandlerComplete;
            _failedReportHandler.eventFilesReportError += OnFailerReportHandlerError;

            _reportTimer = new System.Timers.Timer
                               {
                                   Interval = interval
                               };
            _reportTimer.Elapsed += OnReportTimerElapsed;
            // Elapsed is raised on a thread-pool thread, which is why the handlers below take
            // locks.
            _reportTimer.Start();
        }

        /// <summary>
        /// Runs at finalization. It aborts the sender thread, stops the timer and empties both
        /// lists, but leaves the counts unchanged.
        /// </summary>
        ~FilesReport()
        {
            AbortRequestThread();
            StopReportTimer();

            ClearSuccessFiles();
            ClearFailedFiles();
        }
        #endregion

        #region Events
        public delegate void RequestPendingCountDelegate();
        /// <summary>
        /// GetPendingCount raises this event synchronously. A subscriber answers by calling
        /// SetPendingCount before the event returns.
        /// </summary>
        public event RequestPendingCountDelegate _requestPendningCount;
        #endregion

        /// <summary>
        /// Abort the thread sending report to server if it is alive
        /// </summary>
        private void AbortRequestThread()
        {
            if (_onlineReportThread != null)
                _onlineReportThread.Abort();
        }

        /// <summary>
        /// Specifies whether online request is being executed
        /// </summary>
        /// <returns>True or false</returns>
        private bool IsOnlineRequestPending()
        {
            return _onlineReportThread != null && _onlineReportThread.IsAlive;
        }

        private void InitializeAndSendOnlineReport()
        {
            // A new thread is created for each report. OnReportTimerElapsed calls this only after
            // confirming that the previous thread is no longer alive.
            _onlineReportThread = new Thread(SendOnlineReport);
            _onlineReportThread.Start();
        }

        /// <summary>
        /// Get total pending files count
        /// </summary>
        /// <returns>Pending files count</returns>
        private int GetPendingCount()
        {
            // Zeroing first means that 0 is returned, not an old count, when there is no
            // subscriber or the subscriber sets nothing.
            Interlocked.Exchange(ref _pendingCount, 0);
            if (_requestPendningCount != null)
                _requestPendningCount();
            return _pendingCount;
        }

        private void SendOnlineReport()
        {
            // SetFiles copies the list while the lock is held, so later timer merges cannot change
            // what this request sends.
            lock (_backedupFiles)
                _reportHandler.SetFiles(_tempBackedupList);
            _reportHandler.SetSettings(Settings.GetInstance());
            _reportHandler.SetPendingCount(GetPendingCount());
            // Account details are reloaded from disk for every request.
            MachineInfo mi = new MachineInfo();
            mi.bloadMachineInfoFromDisk();
            _reportHandler.vSendOnlineHandlerRequest(mi);
        }

        /// <summary>
        /// Clears successfully backup files or sent to server
        /// </summary>
        /// <param name="resetCount">Specifies whether to reset count or not</param>
        private void ClearSuccessFiles(bool resetCount = false)
        {
            lock (_backedupFiles)
            {
                _backedupFiles.Clear();

                // By default the count is kept when the queue is emptied; only resetCount zeroes
                // it.
                if (resetCount)
                    Interlocked.Exchange(ref _backedupFilesCount, 0);
            }
        }

        /// <summary>
        /// Clears failed/skipped files or sent to server
        /// </summary>
        /// <param name="resetCount">Specifies whether to reset count or not</param>
        private void ClearFailedFiles(bool resetCount = false)
        {
            lock (_failedFiles)
            {
                _failedFiles.Clear();

                if (resetCount)
                    Interlocked.Exchange(ref _failedFilesCount, 0);
            }
        }

        private void StopReportTimer()
        {
            if (_reportTimer == null)
                return;

            _reportTimer.Stop();
        }

        private FilesReportHelper.StorageType GetStorageType(FileFlags.FlagsNumbers flags)
        {
            // A bit test: the result is Cold whenever the ColdStorage flag is set, whatever other
            // flags are present, and Instant otherwise.
            return (flags & FileFlags.FlagsNumbers.ColdStorage) == FileFlags.FlagsNumbers.ColdStorage ?
                    FilesReportHelper.StorageType.Cold : FilesReportHelper.StorageType.Instant;
        }

        void OnReportTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Holding this lock for the whole step stops AddFile from enqueuing while the queue is
            // copied and cleared. It also stops a completion from clearing _tempBackedupList
            // midway.
            lock (_backedupFiles)
            {
                // A thread that is still running is using its list, so this interval is skipped.
                // The queue keeps filling, up to its cap, until the next tick.
                if (IsOnlineRequestPending())
                {
                    CoreStaticMembers.ologger.LogToFile("A files report request is still pending response from server, skipping current interval");
                    return;
                }

                // Leftovers here come from a report that did not succeed, and they are merged with
                // the new queue. For example, 10 queued files and 5 leftovers make newFiles 15
                // long, and the result is then sorted newest first.
                if (_tempBackedupList.Count > 0)
                {
                    FilesReportHelper.ReportFileInfo[] newFiles = new FilesReportHelper.ReportFileInfo[_backedupFiles.Count];
                    _backedupFiles.CopyTo(newFiles, 0);

                    bool copyBackedupList = false;
                    // When 1000 files are queued, the leftovers are not appended.
                    // _tempBackedupList is then replaced by the queue contents alone.
                    if (newFiles.Length < QueueCount)
                    {
                        copyBackedupList = true;
                        Array.Resize(ref newFiles, newFiles.Length + _tempBackedupList.Count);
                        _tempBackedupList.CopyTo(0, newFiles, _backedupFiles.Count, _tempBackedupList.Count);
                    }

                    _tempBackedupList.Clear();
                    _tempBackedupList.AddRange(newFiles);
                    
                    if (copyBackedupList)
                    {
                        // The list is sorted newest first so the most recent files are at the
                        // front before it is trimmed.
                        _tempBackedupList.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                        if (_tempBackedupList.Count > QueueCount)
                            _tempBackedupList.RemoveRange(999, _tempBackedupList.Count - QueueCount);
                    }
                }
                else
                {
                    // With no leftovers, the report is just the current queue.
                    _tempBackedupList.Clear();
                    _tempBackedupList.AddRange(_backedupFiles);
                }
                
                // The queue is emptied without touching the count. Its entries now live in
                // _tempBackedupList until a send succeeds.
                ClearSuccessFiles();

                // Nothing has been recorded since the last successful report, so no request is
                // made.
                if (_tempBackedupList.Count == 0)
                    return;

                InitializeAndSendOnlineReport();
            }
        }

        /// <summary>
        /// Raised by _failedReportHandler. On Success, every failed entry is discarded, including
        /// entries added while the request was in flight.
        /// </summary>
        void OnFailedReportHandlerComplete(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Failed files report completed with error code: " + code);

            lock (_failedFiles)
            {
                if (code == DalvoniaErrorCodes.Success)
                    _failedFiles.Clear();
            }
        }

        void OnFailerReportHandlerError(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Failed files report failed with error code: " + code);
        }

        /// <summary>
        /// The handler raises this event only with Success, so the sent list is dropped. On an
        /// error the list stays and is merged again on the next tick.
        /// </summary>
        void OnReportHandlerComplete(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Files report completed with error code: " + code);

            lock (_backedupFiles)
            {
                if (code == DalvoniaErrorCodes.Success)
                    _tempBackedupList.Clear();
            }
        }

        void OnReportHandlerError(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Files report failed with error code: " + code);
        }


        #region Public Methods

        /// <summary>
        /// This value reaches a report only when set from inside the _requestPendningCount event,
        /// because GetPendingCount zeroes it just before raising that event.
        /// </summary>
        public void SetPendingCount(int pendingCount)
        {
            Interlocked.Exchange(ref _pendingCount, pendingCount);
        }

        /// <summary>
        /// Runs the timer step on the calling thread with null event arguments; the send itself
        /// still happens on a sender thread. With bStopTimer set, periodic sends end after this
        /// one.
        /// </summary>
        public void ForceSendReport(bool bStopTimer = false)
        {
            CoreStaticMembers.ologger.LogToFile("Force sending files report");
            if (bStopTimer)
                StopReportTimer();
            OnReportTimerElapsed(this, null);
        }

        /// <summary>
        /// Sends the current failed list on request. The list is cleared only when the server
        /// reports success through OnFailedReportHandlerComplete.
        /// </summary>
        public void SendFailedFiles()
        {
            try
            {
                if (_failedFiles.Count == 0)
                    return;

                List<FilesReportHelper.ReportFileInfo> failedFiles = new List<FilesReportHelper.ReportFileInfo>();
                failedFiles.AddRange(_failedFiles);

                _failedReportHandler.SetSettings(Settings.GetInstance());
                _failedReportHandler.SetFiles(failedFiles);
                _failedReportHandler.SetPendingCount(GetPendingCount());

                MachineInfo mi = new MachineInfo();
                mi.bloadMachineInfoFromDisk();
                _failedReportHandler.vSendOnlineHandlerRequest(mi);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Exception while sending failed files report: " + exp.Message);
            }
        }

        /// <summary>
        /// A Success state goes to the capped queue. Any other state is added to the failed list,
        /// which has no size limit here.
        /// </summary>
        public void AddFile(string filePath, FilesReportHelper.FileState state, FileFlags.FlagsNumbers flags)
        {
            FilesReportHelper.ReportFileInfo reportFile = new FilesReportHelper.ReportFileInfo
                                                              {
                                                                  BackupDate = DateTime.UtcNow,
                                                                  FilePath = filePath,
                                                                  State = state,
                                                                  StoreType = GetStorageType(flags),
                                                              };

            if (state == FilesReportHelper.FileState.Success)
            {
                lock (_backedupFiles)
                {
                    _backedupFiles.Enqueue(reportFile);
                    // Keeps at most 1000 entries by dropping the oldest, while the count still
                    // rises for every success.
                    if (_backedupFiles.Count > QueueCount)
                        _backedupFiles.Dequeue();

                    Interlocked.Increment(ref _backedupFilesCount);
                }

                lock (_failedFiles)
                {
                    // The path match ignores case. Only the first matching failed entry is
                    // removed, and the loop stops at once because the list has just been modified.
                    foreach (FilesReportHelper.ReportFileInfo failedFile in _failedFiles)
                    {
                        if (String.Compare(failedFile.FilePath, filePath, true) == 0)
                        {
                            _failedFiles.Remove(failedFile);
                            _failedFiles.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                            break;
                        }
                    }
                }

                return;
            }

            lock (_failedFiles)
            {
                _failedFiles.Add(reportFile);
                // The list is re-sorted on every add so it stays newest first.
                _failedFiles.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                Interlocked.Increment(ref _failedFilesCount);
            }
        }

        /// <summary>
        /// The count is read before the optional reset. For example, after 42 successes this
        /// returns 42, and with clearCount the total starts again from 0.
        /// </summary>
        public int GetBackedupCount(bool clearCount = false)
        {
            int tempBackedupCount = _backedupFilesCount;

            if (clearCount)
                Interlocked.Exchange(ref _backedupFilesCount, 0);
            return tempBackedupCount;
        }

        /// <summary>
        /// Stops future ticks first, then aborts any report thread still in flight.
        /// </summary>
        public void AbortFilesReporter()
        {
            StopReportTimer();
            AbortRequestThread();
        }
        #endregion
    }
}
