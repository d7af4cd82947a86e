/*
 * Starts a program either as a stored installer account or inside a chosen Terminal Services
 * session, and can write the current session list to an XML file. LaunchProcessAsInstaller reads
 * the account's credentials with FillInstallerInfo and looks for that account's session with
 * FindActiveSession. If a session is found, it reuses that session's token through
 * LaunchProcessAsUser and GetUserToken. Otherwise it logs the account on with its password, loads
 * its profile, impersonates it and connects its mapped drives. Every launch path turns its token
 * into a primary token through GetPrimaryToken, builds the user's environment and calls
 * CreateProcessAsUser on the interactive desktop. The class keeps no state: each call opens and
 * frees its own handles in its own finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Diagnostics;
using CSWindowsServiceRecoveryProperty;
using CommonWin32 = CSWindowsServiceRecoveryProperty.CommonWin32;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// Has no fields, so the public methods can be called in any order. They share only the private
    /// helpers below and the Settings singleton, which supplies the folder names.
    /// </summary>
    public class SessionManager
    {
        #region methods

        /// <summary>
        /// Returns true only when CreateProcessAsUser reports success. Every earlier failure
        /// returns false, and any exception is logged and leaves result false. The early returns
        /// inside the try still pass through the finally block, so impersonation is undone and the
        /// token and environment block are released on every exit path.
        /// </summary>
        public bool LaunchProcessAsInstaller(bool forceRestart, string procName, string procArguments, bool impersonate = true)
        {
            SessionLogger.LogString("LaunchProcessAsInstaller -- Begin");

            // These start at zero or null so the finally block can tell which resources were
            // actually acquired and must be released.
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environmentBlock = IntPtr.Zero;
            bool result = false;
            WindowsImpersonationContext context = null;

            try
            {
                // Only the path and arguments are set here; the credentials and SID are filled in
                // by FillInstallerInfo through the ref parameter.
                DalvoniaProcessInfo procInfo = new DalvoniaProcessInfo();
                procInfo.processPath = procName;
                procInfo.processArgs = procArguments;

                // Fails when neither credentials file exists, when the file cannot be loaded with
                // the settings key, when the XML has no root, or when the username or password is
                // empty.
                if (!FillInstallerInfo(ref procInfo))
                {
                    SessionLogger.LogError("Failed reading installer information");
                    return false;
                }
                else
                    SessionLogger.LogString("Installer information read successfully");

                //Check if there's an active session
                List<CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO> sessions = TerminalServicesHandlers.EnumerateSessions(string.Empty);
                // -1 means no active or disconnected session belongs to the account. It is folded
                // into 0, so "no match" and "matched session 0" both take the password logon
                // branch below. For example, if the account only has disconnected session 2, the
                // value is 2 and the launch goes into that session.
                int activeSessionID = FindActiveSession(procInfo.sessionUsername, procInfo.sessionDomain, procInfo.sessionSID, sessions);
                if (activeSessionID == -1)
                    activeSessionID = 0;

                SessionLogger.LogString("Active session ID = " + activeSessionID);
                if (activeSessionID != 0)
                {
                    // LaunchProcessAsUser does not receive activeSessionID; it enumerates the
                    // sessions and searches for the account again through GetUserToken.
                    SessionLogger.LogString("Launching process in active session");
                    //Launching a process within a user session
                    //because installer runs under active session
                    //running under session 0 could cause unexpected errors (SQL service installation for example)
                    result = LaunchProcessAsUser(procInfo);

                    SessionLogger.LogString("Process launched: " + result.ToString());
                }
                else
                {
                    // With no usable session, the process is started by a fresh interactive logon
                    // with the stored password instead of a session's token.
                    SessionLogger.LogString(string.Format("Logging in installer: {0}@{1}", procInfo.sessionUsername, procInfo.sessionDomain));
                    //No active session, use standard approach
                    SafeTokenHandle userToken;
                    // The token comes back as a SafeTokenHandle, and its raw handle is passed to
                    // each of the Win32 helpers below.
                    if (!LogOnUser(procInfo.sessionUsername, procInfo.sessionDomain, procInfo.sessionPassword, out userToken))
                    {
                        SessionLogger.LogError("Failed to logon. WINERR: " + Marshal.GetLastWin32Error());
                        return false;
                    }

                    SessionLogger.LogString("Loading user profile");
                    CommonWin32.PROFILEINFO profInfo;
                    // The PROFILEINFO filled here is passed on to the mapped-drive code below.
                    if (!LoadUserProfile(userToken.DangerousGetHandle(), procInfo.sessionUsername, out profInfo))
                    {
                        SessionLogger.LogError("Failed to load user profile. WINERR: " + Marshal.GetLastWin32Error());
                        return false;
                    }

                    SessionLogger.LogString("Impersonating installer");
                    WindowsIdentity identity = null;
                    context = null;
                    // On success the calling thread runs as the installer account until
                    // context.Undo() runs in the finally block.
                    if (!ImpersonateUser(userToken.DangerousGetHandle(), out identity, out context))
                    {
                        SessionLogger.LogError("Failed to impersonate user. WINERR: " + Marshal.GetLastWin32Error());
                        return false;
                    }

                    // Drive mapping is best effort: a false result or an exception is only logged,
                    // and the launch continues.
                    try
                    {
                        SessionLogger.LogString("Connecting mapped network drives");
                        //Connect to network drives for impersonated user
                        MappedDrives md = new MappedDrives();
                        if (!md.ConnectAllMappedDrives(userToken.DangerousGetHandle(), profInfo))
                        {
                            SessionLogger.LogError("Failed connecting network drives. WINERR: " + Marshal.GetLastWin32Error());
                        }
                    }
                    catch (Exception ex)
                    {
                        SessionLogger.LogException("Exception connecting mapped drives", ex);
                    }

                    SessionLogger.LogString("Getting primary token");
                    // On Vista and newer a limited UAC token is swapped for its linked full token.
                    // A zero result is only logged here, and the calls below then receive it as
                    // their token.
                    primaryToken = GetPrimaryToken(userToken.DangerousGetHandle());
                    SessionLogger.LogString("Primary Token found: " + (primaryToken != IntPtr.Zero).ToString());

                    SessionLogger.LogString("Creating process as user");

                    CommonWin32.STARTUPINFO si = new CommonWin32.STARTUPINFO();
                    CommonWin32.PROCESS_INFORMATION pi = new CommonWin32.PROCESS_INFORMATION();
                    // Win32 uses cb to recognise the size of the STARTUPINFO structure, so it must
                    // be set before the call.
                    si.cb = Marshal.SizeOf(si);
                    // Names the window station and desktop, so any windows the process opens
                    // appear on the interactive desktop of the token's session.
                    si.lpDesktop = @"Winsta0\Default";

                    CommonWin32.SECURITY_ATTRIBUTES saProcess = new CommonWin32.SECURITY_ATTRIBUTES();
                    CommonWin32.SECURITY_ATTRIBUTES saThread = new CommonWin32.SECURITY_ATTRIBUTES();

                    // The path is quoted because lpApplicationName is null below, so the first
                    // token of the command line names the program. For example, path C:\Program
                    // Files\App\setup.exe with args /q gives "C:\Program Files\App\setup.exe" /q,
                    // and the space in the path does not split it.
                    string processArgs = "\"" + procInfo.processPath + "\"";
                    if (!string.IsNullOrEmpty(procInfo.processArgs))
                        processArgs += " " + procInfo.processArgs;
                    // Only this branch trims the command line; LaunchProcessAsUser and
                    // LaunchProcessInSessionId pass theirs untrimmed.
                    processArgs = processArgs.Trim();

                    SessionLogger.LogString("Creating environment block");
                    // Passing false for inherit builds the block only from the user's own profile
                    // variables, not from this process's environment. Because the block is
                    // Unicode, CREATE_UNICODE_ENVIRONMENT must be passed to CreateProcessAsUser.
                    if (false == CommonWin32.CreateEnvironmentBlock(out environmentBlock, primaryToken, false))
                    {
                        SessionLogger.LogError("Failed creating environment block. System Error: " + Marshal.GetLastWin32Error());
                        return false;
                    }

                    SessionLogger.LogString("Creating process with primary token. Command: " + processArgs);

                    // CreateProcessAsUser's Unicode form may write into the command-line buffer,
                    // so it is handed a StringBuilder rather than an immutable string.
                    StringBuilder sbProcessArgs = new StringBuilder(processArgs);
                    // Handle inheritance is off, and DETACHED_PROCESS keeps the child from
                    // attaching to a console of this process. The null current directory means the
                    // child starts in this process's current directory.
                    result = CommonWin32.CreateProcessAsUser(primaryToken,
                                                              null,
                                                              sbProcessArgs,
                                                              ref saProcess,
                                                              ref saThread,
                                                              false,
                                                              CommonWin32.CreationFlags.DETACHED_PROCESS | CommonWin32.CreationFlags.CREATE_UNICODE_ENVIRONMENT,
                                                              environmentBlock,
                                                              null,
                                                              ref si,
                                                              ref pi);

                    SessionLogger.LogString("Command ran successfully: " + result.ToString());

                    // Nothing waits for the child; success only means the process was created.
                    if (result == false)
                    {
                        int errCode = Marshal.GetLastWin32Error();
                        string error = string.Format("CreateProcessAsUser Error: {0}", errCode);
                        SessionLogger.LogError("Failed creating process as user" + error);
                    }
                    else
                    {
                        // Closing both handles does not stop the child; it only releases this
                        // process's references to it.
                        try
                        {
                            //We no longer need process handle, free it.
                            CommonWin32.CloseHandle(pi.hThread);
                            CommonWin32.CloseHandle(pi.hProcess);
                        }
                        catch (Exception ex)
                        {
                            SessionLogger.LogException("Exception closing process handles.", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so a caller only ever sees the boolean result.
                SessionLogger.LogException(ex.Message, ex);
            }
            finally
            {
                // Impersonation is undone before the token and environment block are released, so
                // the thread is back to its own identity during cleanup.
                if (context != null)
                    context.Undo();

                if (primaryToken != IntPtr.Zero)
                    CommonWin32.CloseHandle(primaryToken);

                if (environmentBlock != IntPtr.Zero)
                    CommonWin32.DestroyEnvironmentBlock(environmentBlock);
            }

            SessionLogger.LogString("LaunchProcessAsInstaller - FINAL RESULT: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Launches into the user's existing session without a password. GetUserToken finds a
        /// session whose user matches the given name, domain or SID, and turns that session's token
        /// into a primary token. The process is then started on the session's interactive desktop.
        /// The return value follows the CreateProcessAsUser result, and exceptions give false.
        /// </summary>
        public bool LaunchProcessAsUser(DalvoniaProcessInfo zProcInfo)
        {
            SessionLogger.LogString("LaunchProcessAsInstaller -- Begin");

            bool result = false;
            IntPtr userToken = IntPtr.Zero;
            IntPtr environmentBlock = IntPtr.Zero;

            try
            {
                SessionLogger.LogString("Acquiring user token");
                // A zero token is not checked here; CreateEnvironmentBlock below receives it, and
                // its failure path returns false.
                userToken = GetUserToken(zProcInfo.sessionUsername, zProcInfo.sessionDomain, zProcInfo.sessionSID);
                SessionLogger.LogString("user token acquired");

                CommonWin32.STARTUPINFO si = new CommonWin32.STARTUPINFO();
                CommonWin32.PROCESS_INFORMATION pi = new CommonWin32.PROCESS_INFORMATION();
                si.cb = Marshal.SizeOf(si);
                si.lpDesktop = "Winsta0\\Default";
                CommonWin32.SECURITY_ATTRIBUTES saProcess = new CommonWin32.SECURITY_ATTRIBUTES();
                CommonWin32.SECURITY_ATTRIBUTES saThread = new CommonWin32.SECURITY_ATTRIBUTES();

                // With empty arguments the command line is just the quoted path, for example
                // "C:\Tools\app.exe".
                string processArgs = "\"" + zProcInfo.processPath + "\"";
                if (!string.IsNullOrEmpty(zProcInfo.processArgs))
                    processArgs += " " + zProcInfo.processArgs;

                SessionLogger.LogString("creating environemnt block");
                // The block is built from the session user's token, so the child sees that user's
                // variables.
                if (false == CommonWin32.CreateEnvironmentBlock(out environmentBlock, userToken, false))
                {
                    SessionLogger.LogError("Failed creating environment block. WINERR: " + Marshal.GetLastWin32Error());
                    return false;
                }


                StringBuilder sbProcessArgs = new StringBuilder(processArgs);
                SessionLogger.LogString("Creating process with primary token. Command: " + processArgs);
                // Uses the same flags and desktop as the logon branch of LaunchProcessAsInstaller,
                // but with the session-derived token.
                result = CommonWin32.CreateProcessAsUser(userToken,
                                                          null,
                                                          sbProcessArgs,
                                                          ref saProcess,
                                                          ref saThread,
                                                          false,
                                                          CommonWin32.CreationFlags.DETACHED_PROCESS | CommonWin32.CreationFlags.CREATE_UNICODE_ENVIRONMENT,
                                                          environmentBlock,
                                                          null,
                                                          ref si,
                                                          ref pi);

                SessionLogger.LogString("Command ran successfully: " + result.ToString());

                if (result == false)
                {
                    int errCode = Marshal.GetLastWin32Error();
                    string error = string.Format("CreateProcessAsUser Error: {0}", errCode);
                    SessionLogger.LogError("Failed creating process as user" + error);
                }
                else
                {
                    try
                    {
                        //We no longer need process handle, free it.
                        CommonWin32.CloseHandle(pi.hThread);
                        CommonWin32.CloseHandle(pi.hProcess);
                    }
                    catch (Exception ex)
                    {
                        SessionLogger.LogException("Exception closing process handles.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SessionLogger.LogException(ex.Message, ex);
            }
            finally
            {
                // GetUserToken hands ownership of its token to this method, so the token is closed
                // here on every path, early return included.
                if (userToken != IntPtr.Zero)
                    CommonWin32.CloseHandle(userToken);

                if (environmentBlock != IntPtr.Zero)
                    CommonWin32.DestroyEnvironmentBlock(environmentBlock);
            }

            SessionLogger.LogString("LaunchProcessAsUser - FINAL RESULT: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Writes one Session element per enumerated session, whatever its state. Each element
        /// holds Username, Domain, ID and State children under a Sessions root, and the file is
        /// _sinf.xml in the product folder under common application data. Unlike the launch methods
        /// there is no try around the enumeration or the save, so exceptions reach the caller.
        /// </summary>
        public void ListSessions()
        {
            SessionLogger.LogString("Begin -- ListSessions");

            // The folder is the common application data directory plus the company and product
            // names taken from the settings singleton.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.GetInstance().COMPANY_NAME_GENERIC);
            filePath = Path.Combine(filePath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
            string sessInfoFile = Path.Combine(filePath, "_sinf.xml");

            // Any error from deleting an earlier file is swallowed; the save at the end writes the
            // file again either way.
            try
            {//delete if file exists
                File.Delete(sessInfoFile);
            }
            catch (Exception) { }

            List<CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO> sessions = TerminalServicesHandlers.EnumerateSessions(string.Empty);
            XmlDocument doc = new XmlDocument();
            XmlElement mainElem = doc.CreateElement("Sessions");
            foreach (CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO session in sessions)
            {
                // Both strings are copied into managed strings before WTSFreeMemory releases the
                // native buffers, so that order must be kept. They are read as ANSI text.
                IntPtr ptrUser = TerminalServicesHandlers.QuerySessionInformation(IntPtr.Zero, session.SessionID, CommonWin32.WTS_INFO_CLASS.WTSUserName);
                IntPtr ptrDomain = TerminalServicesHandlers.QuerySessionInformation(IntPtr.Zero, session.SessionID, CommonWin32.WTS_INFO_CLASS.WTSDomainName);
                string username = Marshal.PtrToStringAnsi(ptrUser);
                string domain = Marshal.PtrToStringAnsi(ptrDomain);

                CommonWin32.WTSFreeMemory(ptrUser);
                CommonWin32.WTSFreeMemory(ptrDomain);

                XmlElement sessionElement = doc.CreateElement("Session");

                XmlElement userElement = doc.CreateElement("Username");
                userElement.InnerText = username;
                sessionElement.AppendChild(userElement);

                XmlElement domainElement = doc.CreateElement("Domain");
                domainElement.InnerText = domain;
                sessionElement.AppendChild(domainElement);

                XmlElement idElement = doc.CreateElement("ID");
                idElement.InnerText = session.SessionID.ToString();
                sessionElement.AppendChild(idElement);

                XmlElement stateElement = doc.CreateElement("State");
                // The state is stored as its integer value, not its enum name. For example, a
                // disconnected session is written as the numeric value of WTSDisconnected.
                stateElement.InnerText = ((int)session.State).ToString();
                sessionElement.AppendChild(stateElement);

                SessionLogger.LogString(string.Format("Found active session: ID={0}, Username={1}, Domain={2}, State={3}", session.SessionID, username, domain, session.State));

                mainElem.AppendChild(sessionElement);
            }

            // The root is attached to the document only after all Session elements have been added
            // to it; Save then creates or overwrites the file.
            doc.AppendChild(mainElem);
            doc.Save(sessInfoFile);

            SessionLogger.LogString("Sessions file created");
        }

        /// <summary>
        /// Launches into the session named by SessionID without searching for it. The username,
        /// domain and SID fields are only logged. The session's token is turned into a primary
        /// token, a Unicode environment block is built from it, and the process is started on that
        /// session's interactive desktop. The return value follows the token and
        /// CreateProcessAsUser results.
        /// </summary>
        public bool LaunchProcessInSessionId(DalvoniaProcessInfo zProcInfo)
        {
            SessionLogger.LogString("Begin -- LaunchProcessInSessionId");

            SessionLogger.LogString("Launching app in session ID: " + zProcInfo.SessionID);
            SessionLogger.LogString("App Path: " + zProcInfo.processPath);
            SessionLogger.LogString("Arguments: " + zProcInfo.processArgs);
            SessionLogger.LogString("Username: " + zProcInfo.sessionUsername);
            SessionLogger.LogString("Domain: " + zProcInfo.sessionDomain);
            SessionLogger.LogString("SID: " + zProcInfo.sessionSID);

            bool result = false;
            IntPtr sessionToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environmentBlock = IntPtr.Zero;

            try
            {
                SessionLogger.LogString("Acquiring session token");
                // On failure any handle that was returned anyway is closed before returning false.
                // This early return happens before any resource that the finally block frees has
                // been created.
                result = TerminalServicesHandlers.GetSessionToken(zProcInfo.SessionID, out sessionToken);
                SessionLogger.LogString("Token acquired: " + result.ToString());

                if (result == false)
                {
                    SessionLogger.LogError("Failed acquiring session token. WINERR: " + Marshal.GetLastWin32Error());

                    if (sessionToken != IntPtr.Zero)
                        CommonWin32.CloseHandle(sessionToken);

                    return false;
                }

                SessionLogger.LogString("Acquiring primary token");
                // GetPrimaryToken returns its own duplicate, so the session token is closed
                // straight away and only primaryToken is freed in the finally block.
                primaryToken = GetPrimaryToken(sessionToken);
                CommonWin32.CloseHandle(sessionToken);

                CommonWin32.STARTUPINFO si = new CommonWin32.STARTUPINFO();
                CommonWin32.PROCESS_INFORMATION pi = new CommonWin32.PROCESS_INFORMATION();
                si.cb = Marshal.SizeOf(si);
                si.lpDesktop = "Winsta0\\Default";
                CommonWin32.SECURITY_ATTRIBUTES saProcess = new CommonWin32.SECURITY_ATTRIBUTES();
                CommonWin32.SECURITY_ATTRIBUTES saThread = new CommonWin32.SECURITY_ATTRIBUTES();

                string processArgs = "\"" + zProcInfo.processPath + "\"";
                if (!string.IsNullOrEmpty(zProcInfo.processArgs))
                    processArgs += " " + zProcInfo.processArgs;

                SessionLogger.LogString("Creating environment block using primary token");
                // If GetPrimaryToken returned zero, this call receives a zero token and the method
                // returns false here.
                if (false == CommonWin32.CreateEnvironmentBlock(out environmentBlock, primaryToken, false))
                {
                    int errorCode = CommonWin32.GetLastError();
                    SessionLogger.LogError("Failed creating environment block. WINERR: " + errorCode);
                    return false;
                }


                SessionLogger.LogString("Creating process with primary token, and environment block. Command: " + processArgs);

                StringBuilder sbProcessArgs = new StringBuilder(processArgs);

                // Uses the same flags and desktop as the other two launch paths.
                result = CommonWin32.CreateProcessAsUser(primaryToken,
                                                          null,
                                                          sbProcessArgs,
                                                          ref saProcess,
                                                          ref saThread,
                                                          false,
                                                          CommonWin32.CreationFlags.DETACHED_PROCESS | CommonWin32.CreationFlags.CREATE_UNICODE_ENVIRONMENT,
                                                          environmentBlock,
                                                          null,
                                                          ref si,
                                                          ref pi);

                if (result == false)
                {
                    int errCode = Marshal.GetLastWin32Error();
                    string error = string.Format("CreateProcessAsUser WINERR: {0}", errCode);
                    SessionLogger.LogError("Failed creating process: " + error);
                }
                else
                {
                    SessionLogger.LogString("Process created successfully");
                    try
                    {
                        //We no longer need process handle, free it.
                        CommonWin32.CloseHandle(pi.hThread);
                        CommonWin32.CloseHandle(pi.hProcess);
                    }
                    catch (Exception ex)
                    {
                        SessionLogger.LogException("Exception closing process handles.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SessionLogger.LogException("LaunchProcessInSessionId Exception.", ex);
            }
            finally
            {
                // The session token was already closed above, so only the duplicate and the
                // environment block remain to free.
                if (primaryToken != IntPtr.Zero)
                    CommonWin32.CloseHandle(primaryToken);

                if (environmentBlock != IntPtr.Zero)
                    CommonWin32.DestroyEnvironmentBlock(environmentBlock);
            }

            SessionLogger.LogString("LaunchProcessInSessionId - FINAL RESULT: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Returns false only when an exception is thrown. A false result from
        /// ConnectAllMappedDrives is logged, but true is still returned.
        /// </summary>
        public bool ConnectMappedDrives(IntPtr userToken, CommonWin32.PROFILEINFO profInfo)
        {
            try
            {
                SessionLogger.LogString("Connecting mapped network drives");
                //Connect to network drives for impersonated user
                MappedDrives md = new MappedDrives();
                if (!md.ConnectAllMappedDrives(userToken, profInfo))
                {
                    SessionLogger.LogError("Failed connecting network drives. WINERR: " + Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                SessionLogger.LogException("Exception connecting mapped drives", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs on with the given password, loads the profile and impersonates the account on the
        /// calling thread. The impersonation context is a local variable and is not undone here, so
        /// the thread keeps running as that user after the method returns. Returns true once
        /// impersonation succeeds; the mapped-drive result is ignored.
        /// </summary>
        public bool LogOnAndImpersonate(string username, string domain, string password, string logName = "")
        {
            SessionLogger.LogString(string.Format("Logging in installer: {0}@{1}", username, domain));
            SafeTokenHandle userToken;
            if (!LogOnUser(username, domain, password, out userToken))
            {
                SessionLogger.LogError("Failed to logon. WINERR: " + Marshal.GetLastWin32Error());
                return false;
            }

            SessionLogger.LogString("Loading user profile");
            CommonWin32.PROFILEINFO profInfo;
            if (!LoadUserProfile(userToken.DangerousGetHandle(), username, out profInfo))
            {
                SessionLogger.LogError("Failed to load user profile. WINERR: " + Marshal.GetLastWin32Error());
                return false;
            }

            SessionLogger.LogString("Impersonating installer");
            WindowsIdentity identity = null;
            WindowsImpersonationContext context = null;
            if (!ImpersonateUser(userToken.DangerousGetHandle(), out identity, out context))
            {
                SessionLogger.LogError("Failed to impersonate user. WINERR: " + Marshal.GetLastWin32Error());
                return false;
            }

            // The log is re-initialised only after impersonation, so the log named here is opened
            // while the thread runs as the logged-on user.
            if (!string.IsNullOrEmpty(logName))
                SessionLogger.InitLog(logName);

            ConnectMappedDrives(userToken.DangerousGetHandle(), profInfo);

            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Performs an interactive logon with the default provider; LogonUser reports success with
        /// a nonzero value. Exceptions are logged and give false, and in that case userToken may
        /// still be null.
        /// </summary>
        private bool LogOnUser(string username, string domain, string password, out SafeTokenHandle userToken)
        {
            bool result = false;
            userToken = null;

            try
            {
                SessionLogger.LogString("Logging on user: " + username + "@" + domain);
                result = CommonWin32.LogonUser(username, domain, password, CommonWin32.LU_Type.LOGON32_LOGON_INTERACTIVE, CommonWin32.LU_Provider.LOGON32_PROVIDER_DEFAULT,
                    out userToken) != 0;

                if (result == false && userToken != null)
                    SessionLogger.LogError("Failed logging on user New Credentials. WINERR: " + Marshal.GetLastWin32Error());

            }
            catch (Exception ex)
            {
                SessionLogger.LogException("Exception logging on user", ex);
            }

            SessionLogger.LogString("LogOnUser - Result: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Fails with false on a zero token, on a LoadUserProfile failure, on a zero hProfile, or
        /// on an exception. profileInfo is assigned a new structure first, so the out value is
        /// always set.
        /// </summary>
        private bool LoadUserProfile(IntPtr token, string username, out CommonWin32.PROFILEINFO profileInfo)
        {
            SessionLogger.LogString("Loading User profile");

            profileInfo = new CommonWin32.PROFILEINFO();

            if (token == IntPtr.Zero)
            {
                SessionLogger.LogError("Invalid token specified. aborting");
                return false;
            }

            try
            {
                // Win32 reads dwSize to recognise the structure, so it must be filled before the
                // call.
                profileInfo.dwSize = Marshal.SizeOf(profileInfo);
                profileInfo.lpUserName = username;
                profileInfo.dwFlags = 1; //PI_NOUI

                SessionLogger.LogString("Loading user profile");

                bool result = CommonWin32.LoadUserProfile(token, ref profileInfo);

                SessionLogger.LogString("User profile loaded: " + result.ToString());

                if (result == false)
                {
                    SessionLogger.LogError("Failed loading profile. WINERR: " + Marshal.GetLastWin32Error());
                    // A profile handle returned together with a failure is closed before
                    // returning, so no handle is left open on this path.
                    if (profileInfo.hProfile != IntPtr.Zero)
                        CommonWin32.CloseHandle(profileInfo.hProfile);
                    return false;
                }

                if (profileInfo.hProfile == IntPtr.Zero)
                {
                    SessionLogger.LogString("Profile loaded successfully but the returned profile is invalid");
                    SessionLogger.LogError("WINERR: " + Marshal.GetLastWin32Error());
                    return false;
                }
                else
                    SessionLogger.LogString("profile loaded successfully");

                return true;
            }
            catch (Exception ex)
            {
                SessionLogger.LogException("Exception loading user profile", ex);
            }

            return false;
        }

        /// <summary>
        /// Builds a WindowsIdentity from the token and impersonates it. Returns true only when an
        /// impersonation context was obtained, and the caller must call Undo on that context to
        /// switch back. Exceptions from either step are logged and give false.
        /// </summary>
        private bool ImpersonateUser(IntPtr token, out WindowsIdentity identity, out WindowsImpersonationContext context)
        {
            SessionLogger.LogString("1-Impersonating user");
            // The identity is logged before and after the switch so the log shows which account
            // the thread runs as.
            WindowsIdentity curId = WindowsIdentity.GetCurrent();
            if (curId != null)
                SessionLogger.LogString("2-I am: " + curId.Name);

            identity = null;
            context = null;

            try
            {
                identity = new WindowsIdentity(token);
                if (identity == null)
                    return false;

                SessionLogger.LogString("Windows identity taken from token: " + identity.Name);

                try
                {
                    // RevertToSelf drops any impersonation already active on the thread, so the
                    // new one starts from the process's own identity rather than being layered on
                    // top.
                    CommonWin32.RevertToSelf();
                    context = identity.Impersonate();
                }
                catch (Exception ex)
                {
                    SessionLogger.LogException("Exception impersonating user", ex);
                }

                if (context == null)
                    SessionLogger.LogError("Failed impersonating user. WINERR: " + Marshal.GetLastWin32Error());
                else
                {
                    SessionLogger.LogString("User impersonated successfully");

                    curId = WindowsIdentity.GetCurrent();
                    if (curId != null)
                        SessionLogger.LogString("I am: " + curId.Name);
                }

                return (context != null);
            }
            catch (Exception ex)
            {
                SessionLogger.LogException("Exception impersonating user.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false at once if the token or the profile handle is zero. Otherwise it unloads
        /// the profile and then undoes the context, and a failure of either step makes the result
        /// false. A null context makes Undo throw, which is caught by the inner handler and also
        /// gives false.
        /// </summary>
        private bool UnloadProfile(IntPtr token, CommonWin32.PROFILEINFO profInfo, WindowsImpersonationContext context)
        {
            if (token == IntPtr.Zero || profInfo.hProfile == IntPtr.Zero)
                return false;

            bool result = true;
            try
            {
                if (false == CommonWin32.UnloadUserProfile(token, profInfo.hProfile))
                    result = false;
                try
                {
                    context.Undo();                //Switch the user context back to origianl.
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Looks for the credentials file in the product folder under common application data, and
        /// falls back to a fixed folder pair if it is not there. The file is loaded and unlocked
        /// with the settings key into a string, parsed as XML, and its fields are copied into
        /// zProcInfo. Returns true only when a username and password were both found.
        /// </summary>
        private bool FillInstallerInfo(ref DalvoniaProcessInfo zProcInfo)
        {
            SessionLogger.LogString("Reading installer information");

            string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string serverInfPath = Path.Combine(filepath, Settings.GetInstance().COMPANY_NAME_GENERIC);
            serverInfPath = Path.Combine(serverInfPath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
            serverInfPath = Path.Combine(serverInfPath, "params.genc");
            SessionLogger.LogString("Reading info from: " + serverInfPath);
            if (!File.Exists(serverInfPath))
            {
                SessionLogger.LogError("Could not find file: " + serverInfPath);

                serverInfPath = Path.Combine(filepath, "Zenmevio");
                serverInfPath = Path.Combine(serverInfPath, "Dalvonia");
                serverInfPath = Path.Combine(serverInfPath, "params.genc");
                SessionLogger.LogString("Reading info from: " + serverInfPath);
                if (!File.Exists(serverInfPath))
                {
                    SessionLogger.LogError("CRITICAL ERROR: Server credentials do not exist on machine. USER NEEDS TO RUN AUTHENTIACATION APP");
                    return false;
                }
            }

            string outBuffer = string.Empty;
            if (!Settings.LoadSecureFile(serverInfPath, Settings.GetInstance()._SK, ref outBuffer))
            {
                SessionLogger.LogError("CRITICAL ERROR: Failed loading server credentials. USER NEEDS TO RUN AUTHENTIACATION APP");
                return false;
            }

            XmlDocument doc = new System.Xml.XmlDocument();
            // With the resolver cleared, no external DTDs or entities are fetched while the XML is
            // parsed.
            doc.XmlResolver = null;
            doc.InnerXml = outBuffer;
            XmlNode node = doc.DocumentElement;
            if (node == null)
            {
                SessionLogger.LogError("CRITICAL ERROR: Server credentials file corruption detected. USER NEEDS TO RUN AUTHENTIACATION APP");
                return false;
            }

            // Only direct children of the root named exactly User, Pass, Domain or SID are read,
            // with case-sensitive names. Other elements are ignored, and if a name appears twice
            // the later value wins.
            foreach (System.Xml.XmlNode xmlUserNode in node.ChildNodes)
            {
                if (xmlUserNode.Name == "User")
                {
                    zProcInfo.sessionUsername = xmlUserNode.InnerText;
                }
                else if (xmlUserNode.Name == "Pass")
                {
                    zProcInfo.sessionPassword = xmlUserNode.InnerText;
                }
                else if (xmlUserNode.Name == "Domain")
                {
                    zProcInfo.sessionDomain = xmlUserNode.InnerText;
                }
                else if (xmlUserNode.Name == "SID")
                {
                    zProcInfo.sessionSID = xmlUserNode.InnerText;
                }
            }

            if (string.IsNullOrEmpty(zProcInfo.sessionDomain) && zProcInfo.sessionUsername.Contains("@"))
            {//This case essentially only applies to domain accounts, no need to check for trusted domain
                List<string> userParts = new List<string>(zProcInfo.sessionUsername.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries));
                if (userParts.Count == 2)
                {
                    zProcInfo.sessionUsername = userParts[0];
                    zProcInfo.sessionDomain = userParts[1];
                }
            }

            SessionLogger.LogString("Installer Info:");
            SessionLogger.LogString("Username: " + zProcInfo.sessionUsername);
            SessionLogger.LogString("Domain: " + zProcInfo.sessionDomain);
            SessionLogger.LogString("SID: " + zProcInfo.sessionSID);

            // Domain and SID are optional, but the username and password are both required.
            if (string.IsNullOrEmpty(zProcInfo.sessionUsername) || string.IsNullOrEmpty(zProcInfo.sessionPassword))
            {
                SessionLogger.LogError("CRITICAL ERROR: Windows Username and/or password not found in credentials file. USER NEEDS TO RUN AUTHENTIACATION APP");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a primary token for the session whose user matches the given SID or name, or
        /// IntPtr.Zero on failure. The caller owns the returned handle and must close it. If no
        /// session matches, the -1 from FindActiveSession is passed to GetSessionToken as is.
        /// </summary>
        private IntPtr GetUserToken(string username, string domain, string SID)
        {
            SessionLogger.LogString("Getting User Token");

            IntPtr primaryToken = IntPtr.Zero;
            IntPtr sessionToken = IntPtr.Zero;
            SessionLogger.LogString("Start Enumerating sessions");
            //enumerate all the sessions
            List<CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO> sessions = TerminalServicesHandlers.EnumerateSessions(string.Empty);
            SessionLogger.LogString(string.Format("Done Enumerating sessions. Found: {0} sessions", sessions.Count));
            SessionLogger.LogString("Finding Active session ID");
            //find the active session
            int sessionID = FindActiveSession(username, domain, SID, sessions);
            SessionLogger.LogString("Active sessionID found: " + sessionID);

            //acquire the token from the session
            SessionLogger.LogString("Finding session token");

            // A handle returned together with a failure is closed before returning zero.
            bool result = TerminalServicesHandlers.GetSessionToken(sessionID, out sessionToken);

            SessionLogger.LogString("Session token acquired: " + result.ToString());
            if (result == false)
            {
                SessionLogger.LogError("Failed acquiring session token. WINERR: " + Marshal.GetLastWin32Error());
                if (sessionToken != IntPtr.Zero)
                    CommonWin32.CloseHandle(sessionToken);

                return IntPtr.Zero;
            }

            SessionLogger.LogString("Acquiring primary token");
            //make primary token
            primaryToken = GetPrimaryToken(sessionToken);
            SessionLogger.LogString("Primary token acquired: " + (primaryToken != IntPtr.Zero).ToString());
            //release session token
            CommonWin32.CloseHandle(sessionToken);

            return primaryToken;
        }

        /// <summary>
        /// Turns a session or logon token into a primary token that CreateProcessAsUser accepts. On
        /// Vista and newer, a limited UAC token is replaced by its linked full token first.
        /// elevType defaults to Full, so on older systems, or when the elevation query fails, the
        /// token is simply duplicated. The input token is never closed here. Returns IntPtr.Zero on
        /// any failure, and the caller owns any nonzero result.
        /// </summary>
        private IntPtr GetPrimaryToken(IntPtr sessionToken)
        {
            SessionLogger.LogString("Get Primary token");
            CommonWin32.TOKEN_ELEVATION_TYPE elevType = CommonWin32.TOKEN_ELEVATION_TYPE.TokenElevationTypeFull;
            bool bTypeResult = true;

            //check if elevation type is checkable
            //this only applies to Win Vista and newer
            if (NeedCheckElevationType())
            {
                SessionLogger.LogString("Checking elevation type");
                //find out if limited elevation type was returned
                bTypeResult = GetElevationType(sessionToken, out elevType);
                if (bTypeResult == true)
                    SessionLogger.LogString("Elevation type: " + elevType);
                else
                    SessionLogger.LogError("Failed checking elevation type. WINERR: " + Marshal.GetLastWin32Error());
            }

            IntPtr primaryToken = IntPtr.Zero;
            //limited elevation type, we need to get the linked token
            if (bTypeResult && elevType == CommonWin32.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
            {
                SessionLogger.LogString("WARNING: Limited elevation detected.");
                IntPtr linkedToken = IntPtr.Zero;
                SessionLogger.LogString("Finding linked token");
                // A handle returned together with a failure is closed before returning zero.
                if (false == GetLinkedToken(sessionToken, out linkedToken))
                {
                    SessionLogger.LogError("Failed acquiring linked token. WINERR: " + Marshal.GetLastWin32Error());
                    if (linkedToken != IntPtr.Zero)
                        CommonWin32.CloseHandle(linkedToken);
                    return IntPtr.Zero;
                }

                SessionLogger.LogString("Linked token found. Duplication linked token");

                //duplicate the token, to get the primary token
                bool result = CommonWin32.DuplicateTokenEx(linkedToken, (uint)(CommonWin32.TOKEN_ASSIGN_PRIMARY | CommonWin32.TOKEN_ALL_ACCESS),
                                                           IntPtr.Zero,
                                                           CommonWin32.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                                                           CommonWin32.TOKEN_TYPE.TokenPrimary,
                                                           out primaryToken);
                if (false == result)
                {
                    SessionLogger.LogString("Failed duplicating token. WINERR: " + Marshal.GetLastWin32Error());
                    if (primaryToken != IntPtr.Zero)
                        CommonWin32.CloseHandle(primaryToken);
                }

                SessionLogger.LogString("Duplication result: " + result.ToString());

                //free the temporary session token
                CommonWin32.CloseHandle(linkedToken);

                if (false == result)
                    return IntPtr.Zero;

                return primaryToken;
            }
            else
            {
                //duplicate the token, to get the primary token
                SessionLogger.LogString("Duplicating session token.");
                // Same duplication as the linked branch, applied to the input token itself.
                bool result = CommonWin32.DuplicateTokenEx(sessionToken, (uint)(CommonWin32.TOKEN_ASSIGN_PRIMARY | CommonWin32.TOKEN_ALL_ACCESS),
                                                           IntPtr.Zero,
                                                           CommonWin32.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                                                           CommonWin32.TOKEN_TYPE.TokenPrimary,
                                                           out primaryToken);
                if (false == result)
                {
                    SessionLogger.LogError("Failed duplicating session token. WINERR: " + Marshal.GetLastWin32Error());
                    if (primaryToken != IntPtr.Zero)
                        CommonWin32.CloseHandle(primaryToken);
                }

                SessionLogger.LogString("Session token duplication success; " + result.ToString());

                if (false == result)
                    return IntPtr.Zero;

                return primaryToken;
            }
        }

        /// <summary>
        /// Reads the token's TOKEN_ELEVATION_TYPE into a 4-byte native buffer and casts the 32-bit
        /// value to the enum. dowrd serves as both the buffer size passed in and the length written
        /// back. The buffer is freed on both the success and failure paths. Returns false without
        /// changing elevType from Full if allocation or the query fails.
        /// </summary>
        private bool GetElevationType(IntPtr token, out CommonWin32.TOKEN_ELEVATION_TYPE elevType)
        {
            SessionLogger.LogString("Finding token elevation type");

            elevType = CommonWin32.TOKEN_ELEVATION_TYPE.TokenElevationTypeFull;
            int dowrd = 4;
            IntPtr typePtr = Marshal.AllocHGlobal(dowrd);
            if (typePtr == IntPtr.Zero)
            {
                SessionLogger.LogError("Failed allocation. WINERR: " + Marshal.GetLastWin32Error());
                return false;
            }

            if (!CommonWin32.GetTokenInformation(token, CommonWin32.TOKEN_INFORMATION_CLASS.TokenElevationType, typePtr, dowrd, out dowrd))
            {
                SessionLogger.LogError("Failed querying token information. WINERR: " + Marshal.GetLastWin32Error());
                Marshal.FreeHGlobal(typePtr);
                return false;
            }

            elevType = (CommonWin32.TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(typePtr);
            SessionLogger.LogString("Found elevation type: " + elevType);
            Marshal.FreeHGlobal(typePtr);

            return true;
        }

        /// <summary>
        /// Queries TokenLinkedToken, whose result is a structure holding a single handle, so the
        /// buffer is one pointer wide. The handle read back is a new token that the caller must
        /// close; GetPrimaryToken does so after duplicating it. The buffer is freed on every path.
        /// </summary>
        private bool GetLinkedToken(IntPtr token, out IntPtr linkedToken)
        {
            SessionLogger.LogString("Acquiring linked token");

            linkedToken = IntPtr.Zero;
            int length = IntPtr.Size;
            IntPtr linkedTokenPtr = Marshal.AllocHGlobal(length);
            if (linkedTokenPtr == IntPtr.Zero)
            {
                SessionLogger.LogError("Failed allocation. WINERR: " + Marshal.GetLastWin32Error());
                return false;
            }

            if (false == CommonWin32.GetTokenInformation(token, CommonWin32.TOKEN_INFORMATION_CLASS.TokenLinkedToken, linkedTokenPtr, length, out length))
            {
                SessionLogger.LogError("Failed querying token information. WINERR: " + Marshal.GetLastWin32Error());
                if (linkedTokenPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(linkedTokenPtr);

                return false;
            }

            linkedToken = Marshal.ReadIntPtr(linkedTokenPtr);
            Marshal.FreeHGlobal(linkedTokenPtr);

            SessionLogger.LogString("Linked token acquired");
            return true;
        }

        /// <summary>
        /// Example: version 5.1 gives false, so tokens are duplicated unchanged; versions 6.1 and
        /// 10.0 give true, so the elevation type is checked.
        /// </summary>
        private bool NeedCheckElevationType()
        {
            //Win XP/ 2003 command log on session is 0,
            //but memeber of admin group gain full privilage already
            //Win Vista/ 7 user account control is on
            //app run as a admin member, and app doesn't have UAC manifest will gain limited Privilages

            //Checks OS major version >= 6, i.e. Vista or newer.
            return Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>Searches the active and disconnected sessions for the one that
        /// belongs to the specified user, comparing SIDs when available and
        /// username/domain otherwise.</summary>
        /// 
        /// <param name="username">The user's name</param>
        /// 
        /// <param name="domain">The user's domain</param>
        /// 
        /// <param name="SID">The user's SID</param>
        /// 
        /// <param name="sessions">The sessions to search</param>
        /// 
        /// <returns>The matching session ID, or -1 if none was found</returns>
        private int FindActiveSession(string username, string domain, string SID, List<CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO> sessions)
        {
            SessionLogger.LogString("Finding active session");

            // -1 is the "no match" result, and LaunchProcessAsInstaller maps it to 0.
            int sessionID = -1;

            // Without a username nothing can be matched, so no session is queried.
            if (string.IsNullOrEmpty(username))
            {
                SessionLogger.LogError("username is not specified, cannot query sessions");
                return -1;
            }

            foreach (CSWindowsServiceRecoveryProperty.CommonWin32.WTS_SESSION_INFO session in sessions)
            {
                SessionLogger.LogString("Checking sessionID: " + session.SessionID + " -Current State: " + session.State);

                // State value 0 is WTSActive in WTS_CONNECTSTATE_CLASS. Only active or
                // disconnected sessions are examined, and every other state is skipped.
                if ((int)session.State == 0
                     || session.State == CommonWin32.WTS_CONNECTSTATE_CLASS.WTSDisconnected
                    )
                {
                    SessionLogger.LogString("Checking information for Session ID: " + session.SessionID);
                    //get username and domain
                    IntPtr ptrUser = TerminalServicesHandlers.QuerySessionInformation(IntPtr.Zero, session.SessionID, CommonWin32.WTS_INFO_CLASS.WTSUserName);
                    IntPtr ptrDomain = TerminalServicesHandlers.QuerySessionInformation(IntPtr.Zero, session.SessionID, CommonWin32.WTS_INFO_CLASS.WTSDomainName);
                    string tmpUsername = Marshal.PtrToStringAnsi(ptrUser);
                    string tmpDomain = Marshal.PtrToStringAnsi(ptrDomain);

                    CommonWin32.WTSFreeMemory(ptrUser);
                    CommonWin32.WTSFreeMemory(ptrDomain);

                    //generate username@domain (if domain is available) for the session's user
                    string currUser = tmpUsername;
                    // Example: user "jdoe" with domain "CORP" gives "jdoe@CORP", which is the name
                    // passed to the SID lookup below. With no domain, only "jdoe" is passed.
                    if (!string.IsNullOrEmpty(tmpDomain))
                        currUser += "@" + tmpDomain;

                    //if both SIDs are available compare them, otherwise compare username and domain
                    string tmpSID = string.Empty;
                    try
                    {
                        // A failed lookup leaves tmpSID empty, which sends this session to the
                        // name comparison below.
                        tmpSID = WindowsAccountManager.GetAccountSid(currUser);
                    }
                    catch (Exception)
                    {
                        SessionLogger.LogException("Failed aquiring account SID. WINERR: " + Marshal.GetLastWin32Error(), null);
                    }

                    // The SID comparison is used only when both SIDs are known, and it is exact
                    // and case-sensitive. Otherwise the username is compared ignoring case, and
                    // the domain is checked only if one was given. The first matching session in
                    // enumeration order wins. For example, with no stored SID, user "JDOE" and an
                    // empty domain match a session of "jdoe" in any domain.
                    if (string.IsNullOrEmpty(SID) || string.IsNullOrEmpty(tmpSID))
                    {
                        SessionLogger.LogString(string.Format("Found active session {0}: Username={1}, Domain={2}", session.SessionID, tmpUsername, tmpDomain));

                        //match the username, and the domain if one was specified
                        if (string.Compare(tmpUsername, username, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (string.IsNullOrEmpty(domain) || string.Compare(tmpDomain, domain, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                SessionLogger.LogString(string.Format("Session match found (username/domain): {0}/{1}", tmpUsername, tmpDomain));
                                sessionID = session.SessionID;
                                break;
                            }
                        }
                    }
                    else
                    {
                        SessionLogger.LogString(string.Format("Found Active session {0}: SID:{1}", session.SessionID, tmpSID));
                        if (string.Compare(tmpSID, SID, StringComparison.Ordinal) == 0)
                        {
                            SessionLogger.LogString("Session match found (SID): " + tmpSID);
                            sessionID = session.SessionID;
                            break;
                        }
                    }
                }
            }

            // The value is a session ID from the enumeration, or -1 when no session matched.
            SessionLogger.LogString("User Session ID: " + sessionID);

            return sessionID;
        }
        #endregion
    }
}
