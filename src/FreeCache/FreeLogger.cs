/*
 * Routes log messages to one shared JalteTra logger that writes to a file in a Logs folder beside
 * the running assembly. One of the InitLog overloads must run first. Until then _logger stays null
 * and every logging method silently does nothing. Each later InitLog call replaces the logger.
 */
using System;

namespace FreeCache
{
    public static class FreeLogger
    {
        private static JalteTra.Logger _logger = null;

        public static void InitLog()
        {
            string dirLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string LogPath = System.IO.Path.Combine(dirLocation, "Logs");
            LogPath = System.IO.Path.Combine(LogPath, "FreeCacheLog.txt");
            JalteTra.LogSettings logSettings = new JalteTra.LogSettings(true, JalteTra.LogActionType.WriteToFile, LogPath, true, true, true);
            _logger = new JalteTra.Logger("FC", logSettings);
        }

        /// <summary>
        /// Same as the parameterless overload except that the caller supplies the file name, e.g.
        /// "run.txt" gives &lt;assembly folder&gt;\Logs\run.txt.
        /// </summary>
        public static void InitLog(string fileName)
        {
            string dirLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string LogPath = System.IO.Path.Combine(dirLocation, "Logs");
            LogPath = System.IO.Path.Combine(LogPath, fileName);
            JalteTra.LogSettings logSettings = new JalteTra.LogSettings(true, JalteTra.LogActionType.WriteToFile, LogPath, true, true, true);
            _logger = new JalteTra.Logger("FC", logSettings);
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

        public static void LogException(string message, Exception ex = null)
        {
            if (_logger != null)
            {
                // A null exception goes to the message-only overload instead of being passed
                // through.
                if (ex != null)
                    _logger.LogException(message, ex);
                else
                    _logger.LogException(message);
            }
        }

    }
}
