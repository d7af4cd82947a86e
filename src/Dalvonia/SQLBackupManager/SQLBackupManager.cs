/*
 * Runs scheduled SQL database backups and passes each resulting file to an online upload handler.
 * vLoadXMLfiles turns each job XML file into a list of schedules in the static LstAllJobs map.
 * Jobs reach the static JobQueue through the run-now check, vAddJob and
 * AddJobtoQueueAndPendingJobs, which also writes pending rows to SQLPendingBackups. The backup
 * thread (BKPThreadDoWork) dequeues a job, backs up each listed database to a local file, writes
 * an empty marker and a .gsxml metadata file into the SQL backup cache, and starts the upload
 * thread while its one-shot flag allows. When uploads finish, the completion handler reads each
 * destination path back and stores the backup date through vAddSQLItem, which refreshes
 * dicSQLItems, the history that first-run checks and differential or transaction-log paths depend
 * on. Initialize must run before StartSQLBkp, and Pause, Resume and Stop steer both worker threads
 * through mrePauseEvent, MreAbortEvent and the status flags.
 */
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Collections;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using System.Globalization;
using System.Diagnostics;

using System.Timers;
using BririRo;
using LanreNor;
namespace Dalvonia.SQLBackupManager
{
    public class SQLBackupManager
    {
        #region Structs & Classes

        /// <summary>
        /// Work item for the audit thread. AuditThreadWork copies DBName, Type and ActionType onto
        /// its Audit handler; ServerName is filled in by nDoBackup for the "started" entry only.
        /// </summary>
        private class SQLAudit
        {
            public string DBName { get; set; }
            public string ServerName { get; set; }
            public SharedClass.BackupType Type { get; set; }
            public LanreNor.AuditActionTypes.ActionType ActionType { get; set; }
        }
        #endregion

        #region Variables

        /// <summary>
        /// Static, so every instance shares it. Keyed by the job ID of each XML file's complete
        /// schedule; the value lists that file's complete schedule first, then the differential and
        /// transaction schedules when they are enabled. vLoadXMLfiles rebuilds it from scratch and
        /// a hard Stop clears it.
        /// </summary>
        public static Dictionary<string, List<BkpScheduleClass>> LstAllJobs = new Dictionary<string, List<BkpScheduleClass>>();
        /// <summary>
        /// Static queue shared by all instances. Enqueue and dequeue in this class lock on the
        /// queue object itself, and the backup thread checks Count before calling GetJobfromQ.
        /// </summary>
        public static Queue<Job> JobQueue = new Queue<Job>();
        /// <summary>
        /// Filled by nDoBackup on the backup thread and drained by AuditThreadWork; both sides lock
        /// on the queue object.
        /// </summary>
        private static Queue<SQLAudit> AuditQueue = new Queue<SQLAudit>();
        /// <summary>
        /// OnProgressTimer asks the backup object for a completion percentage only while this is
        /// true.
        /// </summary>
        public static bool bIsDBBkpOperationInProgress = false;
        /// <summary>
        /// Count of backed-up databases read from SQLBackupDB; refreshed by Initialize and
        /// vAddSQLItem and copied into every processing progress report.
        /// </summary>
        public static int DBsCount = 0;

        /// <summary>
        /// dicSQLItems maps a job ID to its recorded last backup dates per database and backup
        /// type. It is a copy of SQLBackupDB.SQLItems, replaced as a whole by Initialize and
        /// vAddSQLItem, and decides which databases a first run still needs and which full and
        /// differential dates go into upload paths.
        /// </summary>
        private string xmlFilesLoc; private Dictionary<string, List<DBLastBackupDate>> dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>();
        private DBBackup DBBkpObj;
        /// <summary>
        /// Only its ServerName is used per database: the backup thread sets it to the current
        /// server and OnProgressTimer passes it to the progress query. Initialize also calls
        /// LoadServers on it to read the saved server list.
        /// </summary>
        private ServerAuth AuthObj = new ServerAuth();
        private SQLEnumerate SQLEnumObj = new SQLEnumerate();
        private SQLBackupDB SQLDBObj;
        /// <summary>
        /// Set by the backup thread to the server being processed and left at the last one
        /// afterwards, so KillSession and the connection closes in Stop, Pause, StopSQLBkp and the
        /// finalizer act on that server only.
        /// </summary>
        private string ServerName = "";
        private string modifiedServerName = "";
        #region TimerVariables
        private System.Timers.Timer UpdateUIStatusTimer;
        #endregion

        private object lockObj = new object();

        /// <summary>
        /// Set true when the backup thread takes a job; set false by Stop, or by the idle loop once
        /// no .gsxml files remain in the cache folder.
        /// </summary>
        public volatile bool bSQLBackupRunning = false;
        private Thread BKPThread;
        private Thread AuditThread;
        /// <summary>
        /// Manual-reset abort signal, created unsignaled. StopSQLBkp and a hard Stop set it and
        /// Initialize resets it; both worker loops and vStartOnlineManagerUploadThread poll it with
        /// WaitOne(0), which tests without blocking.
        /// </summary>
        private System.Threading.ManualResetEvent MreAbortEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// One-second progress poll. A hard Stop sets it to null, after which only
        /// InitializeProgressTimer (through Initialize) creates a new one.
        /// </summary>
        private System.Timers.Timer Progresstimer = new System.Timers.Timer();

        /// <summary>
        /// Current database and server exactly as named in the schedule, before any character
        /// replacement; used to label progress reports.
        /// </summary>
        private string InProgressDB = "";
        private string InProgressServer = "";

        /// <summary>
        /// Rebuilt by every bGenerateMetaDataFile call and filled with the same values that go into
        /// the XML.
        /// </summary>
        private OnlineFile oOnlineFile = null;

        /// <summary>
        /// Set by a hard Stop, or by vStartOnlineManagerUploadThread when the abort event is
        /// already signaled; while true the upload completion handler stops processing results.
        /// Initialize clears it.
        /// </summary>
        public volatile bool bBackupManagerAborted = false;
        private double dCalculatedUploadSpeed = 0;

        /// <summary>
        /// One-shot gate for the upload thread: vStartOnlineManagerUploadThread clears it before
        /// starting a thread, and it is set again only when that thread's body throws.
        /// </summary>
        private volatile bool bShouldStartOMForUpload = true;
        private Thread oUploadThread = null;
        /// <summary>
        /// Replaced on each upload start; Stop, Pause and Resume act on the latest instance only.
        /// </summary>
        private Upload SQLUploadOnlineHandler = null;

        /// <summary>
        /// The three status flags below are tested by the backup thread after each database backup;
        /// any of them being true sends the job back to the queue and cancels the current pass.
        /// Resume clears all three, Initialize clears the two abort flags.
        /// </summary>
        public volatile bool bProcessingStarted = false;
        public volatile bool bBackupManagerSoftAbortedStatus = false;
        public volatile bool bBackupManagerAbortedStatus = false;
        public volatile bool bSQLBackupManagerPaused = false;

        /// <summary>
        /// Keyed by the lower-cased local path of a backup file whose upload failed, with
        /// PendingReason.FailedUpload.
        /// </summary>
        private Dictionary<string, Dalvonia.BackupManager.SkippedItems> DicSkippedFiles = new Dictionary<string, Dalvonia.BackupManager.SkippedItems>();

        /// <summary>
        /// Reported every second by OnUIStatusTimer_Elapsed; set from SQLBackupDB in Initialize and
        /// to the current time by vAddSQLItem.
        /// </summary>
        public DateTime dtLastSQLBackup = DateTime.MinValue;
        /// <summary>
        /// Full path of the backup file being handed off; reset to "" after a successful hand-off
        /// and passed to vAbortSQLBackup when a pass is cancelled, which does nothing for an empty
        /// path.
        /// </summary>
        public string backupLocation = "";

        /// <summary>
        /// Distinct backup locations seen while loading job files; CleanTempDirectories runs
        /// EmptyDirectory on each again during a hard Stop.
        /// </summary>
        private List<string> _tempLocations = new List<string>();
        #endregion

        #region Public Function
        /// <summary>
        /// Only creates the backup object and forwards its progress events; connections, timers and
        /// threads come later from Initialize and StartSQLBkp.
        /// </summary>
        public SQLBackupManager()
        {
            DBBkpObj = new DBBackup();
            InitializeManagerProgressEvent();
        }

        /// <summary>
        /// Enqueues without writing pending rows; AddJobtoQueueAndPendingJobs is the variant that
        /// also records them.
        /// </summary>
        public static void AddJobtoQ(Job JobObj)
        {
            lock (JobQueue)
            {
                try
                {
                    JobQueue.Enqueue(JobObj);
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to add job to queue", exc);
                }
            }
        }

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException on an empty queue; that is logged and a
        /// freshly constructed Job is returned instead of the exception reaching the caller.
        /// </summary>
        public static Job GetJobfromQ()
        {
            lock (JobQueue)
            {
                Job job = new Job();
                try
                {
                    job = JobQueue.Dequeue();
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to get job from queue", exc);
                }
                return job;
            }
        }

        /// <summary>
        /// Same pattern as AddJobtoQ, but for audit entries and without a public entry point; only
        /// nDoBackup calls it.
        /// </summary>
        private static void AddJobtoAuditQ(SQLAudit JobObj)
        {
            lock (AuditQueue)
            {
                try
                {
                    AuditQueue.Enqueue(JobObj);
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to add job to queue", exc);
                }
            }
        }

        /// <summary>
        /// On an empty queue the exception is logged and a new SQLAudit with default property
        /// values is returned.
        /// </summary>
        private static SQLAudit GetJobfromAuditQ()
        {
            lock (AuditQueue)
            {
                SQLAudit job = new SQLAudit();
                try
                {
                    job = AuditQueue.Dequeue();
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to get job from queue", exc);
                }
                return job;
            }
        }

        /// <summary>
        /// Subscribing here makes progress raised by the backup object arrive as SQL processing
        /// reports through SQLBkpProgressEvent.
        /// </summary>
        private void InitializeManagerProgressEvent()
        {
            this.DBBkpObj.BackupManagerProgressEvent += new DBBackup.BackupManagerProgress(DBBkpObj_BackupManagerProgressEvent);
        }

        private void DBBkpObj_BackupManagerProgressEvent(double Percent)
        {
            SQLBkpProgressEvent(Percent);
        }
        /// <summary>
        /// Each call adds another Elapsed subscription to the existing timer; after a hard Stop the
        /// field is null, so a new timer is built with a single handler.
        /// </summary>
        private void InitializeProgressTimer()
        {
            int nProgressInterval = 1;
            if (this.Progresstimer == null)
                this.Progresstimer = new System.Timers.Timer();
            // 1000 ms multiplied by nProgressInterval 1 gives one poll per second.
            this.Progresstimer.Interval = 1000 * nProgressInterval;
            this.Progresstimer.Elapsed += new ElapsedEventHandler(this.OnProgressTimer);
            this.Progresstimer.Start();

        }
        /// <summary>
        /// Fired every second by UpdateUIStatusTimer; the status object carries only the last
        /// backup date.
        /// </summary>
        private void OnUIStatusTimer_Elapsed(object sender, EventArgs e)
        {
            BackupStatus m_oBackupStatus = new BackupStatus();
            m_oBackupStatus.dtiLastDBBackupRun = dtLastSQLBackup;
            this.SQLBackupManagerSendUIStatusEvent.Invoke(m_oBackupStatus);
        }
        /// <summary>
        /// Locking on this instance keeps overlapping Elapsed callbacks from querying progress at
        /// the same time.
        /// </summary>
        public void OnProgressTimer(object sender, EventArgs e)
        {
            lock (this)
            {
                try
                {
                    if (bIsDBBkpOperationInProgress)
                    {
                        // The timer is stopped while the query runs so a slow query does not stack
                        // further callbacks; the finally block restarts it even when the query
                        // throws or nothing is in progress.
                        this.Progresstimer.Stop();
                        double dBackupPercent = this.DBBkpObj.GetBKPPercentComplete(this.InProgressDB, this.AuthObj.ServerName);
                        SQLBkpProgressEvent(dBackupPercent);

                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting Backup progress percentage: ", ex);
                }
                finally
                {
                    this.Progresstimer.Start();
                }
            }
        }

        /// <summary>
        /// Builds one processing report for the current database. For server "SRV1" and database
        /// "Sales" the full name is "SRV1\Sales" and the file name "Sales"; the file count is 1 and
        /// the flags mark it as SQL progress, not xdelta or VSS. Raised only when a subscriber
        /// exists.
        /// </summary>
        public void SQLBkpProgressEvent(double dBcpProgress)
        {
            BackupProgressInfo _oProgressInfo = new BackupProgressInfo();
            _oProgressInfo.sFullFileName = InProgressServer + "\\"
                                            + InProgressDB;
            _oProgressInfo.sFileName = InProgressDB;
            _oProgressInfo.dFileProgressPercentage = dBcpProgress;
            _oProgressInfo.nFilesCount = 1;
            _oProgressInfo.enumProgressState = BackupProgressState.ProcessingSQL;
            _oProgressInfo.bIsXDeltaProgress = false;
            _oProgressInfo.bIsVssProgress = false;
            _oProgressInfo.bIsSQLBackupProgress = true;
            _oProgressInfo.nDBsCount = SQLBackupManager.DBsCount;

            if (SQLBackupManagerProgressEvent != null)
                SQLBackupManagerProgressEvent.Invoke(_oProgressInfo);
        }
        /// <summary>
        /// New Thread objects are created on each call because a .NET Thread can be started only
        /// once.
        /// </summary>
        private void InitializeBkpThread()
        {
            BKPThread = new Thread(BKPThreadDoWork);
            AuditThread = new Thread(() => { AuditThreadWork(); });

        }
        /// <summary>
        /// Settings and machine information are loaded once; the loop then sends one queued audit
        /// entry per pass and sleeps 500 ms, so a backlog drains at no more than two entries per
        /// second. It exits when the abort event is set.
        /// </summary>
        private void AuditThreadWork()
        {
            Audit AuditHandler = new Audit();
            AuditHandler.SetSettings(Settings.GetInstance());
            AuditHandler.ActionCompelete += AuditHandler_ActionCompelete;
            AuditHandler.ActionError += AuditHandler_ActionError;
            MachineInfo _machineInfo = new MachineInfo();
            _machineInfo.bloadMachineInfoFromDisk();

            while (true)
            {
                if (MreAbortEvent.WaitOne(0))
                    break;
                // Count is read without the lock; only the dequeue itself takes it.
                if (AuditQueue.Count != 0)
                {
                    var job = GetJobfromAuditQ();

                    AuditHandler.ActionType = job.ActionType;
                    AuditHandler.FileName = job.DBName;
                    AuditHandler.SQLBackupType = job.Type;
                    AuditHandler.vSendOnlineHandlerRequest(_machineInfo);
                }
                Thread.Sleep(500);
            }
        }

        private void AuditHandler_ActionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }

        private void AuditHandler_ActionCompelete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }

        /// <summary>
        /// Writes an OnlineApi/GSXml document describing one backup file for the upload handler and
        /// mirrors the same values into oOnlineFile. Differential and transaction backups need a
        /// recorded complete backup for the same database in dicSQLItems, otherwise an exception is
        /// thrown. Every exception is logged and turned into a false return, and nothing is written
        /// in that case.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsColdStorage, string sourceBackupFile, string ServerName, string DatabaseName, SharedClass.BackupType BackupType, string JOBID, string OriginaDBName)
        {
            try
            {
                oOnlineFile = new BririRo.OnlineFile();

                // Flags are fixed to unencrypted and compressed, hybrid follows the configuration,
                // and the cold storage bit is added just before the flags are serialized.
                FileFlags flags = new FileFlags();
                flags.IsEncrypted = false;
                flags.IsCompressed = true;
                flags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                //Create new XML Document
                XmlDocument xmlDoc = new XmlDocument();

                //Create XMl Decleration
                XmlNode xmlDeceleration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xmlDeceleration);

                #region GSXML Format
                XmlElement xmlOnlineApiElement = xmlDoc.CreateElement("OnlineApi");
                xmlDoc.AppendChild(xmlOnlineApiElement);

                XmlElement xmlParametersElement = xmlDoc.CreateElement("GSXml");
                xmlOnlineApiElement.AppendChild(xmlParametersElement);

                #region SourcePath
                XmlElement xmlSourcePathElement = null;
                xmlSourcePathElement = xmlDoc.CreateElement("SourcePath");
                // GetFileNameWithoutExtension drops only the last extension, so a metadata path
                // ending in "12345.gsxml" yields the source "<cache folder>\12345".
                string sSourcePath = Path.Combine(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.SQLBackupCacheFolderPath,
                    Path.GetFileNameWithoutExtension(sMetaDataFilePath));
                xmlSourcePathElement.InnerText = sSourcePath;
                xmlParametersElement.AppendChild(xmlSourcePathElement);
                oOnlineFile.FileSource = sSourcePath;
                #endregion

                #region DestinationPath
                // All dates are FILETIME ticks from ToFileTimeUtc; 0 means no recorded backup of
                // that type.
                string sDestinationPath = "";
                long LastbackupFullDate = 0;
                long LastbackupDiffDate = 0;
                long LastbackupTranDate = 0;
                // The lookup is skipped entirely when dicSQLItems is null or empty; then the Diff
                // and Trans checks below reject the call because the full date stays 0.
                if (dicSQLItems != null && dicSQLItems.Count != 0)
                {
                    List<DBLastBackupDate> LstDBLstBackupDate = null;
                    bool bContainsKey = dicSQLItems.TryGetValue(JOBID, out LstDBLstBackupDate);
                    // A job absent from a non-empty history is allowed only for a complete backup.
                    if (!bContainsKey && BackupType != SharedClass.BackupType.Complete)
                        throw new Exception("Could not find a previous job for current type: " + BackupType + " -- JobID: " + JOBID + " -- DBName: " + DatabaseName);

                    if (bContainsKey)
                    {
                        // Entries are matched on the unmodified database name; when several
                        // entries share name and type, the last one in the list wins.
                        foreach (var item in LstDBLstBackupDate)
                        {
                            if (item.DBName == OriginaDBName && item.BkpType == SharedClass.BackupType.Complete)
                            {
                                LastbackupFullDate = item.LastBKPDate;
                            }
                            else if (item.DBName == OriginaDBName && item.BkpType == SharedClass.BackupType.Diff)
                            {
                                LastbackupDiffDate = item.LastBKPDate;
                            }
                            else if (item.DBName == OriginaDBName && item.BkpType == SharedClass.BackupType.Trans)
                            {
                                LastbackupTranDate = item.LastBKPDate;
                            }
                        }

                    }
                }
                // A complete backup stamps the current time as the new full date; differential and
                // transaction backups keep the recorded full date and stamp only their own.
                switch (BackupType)
                {
                    case SharedClass.BackupType.Complete:
                        LastbackupFullDate = DateTime.Now.ToFileTimeUtc();
                        break;
                    case SharedClass.BackupType.Diff:
                        if (LastbackupFullDate == 0)
                            throw new Exception("Trying to create differential backup without a previous complete backup");
                        LastbackupDiffDate = DateTime.Now.ToFileTimeUtc();
                        break;
                    case SharedClass.BackupType.Trans:
                        if (LastbackupFullDate == 0)
                            throw new Exception("Trying to create transactional backup without a previous complete backup");
                        LastbackupTranDate = DateTime.Now.ToFileTimeUtc();
                        break;
                }

                // Destination layout is "server|database/job/Full/<full ticks>/job.ext". With
                // server SRV, database Sales, job J1 and full date 100, a complete backup goes to
                // "SRV|Sales/J1/Full/100/J1.bak" and a differential stamped 200 to
                // "SRV|Sales/J1/Full/100/Diff/200/J1.dif". The completion handler depends on these
                // segment positions.
                switch (BackupType)
                {
                    case SharedClass.BackupType.Complete:
                        sDestinationPath = string.Format("{0}|{1}/{3}/Full/{2}/{3}.bak", ServerName, DatabaseName, LastbackupFullDate.ToString(), JOBID);
                        break;
                    case SharedClass.BackupType.Diff:
                        sDestinationPath = string.Format("{0}|{1}/{3}/Full/{4}/Diff/{2}/{3}.dif", ServerName, DatabaseName, LastbackupDiffDate.ToString(), JOBID, LastbackupFullDate.ToString());
                        break;
                    case SharedClass.BackupType.Trans:

                        // A transaction log is nested under the differential folder only when the
                        // latest differential is newer than the latest full; otherwise it sits
                        // directly under the full folder.
                        if (LastbackupDiffDate > LastbackupFullDate)
                            sDestinationPath = string.Format("{0}|{1}/{5}/Full/{3}/Diff/{4}/Trans/{2}/{5}.tlog", ServerName, DatabaseName, LastbackupTranDate.ToString(), LastbackupFullDate.ToString(), LastbackupDiffDate.ToString(), JOBID);
                        else
                            sDestinationPath = string.Format("{0}|{1}/{4}/Full/{3}/Trans/{2}/{4}.tlog", ServerName, DatabaseName, LastbackupTranDate.ToString(), LastbackupFullDate.ToString(), JOBID);

                        break;

                }
                XmlElement xmlDestinationPathElement = xmlDoc.CreateElement("DestinationPath");
                // Backslashes become slashes and colons are removed, so a named instance
                // "HOST\SQL" turns into "HOST/SQL" before the '|' separator.
                xmlDestinationPathElement.InnerText = sDestinationPath.Replace("\\", "/").Replace(":", "");
                xmlParametersElement.AppendChild(xmlDestinationPathElement);
                oOnlineFile.FileDestination = xmlDestinationPathElement.InnerText;
                #endregion

                #region IsSystemFile
                XmlElement xmlIsSystemFileElement = xmlDoc.CreateElement("IsSystemFile");
                xmlIsSystemFileElement.InnerText = "False";
                xmlParametersElement.AppendChild(xmlIsSystemFileElement);
                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;
                #endregion

                #region IsThumbnail
                XmlElement xmlIsThumbnailElement = xmlDoc.CreateElement("IsThumbnail");
                xmlIsThumbnailElement.InnerText = "False";
                xmlParametersElement.AppendChild(xmlIsThumbnailElement);
                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;
                #endregion

                #region UploadSize
                // FileInfo.Length throws if the backup file does not exist, which ends in the
                // false return. The same length is written as upload size, cost, uncompressed size
                // and compressed size.
                FileInfo FileObj = new FileInfo(sourceBackupFile);
                Int64 nFileSize = FileObj.Length;
                XmlElement xmlUploadSizeElement = xmlDoc.CreateElement("UploadSize");
                xmlUploadSizeElement.InnerText = nFileSize.ToString();
                xmlParametersElement.AppendChild(xmlUploadSizeElement);
                oOnlineFile.FileSize = nFileSize;

                #endregion

                #region FileCost
                XmlElement xmlFileCostElement = xmlDoc.CreateElement("FileCost");
                xmlFileCostElement.InnerText = nFileSize.ToString();
                xmlParametersElement.AppendChild(xmlFileCostElement);
                oOnlineFile.FileCost = Convert.ToInt64(xmlFileCostElement.InnerText);
                #endregion

                #region UncompressedSize
                XmlElement xmlUncompressedSizeElement = xmlDoc.CreateElement("UncompressedSize");
                xmlUncompressedSizeElement.InnerText = nFileSize.ToString();
                xmlParametersElement.AppendChild(xmlUncompressedSizeElement);
                oOnlineFile.FileUnCompressedSize = nFileSize;
                #endregion

                #region CompressedSize
                XmlElement xmlCompressedSizeElement = xmlDoc.CreateElement("CompressedSize");
                xmlCompressedSizeElement.InnerText = nFileSize.ToString();
                xmlParametersElement.AppendChild(xmlCompressedSizeElement);
                #endregion

                #region FileHash
                // Not a content hash: a new GUID with dashes removed gives 32 hex characters that
                // differ for every metadata file.
                string sFileHash = Guid.NewGuid().ToString().Replace("{", "").Replace("}", "").Replace("-", "");
                XmlElement xmlFileHashElement = xmlDoc.CreateElement("FileHash");
                xmlFileHashElement.InnerText = sFileHash;
                xmlParametersElement.AppendChild(xmlFileHashElement);
                oOnlineFile.FileHash = sFileHash;
                #endregion

                #region FileModificationDate
                XmlElement xmlFileModificationDateElement = xmlDoc.CreateElement("FileModificationDate");
                // Modification and creation times use the same FILETIME tick format as the path
                // dates.
                xmlFileModificationDateElement.InnerText = FileObj.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                xmlParametersElement.AppendChild(xmlFileModificationDateElement);
                oOnlineFile.FileModifcationDate = FileObj.LastWriteTimeUtc.ToFileTimeUtc();
                #endregion

                #region FileCreationDate
                XmlElement xmlFileCreationDateElement = xmlDoc.CreateElement("FileCreationDate");
                xmlFileCreationDateElement.InnerText = FileObj.CreationTimeUtc.ToFileTimeUtc().ToString();
                xmlParametersElement.AppendChild(xmlFileCreationDateElement);
                oOnlineFile.FileCreationDate = FileObj.CreationTimeUtc.ToFileTimeUtc();
                #endregion

                #region IsDBBackup
                XmlElement xmlIsSQLDBBackupElement = xmlDoc.CreateElement("IsSQLBackup");
                xmlIsSQLDBBackupElement.InnerText = "True";
                xmlParametersElement.AppendChild(xmlIsSQLDBBackupElement);
                oOnlineFile.IsSQLDBBackup = true;
                #endregion

                #region FileAttributes
                XmlElement xmlFileAttributes = xmlDoc.CreateElement("FileAttributes");
                xmlFileAttributes.InnerText = "0";
                xmlParametersElement.AppendChild(xmlFileAttributes);
                oOnlineFile.FilesAttributes = 0x0;
                #endregion

                #region CallbackPath
                XmlElement xmlCallbackPathElement = xmlDoc.CreateElement("CallbackPath");
                xmlCallbackPathElement.InnerText = FileObj.FullName;
                xmlParametersElement.AppendChild(xmlCallbackPathElement);
                oOnlineFile.CallBackPath = xmlCallbackPathElement.InnerText;
                #endregion

                #region driveType
                XmlElement xmlDriveType = xmlDoc.CreateElement("DriveType");

                xmlDriveType.InnerText = 2.ToString();
                xmlParametersElement.AppendChild(xmlDriveType);
                #endregion

                #region FileFlags

                // Set before Flags is read so the cold storage bit is part of the serialized
                // value.
                flags.IsColdStorage = bIsColdStorage;

                XmlElement xmlFileFlagsElement = xmlDoc.CreateElement("Flags");
                xmlFileFlagsElement.InnerText = flags.Flags.ToString();
                xmlParametersElement.AppendChild(xmlFileFlagsElement);
                oOnlineFile.FileFlags = (UInt64)(uint)flags.Flags;

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(
                  string.Format("Flags for file: {0} = {1}", sSourcePath, oOnlineFile.FileFlags));

                #endregion

                XmlElement xmlVSSPathElement = xmlDoc.CreateElement("VssPath");
                xmlVSSPathElement.InnerText = FileObj.FullName;
                xmlParametersElement.AppendChild(xmlVSSPathElement);
                #endregion
                Settings.SaveXml(xmlDoc, sMetaDataFilePath);
                return true;
            }

            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                  "Failed generating GSXML for Database: " + ServerName + "/" + DatabaseName, exc);
                return false;
            }
        }

        /// <summary>
        /// Before queueing, writes one pending row per database of the job's first schedule, keyed
        /// by a hash of job ID, backup type and database name. An unknown job ID leaves the list
        /// empty, so LstSchdule[0] throws, the failure is logged and the job is not queued.
        /// </summary>
        public void AddJobtoQueueAndPendingJobs(Job job)
        {
            lock (JobQueue)
            {
                try
                {
                    List<BkpScheduleClass> LstSchdule = new List<BkpScheduleClass>();
                    if (LstAllJobs.ContainsKey(job.JobID))
                        LstSchdule = LstAllJobs[job.JobID];

                    // Databases come from the first schedule, which vLoadXMLfiles always fills
                    // with the complete schedule, whatever the job's backup type.
                    foreach (KeyValuePair<string, List<string>> Dic in LstSchdule[0].ServerDBs)
                        foreach (string DB in Dic.Value)
                        {
                            string RowID = SQLPendingBackups.CalculateHash(job.JobID, (int)job.BkpType, DB).ToString();
                            SQLPendingBackups.Instance().InsertRow(RowID, job.JobID, (int)job.BkpType);
                        }
                    JobQueue.Enqueue(job);
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                        "Failed to add job to queue", exc);
                }
            }
        }

        /// <summary>
        /// Starts signaled. The backup loop waits on it at the end of every pass; Pause and a soft
        /// Stop reset it, Resume and a hard Stop set it.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Backup worker loop. Each pass takes one job, runs every schedule matching its type and,
        /// for each server and database, backs up, checks the file, writes cache metadata and
        /// clears the pending row. A job may be returned to the queue when a pause or abort is
        /// seen. When the queue is empty it only tracks whether metadata files are still waiting in
        /// the cache and sleeps. Any exception ends that pass but not the loop.
        /// </summary>
        private void BKPThreadDoWork()
        {
            try
            {
                string sBkpFileName = "";


                while (true)
                {
                    try
                    {
                        if (MreAbortEvent.WaitOne(0))
                            break;
                        if (JobQueue.Count != 0)
                        {

                            #region LocalVariable

                            // Marked running before dequeuing, so the idle branch alone can clear
                            // the flag again.
                            this.bSQLBackupRunning = true;
                            Job job = GetJobfromQ();
                            #endregion

                            List<BkpScheduleClass> LstSchdule;
                            // Throws KeyNotFoundException when the job ID is no longer loaded (for
                            // example after a hard Stop cleared LstAllJobs); the inner catch logs
                            // it and the dequeued job is dropped.
                            LstSchdule = LstAllJobs[job.JobID];

                            bool bBackupCanceld = false;
                            foreach (BkpScheduleClass oBkpSchdObj in LstSchdule)
                            {
                                CoreStaticMembers.ologger.LogToFile("jobID as it was retrieved from \"LstAllJobs\": " + oBkpSchdObj.JobID);
                                CoreStaticMembers.ologger.LogToFile("Location as it was retrieved from \"LstAllJobs\": " + oBkpSchdObj.Location);

                                // Only schedules whose type equals the job's type are run; the
                                // others in the list are passed over.
                                if (job.BkpType == oBkpSchdObj.BkpType)
                                {
                                    foreach (KeyValuePair<string, List<string>> Dic in oBkpSchdObj.ServerDBs)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Server name as it was retrieved from \"LstAllJobs\": " + Dic.Key);

                                        // Both fields keep the last server after the loops end,
                                        // which is what the cancel path's KillSession uses.
                                        InProgressServer = ServerName = Dic.Key;
                                        foreach (string DB in Dic.Value)
                                        {
                                            InProgressDB = DB;
                                            AuthObj.ServerName = Dic.Key;

                                            CoreStaticMembers.ologger.LogToFile("Database name as it was retrieved from \"LstAllJobs\": " + InProgressDB);

                                            // The replaced name goes into the backup file name and
                                            // the metadata; the raw name is used for the backup
                                            // call and the history lookups. For example "Sales:EU"
                                            // becomes "Sales_EU".
                                            string NewDBName = sGenerateNameWithoutSpecialChars(DB);

                                            // Checked before each database, so an abort takes
                                            // effect between backups, not during one.
                                            if (MreAbortEvent.WaitOne(0))
                                            {
                                                bBackupCanceld = true;
                                                break;
                                            }

                                            if (job.FirstTimeRun)
                                            {

                                                // First run with recorded history: a database is
                                                // backed up only if no entry of any type exists for
                                                // it, compared on the raw database name.
                                                if (dicSQLItems.ContainsKey(oBkpSchdObj.JobID))
                                                {
                                                    bool bFound = false;

                                                    for (int i = 0; i < dicSQLItems[oBkpSchdObj.JobID].Count; i++)
                                                    {
                                                        if (dicSQLItems[oBkpSchdObj.JobID][i].DBName == DB)
                                                        {
                                                            bFound = true;
                                                            break;
                                                        }
                                                    }
                                                    if (!bFound)
                                                    {
                                                        #region DO BACKUP!!

                                                        sBkpFileName = this.sGetBkpFileName(NewDBName, oBkpSchdObj.BkpType);
                                                        this.nDoBackup(sBkpFileName, oBkpSchdObj, DB, ServerName);
                                                        #endregion

                                                        backupLocation = Path.Combine(oBkpSchdObj.Location, sBkpFileName);
                                                        // The marker file is named by ComputeHashEx over the
                                                        // full backup path and sits in the SQL backup cache
                                                        // directory; its metadata file is the same path plus
                                                        // ".gsxml".
                                                        string sourceFilePathForCheckSum = Path.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, Platform.ComputeHashEx(backupLocation).ToString());

                                                        if (!System.IO.Directory.Exists(oBkpSchdObj.Location))
                                                        {
                                                            System.IO.Directory.CreateDirectory(oBkpSchdObj.Location);
                                                        }

                                                        // A missing file counts as a failed backup, since
                                                        // nDoBackup only logs errors. If a pause or abort is
                                                        // pending, the job goes back to the queue and the
                                                        // pass is cancelled; otherwise the loop moves on to
                                                        // the next database.
                                                        if (!System.IO.File.Exists(backupLocation))
                                                        {
                                                            // The whole job is queued again, with pending rows
                                                            // for all its databases, not just the current one.
                                                            if (bSQLBackupManagerPaused || bBackupManagerAbortedStatus || bBackupManagerSoftAbortedStatus)
                                                            {
                                                                AddJobtoQueueAndPendingJobs(job);
                                                                CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,first time run, Dic contains the job");
                                                                bBackupCanceld = true;
                                                                break;
                                                            }

                                                            continue;
                                                        }
                                                        else if (!bSQLBackupManagerPaused && !bBackupManagerAbortedStatus && !bBackupManagerSoftAbortedStatus)
                                                        {
                                                            CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                            try
                                                            {
                                                                // The marker is created empty and closed at once; if
                                                                // that fails it is only logged and the metadata is
                                                                // still written.
                                                                System.IO.File.Create(sourceFilePathForCheckSum).Close();
                                                            }
                                                            catch (Exception exc)
                                                            {
                                                                CoreStaticMembers.ologger.LogException(exc.Message);
                                                            }
                                                            // The return value is not checked; on failure no
                                                            // .gsxml file is written and the pending row below
                                                            // is still removed.
                                                            bGenerateMetaDataFile(sourceFilePathForCheckSum + ".gsxml", oBkpSchdObj.ColdStorage, this.backupLocation, this.ServerName, NewDBName, oBkpSchdObj.BkpType, oBkpSchdObj.JobID, DB);

                                                            CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,first time run, Dic contains the job");
                                                            // Only the first hand-off after construction, or
                                                            // after a failed upload thread, starts a new thread
                                                            // here.
                                                            if (bShouldStartOMForUpload)
                                                            {
                                                                vStartOnlineManagerUploadThread(oBkpSchdObj, DB, Dic.Key, Convert.ToInt32(oBkpSchdObj.BkpType));
                                                            }
                                                            CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,first time run, Dic contains the job");
                                                            backupLocation = "";
                                                            // The pending row for this job, type and database is
                                                            // flagged and then removed as soon as the metadata
                                                            // exists, before the upload itself completes.
                                                            SQLPendingBackups.Instance().FlagRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                            SQLPendingBackups.Instance().RemoveRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                            CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,first time run, Dic contains the job");
                                                        }
                                                        else
                                                        {
                                                            // A pause or abort noticed after a finished backup
                                                            // discards the file so it is not uploaded, then
                                                            // queues the job again and cancels the pass.
                                                            vDeleteBkpFile(backupLocation);
                                                            CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                            AddJobtoQueueAndPendingJobs(job);
                                                            CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                            bBackupCanceld = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    #region DO BACKUP!!

                                                    // First run without any history for the job: every
                                                    // database is backed up.
                                                    sBkpFileName = this.sGetBkpFileName(NewDBName, oBkpSchdObj.BkpType);
                                                    this.nDoBackup(sBkpFileName, oBkpSchdObj, DB, ServerName);
                                                    #endregion

                                                    backupLocation = Path.Combine(oBkpSchdObj.Location, sBkpFileName);
                                                    string sourceFilePathForCheckSum = Path.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, Platform.ComputeHashEx(backupLocation).ToString());

                                                    if (!System.IO.Directory.Exists(oBkpSchdObj.Location))
                                                    {
                                                        System.IO.Directory.CreateDirectory(oBkpSchdObj.Location);
                                                    }

                                                    if (!System.IO.File.Exists(backupLocation))
                                                    {
                                                        if (bSQLBackupManagerPaused || bBackupManagerAbortedStatus || bBackupManagerSoftAbortedStatus)
                                                        {
                                                            AddJobtoQueueAndPendingJobs(job);
                                                            CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                            bBackupCanceld = true;
                                                            break;
                                                        }
                                                        continue;
                                                    }
                                                    else if (!bSQLBackupManagerPaused && !bBackupManagerAbortedStatus && !bBackupManagerSoftAbortedStatus)
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        try
                                                        {
                                                            System.IO.File.Create(sourceFilePathForCheckSum).Close();
                                                        }
                                                        catch (Exception exc)
                                                        {
                                                            CoreStaticMembers.ologger.LogException(exc.Message);
                                                        }
                                                        CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        bGenerateMetaDataFile(sourceFilePathForCheckSum + ".gsxml", oBkpSchdObj.ColdStorage, this.backupLocation, this.ServerName, NewDBName, oBkpSchdObj.BkpType, oBkpSchdObj.JobID, DB);

                                                        CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        if (bShouldStartOMForUpload)
                                                        {
                                                            vStartOnlineManagerUploadThread(oBkpSchdObj, DB, Dic.Key, Convert.ToInt32(oBkpSchdObj.BkpType));
                                                        }
                                                        backupLocation = "";
                                                        SQLPendingBackups.Instance().FlagRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                        SQLPendingBackups.Instance().RemoveRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                        CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,first time run, Dic doesn't contain the job");

                                                    }
                                                    else
                                                    {
                                                        vDeleteBkpFile(backupLocation);
                                                        CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        AddJobtoQueueAndPendingJobs(job);
                                                        CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        bBackupCanceld = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Later runs of differential and transaction
                                                // schedules need history; a complete schedule always
                                                // backs up.
                                                if (oBkpSchdObj.BkpType == SharedClass.BackupType.Diff || oBkpSchdObj.BkpType == SharedClass.BackupType.Trans)
                                                {
                                                    // This break leaves only the databases of the
                                                    // current server; the next server of the schedule is
                                                    // still tried.
                                                    if (!dicSQLItems.ContainsKey(oBkpSchdObj.JobID))
                                                        break;

                                                    bool bFullFound = false;

                                                    for (int i = 0; i < dicSQLItems[oBkpSchdObj.JobID].Count; i++)
                                                    {

                                                        if (dicSQLItems[oBkpSchdObj.JobID][i].DBName == DB &&
                                                            dicSQLItems[oBkpSchdObj.JobID][i].BkpType == SharedClass.BackupType.Complete)
                                                        {
                                                            bFullFound = true;
                                                            break;
                                                        }

                                                    }
                                                    // No recorded complete backup for this database
                                                    // means it is skipped, since bGenerateMetaDataFile
                                                    // would reject a differential or transaction path
                                                    // without one.
                                                    if (!bFullFound)
                                                        continue;
                                                }


                                                #region DO BACKUP!!

                                                sBkpFileName = this.sGetBkpFileName(NewDBName, oBkpSchdObj.BkpType);
                                                this.nDoBackup(sBkpFileName, oBkpSchdObj, DB, ServerName);
                                                #endregion

                                                backupLocation = Path.Combine(oBkpSchdObj.Location, sBkpFileName);
                                                string sourceFilePathForCheckSum = Path.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, Platform.ComputeHashEx(backupLocation).ToString());

                                                if (!System.IO.Directory.Exists(oBkpSchdObj.Location))
                                                {
                                                    System.IO.Directory.CreateDirectory(oBkpSchdObj.Location);
                                                }

                                                // Same file check and hand-off as the first-run
                                                // branches, without the history checks.
                                                if (!System.IO.File.Exists(backupLocation))
                                                {
                                                    if (bSQLBackupManagerPaused || bBackupManagerAbortedStatus || bBackupManagerSoftAbortedStatus)
                                                    {
                                                        AddJobtoQueueAndPendingJobs(job);
                                                        CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,not first time run");
                                                        bBackupCanceld = true;
                                                        break;
                                                    }

                                                    continue;
                                                }
                                                else if (!bSQLBackupManagerPaused && !bBackupManagerAbortedStatus && !bBackupManagerSoftAbortedStatus)
                                                {
                                                    CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,not first time run");
                                                    try
                                                    {
                                                        System.IO.File.Create(sourceFilePathForCheckSum).Close();
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        CoreStaticMembers.ologger.LogException(exc.Message);
                                                    }
                                                    CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,not first time run");
                                                    bGenerateMetaDataFile(sourceFilePathForCheckSum + ".gsxml", oBkpSchdObj.ColdStorage, this.backupLocation, this.ServerName, NewDBName, oBkpSchdObj.BkpType, oBkpSchdObj.JobID, DB);

                                                    CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,not first time run");
                                                    if (bShouldStartOMForUpload)
                                                    {
                                                        vStartOnlineManagerUploadThread(oBkpSchdObj, DB, Dic.Key, Convert.ToInt32(oBkpSchdObj.BkpType));
                                                    }
                                                    backupLocation = "";
                                                    SQLPendingBackups.Instance().FlagRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                    SQLPendingBackups.Instance().RemoveRow(oBkpSchdObj.JobID, Convert.ToInt32(oBkpSchdObj.BkpType), DB);
                                                    CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,not first time run");
                                                }
                                                else
                                                {
                                                    vDeleteBkpFile(backupLocation);
                                                    CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,not first time run");
                                                    AddJobtoQueueAndPendingJobs(job);
                                                    CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,not first time run");
                                                    bBackupCanceld = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // A cancelled database stops the remaining servers of this
                                        // schedule.
                                        if (bBackupCanceld)
                                            break;
                                    }
                                }

                                // On cancel, the session on the last server is killed, the current
                                // backup file is deleted and the remaining schedules of the job
                                // are skipped.
                                if (bBackupCanceld)
                                {
                                    this.DBBkpObj.KillSession(this.ServerName);
                                    this.vAbortSQLBackup(backupLocation);
                                    break;
                                }
                            }

                        }
                        else
                        {
                            // Counts the metadata files still waiting in the cache folder; the
                            // running flag clears only when none remain.
                            int nTotalGSXMLFilesInCacheFolder = new DirectoryInfo(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath).GetFiles("*.gsxml").Length;

                            bool bOnlineManagerDone = nTotalGSXMLFilesInCacheFolder == 0;
                            if (bOnlineManagerDone)
                            {
                                bSQLBackupRunning = false;
                            }
                            Thread.Sleep(500);
                        }
                        // Blocks here while paused; nothing else in the pass waits on the event.
                        mrePauseEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        // Keeps the loop alive after any failure; the job taken in this pass is
                        // not put back.
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to backup job", ex);
                    }
                }

            }
            catch (System.Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                  "Failed to Backup DBs ", exc);
            }
        }
        /// <summary>
        /// Only deletes the given file; the SQL session is handled by the callers.
        /// </summary>
        public void vAbortSQLBackup(string sFullBkpFilePath)
        {
            vDeleteBkpFile(sFullBkpFilePath);
        }
        /// <summary>
        /// Wraps the name in brackets and appends day_month_year_hourminute_second with no zero
        /// padding, reading DateTime.Now separately for each part. Hour and minute are joined, so
        /// 1:23 and 12:3 both give "123". Trans gets ".trn", Diff ".diff" and every other type
        /// ".bak".
        /// </summary>
        public string sGetBkpFileName(string DatabaseName, SharedClass.BackupType nBackupType)
        {
            DatabaseName = "[" + DatabaseName + "]";
            string sReturnedName;
            string sTemp = "_" + DateTime.Now.Day.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Year.ToString() + "_" + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + "_" + DateTime.Now.Second.ToString();
            if (nBackupType == SharedClass.BackupType.Trans)
            {
                sReturnedName = DatabaseName + sTemp + ".trn";
            }
            else if (nBackupType == SharedClass.BackupType.Diff)
            {
                sReturnedName = DatabaseName + sTemp + ".diff";
            }
            else
            {
                sReturnedName = DatabaseName + sTemp + ".bak";
            }

            return sReturnedName;
        }
        /// <summary>
        /// Sets up connections and job data before StartSQLBkp. Returns false when the connection
        /// string cannot be built or any step throws, leaving whatever was set up by then in place.
        /// </summary>
        public bool Initialize()
        {
            bool bRetVal = false;
            if (MreAbortEvent != null)
                MreAbortEvent.Reset();
            try
            {
                this.bBackupManagerAbortedStatus = false;
                this.bBackupManagerAborted = false;
                this.bBackupManagerSoftAbortedStatus = false;

                // Emptied first so the run-now jobs queued by vLoadXMLfiles below start from a
                // clean queue.
                if (JobQueue.Count > 0)
                    JobQueue.Clear();

                //Get the auth credentials from disk
                List<ServerAuth> ServerAuthList = AuthObj.LoadServers();

                // An early return here skips loading job files and starting the progress timer.
                if (!DBBkpObj.BuildConnectionString(ServerAuthList)) //Build the connection string from the auth credentials
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed creating connection string");
                    return false;
                }
                this.SQLDBObj = SQLBackupDB.Instance();
                // Must be loaded before vLoadXMLfiles, because its run-now check reads
                // dicSQLItems.
                dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>(SQLDBObj.SQLItems);

                xmlFilesLoc = Settings.GetInstance()._DalvoniaPaths.SQLJobSettingsPath;
                // Passing false also runs EmptyDirectory on backup locations and queues run-now
                // jobs.
                vLoadXMLfiles(xmlFilesLoc, false);

                // Opens a regular and a progress connection per saved server; failures throw to
                // the catch below.
                foreach (ServerAuth Item in ServerAuthList)             //Connect to my databases
                {
                    DBBkpObj.OpenDBConnection(Item.ServerName);
                    //Make connection via Progress dbconnection to servers
                    DBBkpObj.OpenProgressDBConnection(Item.ServerName);
                }
                //Start async progress thread

                InitializeProgressTimer();

                if (AuthObj == null || LstAllJobs == null)
                    bRetVal = false;
                else
                    bRetVal = true;

                // Refreshed at the end so the first progress and UI reports show stored values.
                SQLBackupManager.DBsCount = SQLBackupDB.Instance().GetBackedupDBsCount();
                dtLastSQLBackup = SQLBackupDB.Instance().GetLastBackupDate();
            }
            catch (System.Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                  exc.Message, exc);
                bRetVal = false;
            }
            return bRetVal;
        }

        /// <summary>
        /// Call after Initialize, since the schedule timers are built from the loaded LstAllJobs.
        /// Starts the UI status timer, the schedule timers and both worker threads.
        /// </summary>
        public void StartSQLBkp()
        {
            try
            {
                if (UpdateUIStatusTimer != null)
                {
                    UpdateUIStatusTimer.Stop();
                    UpdateUIStatusTimer = null;
                }
                // Any earlier UI timer is stopped and replaced so only one reports each second.
                UpdateUIStatusTimer = new System.Timers.Timer();

                UpdateUIStatusTimer.Interval = 1000;
                UpdateUIStatusTimer.Elapsed += new ElapsedEventHandler(OnUIStatusTimer_Elapsed);
                UpdateUIStatusTimer.Start();
                vAddDBTimers();
                // Threads are rebuilt because a started thread cannot be started again.
                InitializeBkpThread();
                BKPThread.Start();
                AuditThread.Start();
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to Start SQL Backup ", ex);
            }
        }
        /// <summary>
        /// Signals both worker loops to leave at their next check, ends the session on the last
        /// server and deletes the given file. Flags, queue and timers are left for Stop to handle.
        /// </summary>
        public void StopSQLBkp(string sFullBkpFilePath)
        {
            try
            {
                if (MreAbortEvent != null)
                    MreAbortEvent.Set();
                this.DBBkpObj.KillSession(this.ServerName);
                vAbortSQLBackup(sFullBkpFilePath);

            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to Stop SQL Backup ", ex);
            }
        }

        /// <summary>
        /// Rebuilds LstAllJobs from every file in the folder, creating the folder when absent. Each
        /// file is parsed on its own, so a bad file is logged and skipped without affecting the
        /// others.
        /// </summary>
        public void vLoadXMLfiles(string xmlFilesLoc, bool bLoadFilesOnly)
        {
            LstAllJobs.Clear();
            if (!System.IO.Directory.Exists(xmlFilesLoc))
            {
                System.IO.Directory.CreateDirectory(xmlFilesLoc);
            }
            _tempLocations = new List<string>();
            foreach (string XmlFile in System.IO.Directory.GetFiles(xmlFilesLoc))
            {
                try
                {
                    List<BkpScheduleClass> LstSchdulesForThisXMLFile = new List<BkpScheduleClass>();

                    XmlDocument doc = new XmlDocument();
                    doc.Load(XmlFile);
                    BkpScheduleClass oBkpSchdObj = new BkpScheduleClass();
                    // Per type, the last schedule in the array wins; a file without a complete
                    // schedule still gets the default BkpScheduleComp created below.
                    BkpScheduleClass[] oBackpSchdObjArr = oBkpSchdObj.arrLoadXML(doc);

                    BkpScheduleComp CompObj = new BkpScheduleComp();
                    BkpScheduleDiff DiffObj = new BkpScheduleDiff();
                    BkpScheduleTrans TransObj = new BkpScheduleTrans();

                    for (int i = 0; i < oBackpSchdObjArr.Length; ++i)
                    {
                        switch (oBackpSchdObjArr[i].BkpType)
                        {
                            case SharedClass.BackupType.Complete:
                                // A schedule whose type does not match its class throws
                                // InvalidCastException here, and the file is skipped as a load
                                // failure.
                                CompObj = (BkpScheduleComp)oBackpSchdObjArr[i];
                                break;
                            case SharedClass.BackupType.Diff:
                                DiffObj = (BkpScheduleDiff)oBackpSchdObjArr[i];
                                break;
                            case SharedClass.BackupType.Trans:
                                TransObj = (BkpScheduleTrans)oBackpSchdObjArr[i];
                                break;
                            default:
                                break;
                        }
                    }

                    // The complete schedule is always first, which AddJobtoQueueAndPendingJobs
                    // relies on when it reads index 0.
                    LstSchdulesForThisXMLFile.Add(CompObj);

                    if (DiffObj.IsDBDiff)
                        LstSchdulesForThisXMLFile.Add(DiffObj);

                    if (TransObj.Trans)
                        LstSchdulesForThisXMLFile.Add(TransObj);

                    // Dictionary.Add throws on a job ID already loaded from another file, so that
                    // file's schedules are dropped and the error logged.
                    LstAllJobs.Add(CompObj.JobID, LstSchdulesForThisXMLFile);

                    if (!bLoadFilesOnly)
                    {
                        // Each distinct location is passed to EmptyDirectory once per load and
                        // remembered for CleanTempDirectories.
                        if (!_tempLocations.Contains(CompObj.Location))
                        {
                            _tempLocations.Add(CompObj.Location);
                            LanreNor.PathHelper.EmptyDirectory(CompObj.Location);
                        }
                        vAddJobstoQIfMustRunNow(CompObj);
                    }
                }
                catch (System.Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                      "Failed loading jobs xml files", exc);
                    continue;
                }
            }
        }
        private void CleanTempDirectories()
        {
            foreach (string path in _tempLocations)
            {
                LanreNor.PathHelper.EmptyDirectory(path);
            }
        }
        /// <summary>
        /// Queues a first-run job when the complete schedule is marked RunNow. With history, a job
        /// is queued as soon as one database lacks a record, compared on the name with special
        /// characters replaced, and only if no job with that ID is already queued. Without history
        /// the job is queued unconditionally.
        /// </summary>
        public void vAddJobstoQIfMustRunNow(BkpScheduleComp CompObj)
        {
            if (CompObj.RunNow)
            {
                if (dicSQLItems.ContainsKey(CompObj.JobID))
                {
                    foreach (KeyValuePair<string, List<string>> Dic in CompObj.ServerDBs)
                    {
                        foreach (string DB in Dic.Value)
                        {
                            string sDB = sGenerateNameWithoutSpecialChars(DB);
                            bool bFound = false;

                            for (int i = 0; i < dicSQLItems[CompObj.JobID].Count; i++)
                            {
                                if (dicSQLItems[CompObj.JobID][i].DBName.CompareTo(sDB) == 0)
                                {
                                    bFound = true;
                                    break;
                                }
                            }
                            if (!bFound && !bJobExistinQ(CompObj.JobID))
                            {

                                Job job = new Job();
                                job.JobID = CompObj.JobID;
                                job.BkpType = CompObj.BkpType;
                                job.FirstTimeRun = true;
                                AddJobtoQueueAndPendingJobs(job);
                                // Leaves only this server's database loop; for later servers
                                // bJobExistinQ now finds the job, so no duplicate is queued.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // No queue check in this branch, so a job already waiting can be added a
                    // second time.
                    Job job = new Job();
                    job.JobID = CompObj.JobID;
                    job.BkpType = CompObj.BkpType;
                    job.FirstTimeRun = true;
                    AddJobtoQueueAndPendingJobs(job);
                }
            }
        }

        #region TimerVariables
        private List<DBBackupTimer> _timersList = new List<DBBackupTimer>();
        #endregion
        /// <summary>
        /// Stop and Dispose errors are ignored so one bad timer does not keep the rest alive; the
        /// list is emptied either way.
        /// </summary>
        private void ClearTimers()
        {
            foreach (DBBackupTimer timer in _timersList)
            {
                if (timer != null)
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch
                    {

                    }
                }
            }
            _timersList.Clear();
        }
        /// <summary>
        /// Creates one timer per schedule whose repeat option is on, tagged with job ID and backup
        /// type. Interval is 1000 × (hours × 3600 + minutes × 60) ms; 2 hours 30 minutes gives 1000
        /// × (7200 + 1800) = 9,000,000 ms. Any exception, such as a non-numeric value in
        /// Convert.ToInt32, ends the whole loop, so later schedules get no timer.
        /// </summary>
        private void vAddDBTimers()
        {
            try
            {
                // Cleared first so a second StartSQLBkp does not leave the old timers running
                // alongside new ones.
                ClearTimers();
                foreach (KeyValuePair<string, List<BkpScheduleClass>> jobs in LstAllJobs)
                {
                    foreach (BkpScheduleClass BkpSchedule in jobs.Value)
                    {
                        switch (BkpSchedule.BkpType)
                        {
                            case SharedClass.BackupType.Complete:
                                BkpScheduleComp CompSchedule = (BkpScheduleComp)BkpSchedule;
                                if (CompSchedule.RunEveryHours)
                                {
                                    DBBackupTimer DBTimer = new DBBackupTimer();
                                    DBTimer.JobID = CompSchedule.JobID;
                                    DBTimer.BkpType = CompSchedule.BkpType;
                                    DBTimer.Interval = 1000 * (((Convert.ToInt32(CompSchedule.EveryHours) * 60) * 60) + (Convert.ToInt32(CompSchedule.EveryMins) * 60));
                                    DBTimer.Elapsed += DBTimer.OnTimer;

                                    DBTimer.Start();
                                    _timersList.Add(DBTimer);
                                }
                                break;
                            case SharedClass.BackupType.Diff:
                                BkpScheduleDiff DiffSchedule = (BkpScheduleDiff)BkpSchedule;
                                if (DiffSchedule.RunEveryHoursDiff)
                                {
                                    DBBackupTimer DBTimer = new DBBackupTimer();
                                    DBTimer.JobID = DiffSchedule.JobID;
                                    DBTimer.BkpType = DiffSchedule.BkpType;
                                    DBTimer.Interval = 1000 * (((Convert.ToInt32(DiffSchedule.RunEveryHoursDiffVal) * 60) * 60) + (Convert.ToInt32(DiffSchedule.RunEveryMinsDiffVal) * 60));
                                    DBTimer.Elapsed += new System.Timers.ElapsedEventHandler(DBTimer.OnTimer);
                                    DBTimer.Start();
                                    _timersList.Add(DBTimer);
                                }

                                break;
                            case SharedClass.BackupType.Trans:
                                BkpScheduleTrans TransSchedule = (BkpScheduleTrans)BkpSchedule;
                                if (TransSchedule.RunEveryHoursTrans)
                                {
                                    DBBackupTimer DBTimer = new DBBackupTimer();
                                    DBTimer.JobID = TransSchedule.JobID;
                                    DBTimer.BkpType = TransSchedule.BkpType;
                                    DBTimer.Interval = 1000 * (((Convert.ToInt32(TransSchedule.RunEveryHoursTransVal) * 60) * 60) + (Convert.ToInt32(TransSchedule.RunEveryMinsTrans) * 60));
                                    DBTimer.Elapsed += DBTimer.OnTimer;
                                    DBTimer.Start();
                                    _timersList.Add(DBTimer);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed adding DB timers", exc);
            }
        }

        /// <summary>
        /// Does nothing for a path that does not exist, including the empty backupLocation; delete
        /// failures are logged, not thrown.
        /// </summary>
        public void vDeleteBkpFile(string sFilePath)
        {
            if (File.Exists(sFilePath))
            {
                try
                {
                    File.Delete(sFilePath);
                }
                catch (Exception exc)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                      "Failed deleting temp file: " + sFilePath, exc);
                }
            }
        }
        /// <summary>
        /// Add the job to queue
        /// </summary>
        /// <param name="sJobID">Job ID</param>
        /// <param name="BkpType">Backup Type</param>
        public void vAddJob(string sJobID, SharedClass.BackupType BkpType)
        {
            try
            {
                // FirstTimeRun is not set here, so the backup thread handles the job through its
                // later-run branch.
                Job job = new Job();
                job.JobID = sJobID;
                job.BkpType = BkpType;
                AddJobtoQueueAndPendingJobs(job);
            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to add job to queue", exc);
            }
        }
        /// <summary>
        /// Queues a "started" audit entry, runs the backup with recovery, and queues a "success"
        /// entry only when BackupDatabase reports success. Errors are logged and not rethrown, so
        /// callers detect failure by the missing backup file.
        /// </summary>
        public void nDoBackup(string sFileName, BkpScheduleClass BkpSchdObj, string DB, string serverName)
        {
            bool bBackupSucceeded = false;
            try
            {
                // The audit name uses the first server of the schedule, not the serverName
                // argument. "HOST\SQL" and "Sales" become "HOST/SQL/Sales" after the replacements.
                string DBName = string.Format("{0}/{1}", BkpSchdObj.ServerDBs.First().Key, DB);
                AddJobtoAuditQ(new SQLAudit()
                {
                    ServerName = serverName,
                    DBName = DBName.Replace('|', '/').Replace('\\', '/'),
                    Type = BkpSchdObj.BkpType,
                    ActionType = LanreNor.AuditActionTypes.ActionType.SQLBackpCreationStarted
                });

                bBackupSucceeded = this.DBBkpObj.BackupDatabase(BkpSchdObj.Location, DB, BkpSchdObj.BkpType, sFileName, serverName, SharedClass.RecoveryState.WithRecovery).bSuccess;
            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to backup DB: " + DB, exc);

            }
            finally
            {
                var DBName = string.Format("{0}/{1}", BkpSchdObj.ServerDBs.First().Key, DB);
                if (bBackupSucceeded)
                    AddJobtoAuditQ(new SQLAudit() { DBName = DBName.Replace('|', '/').Replace('\\', '/'), Type = BkpSchdObj.BkpType, ActionType = LanreNor.AuditActionTypes.ActionType.SQLBackupCreationSuccess });
            }
        }

        /// <summary>
        /// Stores the date under a hash of job ID, database and type, then refreshes the count, the
        /// last backup time and the dicSQLItems copy so later first-run checks and metadata paths
        /// see the new entry. Called from the upload completion handler.
        /// </summary>
        public void vAddSQLItem(string JobID, string DB, string srv, int BkpType, long BackupDate)
        {
            ulong RowId = SQLBackupDB.CalculateHash(JobID, DB, BkpType);
            long dtLastBKupDate = BackupDate;

            SQLBackupDB.Instance().AddItem(RowId, JobID, DB, srv, (SharedClass.BackupType)BkpType, dtLastBKupDate);

            SQLBackupManager.DBsCount = SQLBackupDB.Instance().GetBackedupDBsCount();
            dtLastSQLBackup = System.DateTime.Now;
            dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>(SQLDBObj.SQLItems);
        }
        /// <summary>
        /// Scans a snapshot from ToList; a job with the same ID counts whatever its backup type.
        /// </summary>
        public bool bJobExistinQ(string JobID)
        {
            foreach (Job _job in JobQueue.ToList())
            {
                if (_job.JobID == JobID)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Matches on database name and backup type; on a match the stored date is overwritten in
        /// place before returning true.
        /// </summary>
        public static bool bDBExistinLst(DBLastBackupDate Obj, List<DBLastBackupDate> Lst)
        {
            foreach (DBLastBackupDate item in Lst)
            {
                if (item.DBName == Obj.DBName && item.BkpType == Obj.BkpType)
                {
                    item.LastBKPDate = Obj.LastBKPDate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces backslash and each of / : * ? " &lt; &gt; | with '_', so "HOST\SQL:1" becomes
        /// "HOST_SQL_1". Removing '|' keeps database names from clashing with the '|' separator in
        /// upload paths.
        /// </summary>
        public string sGenerateNameWithoutSpecialChars(string sFileName)
        {
            sFileName = sFileName.Replace('\\', '_');
            Regex rxObj = new Regex("[/:*?\"<>|]");
            sFileName = rxObj.Replace(sFileName, "_");

            return sFileName;
        }

        #region Public Events
        /// <summary>
        /// Raised by the upload error handler after it has stopped the manager.
        /// </summary>
        public event SQLBackupManagerErrorOcurred SQLBackupManagerErrorOcurredEvent;
        public delegate void SQLBackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);

        /// <summary>
        /// Carries both processing reports from SQLBkpProgressEvent and upload reports relabeled by
        /// the upload progress handler.
        /// </summary>
        public event SQLBackupManagerProgress SQLBackupManagerProgressEvent;
        public delegate void SQLBackupManagerProgress(BackupProgressInfo oProgreesInfo);

        public event SQLBackupManagerComplete SQLBackupManagerCompleteEvent;
        public delegate void SQLBackupManagerComplete();

        /// <summary>
        /// Raised each second by the UI status timer with the last backup date.
        /// </summary>
        public event BackupManagerSendUIStatus SQLBackupManagerSendUIStatusEvent;
        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);
        #endregion
        #endregion

        #region Private Function

        #region Upload Online Manager Function

        /// <summary>
        /// start online manager upload in new thread
        /// </summary>
        private void vStartOnlineManagerUploadThread(BkpScheduleClass BkpSchdObj, string DB, string srv, int BkpType)
        {
            // With abort already signaled, no thread starts and the aborted flag makes the
            // completion handler ignore any later results.
            if (MreAbortEvent.WaitOne(0))
            {
                bBackupManagerAborted = true;
                return;
            }

            // Cleared before the thread starts, so backups finishing meanwhile do not start a
            // second upload thread.
            bShouldStartOMForUpload = false;

            // A new handler is created and its events wired here; Stop, Pause and Resume reach
            // only this latest instance.
            SQLUploadOnlineHandler = new Upload();
            SQLUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(SQLUploadOnlineHandler_OnlineHandlerActionComplete);
            SQLUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(SQLUploadOnlineHandler_OnlineHandlerError);
            SQLUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(SQLUploadOnlineHandler_OnlineHandlerActionProgress);
            SQLUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(SQLUploadOnlineHandler_UploadFilesCompleteEvent);

            // ThreadAbortException is caught silently because a hard Stop aborts this thread on
            // purpose; any other failure is logged and re-arms the start flag.
            oUploadThread = new Thread(() =>
            {
                try
                {
                    // A CultureInfo with an empty name is the invariant culture, so number
                    // formatting on this thread does not follow the machine locale.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty); //for handling numbers en-US

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ",
                        JalteTra.LogActionStatus.Info, JalteTra.LogActionType.OnlineManager);

                    // Points the handler at the cache directory where the backup thread writes its
                    // .gsxml files.
                    SQLUploadOnlineHandler.SetCustomUploadDirectory(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory);

                    SQLUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception exc)
                {
                    CoreStaticMembers.ologger.LogToFile(
                        "Exception while trying to start OM Upload instance ... Ex.Message " + exc.Message,
                        JalteTra.LogActionStatus.Info, JalteTra.LogActionType.OnlineManager);
                    bShouldStartOMForUpload = true;
                }
            });

            oUploadThread.Name = "SQLUploadThread";

            oUploadThread.Start();
        }

        private void SQLUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {

        }

        /// <summary>
        /// Any upload error leads to a hard Stop before the error is logged and forwarded; an
        /// exception from the event call, for example with no subscriber, is caught and logged.
        /// </summary>
        private void SQLUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // The generic abort code is reported to listeners as a failed-status code instead.
                if (errorCode == DalvoniaErrorCodes.OnlineHandlerHandlerAbortedUnkonwnError)
                {
                    errorCode = DalvoniaErrorCodes.SQLOnlineManagerErr_OMReturnedFailedStatus;
                }
                Stop(false);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("OnlineHander Error: " + errorCode);
                SQLBackupManagerErrorOcurredEvent.Invoke(errorCode, sErrorMessage);

            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(
                    "SQLBackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + exc.Message,
                    JalteTra.LogActionStatus.Info, JalteTra.LogActionType.OnlineManager);
            }
        }

        /// <summary>
        /// Relabels the handler's report as SQL upload progress and forwards it unchanged
        /// otherwise.
        /// </summary>
        private void SQLUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                oProgressInfo.enumProgressState = BackupProgressState.UploadingSQL;
                oProgressInfo.bIsSQLBackupProgress = true;

                SQLBackupManagerProgressEvent.Invoke(oProgressInfo);

            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(
                      "SQLBackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + exc.Message,
                      JalteTra.LogActionStatus.Info, JalteTra.LogActionType.OnlineManager);
            }
        }

        /// <summary>
        /// Handles the upload results one entry at a time. A successful entry records its backup
        /// date and deletes the local backup file; a failed one is logged and may be added to the
        /// skipped list. An abort seen during the loop stops processing the remaining entries.
        /// </summary>
        private void SQLUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" ENTER SQLUploadOnlineHandler_UploadFilesCompleteEvent :",
                JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Backup);
            for (int i = 0; i < filesName.Length; ++i)
            {

                if (bBackupManagerAborted)
                    return;

                // Two layers of base64: the outer value decodes to two base64 parts joined by '|'.
                // The base64 alphabet has no '|', so the split is unambiguous; part 0 is the local
                // file path and part 1 the destination.
                string[] DecodedArray = sDecodeFrom64(filesName[i].sFileName).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                string sActualFilePath = sDecodeFrom64(DecodedArray[0]);
                string sDestinationPath = sDecodeFrom64(DecodedArray[1]);

                // Defaults to now; overwritten below for complete and differential files, so a
                // transaction log is recorded with the time the result arrived.
                long nLastBackupTime = DateTime.Now.ToFileTimeUtc();

                if (errorCode[i] == DalvoniaErrorCodes.NOERROR)
                {
                    #region ADD DB TO JOB

                    try
                    {
                        UInt64 nFileFlags = filesName[i].nFileFlags;
                        // Reverses the layout built in bGenerateMetaDataFile.
                        // "SRV|Sales/J1/Full/100/J1.bak" splits into server "SRV" and segments
                        // [Sales, J1, Full, 100, J1.bak]; index 0 is the database name as written
                        // (special characters already replaced) and index 1 the job ID.
                        string[] ArrItems = sDestinationPath.Split('|');
                        string[] ArrItems2 = ArrItems[1].Split('/');
                        string srv = ArrItems[0];
                        string jobName = ArrItems2[0];
                        string DBName = ArrItems2[1];
                        // Takes the text after the first dot of the last segment, so "J1.bak"
                        // gives "bak".
                        string sTemp = ArrItems2[ArrItems2.Length - 1].Split('.')[1];
                        int nBkpType;
                        if (sTemp == "bak")
                        {
                            nBkpType = Convert.ToInt32(SharedClass.BackupType.Complete);
                            // Index 3 holds the full ticks, 100 in the example above.
                            nLastBackupTime = Convert.ToInt64(ArrItems2[3]);
                        }
                        else if (sTemp == "dif")
                        {
                            nBkpType = Convert.ToInt32(SharedClass.BackupType.Diff);
                            // For "SRV|Sales/J1/Full/100/Diff/200/J1.dif" index 5 is the
                            // differential ticks, 200.
                            nLastBackupTime = Convert.ToInt64(ArrItems2[5]);
                        }
                        else
                            nBkpType = Convert.ToInt32(SharedClass.BackupType.Trans);


                        // Passes the job ID segment as JobID and the database segment as DB,
                        // matching vAddSQLItem's parameter order.
                        this.vAddSQLItem(DBName, jobName, srv, nBkpType, nLastBackupTime);
                    }
                    catch (System.Exception exc)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                          exc.Message, exc);
                    }
                    #endregion

                    // Deleted whether or not recording the date succeeded.
                    vDeleteBkpFile(sActualFilePath);
                }
                else
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(
                          " Upload Failed :" + sActualFilePath + "   ErrorCode : " + errorCode[i],
                          JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Backup);

                    if (Convert.ToInt32(errorCode[i]) == 4036) //the file may be system or dalvonia data or encryption sw file, and operation is not permitted...to fix the issue backupmanager needs to remove the file from SQLCache directory...direct solution is used instead of checking file contents to avoid performance
                    {
                        // Both metadata variants named by ComputeHashEx over the local path plus
                        // its extension are deleted from the cache folder. The file is then added
                        // to the skipped list through the indexer, replacing any earlier entry.
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath, Platform.ComputeHashEx(sActualFilePath) + Path.GetExtension(sActualFilePath) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath, Platform.ComputeHashEx(sActualFilePath) + Path.GetExtension(sActualFilePath) + "._gsxml"));

                        if (File.Exists(sActualFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sActualFilePath);

                            BackupItem itObj = new BackupItem(new FileInfo(sActualFilePath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles[sActualFilePath.ToLower()] = new SkippedItems(itObj, PendingReason.FailedUpload);
                        }
                    }
                    else if (!DicSkippedFiles.ContainsKey(sActualFilePath.ToLower()))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sActualFilePath,
                            JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Backup);
                        if (File.Exists(sActualFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sActualFilePath);

                            BackupItem itObj = new BackupItem(new FileInfo(sActualFilePath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sActualFilePath.ToLower(), new SkippedItems(itObj, PendingReason.FailedUpload));
                        }
                    }
                }

            }
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" EXIT SQLUploadOnlineHandler_UploadFilesCompleteEvent : ",
                JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Backup);
        }

        /// <summary>
        /// Decodes base64 to UTF-8 text; malformed input throws FormatException, which is not
        /// caught here.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes =
                    System.Convert.FromBase64String(encodedData);
            string returnValue =
               System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }
        #endregion
        #endregion

        #region Internal Function
        #region public function
        /// <summary>
        /// Soft stop leaves threads, timers, queue and jobs in place: it marks soft abort, blocks
        /// the backup loop at its pause wait and pauses the uploader. Hard stop aborts the uploader
        /// and its thread, closes connections to the last server, clears jobs, history, queue and
        /// schedule timers, runs EmptyDirectory on the backup locations and releases both worker
        /// loops to exit. Both stop the UI status timer.
        /// </summary>
        public void Stop(bool bSoftAbort = false)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Stop SQL Backup");
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL Trace: " + System.Environment.StackTrace);
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL Soft Abort: " + bSoftAbort);

            bSQLBackupRunning = false;

            if (bSoftAbort)
            {
                this.bProcessingStarted = false;
                this.bBackupManagerSoftAbortedStatus = true;

                // The backup thread finishes its current pass and then blocks, because the
                // soft-abort flag also makes it requeue the job after the current backup.
                if (this.mrePauseEvent != null)
                    this.mrePauseEvent.Reset();

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL OnlineHandlerSet: " + (SQLUploadOnlineHandler != null));
                if (SQLUploadOnlineHandler != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL Pausing online handler");
                    SQLUploadOnlineHandler.vPause();
                }
            }
            else
            {
                this.bProcessingStarted = false;
                this.bBackupManagerAbortedStatus = true;
                this.bBackupManagerSoftAbortedStatus = false;
                this.bBackupManagerAborted = true;

                if (Progresstimer != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Stop UI PROGRESS TIMER Start");
                    Progresstimer.Stop();
                    // Nulled, so Resume does not restart it; only Initialize builds a new one.
                    Progresstimer = null;
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Stop UI PROGRESS TIMER END");
                }
                if (this.SQLUploadOnlineHandler != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Abort Upload handler");
                    SQLUploadOnlineHandler.vAbrot();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Abort Upload handler -- DONE");

                    try
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Abort Upload thread");
                        // Failures aborting the thread are only logged.
                        oUploadThread.Abort();
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Abort Upload thread -- DONE");
                    }
                    catch (Exception)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Error While Aborting Upload Thread");
                    }

                }
                // Closes only the connections of the last server processed.
                this.DBBkpObj.CloseDBConnection(this.ServerName);
                this.DBBkpObj.vCloseProgressDBConnection(this.ServerName);

                try
                {
                    // Failures clearing these are ignored so the temp folders and events below are
                    // still handled.
                    LstAllJobs.Clear();
                    dicSQLItems.Clear();
                    JobQueue.Clear();
                    ClearTimers();
                }
                catch (Exception)
                {

                }
                CleanTempDirectories();

                // The pause event must be set so a backup thread blocked in its pause wait can
                // reach the abort check at the top of its loop and exit.
                if (this.mrePauseEvent != null)
                    this.mrePauseEvent.Set();
                if (this.MreAbortEvent != null)
                    this.MreAbortEvent.Set();
            }

            if (UpdateUIStatusTimer != null)
            {
                UpdateUIStatusTimer.Stop();
                UpdateUIStatusTimer = null;
            }
        }
        /// <summary>
        /// Stops progress polling, pauses the uploader and blocks the backup loop at its next pause
        /// wait. The session on the last server is killed; if that leaves the running backup
        /// without a file, the paused flag sends the job back to the queue.
        /// </summary>
        public void Pause()
        {
            try
            {
                // Set first so the backup thread sees it when it checks the result of the current
                // database.
                this.bSQLBackupManagerPaused = true;

                if (Progresstimer != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Pause UI PROGRESS TIMER Start");
                    Progresstimer.Stop();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Pause UI PROGRESS TIMER END");
                }

                if (this.SQLUploadOnlineHandler != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Pause Upload handler");
                    SQLUploadOnlineHandler.vPause();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Pause Upload handler -- DONE");
                }

                if (this.mrePauseEvent != null)
                {
                    this.mrePauseEvent.Reset();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Reset Pause Event");
                }
                this.DBBkpObj.KillSession(this.ServerName);
            }
            catch (System.Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                   "Could not pause backup", exc);
            }
        }
        /// <summary>
        /// Clears all status flags and releases the backup loop. After a hard Stop the worker
        /// threads have exited and the progress timer is null, so Initialize and StartSQLBkp are
        /// needed instead.
        /// </summary>
        public void Resume(bool bCheckNetworkConfig = true)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(
                     "BackupManager :::  Resume ... BEGIN ", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Backup);
            try
            {
                this.bBackupManagerSoftAbortedStatus = false;
                this.bBackupManagerAbortedStatus = false;
                this.bSQLBackupManagerPaused = false;
                // Skipped after a hard Stop, which nulls the timer.
                if (this.Progresstimer != null)
                    this.Progresstimer.Start();

                if (this.SQLUploadOnlineHandler != null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resume Upload handler");
                    SQLUploadOnlineHandler.vResume();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resume Upload handler -- DONE");
                }

                if (this.mrePauseEvent != null)
                {
                    // Setting the event lets a backup thread blocked at the end of its pass
                    // continue.
                    this.mrePauseEvent.Set();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Reset Pause Event");
                }

            }
            catch (System.Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(
                  "Could not resume backup", exc);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread; closes connections to the last server and stops both
        /// timers, logging any exception instead of letting it escape.
        /// </summary>
        ~SQLBackupManager()
        {
            try
            {
                this.DBBkpObj.CloseDBConnection(this.ServerName);
                this.DBBkpObj.vCloseProgressDBConnection(this.ServerName);
                if (this.Progresstimer != null)
                {
                    this.Progresstimer.Stop();
                    this.Progresstimer = null;
                }
                if (UpdateUIStatusTimer != null)
                {
                    UpdateUIStatusTimer.Stop();
                    UpdateUIStatusTimer = null;
                }
            }
            catch (Exception exc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(exc.StackTrace.ToString(), exc);
            }

        }
        #endregion
        #endregion
    }
}
