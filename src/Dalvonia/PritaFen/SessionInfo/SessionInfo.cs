/*
 * Lists sessions and launches programs in them by starting the helper SessionsManager.exe from the
 * application base directory with a mode switch. Most launchers start the helper hidden, wait for
 * it, kill it on timeout and count only exit code 0 as success, retrying up to five more times
 * otherwise. RunProcessInSystemSession instead starts the target directly. GetSessions runs the
 * helper in list mode and only afterwards reads the XML file it leaves behind, so that file has to
 * exist before ParseInformation runs. Every failure is caught and reported as false or as an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

namespace PritaFen.SessionInfo
{
    internal class SessionInfo
    {
        /// <summary>
        /// Timeout in milliseconds for the launch methods. GetSessions passes its own literal
        /// 30000, so changing this field does not affect the list query.
        /// </summary>
        private static int WaitTimeOut = 30000;

        private const string sessionsManagerAppName = "SessionsManager.exe";

        /// <summary>
        /// Returns parsed sessions only when the helper exits with 0. A null process, repeated
        /// failure or an exception yields an empty list.
        /// </summary>
        public static List<SessionInformation> GetSessions()
        {
            List<SessionInformation> resultList = new List<SessionInformation>();
            try
            {
                int exitCode = -1;
                int retryCount = 0;
                // The post-increment check allows six attempts in total: after the first failure
                // retryCount is 0 < 5, and after the sixth failure it is 5, which ends the loop.
                do
                {
                    var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName))
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = "-List",
                        UseShellExecute = false
                    };
                    var p = Process.Start(info);
                    // Here a null process ends the method at once instead of retrying, unlike the
                    // launch methods.
                    if (p == null) return resultList;

                    // On timeout the helper is killed, and a failed kill is ignored before
                    // ExitCode is read.
                    if (!p.WaitForExit(30000))
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch (Exception) { }
                    }
                    exitCode = p.ExitCode;

                } while (exitCode != 0 && retryCount++ < 5);

                // The XML file is read only after a clean exit, so a file left from an earlier run
                // is not parsed when the helper fails.
                return exitCode == 0 ? ParseInformation() : resultList;
            }
            catch (Exception) { }

            return resultList;
        }

        /// <summary>
        /// Launches process in session sessionId through the helper's -RunSession mode. Returns
        /// true only if one attempt ends with exit code 0.
        /// </summary>
        public static bool RunProcessInSession(string process, string arguments, int sessionId)
        {
            int exitCode = -1;
            try
            {
                // Every hyphen is removed, not only leading ones, and then the text is
                // Base64-encoded as UTF-8 so spaces and quotes survive inside the quoted -a value.
                // For example, "-q -log x" is encoded as "q log x". A null arguments throws here,
                // and the method returns false.
                string encodedArgs = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.Replace("-", "")));

                int retryCount = 0;
                // The command line is built once before the loop, so every retry sends the same
                // one.
                var sessionArguments = string.Format("-RunSession -p \"{0}\" -a \"{1}\" -i {2}", process, encodedArgs, sessionId);
                do
                {
                    var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName))
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = sessionArguments
                    };
                    var p = Process.Start(info);
                    // When Start returns null, exitCode stays -1 and the loop tries again.
                    if (p != null)
                    {
                        if (!p.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                p.Kill();
                            }
                            catch (Exception) { }
                        }
                        exitCode = p.ExitCode;
                    }

                } while (exitCode != 0 && retryCount++ < 5);

            }
            catch (Exception) { }

            return exitCode == 0;
        }

        /// <summary>
        /// RunSystem selects the helper's -RunInstSys mode instead of -RunInst. Argument encoding,
        /// timeout and retries work as in RunProcessInSession.
        /// </summary>
        public static bool RunProcessAsInstaller(string process, string arguments, bool RunSystem = false)
        {
            int exitCode = -1;
            try
            {
                string encodedArgs = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.Replace("-", "")));
                int retryCount = 0;
                String argType = RunSystem ? "-RunInstSys" : "-RunInst";
                var sessionArguments = string.Format("{0} -p \"{1}\" -a \"{2}\"", argType, process, encodedArgs);
                do
                {
                    var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName))
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = sessionArguments
                    };
                    var p = Process.Start(info);
                    if (p != null)
                    {
                        if (!p.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                p.Kill();
                            }
                            catch (Exception) { }
                        }
                        exitCode = p.ExitCode;
                    }

                } while (exitCode != 0 && retryCount++ < 5);
            }
            catch (Exception) { }

            return exitCode == 0;
        }

        /// <summary>
        /// Starts the target itself and does not wait for it, so true only means that Process.Start
        /// returned a process, not that the process succeeded.
        /// </summary>
        public static bool RunProcessInSystemSession(string process, string argumens)
        {
            int exitCode = -1;
            try
            {
                int retryCount = 0;
                do
                {
                    // Path.Combine returns process unchanged when it is an absolute path;
                    // otherwise it resolves process against the application base directory.
                    var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, process))
                    {
                        Arguments = argumens
                    };
                    var p = Process.Start(info);
                    // A retry happens only when Start returns null. An exception leaves the loop
                    // through the catch and gives false.
                    if (p != null) exitCode = 0;
                } while (exitCode != 0 && retryCount++ < 5);
            }
            catch (Exception) { }

            return exitCode == 0;
        }

        /// <summary>
        /// Runs process as the given account through the helper's -RunUser mode, passing the
        /// username, domain and SID each inside quotes.
        /// </summary>
        public static bool RunProcessAsUser(string process, string arguments, string username, string domain, string SID)
        {
            int exitCode = -1;
            try
            {
                // Unlike the other launchers, this trims only leading '-' and '/' characters, so
                // "-a -b" becomes "a -b" before Base64 encoding.
                string encodedArgs = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.TrimStart(new[] { '-', '/' })));

                int retryCount = 0;
                var sessionArguments = string.Format("-RunUser -p \"{0}\" -a \"{1}\" -u \"{2}\" -d \"{3}\" -s \"{4}\"", process, encodedArgs, username, domain, SID);
                do
                {
                    var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName))
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = sessionArguments
                    };
                    var p = Process.Start(info);
                    if (p != null)
                    {
                        if (!p.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                p.Kill();
                            }
                            catch (Exception) { }
                        }
                        exitCode = p.ExitCode;
                    }

                } while (exitCode != 0 && retryCount++ < 5);

            }
            catch (Exception) { }

            return exitCode == 0;
        }
      
        /// <summary>
        /// Reads _sinf.xml from CommonApplicationData, under the generic company and product folder
        /// names taken from Settings. It expects a Sessions root element with Session children.
        /// </summary>
        private static List<SessionInformation> ParseInformation()
        {
            List<SessionInformation> resultList = new List<SessionInformation>();
            try
            {
                var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var genieFolderPath = Path.Combine(commonData, Dalvonia.Settings.GetInstance().COMPANY_NAME_GENERIC);
                genieFolderPath = Path.Combine(genieFolderPath, Dalvonia.Settings.GetInstance().PRODUCT_NAME_GENERIC);
                var filePath = Path.Combine(genieFolderPath, "_sinf.xml");
                var xmlDoc = new XmlDocument();
                // A missing or malformed file throws here, and the outer catch returns the empty
                // list.
                xmlDoc.Load(filePath);
                var sessionNodeList = xmlDoc.SelectNodes("Sessions/Session");
                if (sessionNodeList == null) return resultList;
                foreach (XmlNode sessionNode in sessionNodeList)
                {
                    // Each session has its own try, so a non-numeric ID or State drops only that
                    // entry and parsing continues.
                    try
                    {
                        var node = sessionNode.SelectSingleNode("Username");
                        var sessionInfo = new SessionInformation();
                        // A missing child node leaves the default: a null string, or 0 for the ID
                        // and the state.
                        if (node != null) sessionInfo.USERNAME = node.InnerText;
                        node = sessionNode.SelectSingleNode("Domain");
                        if (node != null) sessionInfo.DOMAIN = node.InnerText;
                        node = sessionNode.SelectSingleNode("ID");
                        if (node != null) sessionInfo.sessionID = Convert.ToInt32(node.InnerText);
                        node = sessionNode.SelectSingleNode("State");
                        // The integer is cast without a range check, so any number is accepted as
                        // a WTS_CONNECTSTATE_CLASS value.
                        if (node != null) sessionInfo.state = (CSWindowsServiceRecoveryProperty.CommonWin32.WTS_CONNECTSTATE_CLASS)Convert.ToInt32(node.InnerText);
                        resultList.Add(sessionInfo);

                    }
                    catch (Exception) { }

                }
            }
            catch (Exception) { }

            return resultList;
        }
    }

    /// <summary>
    /// This is a value type, so an entry taken out of the returned list is an independent copy.
    /// </summary>
    internal struct SessionInformation
    {
        public string USERNAME { get; set; }
        public string DOMAIN { get; set; }
        public int sessionID { get; set; }
        public CSWindowsServiceRecoveryProperty.CommonWin32.WTS_CONNECTSTATE_CLASS state { get; set; }
    }
}
