namespace JalteTra
{
    public enum LogActionStatus
    {
        Begin,
        End,
        None
    }

    public enum LogActionType
    {
        Debug = 0,
        Info,
        Warning,
        Error,
        Exception
    }

    public enum LogActionShortName
    {
        DBUG,
        INFO,
        WARN,
        ERRR,
        EXCP
    }

    public class LogSettings
    {
        public bool LoggingEnabled = false;
        public bool LoggingEnabledForced = false;
        public LogActionType MinLogLevel;
        public string FilePath = null;
        public bool MultiInstance;
        public string BrandName { get; set; }
        public bool bForceFlush = false;
        public bool bIsServerLog = false;

        public LogSettings() { }

        public LogSettings(bool _LoggingEnabled, LogActionType _MinLogLevel, string _FilePath, bool _MultiInstance, bool _ForceFlush = false, bool _IsServerLog = false)
        {
            LoggingEnabled = _LoggingEnabled;
            MinLogLevel = _MinLogLevel;
            FilePath = _FilePath;
            MultiInstance = _MultiInstance;
            bForceFlush = _ForceFlush;
            bIsServerLog = _IsServerLog;
            BrandName = "Dalvonia";
        }
    }
}
