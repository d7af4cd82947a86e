/*
 * Defines what a caller passes when logging: a status word, a severity level and a four-letter
 * level tag. It also defines the settings object that Logger reads and partly rewrites. Only
 * LogActionType controls filtering. Logger compares it numerically with MinLogLevel, so its five
 * base members must keep the order Debug < Info < Warning < Error < Exception. The aliases in both
 * enums add no new numbers; each only maps another spelling onto an existing value.
 */
namespace JalteTra
{
    /// <summary>
    /// Begin, End and None take 0, 1 and 2 implicitly, and every later meaning has an explicit
    /// number, so adding or moving aliases never shifts it. Since aliases share a value, formatting
    /// a value yields only one of its names, and which one is not guaranteed. Compare values, not
    /// names.
    /// </summary>
    public enum LogActionStatus
    {
        Begin,
        End,
        None,
        // names the callers use for the members above
        Start = Begin,
        Started = Begin,
        Starting = Begin,
        BEGIN_METHOD = Begin,
        END_METHOD = End,
        LAS_NONE = None,
        // further states the callers log: one value a meaning
        Success = 3,
        Successful = Success,
        Seccuss = Success,
        ACTION_SUCCESS = Success,
        LAS_SUCCESS = Success,
        OK = Success,
        srtOK = Success,
        Completed = 4,
        Complete = Completed,
        Error = 5,
        ERROR = Error,
        LAS_ERROR = Error,
        StatusError = Error,
        LAS_INTERNAL = Error,
        Fail = 6,
        FAIL = Fail,
        Failed = Fail,
        Failure = Fail,
        FAILURE = Fail,
        _FAILURE = Fail,
        LAS_Failure = Fail,
        ACTION_FAIL = Fail,
        STATUS_FAIL = Fail,
        clsFailed = Fail,
        eFailed = Fail,
        Unsuccess = Fail,
        /// <summary>
        /// FatalError is a status of its own here (7), unlike LogActionType.FatalError, which is an
        /// alias of Exception.
        /// </summary>
        FatalError = 7,
        Info = 8,
        Inform = Info,
        Information = Info,
        Message = Info,
        Notice = Info,
        eActionStatus_Message = Info,
        Debug = 9,
        DebugInfo = Debug,
        Warning = 10,
        eActionStatus_Warning = Warning,
        Normal = 11,
        NORMAL = Normal,
        OTHER = 12,
        Unknown = 13,
        InProgress = 14,
        Retry = 15,
        Try = 16,
        Update = 17,
        Request = 18,
        ACTION_SKIPPED = 19,
        srtIN = 20,
        srtOUT = 21,
        srtOPengineEvent = 22,
        PARTIAL = 23
    }

    /// <summary>
    /// Base values run from Debug 0 to Exception 4. Logger drops an entry when MinLogLevel &gt; its
    /// type, so with MinLogLevel Warning (2), Debug (0) and Info (1) are dropped and Error (3) is
    /// kept.
    /// </summary>
    public enum LogActionType
    {
        Debug = 0,
        Info,
        Warning,
        Error,
        Exception,
        // names the callers use: a name of a level (or of a failure) sits at that level; a name of a
        // subject (File, Backup, ...) names no level and sits at Info, the level of LogToFile(string)
        Debugging = Debug,
        _DEBUG = Debug,
        clsLogDebugMessages = Debug,
        Trace = Debug,
        Verbose = Debug,
        INFORMATION = Info,
        Information = Info,
        Informational = Info,
        InformationClose = Info,
        ENUM_INFORMATION_LOG = Info,
        clsLogInformational = Info,
        Normal = Info,
        eNormal = Info,
        General = Info,
        Other = Info,
        OTHER = Info,
        TYPE_NONE = Info,
        LAS_None = Info,
        LAT_NOERROR = Info,
        ACTION_SLOW_INFO = Info,
        ACTION_TimeOut = Info,
        ARCHIVE = Info,
        AccountActions = Info,
        ActionEnd = Info,
        ActionRun = Info,
        Aggregate = Info,
        Application = Info,
        ApplicationLoggingStarted = Info,
        Backup = Info,
        BackupAction = Info,
        BackupData = Info,
        BackupManager = Info,
        CommandMessage = Info,
        Copy = Info,
        Create = Info,
        Cryptography = Info,
        Dal = Info,
        Data = Info,
        DataDomain = Info,
        Download = Info,
        Editing = Info,
        Enqueue = Info,
        Execute = Info,
        FILE = Info,
        File = Info,
        FileAccess = Info,
        FileDeleted = Info,
        FileDontExist = Info,
        FileGeneral = Info,
        FileIO = Info,
        FileLog = Info,
        FileOpened = Info,
        FileStart = Info,
        FileWriting = Info,
        Folder = Info,
        Full = Info,
        HName = Info,
        Invalid = Info,
        LAS_NetworkChange = Info,
        LoadingData = Info,
        Log = Info,
        Logic = Info,
        Mask = Info,
        Method = Info,
        MethodCall = Info,
        MethodStart = Info,
        Misc = Info,
        ONLINE_OPERATION = Info,
        ON_DATA = Info,
        Online = Info,
        OnlineManager = Info,
        OperationFinished = Info,
        OperationMessage = Info,
        Optimization = Info,
        OverwriteFile = Info,
        PluginCommandResponse = Info,
        Process = Info,
        Processing = Info,
        Purge = Info,
        Read = Info,
        ReadFile = Info,
        Restore = Info,
        RestoreData = Info,
        ScanFilesAction = Info,
        SecurityRelated = Info,
        Snapshot = Info,
        Start = Info,
        System = Info,
        SystemFunctions = Info,
        TYPE_WRITE = Info,
        TypeProcessing = Info,
        Upload = Info,
        Uploading = Info,
        WriteToFile = Info,
        WriteFile = Info,
        SaveFile = Info,
        eActionType_Backup = Info,
        eActionType_File = Info,
        sltMethod = Info,
        sltNetworking = Info,
        wSync = Info,
        wSyncDereference = Info,
        ENUM_WARNING_LOG = Warning,
        sltWarning = Warning,
        ERROR = Error,
        LAT_ERROR = Error,
        eError = Error,
        sltError = Error,
        FileError = Error,
        FileCorrupted = Error,
        OperationFailure = Error,
        UploadFailed = Error,
        ONLINE_EXCEPTION = Exception,
        LAS_ExceptionOccurred = Exception,
        STACK_TRACE = Exception,
        Critical = Exception,
        clsLogCriticalErrors = Exception,
        FatalError = Exception
    }

    /// <summary>
    /// The members line up by value with the five base levels of LogActionType (DBUG 0 through EXCP
    /// 4), so a cast between the two enums keeps the level.
    /// </summary>
    public enum LogActionShortName
    {
        DBUG,
        INFO,
        WARN,
        ERRR,
        EXCP
    }

    /// <summary>
    /// Logger keeps a reference to the instance it is given and writes LoggingEnabled and
    /// LoggingEnabledForced into it. Several loggers sharing one object therefore see each other's
    /// changes.
    /// </summary>
    public class LogSettings
    {
        public bool LoggingEnabled = false;
        /// <summary>
        /// Set by Logger's constructor from the marker-file check; while true, LogToFile writes
        /// even when LoggingEnabled is false.
        /// </summary>
        public bool LoggingEnabledForced = false;
        /// <summary>
        /// The parameterless constructor leaves this at 0, which is Debug, the level that lets
        /// everything through.
        /// </summary>
        public LogActionType MinLogLevel;
        /// <summary>
        /// Null or empty makes Logger's constructor return before any file appender is created.
        /// </summary>
        public string FilePath = null;
        public bool MultiInstance;
        public string BrandName { get; set; }
        public bool bForceFlush = false;
        public bool bIsServerLog = false;

        /// <summary>
        /// Leaves BrandName null and every flag false; only the other constructor sets BrandName.
        /// </summary>
        public LogSettings() { }

        public LogSettings(bool _LoggingEnabled, LogActionType _MinLogLevel, string _FilePath, bool _MultiInstance, bool _ForceFlush = false, bool _IsServerLog = false)
        {
            LoggingEnabled = _LoggingEnabled;
            MinLogLevel = _MinLogLevel;
            FilePath = _FilePath;
            MultiInstance = _MultiInstance;
            bForceFlush = _ForceFlush;
            bIsServerLog = _IsServerLog;
            // No parameter supplies the brand, so every instance built here gets this same value.
            BrandName = "Dalvonia";
        }
    }
}
