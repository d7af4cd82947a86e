/*
 * Writes the client communicator's log through one shared Logger. The Logger is created on the
 * first GetInstance call and writes to Logs/ClientComm.txt under the application base directory,
 * using the OverwriteFile action. Every entry is prefixed with the current process name before it
 * goes to the logger's info, error or exception output.
 */
namespace ClientCommunicator
{
    using System;
    using System.Diagnostics;
    using System.IO;

    using JalteTra;

    public class ClientCommLog
    {
        /// <summary>
        /// Built once under _syncLock, so every caller afterwards writes to the same log file.
        /// </summary>
        private static ClientCommLog _instance = null;
        private static readonly object _syncLock = new object();

        private Logger _commLogger;

        private ClientCommLog()
        {
            var logPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), "ClientComm.txt");
            var logSettings = new LogSettings(true, LogActionType.OverwriteFile, logPath, true, true, true);
            this._commLogger = new Logger("ClientComm", logSettings);
        }

        public static ClientCommLog GetInstance()
        {
            // The lock is taken on every call, not only the first, so two threads cannot both see
            // null and build two loggers over one file.
            lock (_syncLock)
            {
                if (_instance == null)
                {
                    _instance = new ClientCommLog();
                }

                return _instance;
            }
        }

        public void LogInfo(string message)
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var msg = string.Format("ClientName: {0}\n Log: {1}", processName, message);
            this._commLogger.LogToFile(msg);
        }

        public void LogError(string message)
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var msg = string.Format("ClientName: {0}\n Log: {1}", processName, message);
            this._commLogger.LogError(msg);
        }

        public void LogException(string message, System.Exception ex)
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var msg = string.Format("ClientName: {0}\n Log: {1}", processName, message);
            // A null exception falls back to the message-only overload.
            if (ex != null)
                this._commLogger.LogException(msg, ex);
            else
                this._commLogger.LogException(msg);
        }
    }
}
