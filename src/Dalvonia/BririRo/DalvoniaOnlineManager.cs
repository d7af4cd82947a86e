/*
 * Runs file transfers through an OnlineHandlerBase plugin object. It turns OnlineFile records into
 * GSFile descriptors for single or batched uploads, starts one download thread per file, and sends
 * bulk deletes, including deletes listed in purge XML files. Worker methods take a plain object
 * argument and set an invariant culture on their thread. They report back through AutoResetEvents
 * such as UploadSignal and DownloadSignal and wait on the shared ResumeSignal gate. Shared state
 * includes lstActionFiles (keyed by file source), the pending upload and delete lists, and a
 * static logger that the constructor creates once under LogCreationLock. vProcessDeleteAction
 * needs oSettings and both delete lists filled first; vProcessPurgeAction fills them for each
 * purge file and then calls it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net.NetworkInformation;
using System.Threading;
using System.Globalization;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Timers;
using LanreNor;
using Timeline.Online;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using Xceed.Zip;
using Dalvonia;
using BririRo.ChunkSizeCalculator;
using Xceed.Compression;
using JalteTra;
using System.Linq;
using VSSManager;

namespace BririRo
{
    /// <summary>
    /// Provides all OnlineManager functionality (Upload,Download...)
    /// </summary>
  public partial class DalvoniaOnlineManager : SharedEvents
  {
    #region constants
        /// <summary>
        /// Single-bit mask tested and toggled on OnlineFile.FileFlags by both upload paths; for
        /// non-thumbnail files the result of Settings.ValidateColdStorageitem decides whether the
        /// bit ends up set or cleared.
        /// </summary>
        private const ulong csFlag = 262144ul;
        private const ulong ocrFlag = 0x4000000uL;
    #endregion constants

        #region ConstructorData
        /// <summary>
        /// Set from Settings.GetInstance() in the constructor; it supplies the logs folder path.
        /// </summary>
        private Settings _Settings;
        private long TotalUploadedSize;
        private long TotalDownloadedSize;
        public OnlineGlobalSettings oSettings;
        public Mutex ActionsLoaded;
        private bool _actionsReleased;
        /// <summary>
        /// Count of outstanding actions; vProcessDeleteAction lowers it with Interlocked.Decrement
        /// only when a delete batch runs to its end without error, abort or pause.
        /// </summary>
        public int iActionPending;
        private List<OnlineFile> lstFilesToBeUploaded;
        private List<OnlineFile> lstFilesToBeDownloiadedFromLink;
        private List<OnlineFile> lstFilesToBeDeleted;
        private Dictionary<string, string> lstFilesToBeRenamed;
        private List<string> lstFilesToBeRemoved;
        private List<OnlineFile> lstFilesToBeCheckedForDeDuplication;
        private Dictionary<string, OnlineFile> DicFilesLessThanMaxSize;
        private List<string> lstDeletedFilesNames;
        private string[] sArrDirectoryListSettings;
        private string sMetaFunctiontXML;
        private string sCreateUserClientXML;
        /// <summary>
        /// Set in the finally block of vDownloadMultipleThreadWorker once every per-file download
        /// thread has been joined, whether or not those downloads succeeded.
        /// </summary>
        private readonly AutoResetEvent DownloadSignal = new AutoResetEvent(false);
        /// <summary>
        /// Set after an upload or a merged-archive upload has been handed over; vUploadSingleFile
        /// sets it only for records that carry SubFilesNames.
        /// </summary>
        private readonly AutoResetEvent UploadSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent UploadOperationCompletedSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent DownloadOperationCompletedSignal = new AutoResetEvent(false);
        private object oLockObject = new object();
        /// <summary>
        /// Starts signalled, so WaitOne returns at once until another caller resets it; the delete
        /// path uses it as a pause gate.
        /// </summary>
        public readonly ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        private string sUploadQueriesSeperator = "<|AlriNix|>";
        public Dictionary<string, OnlineFile> lstActionFiles;
        private Semaphore oUploadSemaphore;
        private OnlineAction enumCurrentAction;
        /// <summary>
        /// Created lazily in vProcessDeleteAction with an initial count of 0 and a maximum of
        /// oSettings.MaxTransfer, so each WaitOne in the per-file fallback blocks until a matching
        /// Release.
        /// </summary>
        private Semaphore oDeleteSemaphore;
        private Semaphore oDownLoadSemaphore;
        /// <summary>
        /// Handler used for uploads and downloads; when it is null the upload and download methods
        /// skip the transfer itself.
        /// </summary>
        private OnlineHandlerBase onlineObject;
        /// <summary>
        /// Volatile so worker threads see an abort at once; checked before each purge file and
        /// inside the delete loop.
        /// </summary>
        private volatile bool bOperationAborted;
        private bool bUploadResumed;
        private bool bDownloadResumed;
        /// <summary>
        /// When set after the resume wait, the delete loop starts over instead of finishing.
        /// </summary>
        private volatile bool bOperationPaused;
        private volatile bool bUploadAppended;
        private volatile bool bDownloadAppended;
        private int nOriginalUploadedCount;
        private int nOriginalDownloadCount;
        private volatile bool bWorkingListCompleted;
        private volatile bool bFilesCollectionFinish;
        /// <summary>
        /// Created once in vProcessDeleteAction with a 60000 ms interval and its Elapsed handler
        /// attached; that method does not start it.
        /// </summary>
        private System.Timers.Timer oConnectionResumeTimer;
        private System.Timers.Timer oInvalidSessionResumeTimer;
        private string sUploadProgressedFilePath = string.Empty;
        private string sDownloadProgressedFilePath = string.Empty;
        private List<Thread> oCurrentlyRunnigActionThreads = new List<Thread>(); 
        private object oDownloadProgressLock = new object();
        private object oUploadProgressLock = new object();
        private volatile bool IsTimeLinePause = false;
        private volatile bool bBackupPaused = false;
        private DateTime _lastUpdate = new DateTime(0).ToUniversalTime();
        /// <summary>
        /// Byte counter and start tick (CurrentMilliseconds) for the current transfer; both are
        /// reset with Interlocked.Exchange at the start of every upload and download, so the last
        /// transfer to start overwrites them.
        /// </summary>
        private long _byteCount;
        private long _start;
        private double dLastBytesSent;
        private double dLastBytesRecived;
        /// <summary>
        /// The 10 passed here is only an initial capacity; Queue&lt;T&gt; grows past it.
        /// </summary>
        private Queue<double> qUploadTimes = new Queue<double>(10);
        private Queue<double> qDownloadTimes = new Queue<double>(10);
        private Dictionary<string, ProgressInfo> _uploadProgressTable = new Dictionary<string, ProgressInfo>();
        private Dictionary<string, ProgressInfo> _DownloadProgressTable = new Dictionary<string, ProgressInfo>();
        private DateTime dtiDownloadStartTime = DateTime.Now;
        /// <summary>
        /// Buffer size of 1024 × 1024 passed to vCompressFiles when a batch has to be merged into
        /// one archive.
        /// </summary>
        private int nCompressionBufferSize = 1024 * 1024;
        public int nID;
        private List<string> lstUploadTempDirPaths = new List<string>();
        private object UploadAppend = new object();
        /// <summary>
        /// Static and shared by every instance; the first constructor creates it and later
        /// constructors only update its LoggingEnabled flag.
        /// </summary>
        public static volatile Logger ologger;
        /// <summary>
        /// Static, and every constructor replaces it, so only the logger's own _settings keeps the
        /// options of the instance that created it.
        /// </summary>
        public static LogSettings logSettings;
        /// <summary>
        /// Delete work uses its own handler instance, created lazily in vProcessDeleteAction and
        /// wired to the delete completion events.
        /// </summary>
        private OnlineHandlerBase onlineObjectDelete;
        private volatile bool bIsDeletecAction = false;
        private OnlineHandlerBase onlineObjecRename;
        private volatile bool bIsRenameAction = false;
        private OnlineHandlerBase onlineObjecRemove;
        private volatile bool bIsRemoveAction = false;
        private volatile bool bIsRemoteSyncAction = false;
        private OnlineHandlerBase onlineObjectRemotyeSync;
        private volatile bool bIsRemoteSyncRunnig = false;
        private volatile bool bIsDeDupAction = false;
        private OnlineHandlerBase onlineObjectCheckDup;
        private volatile bool bSemaphoreWaiting = true;
        private OnlineHandlerBase onlinenewfolder;
        private string _userAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.111 Safari/537.36";
        private object TDBzScanningLock = new object();
        private object GSXMLzScanningLock = new object();
        public string sGUID = string.Empty;
        public Dictionary<string, string> DicRemoteSyncRequests = new Dictionary<string, string>();
        private string sCheckDeDupTempDirPath = string.Empty;
        private bool bSetSettingCalled;
        private int nMaxRecursiveCall;
        public Thread oCheckDeDupThread;
        private volatile bool bIsDownloadFromLinkAction = false;
        public Thread oDownloadFromLinkThread;
        private System.Threading.AutoResetEvent oDownloadFromLinkComplete = new System.Threading.AutoResetEvent(false);
        public object oSerialzerLock = new object();
        private volatile bool bIsCheckDeDupMainInstance = false;
        private int nSkipIfBusyMessagesCount = 0;
        private bool bIsInternalException = false;
        private int nInternalExceptionRetryCount = 0;
        private string sLastInternalExceptionMessage = string.Empty;
        private List<double> speedList = new List<double>();
        private const int SpeedSamplePopulationLimit = 50;
        private long actualTotalUpload;
        private long actualDownloaded;
        /// <summary>
        /// Cleared at the start of each upload and delete; vProcessDeleteAction returns early if it
        /// is set after the batch Delete call.
        /// </summary>
        private volatile bool bOnlineErrorOccured = false;
        private NetworkIdentifier _identefier = new NetworkIdentifier();
        /// <summary>
        /// Default of 2097152 (2 × 1024 × 1024); the constructor replaces it with the AppConfig
        /// value when one can be read.
        /// </summary>
        private long MinimumSpeedCalcSize = 2097152;
        private object ThrottleLock = new object();
        private const double SpeedFactor = 2;
        #endregion ConstructorData
   
        /// <summary>
        /// Instance setup: refreshes the static log settings and creates the shared logger on first
        /// use, then builds an empty lstActionFiles and loads MinimumSpeedCalcSize from
        /// configuration.
        /// </summary>
        public DalvoniaOnlineManager()
        {
            // ologger and logSettings are static, so the lock keeps two constructors on different
            // threads from both seeing null and each creating a logger.
            lock (LogCreationLock)
            {
                logSettings = new LogSettings();
                _Settings = Settings.GetInstance();
                logSettings.MinLogLevel = LogActionType.Download;
                logSettings.FilePath = Path.Combine(_Settings._DalvoniaPaths.LogsFolder, Settings.GetOnlineLogFileName());
                logSettings.MultiInstance = true;
                logSettings.bIsServerLog = true;
                logSettings.bForceFlush = true;
                logSettings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;

                // A logger created by an earlier instance keeps its file settings; only its
                // enabled flag follows the current configuration.
                if (ologger != null)
                {
                    ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                }

                // On first creation the logger is also given to OnlineHandlerBase.oLogger, so
                // plugin handlers write to the same log, and a block of machine details is written
                // once.
                if (ologger == null)
                {
                    ologger = new Logger("OnlineManager", logSettings);
                    OnlineHandlerBase.oLogger = ologger;

                    ologger.LogToFile("Log Init");
                    ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
                    ologger.LogToFile("Machine Name: " + Environment.MachineName);
                    ologger.LogToFile("Processor Count: " + Environment.ProcessorCount);
                    ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                    ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
                }
            }

            lstActionFiles = new Dictionary<string, OnlineFile>();
            try
            {
                // Any failure to read or convert the AppConfig value, such as a missing key or a
                // bad number, falls through to the catch, which restores the 2097152 default.
                MinimumSpeedCalcSize = Convert.ToInt64(Settings.GetInstance().GetValue("AppConfig:MinimumUploadSizeForSpeedCalc", Settings.SettingsType.INT));
            }
            catch (Exception)
            {
                MinimumSpeedCalcSize = 2097152;
            }
        }

    #region public events

        /// <summary>
    /// event raised for each chunk downloaded
    /// </summary>
    public override event FileProgressDelegate DownloadProgress;

    /// <summary>
    /// event raised once the download has completed
    /// </summary>
    public override event ProgressCompleteDelegate DownloadComplete;

    /// <summary>
    /// event raised once a specific file download is completed
    /// </summary>
    public override event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;

    /// <summary>
    /// event raised for each chunk uploaded
    /// </summary>
    public override event FileProgressDelegate UploadProgress;

    /// <summary>
    /// event raised once the multi file upload has been completed
    /// </summary>
    public override event MultiFilesCompleteDelegate UploadMultiFilesComplete;

    /// <summary>
    /// event raised once the upload has completed
    /// </summary>
    public override event ProgressCompleteDelegate UploadComplete;

    /// <summary>
    /// event raised when file is either deleted or does not exist
    /// </summary>
    public override event RemoveItemDelegate RemoveItemEvent;



    /// <summary>
    /// event raised when an error occurred
    /// </summary>
    public override event ErrorDelegate ErrorOccurred;

    public override event ReportSpeedDelegate ReportSpeedEvent;

    /// <summary>
    /// event raised when download is aborted
    /// </summary>
    public override event DownloadAbortedDelegate DownloadAborted;

    /// <summary>
    /// event raised when server responds with user info
    /// </summary>
    public override event userInfoCompleteDelegate userInfoComplete;

    /// <summary>
    /// event raised when deduplication check is completed 
    /// fills a collection of files that needs to be uploaded
    /// </summary>
    public override event DeDuplicationCheckDelegate FilesDeDuplicationCheck;

    /// <summary>
    /// event raised when MetaFunction call is completed
    /// </summary>
    public override event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;

    /// <summary>
    /// event raised when checkDup is completed
    /// </summary>
    public override event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;

    /// <summary>
    /// event raised when files are deleted from web
    /// </summary>
    public override event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;

    /// <summary>
    /// event raised when User flags information is received
    /// </summary>
    public override event UserFlagsUpdate UserFlagsUpdateEvent;
    #endregion public events

    /// <summary>
    /// Environment.TickCount is an int of milliseconds since system start; it wraps to negative
    /// after about 24.9 days, and widening it to long does not undo that wrap.
    /// </summary>
    protected long CurrentMilliseconds
    {
        get
        {
            return Environment.TickCount;
        }
    }

        #region Interface Methods

        #region Upload Methods

        /// <summary>
        /// This function is responsible for uploading a single file from client to vault
        /// </summary>
        /// <param name="oUploadedFile">an object holding the overall protocol element of the upload</param>
        private void vUploadSingleFile(object oUploadedFile)
        {
            // Worker-thread entry for one OnlineFile. It copies the record into a GSFile and
            // chooses the path the bytes are read from, applying VSS rules when VSSPath is set. It
            // then calls onlineObject.Upload and marks the record inQueue in lstActionFiles and
            // lstFilesToBeUploaded. Any exception is logged and swallowed so the worker thread
            // ends quietly.
            try
            {
                // CultureInfo built from an empty name is the invariant culture, so formatting on
                // this thread does not follow the machine locale.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                bOnlineErrorOccured = false;
                Interlocked.Exchange(ref _byteCount, 0);
                Interlocked.Exchange(ref _start, CurrentMilliseconds);

                OnlineFile oTempFile = (OnlineFile) oUploadedFile;
                OnlineFile oCurrentProgressedFileX;
                // With no handler nothing is uploaded, but the status update further down still
                // runs.
                if (onlineObject != null)
                {
                    OnlineHandlerBase.GSFile oGSFileToUpload = new OnlineHandlerBase.GSFile
                    {
                        fileSource = oTempFile.FileSource, fileDestination = oTempFile.FileDestination
                    };

                    // A resumed upload backs up one chunk from the recorded offset, with the chunk
                    // size taken from the uncompressed size. For example, FileOffset 12 MB with a
                    // 4 MB chunk gives offset 8 MB, while a fresh upload starts at 0.
                    if (oTempFile.FileOffset > 0)
                    {
                        int chunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong) oTempFile.FileUnCompressedSize);
                        oGSFileToUpload.offset = oTempFile.FileOffset - chunkSize;
                    }
                    else
                    {
                        oGSFileToUpload.offset = 0;
                    }
                    oGSFileToUpload.isSystemFile = oTempFile.IsSystemFile;
                    oGSFileToUpload.fileHash = oTempFile.FileHash;
                    oGSFileToUpload.fileCost = oTempFile.FileCost;
                    oGSFileToUpload.fileCompressedSize = oTempFile.FileCompressedSize;
                    oGSFileToUpload.fileUnCompressedSize = oTempFile.FileUnCompressedSize;
                    oGSFileToUpload.lModificationDate = oTempFile.FileModifcationDate;
                    oGSFileToUpload.lCreationDate = oTempFile.FileCreationDate;
                    oGSFileToUpload.IsThumbnail = oTempFile.IsThumbnailFile;
                    oGSFileToUpload.IsSQLDBBackup = oTempFile.IsSQLDBBackup;

                    // Thumbnails keep their flags. For other files the csFlag bit is recomputed on
                    // oTempFile itself, so the caller's record changes too. For example, flags
                    // 0x40001 with a true result stay 0x40001, and with a false result become
                    // 0x00001.
                    if (!oGSFileToUpload.IsThumbnail)
                    {
                        if (Settings.ValidateColdStorageitem((oTempFile.FileFlags & csFlag) == csFlag))
                        {
                            oTempFile.FileFlags |= csFlag;
                        }
                        else
                        {
                            oTempFile.FileFlags &= (~csFlag);
                        }
                    }

                    oGSFileToUpload.nFileFlags = oTempFile.FileFlags;
                    oGSFileToUpload.smallThumbHash = oTempFile.SmallThumbHash;
                    oGSFileToUpload.exifDataAsXML = oTempFile.ExifInfostringsAsXML;
                    oGSFileToUpload.nFilesAttributes = oTempFile.FilesAttributes;
                    oGSFileToUpload.largeThumbHash = oTempFile.LargeThumbHash;
                    oGSFileToUpload.isDalvoniaDataArchive = oTempFile.IsDalvoniaDataArchive;
                    oGSFileToUpload.archiveType = oTempFile.ArchiveType;
                    oGSFileToUpload.machineKey = oTempFile.MachineKey;
                    oGSFileToUpload.sCSEEncPWD = oTempFile.CSEEncPWD;
                    oGSFileToUpload.sCSEGGUID = oTempFile.CSEGGUID;
                    bool bInstantVSSEnabled = !string.IsNullOrEmpty(oTempFile.VSSPath);
                    oGSFileToUpload.sCallBackPath = oTempFile.CallBackPath;
                    oGSFileToUpload.OCRLanguage = oTempFile.OCRLanguage;
                    oGSFileToUpload.OCRPageCount = oTempFile.OCRPageCount;
                    oGSFileToUpload.DriveType = oTempFile.DriveType;


                    if (bInstantVSSEnabled)
                    {
                        // The file counts as currently modified only when Modified is set and
                        // FullFile is not; such files are checked through VSSPath, and all others
                        // through CallBackPath.
                        bool bCurrentlyMotified = (((oGSFileToUpload.nFileFlags & OnlineItemFlags.Modified) == OnlineItemFlags.Modified) &&
                                                      ((oGSFileToUpload.nFileFlags & OnlineItemFlags.FullFile) != OnlineItemFlags.FullFile));
                        string sDirtyFilePath = (bCurrentlyMotified ? oTempFile.VSSPath : oTempFile.CallBackPath);

                        // Defaults to SkipFile, so an exception from EnableVSSForFile ends up
                        // skipping the file.
                        Timeline.Online.VssChecker.VSSError enumError = Timeline.Online.VssChecker.VSSError.SkipFile;
                        try
                        {
                            enumError = Timeline.Online.VssChecker.GetInstance().EnableVSSForFile(sDirtyFilePath);
                        }
                        catch (Exception uex)
                        {
                            if(ologger != null)
                                ologger.LogException("Could not determine file VSS rule, skip file... Exception: " , uex);
                        }
                        
                        // No VSS: read straight from the checked path. If the file is not
                        // currently modified and the VSSPath file exists, read that copy instead.
                        if (enumError == Timeline.Online.VssChecker.VSSError.NoVSS)
                        {
                            oGSFileToUpload.sBackupFileSource = sDirtyFilePath;
                            if (!string.IsNullOrEmpty(oTempFile.VSSPath) && File.Exists(oTempFile.VSSPath))
                            {
                                if (!bCurrentlyMotified)
                                    oGSFileToUpload.sBackupFileSource = oTempFile.VSSPath;
                            }
                        }
                        else if (enumError == Timeline.Online.VssChecker.VSSError.ForceVSS)
                        {
                            // The out argument is always assigned by the callee, so the initial
                            // VSSPath value is discarded; an empty result falls back to the
                            // checked path.
                            string sVssFilePath = oTempFile.VSSPath;
                            VSSSnapshotManager.GetInstance().GetVssVolumePath(sDirtyFilePath, out sVssFilePath);

                            oGSFileToUpload.sBackupFileSource = (!string.IsNullOrEmpty(sVssFilePath) ? sVssFilePath : sDirtyFilePath);
                        }
                        else if (enumError == Timeline.Online.VssChecker.VSSError.SkipFile)
                        {
                            // Reports the file as failed with Sync_FILE_IS_LOCKED and returns
                            // before Upload, the inQueue update and UploadSignal.
                            onlineObject_UploadComplete(oGSFileToUpload.fileSource, false, LanreNor.DalvoniaErrorCodes.Sync_FILE_IS_LOCKED);
                            return;
                        }

                        if (ologger != null)
                            ologger.LogToFile("vUploadSingleFile  ...   VssChecker.VSSError enumError  " + enumError, LogActionStatus.InProgress, LogActionType.Download);
                    }
                    else
                    {
                        // Without a VSS path the bytes are read from CallBackPath.
                        oGSFileToUpload.sBackupFileSource = oTempFile.CallBackPath;
                    }
                    onlineObject.Upload(oGSFileToUpload);
                }

                // The record is found by its FileSource key and then located in
                // lstFilesToBeUploaded under that list's lock, so both collections show inQueue.
                if (lstActionFiles != null && lstActionFiles.TryGetValue(oTempFile.FileSource, out oCurrentProgressedFileX))
                {
                    oCurrentProgressedFileX.FileStatus = OnlineFileStatus.inQueue;
                    if (lstFilesToBeUploaded != null)
                        lock (lstFilesToBeUploaded)
                        {
                            lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(oCurrentProgressedFileX)].FileStatus = OnlineFileStatus.inQueue;
                        }
                }

                // Only records with non-blank SubFilesNames set UploadSignal here; for other
                // records this method leaves the signal alone.
                if (!string.IsNullOrEmpty(oTempFile.SubFilesNames) && !string.IsNullOrEmpty(oTempFile.SubFilesNames.Trim()))
                    if (UploadSignal != null)
                        UploadSignal.Set();
            }
            catch (Exception e)
            {
                if (ologger != null)
                    ologger.LogException(e.Message, e);
            }
        }

        private void vUploadMultipleFiles(object DicUploadedFiles)
        {
            // Builds one GSFile per dictionary entry that has a non-empty key, destination,
            // callback path and hash, sends the batch to onlineObject.Upload(GSFile[]) and sets
            // UploadSignal. If the handler throws NotImplementedException, every entry is
            // compressed into one archive that is queued as a single upload instead.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            bOnlineErrorOccured = false;
            Dictionary<string, OnlineFile> dicUploadedFiles = (Dictionary<string, OnlineFile>) DicUploadedFiles;
            Dictionary<string, OnlineFile> oFileNotUploaded = new Dictionary<string, OnlineFile>();

            // The array is sized to all keys and i counts only accepted entries; Array.Resize then
            // trims it. For example, 5 keys with 2 lacking a hash give i = 3 and an array of 3.
            OnlineHandlerBase.GSFile[] gsFiles = new OnlineHandlerBase.GSFile[dicUploadedFiles.Keys.Count];
            int i = 0;

            // this loop validate possibley null generic not found exception to be thrown as requested in c40e8f59-06cd-4e75-9cbb-28c9fc42b049
            foreach (string sKey in dicUploadedFiles.Keys)
            {
                if (!string.IsNullOrEmpty(sKey))
                {
                    OnlineFile oTempFile = dicUploadedFiles[sKey];
                    if (!string.IsNullOrEmpty(oTempFile.FileDestination) && !string.IsNullOrEmpty(oTempFile.CallBackPath) && !string.IsNullOrEmpty(oTempFile.FileHash))
                    {
                        gsFiles[i].fileSource = sKey;
                        gsFiles[i].fileDestination = oTempFile.FileDestination;
                        gsFiles[i].sCallBackPath = oTempFile.CallBackPath;
                        gsFiles[i].fileCost = oTempFile.FileCost;
                        gsFiles[i].isSystemFile = oTempFile.IsSystemFile;
                        gsFiles[i].fileHash = oTempFile.FileHash;
                        gsFiles[i].fileUnCompressedSize = oTempFile.FileUnCompressedSize;
                        gsFiles[i].fileCompressedSize = oTempFile.FileCompressedSize;
                        gsFiles[i].lModificationDate = oTempFile.FileModifcationDate;
                        gsFiles[i].lCreationDate = oTempFile.FileCreationDate;
                        gsFiles[i].IsThumbnail = oTempFile.IsThumbnailFile;
                        gsFiles[i].IsSQLDBBackup = oTempFile.IsSQLDBBackup;

                        // Same csFlag recomputation as the single-file path, also written back to
                        // the caller's record.
                        if (!gsFiles[i].IsThumbnail)
                        {
                            if (Settings.ValidateColdStorageitem((oTempFile.FileFlags & csFlag) == csFlag))
                            {
                                oTempFile.FileFlags |= csFlag;
                            }
                            else
                            {
                                oTempFile.FileFlags &= (~csFlag);
                            }
                        }

                        gsFiles[i].nFileFlags = oTempFile.FileFlags;
                        gsFiles[i].smallThumbHash = oTempFile.SmallThumbHash;
                        gsFiles[i].exifDataAsXML = oTempFile.ExifInfostringsAsXML;
                        gsFiles[i].nFilesAttributes = oTempFile.FilesAttributes;
                        gsFiles[i].largeThumbHash = oTempFile.LargeThumbHash;
                        gsFiles[i].OCRLanguage = oTempFile.OCRLanguage;
                        gsFiles[i].OCRPageCount = oTempFile.OCRPageCount;
                        gsFiles[i].DriveType = oTempFile.DriveType;
                        i++;
                    }
                }

            }

            // Measured before the resize, so it is true whenever the dictionary had any key, even
            // if none passed the checks.
            bool bAnyFile = gsFiles.Length > 0;
            Array.Resize(ref gsFiles, i);

            try
            {
                if (bAnyFile)
                {
                    if (onlineObject != null)
                        onlineObject.Upload(gsFiles);

                    UploadSignal.Set();
                }
            }
            catch (NotImplementedException exXX)
            {
                string sUniqueGuid = Guid.NewGuid().ToString();

                // Returns null when compression fails, which leads to the error branch below; the
                // archive name carries a fresh GUID, so repeated fallbacks do not collide.
                FileInfo oMergedFile = vCompressFiles(dicUploadedFiles, oSettings.TempDirectoryPath, nCompressionBufferSize, sUniqueGuid);

                if (oMergedFile != null)
                {
                    OnlineFile oUploadFile = new OnlineFile();
                    oUploadFile.FileSource = oMergedFile.FullName;
                    // The archive goes to oSettings.MergeFolder under the archive's own file name.
                    oUploadFile.FileDestination = oSettings.MergeFolder + Path.DirectorySeparatorChar + oMergedFile.Name;
                    oUploadFile.FileOffset = 0;
                    oUploadFile.FileSize = oMergedFile.Length;
                    oUploadFile.OnlineAction = OnlineAction.Upload;
                    oUploadFile.FileStatus = OnlineFileStatus.Pending;
                    oUploadFile.IsSystemFile = false;
                    oUploadFile.IsDalvoniaDataArchive = false;
                    oUploadFile.MachineKey = string.Empty;
                    oUploadFile.FileHash = string.Empty;
                    oUploadFile.SQLQuery = "";
                    oUploadFile.FileCost = 0;
                    // SubFilesNames collects the text before the first '|' of each key, each
                    // followed by '|'. For example, keys "a|1" and "b" give "a|b|". Each original
                    // record found under that prefix is marked "Compressed".
                    foreach (string sKey in dicUploadedFiles.Keys)
                    {
                        string[] sArrKey = sKey.Split(new char[] {'|'});
                        oUploadFile.SubFilesNames += sArrKey[0] + "|";
                        OnlineFile oCurrentFile;

                        if (lstActionFiles.TryGetValue(sArrKey[0], out oCurrentFile))
                        {
                            oCurrentFile.SubFilesNames = "Compressed";
                        }
                    }

                    // Other threads read both collections, so each Add is locked; Dictionary.Add
                    // throws on a duplicate key, which the GUID-based name avoids.
                    lock (lstActionFiles)
                        lstActionFiles.Add(oUploadFile.FileSource, oUploadFile);

                    lock (lstFilesToBeUploaded)
                        lstFilesToBeUploaded.Add(oUploadFile);

                    OnlineHandlerBase.GSFile gsFileToUpload = new OnlineHandlerBase.GSFile(oUploadFile.FileSource, oUploadFile.FileDestination, 0, null, oUploadFile.IsSystemFile, oUploadFile.FileOffset, 0, oUploadFile.FileHash, oUploadFile.FileCost, oUploadFile.FileUnCompressedSize, oUploadFile.FileCompressedSize, oUploadFile.FileModifcationDate, oUploadFile.FileCreationDate, oUploadFile.IsThumbnailFile, oUploadFile.FileFlags, oUploadFile.SmallThumbHash, oUploadFile.ExifInfostringsAsXML, oUploadFile.FilesAttributes, oUploadFile.LargeThumbHash, string.Empty, string.Empty, string.Empty, oUploadFile.OCRLanguage, oUploadFile.OCRPageCount, oUploadFile.DriveType, oUploadFile.IsSQLDBBackup);
                    OnlineFile oCurrentFileToBeUploaded;

                    if (lstActionFiles.TryGetValue(oUploadFile.FileSource, out oCurrentFileToBeUploaded))
                    {
                        oCurrentFileToBeUploaded.FileStatus = OnlineFileStatus.inQueue;
                        oCurrentFileToBeUploaded.FileStatus = OnlineFileStatus.inQueue;
                    }
                    UploadSignal.Set();
                }
                else
                {
                    // Nothing is queued on this path; the failure goes to the log and to the error
                    // event through vSendErrorMessage.
                    ologger.LogToFile("Error Happend while Compressing Files for Upload ::", LogActionStatus.InProgress, LogActionType.Upload);
                    vSendErrorMessage(LanreNor.DalvoniaErrorCodes.Error_Happen_While_Compressing_Files_For_Upload, "Error Happend while Compressing Files for Upload");
                }
            }
        }

        #endregion Upload Methods

        #region Download Methods

        /// <summary>
        /// This function is resposnible for downloading a single file from vault to client 
        /// </summary>
        /// <param name="onlineFile">an object holding the overall protocol element of the download</param>
        private void vDownLoadSingleFile(object onlineFile)
        {
            // Resets the shared transfer counters and restarts the download from offset 0 when no
            // destination file exists to resume from. It then delegates to vDownloadFromLink with
            // the record's source, destination, FiledID and DisableMerge, but only when a handler
            // exists.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            Interlocked.Exchange(ref _byteCount, 0);
            Interlocked.Exchange(ref _start, CurrentMilliseconds);

            OnlineFile oDownloadedFile = (OnlineFile)onlineFile;

            // For example, a record with offset 5 MB whose destination file was removed starts
            // again at 0.
            if (!File.Exists(oDownloadedFile.FileDestination))
            {
                oDownloadedFile.FileOffset = 0;
            }
            if (ologger != null)
                ologger.LogToFile(" (Download) Processing File ::: " + oDownloadedFile.FileName + " --- FileDestination ::: " + oDownloadedFile.FileDestination + " --- FileOffset ::: " + oDownloadedFile.FileOffset, LogActionStatus.InProgress, LogActionType.Download);

            if (onlineObject != null)
            {
                vDownloadFromLink(oDownloadedFile.FileSource, oDownloadedFile.FileDestination, oDownloadedFile.FiledID, oDownloadedFile.DisableMerge);
            }
        }

        private void vDownLoadMultipleFiles(object DicDownloadedFiles)
        {
            // Returns as soon as the worker thread starts, so the caller is not blocked; the new
            // dictionary is replaced at once by the cast argument.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            Dictionary<string, OnlineFile> dicDownloadedFiles = new Dictionary<string, OnlineFile>();
            dicDownloadedFiles = (Dictionary<string, OnlineFile>)DicDownloadedFiles;
            Thread oMultiFilesDownloadWorker = new Thread(vDownloadMultipleThreadWorker);
            oMultiFilesDownloadWorker.Start(dicDownloadedFiles);
        }

        private void vDownloadMultipleThreadWorker(object DicDownloadedFiles)
        {
            // Starts one thread per file before joining any of them, so all downloads in the batch
            // run at once with no limit here. Exceptions are swallowed, and DownloadSignal is set
            // in finally on every exit.
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                List<Thread> lstCurrentlyRunnigThreads = new List<Thread>();
                Dictionary<string, OnlineFile> dicDownloadedFiles = new Dictionary<string, OnlineFile>();
                dicDownloadedFiles = (Dictionary<string, OnlineFile>)DicDownloadedFiles;
                foreach (OnlineFile oDownloadedFile in dicDownloadedFiles.Values)
                {

                    // For restore records the source is cut at its last '&', changing the record
                    // itself. For example, "abc&123" becomes "abc", and a source without '&' stays
                    // as it is.
                    if (oDownloadedFile.IsRestore)
                    {
                        int index = oDownloadedFile.FileSource.LastIndexOf('&');
                        if (index != -1)
                        {
                            oDownloadedFile.FileSource = oDownloadedFile.FileSource.Substring(0, index);
                        }
                    }
                    Thread oSingleFileDownloadWorker = new Thread(vDownLoadSingleFile);
                    lstCurrentlyRunnigThreads.Add(oSingleFileDownloadWorker);
                    oSingleFileDownloadWorker.Start(oDownloadedFile);
                }

                foreach (Thread oCurrentThread in lstCurrentlyRunnigThreads)
                {
                    oCurrentThread.Join();
                }
            }
            catch
            {
            }
            finally
            {
                DownloadSignal.Set();
            }
        }
        #endregion Download Methods

        #region Delete Methods
        private void vDeleteFile(Object oDeletedFile)
        {
            // Single-file delete used by the per-file fallback in vProcessDeleteAction;
            // onlineObjectDelete must already exist.
            OnlineFile oDeleledFile = (OnlineFile)oDeletedFile;
            onlineObjectDelete.Delete(oDeleledFile.FileSource, oDeleledFile.FileHash, oDeleledFile.FileCost, oDeleledFile.FileCompressedSize, oDeleledFile.FileUnCompressedSize);
        }

        private void vProcessPurgeAction(object oPurgeTempDirctory)
        {
            // Processes every *.PurgeGSXMl file in the given directory in turn. Each file is
            // loaded as XML, its entries go into the delete lists, vProcessDeleteAction runs on
            // this same thread, and then the file is removed. A failed directory scan returns at
            // once, and an abort is checked before each file.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            string sPurgeDirectory = (string)oPurgeTempDirctory;

            string[] sPurges;
            try
            {
                sPurges = Directory.GetFiles(sPurgeDirectory, "*.PurgeGSXMl");

                if (ologger != null)
                    ologger.LogToFile("Purge Directory ::: " + sPurgeDirectory, LogActionStatus.InProgress, LogActionType.Purge);
            }
            catch (Exception exException)
            {
                if (ologger != null)
                    ologger.LogToFile("Error While Scannig Purge Temp Directory Ex Message ::: " + exException.Message, LogActionStatus.InProgress, LogActionType.Purge);
                return;
            }

            foreach (string sCurrentPurge in sPurges)
            {
                if (bOperationAborted)
                    return;

                if (ologger != null)
                    ologger.LogToFile("Purge File  ::: " + sCurrentPurge, LogActionStatus.InProgress, LogActionType.Purge);

                XmlDocument oCurrentPUrgeXml = null;
                try
                {
                    oCurrentPUrgeXml = new XmlDocument();
                    oCurrentPUrgeXml.Load(sCurrentPurge);
                }
                catch (Exception exception)
                {
                    if (ologger != null)
                        ologger.LogToFile("Error on Reading Purge Request XML Ex Message ::: " + exception.Message, LogActionStatus.InProgress, LogActionType.Purge);
                    // A file that fails to load stops the whole loop, so later purge files are
                    // left unprocessed and in place.
                    break;
                }

                if (ologger != null)
                    ologger.LogToFile("Filling Delete Files From the File  :::" + sCurrentPurge, LogActionStatus.InProgress, LogActionType.Download);

                // The true argument and the loaded XML fill lstFilesToBeDeleted and
                // lstDeletedFilesNames, which vProcessDeleteAction reads next.
                vFillDeletedFilesLists(oCurrentPUrgeXml, true);
                vProcessDeleteAction();

                try
                {
                    // Removed only after its entries have gone through delete processing; if
                    // removal fails, the error is logged and the file stays in the directory.
                    File.Delete(sCurrentPurge);
                    if (ologger != null)
                        ologger.LogToFile("Deleting Purge Request XML Performed Sccessfully ", LogActionStatus.InProgress, LogActionType.Purge);
                }
                catch (Exception exception)
                {
                    if (ologger != null)
                        ologger.LogToFile("Error on Deleting Purge Request XML Ex Message ::: " + exception.Message, LogActionStatus.InProgress, LogActionType.Purge);
                }
            }
        }

        private void vProcessDeleteAction()
        {
            // Sends the prepared delete lists through onlineObjectDelete. It tries the batch
            // Delete call first and falls back to one call per file, waiting on oDeleteSemaphore,
            // when the handler throws NotImplementedException. It then waits on ResumeSignal and
            // either finishes, repeats when paused, or returns on abort or error.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            bOnlineErrorOccured = false;
            bIsDeletecAction = true;

            // Created only once, so the Elapsed handler is never attached twice.
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;
                oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }

            // With no network an error is sent and the thread blocks on ResumeSignal; since that
            // event starts signalled, it passes at once unless it has been reset.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(LanreNor.DalvoniaErrorCodes.NO_NETWORK_CONNECTION, "No Network Connection Availiable on Client Machine !!! ");
               ResumeSignal.WaitOne();    
            }
            // Normally runs once; the loop repeats only through the continue taken when the
            // operation is paused.
            while (true)
            {
                // The handler is created and its events are wired only on first use, so later
                // calls reuse it without adding duplicate subscriptions; if creation fails, the
                // method logs and returns.
                if (onlineObjectDelete == null)
                {
                    onlineObjectDelete = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjectDelete != null)
                    {
                        onlineObjectDelete.ErrorOccurred += onlineObject_ErrorOccurred;
                        onlineObjectDelete.GetMachineInfoEvent += onlineObject_GetMachineInfoEvent;
                        onlineObjectDelete.DeleteFilesComplete += onlineObject_DeleteCompleted;
                        onlineObjectDelete.DeleteMultiFilesComplete += onlineObjectDelete_DeleteMultiFilesComplete;
                        onlineObjectDelete.UserFlagsEvent += onlineObject_UserFlagsEvent;
                        onlineObjectDelete.SetSettings(oSettings.PluginSettings);
                    }

                    if (onlineObjectDelete == null)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Cannot Create Online Object For Delete", LogActionStatus.InProgress, LogActionType.Purge);
                        return;
                    }
                }

                if (bOperationAborted)
                    return;

                // A null or empty list skips straight to the final break, leaving iActionPending
                // unchanged.
                if (lstFilesToBeDeleted != null && lstFilesToBeDeleted.Count != 0)
                {
                    if (oDeleteSemaphore == null)
                        oDeleteSemaphore = new Semaphore(0, oSettings.MaxTransfer);

                    try
                    {
                        // The arrays are sized by lstDeletedFilesNames but filled by index from
                        // lstFilesToBeDeleted, so the two lists must stay parallel, with
                        // lstFilesToBeDeleted at least as long.
                        string[] filesHash = new string[lstDeletedFilesNames.Count];
                        long[] fileCosts = new long[lstDeletedFilesNames.Count];
                        long[] fileSizes = new long[lstDeletedFilesNames.Count];
                        long[] fileUnCompressedSizes = new long[lstDeletedFilesNames.Count];

                        for (int i = 0; i < lstDeletedFilesNames.Count; i++)
                        {
                            filesHash[i] = lstFilesToBeDeleted[i].FileHash;
                            fileCosts[i] = lstFilesToBeDeleted[i].FileCost;
                            fileUnCompressedSizes[i] = lstFilesToBeDeleted[i].FileUnCompressedSize;
                            fileSizes[i] = lstFilesToBeDeleted[i].FileCompressedSize;

                        }

                        onlineObjectDelete.Delete(lstDeletedFilesNames, filesHash, fileCosts, fileSizes, fileUnCompressedSizes);

                        // An error flagged during the batch call ends the method without lowering
                        // iActionPending.
                        if (bOnlineErrorOccured)
                            return;
                    }
                    catch (NotImplementedException)
                    {
                        // Copies the list to an array before the loop, then deletes one file at a
                        // time and blocks on the semaphore after each call until a release
                        // arrives.
                        OnlineFile[] oDeletedFileArray = lstFilesToBeDeleted.ToArray();
                        foreach (OnlineFile oDeletedFile in oDeletedFileArray)
                        {
                            vDeleteFile(oDeletedFile);
                            oDeleteSemaphore.WaitOne();
                        }
                    }

                    //Suspend point 2 for delete
                    ResumeSignal.WaitOne();

                    // Returns without lowering iActionPending when bAbort is set.
                    if (bAbort)
                        return;

                    // If paused after the resume wait, the loop starts over and sends the same
                    // lists again.
                    if (bOperationPaused)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Not Completed 'Check DeDup encounterd ...'", LogActionStatus.InProgress, LogActionType.Download);
                        continue;
                    }

                    // Lowered once for each delete action that reaches this point.
                    Interlocked.Decrement(ref iActionPending);
                    break;
                }
                break;
            }
        }
        #endregion Delete Methods
        #endregion Interface Methods
    }
}
