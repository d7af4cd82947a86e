using System;
using System.IO;
using JalteTra;

namespace Dalvonia
{
    /// <summary>
    /// The session manager's log: InitLog opens the named file in the logs folder (again after an
    /// impersonation, so the file is the impersonated user's); the entries go to a JalteTra Logger.
    /// </summary>
    public static class SessionLogger
    {
        private static Logger _logger;

        public static void InitLog(string logName)
        {
            Settings settings = Settings.GetInstance();
            _logger = new Logger("SessionManager", new LogSettings(settings._Configurations.EnableLog, LogActionType.Info,
                Path.Combine(settings._DalvoniaPaths.LogsFolder, logName), true));
        }

        public static void LogString(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }

        public static void LogError(string message)
        {
            if (_logger != null)
                _logger.LogError(message);
        }

        public static void LogException(string message, Exception ex)
        {
            if (_logger == null)
                return;
            if (ex == null)
                _logger.LogException(message);
            else
                _logger.LogException(message, ex);
        }
    }
}
