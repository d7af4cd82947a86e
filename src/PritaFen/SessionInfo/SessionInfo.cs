using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Dalvonia;
using JalteTra;
using CSWindowsServiceRecoveryProperty;

namespace PritaFen.SessionInfo
{
    class SessionInfo
    {
        const string sessionsManagerAppName = "SessionsManager.exe";
        static int WaitTimeOut = 30000;

        public static List<SessionInformation> GetSessions()
        {
            List<SessionInformation> sessions = new List<SessionInformation>();
            try
            {
                int exitCode = -1;
                int ntry = 0;
                do
                {
                    ProcessStartInfo pInfo = new ProcessStartInfo();
                    pInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName);
                    pInfo.CreateNoWindow = true;
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pInfo.Arguments = "-List";
                    pInfo.UseShellExecute = false;
                    Process process = Process.Start(pInfo);
                    if (process == null)
                        return sessions;
                    if (!process.WaitForExit(30000))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    exitCode = process.ExitCode;
                    if (exitCode == 0)
                        break;
                }
                while (ntry++ < 5);
                if (exitCode != 0)
                    return sessions;
                return ParseInformation();
            }
            catch (Exception e)
            {

            }
            return sessions;
        }

        public static bool RunProcessInSession(string process, string arguments, int sessionId)
        {
            int exitCode = -1;
            try
            {
                string encodedArguments = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.Replace("-", "")));
                int ntry = 0;
                string switches = string.Format("-RunSession -p \"{0}\" -a \"{1}\" -i {2}", process, encodedArguments, sessionId);
                do
                {
                    ProcessStartInfo pInfo = new ProcessStartInfo();
                    pInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName);
                    pInfo.CreateNoWindow = true;
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pInfo.Arguments = switches;
                    Process ps = Process.Start(pInfo);
                    if (ps != null)
                    {
                        if (!ps.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                ps.Kill();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        exitCode = ps.ExitCode;
                    }

                    if (exitCode == 0)
                        break;
                }
                while (ntry++ < 5);
            }
            catch (Exception e)
            {
            }
            return exitCode == 0;
        }

        /// <summary>
        /// Runs subprocess, case of run singleton  
        /// </summary>
        public static bool RunProcessAsInstaller(string process, string arguments  , bool RunSystem = false)
        {
            int exitCode = -1;
            try
            {
                string encodedArguments = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.Replace("-", "")));
                int ntry = 0;
                string sRunString = RunSystem ? "-RunInstSys" : "-RunInst";
                string switches = string.Format("{0} -p \"{1}\" -a \"{2}\"", sRunString, process, encodedArguments);
                do
                {
                    ProcessStartInfo pInfo = new ProcessStartInfo();
                    pInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName);
                    pInfo.CreateNoWindow = true;
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pInfo.Arguments = switches;
                    Process ps = Process.Start(pInfo);
                    if (ps != null)
                    {
                        if (!ps.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                ps.Kill();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        exitCode = ps.ExitCode;
                    }

                    if (exitCode == 0)
                        break;
                }
                while (ntry++ < 5);
            }
            catch (Exception e)
            {
            }
            return exitCode == 0;
        }

        public static bool RunProcessInSystemSession(string process, string argumens)
        {
            int exitCode = -1;
            try
            {
                int ntry = 0;
                do
                {
                    string pInstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, process);
                    ProcessStartInfo pInfo = new ProcessStartInfo(pInstallerPath);
                    pInfo.Arguments = argumens; 
                    Process ps = Process.Start(pInfo);
                    if (ps != null)
                    {
                        exitCode = 0;
                    }

                    if (exitCode == 0)
                        break;
                }
                while (ntry++ < 5);
            }
            catch (Exception e)
            {
            }
            return exitCode == 0;
        }
        public static bool RunProcessAsUser(string process, string arguments, string username, string domain, string SID)
        {
            int exitCode = -1;
            try
            {
                string encodedArguments = Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.TrimStart(new char[] { '-', '/' })));
                int ntry = 0;
                string switches = string.Format("-RunUser -p \"{0}\" -a \"{1}\" -u \"{2}\" -d \"{3}\" -s \"{4}\"", process, encodedArguments, username, domain, SID);
                do
                {
                    ProcessStartInfo pInfo = new ProcessStartInfo();
                    pInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionsManagerAppName);
                    pInfo.CreateNoWindow = true;
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pInfo.Arguments = switches;
                    Process ps = Process.Start(pInfo);
                    if (ps != null)
                    {
                        if (!ps.WaitForExit(WaitTimeOut))
                        {
                            try
                            {
                                ps.Kill();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        exitCode = ps.ExitCode;
                    }

                    if (exitCode == 0)
                        break;
                }
                while (ntry++ < 5);
            }
            catch (Exception e)
            {
            }
            return exitCode == 0;
        }

        private static List<SessionInformation> ParseInformation()
        {
            List<SessionInformation> sessions = new List<SessionInformation>();
            try
            {
                string SessionsFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Settings.GetInstance().COMPANY_NAME_GENERIC);
                SessionsFilePath = Path.Combine(SessionsFilePath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
                SessionsFilePath = Path.Combine(SessionsFilePath, "_sinf.xml");
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(SessionsFilePath);
                XmlNodeList nodes = doc.SelectNodes("Sessions/Session");
                if (nodes == null)
                    return sessions;
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        SessionInformation info = new SessionInformation();
                        var usernameNode = node.SelectSingleNode("Username");
                        if (usernameNode != null)
                        {
                            info.USERNAME = usernameNode.InnerText;
                        }
                        var domainNode = node.SelectSingleNode("Domain");
                        if (domainNode != null)
                        {
                            info.DOMAIN = domainNode.InnerText;
                        }
                        var idNode = node.SelectSingleNode("ID");
                        if (idNode != null)
                        {
                            info.sessionID = Convert.ToInt32(idNode.InnerText);
                        }
                        var stateNode = node.SelectSingleNode("State");
                        if (stateNode != null)
                        {
                            info.state = (CommonWin32.WTS_CONNECTSTATE_CLASS)Convert.ToInt32(stateNode.InnerText);
                        }
                        sessions.Add(info);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return sessions;
        }


    }


    struct SessionInformation
    {
        public string USERNAME { get; set; }
        public string DOMAIN { get; set; }
        public int sessionID { get; set; }
        public CommonWin32.WTS_CONNECTSTATE_CLASS state { get; set; }
    }
}
