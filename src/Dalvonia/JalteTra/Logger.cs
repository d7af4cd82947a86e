/*
 * Wraps a log4net logger so that each component writes formatted, password-masked lines to a
 * rolling file. The constructor reads the shared LogSettings, may force logging on when a marker
 * file exists, and attaches a size-rolling appender whose threshold follows MinLogLevel. Every
 * public logging method ends in the three-argument LogToFile. That method checks initialization,
 * the enabled flags and the level, prefixes the line with the caller found by __Function, masks
 * password elements and passes the line to log4net at the matching level. Dispose writes a closing
 * entry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Text.RegularExpressions;

namespace JalteTra
{
    public class Logger : IDisposable
    {
        private bool _disposed = false;
        public LogSettings _settings = null;
        private ILog log = null;
        /// <summary>
        /// Starts true and becomes false only when the constructor throws; while false, LogToFile
        /// and Dispose do nothing.
        /// </summary>
        public bool isCorrectlyInitialized = true;

        private string sComponentName = string.Empty;

        // Regex to filter sensitive information from logs (specifically password fields)
        private readonly Regex _accountPasswordRegex = new Regex("(?i)(<AccountPassword>)(.*?)(</AccountPassword>)");
        private readonly Regex _encryptionPasswordRegex = new Regex("(?i)(<EncryptionPassword>)(.*?)(</EncryptionPassword>)");
        private readonly Regex _passwordRegex = new Regex("(?i)(<Password>)(.*?)(</Password>)");

        /// <summary>
        /// settings is dereferenced first, so a null throws inside the try and only leaves
        /// isCorrectlyInitialized false.
        /// </summary>
        public Logger(string componentName, LogSettings settings)
        {
            try
            {
                _settings = settings;
                sComponentName = componentName;

                // With no file path the constructor stops here. No appender is created and the
                // marker check is skipped, so LoggingEnabledForced keeps whatever the settings
                // object already held.
                if (string.IsNullOrEmpty(_settings.FilePath))
                    return;

                {
                    //---- if needed enable log trace for remote support
                    if (File.Exists("C:\\EnableDalvoniaLog") ||
                       File.Exists("C:\\EnableDalvoniaLog.txt") ||
                       File.Exists("C:\\EnableDalvoniaLog.log") ||

                       File.Exists("C:\\EnableCloudLog") ||
                       File.Exists("C:\\EnableCloudLog.txt") ||
                       File.Exists("C:\\EnableCloudLog.log")
                       )
                    {
                        // Any one of the six marker files at the root of drive C: turns logging
                        // on. The forced flag keeps LogToFile writing even if LoggingEnabled is
                        // cleared later.
                        _settings.LoggingEnabled = true;
                        _settings.LoggingEnabledForced = true;
                    }

                    else
                    {
                        // Clears a forced state that an earlier Logger may have left in a shared
                        // settings object.
                        _settings.LoggingEnabledForced = false;
                    }
                }

                // Each line holds the level padded to five characters, the timestamp, the last
                // dot-separated segment of the logger name padded or cut to ten characters, the
                // message and a newline.
                var layout = new PatternLayout("%-5p %d %-10.10c{1} %m%n");

                // The file rolls at 100MB, and a negative MaxSizeRollBackups means log4net deletes
                // no old backups. MinimalLock opens the file only for each write, so several
                // processes can append to one path.
                var rollingVisitorlogfileAppender = new RollingFileAppender()
                {
                    Layout = layout,
                    File = _settings.FilePath,
                    AppendToFile = true,
                    MaximumFileSize = "100MB",
                    MaxSizeRollBackups = -1,
                    LockingModel = new FileAppender.MinimalLock(),
                    Name = componentName
                };

                // This default stays only if MinLogLevel holds a number outside 0–4. Every named
                // alias shares a base value, so the five cases cover all named members.
                Level log_level = Level.Debug;

                switch (_settings.MinLogLevel)
                {
                    case LogActionType.Debug:
                        log_level = Level.Debug;
                        break;
                    case LogActionType.Info:
                        log_level = Level.Info;
                        break;
                    case LogActionType.Warning:
                        log_level = Level.Warn;
                        break;
                    case LogActionType.Error:
                        log_level = Level.Error;
                        break;
                    case LogActionType.Exception:
                        log_level = Level.Fatal;
                        break;
                }

                // LogToFile also checks MinLogLevel before calling log4net, so this threshold
                // repeats the same cut at the appender.
                rollingVisitorlogfileAppender.Threshold = log_level;

                // The logger is looked up in the repository of the assembly that called this
                // constructor, by component name. log4net returns the same logger object for the
                // same name there, and the new appender is added to it.
                log = LogManager.GetLogger(Assembly.GetCallingAssembly(), componentName);
                ((log4net.Repository.Hierarchy.Logger)log.Logger).AddAppender((IAppender)rollingVisitorlogfileAppender);

                // log4net applies an appender's properties only after ActivateOptions, so this
                // must come after the threshold is set.
                rollingVisitorlogfileAppender.ActivateOptions();
                // Also applies log4net's basic configuration, which attaches a console appender to
                // the root logger.
                BasicConfigurator.Configure();

                isCorrectlyInitialized = true;
            }
            catch (Exception)
            {
                // Any failure while building the appender is swallowed here; afterwards every
                // logging call on this object returns at once.
                isCorrectlyInitialized = false;
                return;
            }
        }

        public void Dispose()
        {
            // Only the first call on a logger whose constructor succeeded writes the closing
            // entry.
            if (!_disposed && isCorrectlyInitialized)
            {
                LogToFile("Component destroyed", LogActionStatus.End, LogActionType.Info);

                _disposed = true;
            }
        }

        /// <summary>
        /// Writes two Exception-level entries: msg alone, then a framed block with the exception's
        /// message, its stack and, if present, one level of inner exception. e must not be null,
        /// because e.Message is read outside any catch.
        /// </summary>
        public void LogException(string msg, Exception e)
        {
            LogToFile(msg, LogActionStatus.None, LogActionType.Exception);

            string message = string.Format(
                "Exception: {0}\nStack: {1}\nInner Exception: {2}\nInner Stack: {3}",
                e.Message,
                e.StackTrace,
                e.InnerException != null ? e.InnerException.Message : "",
                e.InnerException != null ? e.InnerException.StackTrace : "");

            string exception_string = string.Format(
                "\n\n" +

                "###################### " + "EXCEPTION" + " DETECTED #######################\n" +
                "#################################################################\n\n" +
                "{0}\n\n" +
                "#################################################################\n\n",

                message);

            LogToFile(exception_string, LogActionStatus.None, LogActionType.Exception);
        }

        public void LogException(string logMessage)
        {
            LogToFile(logMessage, LogActionStatus.None, LogActionType.Exception);
        }

        public void LogError(string logMessage)
        {
            LogToFile(logMessage, LogActionStatus.None, LogActionType.Error);
        }

        public void LogToFile(string logMessage)
        {
            LogToFile(logMessage, LogActionStatus.None, LogActionType.Info);
        }

        public void LogToFile(string logMessage, LogActionStatus actionStatus)
        {
            LogToFile(logMessage, actionStatus, LogActionType.Info);
        }

        /// <summary>
        /// bForce writes the entry even when its type is below MinLogLevel (at MinLogLevel, so the file's
        /// threshold lets it through); logging must still be enabled.
        /// </summary>
        public void LogToFile(string logMessage, LogActionStatus actionStatus, LogActionType actionType, bool bForce)
        {
            // For example, with MinLogLevel Warning a forced Debug entry becomes Warning and goes
            // out through log.Warn. With _settings null the type is left unchanged.
            if (bForce && _settings != null && actionType < _settings.MinLogLevel)
                actionType = _settings.MinLogLevel;
            LogToFile(logMessage, actionStatus, actionType);
        }

        /// <summary>
        /// no log for smooth debugging
        /// </summary>
        /// <param name="logMessage"></param>
        public void LogToFile_DEBUG(string logMessage)
        {
        }

        /// <summary>
        /// Filter out sensitive information (AccountPassword, EncryptionPassword, Password)
        /// before logging to prevent credentials from being written to log files.
        /// </summary>
        public string FilterLogMessage(string message)
        {
            // Each pattern ignores case and matches lazily, so every tag pair is masked on its
            // own: "<Password>abc</Password>" becomes "<Password>******</Password>", and the tags
            // keep their original case.
            string filtered = _accountPasswordRegex.Replace(message, "$1******$3");
            filtered = _encryptionPasswordRegex.Replace(filtered, "$1******$3");
            filtered = _passwordRegex.Replace(filtered, "$1******$3");
            return filtered;
        }

        public void LogToFile(string logMessage, LogActionStatus actionStatus, LogActionType actionType)
        {
            // Three checks, in order: the constructor failed, logging is neither enabled nor
            // forced, or the type is numerically below MinLogLevel. For example, Info (1) under
            // MinLogLevel Warning (2) returns here.
            if (!isCorrectlyInitialized) return;
            if (!_settings.LoggingEnabled && !_settings.LoggingEnabledForced) return;
            if (_settings.MinLogLevel > actionType) return;

            try
            {
                // The caller prefix is padded with spaces to 90 characters so that messages start
                // in one column. For example, "(A::B::C)" is 9 long and gets 81 spaces; a longer
                // prefix is kept whole.
                string fun = "(" + __Function() + ")";
                if (fun.Length < 90)
                {
                    for (int i = fun.Length; i < 90; i++)
                        fun = fun + " ";
                }
                fun = fun + "\t" + logMessage;
                // Masking runs on the finished line, so the caller prefix is filtered along with
                // the message.
                fun = FilterLogMessage(fun);

                // Each alias shares a base value, so every named type reaches one of these five
                // log4net calls.
                switch (actionType)
                {
                    case LogActionType.Debug:
                        log.Debug(fun);
                        break;
                    case LogActionType.Info:
                        log.Info(fun);
                        break;
                    case LogActionType.Warning:
                        log.Warn(fun);
                        break;
                    case LogActionType.Error:
                        log.Error(fun);
                        break;
                    case LogActionType.Exception:
                        log.Fatal(fun);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// it get the past function name till we iterate to other than log (this is to prevent loop inside log functions) 
        /// </summary>
        /// <returns></returns>
        public string __Function()
        {
            // Frame 0 is this method and frame 1 is the LogToFile that called it, so the search
            // starts at frame 2. It skips frames with no declaring type, frames in the JalteTra
            // namespace, and methods whose name starts with "log" in any case. The first frame
            // left gives "Namespace::Type::Method".
            var st = new StackTrace();

            string sRet = "";
            int start_s = 2;
            while (true)
            {
                try
                {
                    // Past the last frame GetFrame returns null and the next call throws. The
                    // catch turns that into the end of the search, with an empty result.
                    var sf = st.GetFrame(start_s);
                    var x = sf.GetMethod();
                    if (x.DeclaringType == null)
                    {
                        start_s++;
                        continue;
                    }

                    if (x.DeclaringType.Namespace == "JalteTra")
                    {
                        start_s++;
                        continue;
                    }
                    if (x.Name.ToLower().StartsWith("log"))
                    {
                        start_s++;
                        continue;
                    }
                    sRet = x.DeclaringType.Namespace + "::" + x.DeclaringType.Name + "::" + x.Name;
                }
                catch (Exception)
                {
                    break;
                }

                break;
            }

            if (string.IsNullOrEmpty(sRet))
                return "";
            else
                return sRet;
        }

    }
}
