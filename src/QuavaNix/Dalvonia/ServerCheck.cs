/*
 * Decides whether the application, running in server mode, runs under the same Windows account
 * that installed it, and can impersonate that account when it does not. The installer's user,
 * password, domain and SID are stored as XML in a server params file whose path and loading come
 * from the Settings singleton; SaveServerCredentials writes that file and the other methods read
 * it back. IsServerAndSameUser is the entry point: it runs InitServerCheck, which compares the
 * stored SID or user name with the current account, and on failure in session 0 calls
 * ImpersonateInstaller to log on as the stored account. The verdict is kept in
 * Settings._bLastServerAndSameUser, and progress is reported through logEvent.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Xml;
using JalteTra;

#endregion

namespace Dalvonia
{
    /// <summary>
    /// Keeps no state of its own apart from logEvent subscribers; every flag and verdict is written
    /// to the shared Settings instance, so results are visible to any code reading Settings.
    /// </summary>
    internal class ServerCheck
    {
        #region Fields

        public delegate void LogDelegate(string msg, LogActionType type, LogActionStatus stat);

        /// <summary>
        /// Without a subscriber every message from this class is dropped, because LogToFile only
        /// raises this event and writes nothing itself.
        /// </summary>
        public event LogDelegate logEvent;

        #endregion

        #region Public Methods

        /// <summary>
        /// Win32 call that writes the calling thread's account name, in the requested format, into
        /// userName; a nonzero return means success. SetLastError = true is what lets callers read
        /// the failure code afterwards with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

        #endregion

        #region Enums

        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The defaults make most calls informational, successful entries; error paths pass Error
        /// or Critical explicitly.
        /// </summary>
        private void LogToFile(string sMessage, LogActionType type = LogActionType.Log, LogActionStatus stat = LogActionStatus.Successful)
        {
            if (logEvent != null)
                logEvent(sMessage, type, stat);
        }

        public ServerCheck()
        {

        }


        /// <summary>
        /// Logs on as the installer account stored in the server params file and impersonates it,
        /// storing the outcome in _bLastServerAndSameUser and returning the same value. The result
        /// is true only after a successful logon. A missing path or file, a failed load, empty
        /// text, no root element, an empty user or password, a failed logon or any exception all
        /// give false.
        /// </summary>
        public bool ImpersonateInstaller()
        {
            // A system backup run skips impersonation entirely and reports success without
            // changing _bLastServerAndSameUser.
            if (Settings.GetInstance().IsSystemBackup())
                return true;

            var settings = Settings.GetInstance();

            var DecryptedParams = string.Empty;
            // The path may be null or empty. That case and a missing file both fail before any
            // loading, with messages that tell them apart.
            var path = settings.GetServerConfigPath();

            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                string msg = String.IsNullOrEmpty(path) ? "Failed to get server params path" : String.Format("Server params File: \"{0}\" does not exist", path);
                LogToFile(msg, LogActionType.Error);
                settings._bLastServerAndSameUser = false;
                return false;
            }
            LogToFile("loading server params file: " + path);
            // LoadServerConfigFile returns the decrypted XML text through DecryptedParams. Empty
            // text after a successful load is still a failure.
            if (settings.LoadServerConfigFile(path, ref DecryptedParams))
            {
                LogToFile("server params file loaded successfully");

                if (String.IsNullOrEmpty(DecryptedParams))
                {
                    LogToFile("params file seems to be empty", LogActionType.Error);
                    settings._bLastServerAndSameUser = false;
                    return false;
                }

                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(DecryptedParams);

                    var Username = string.Empty;
                    var Domain = string.Empty;
                    var sUserSID = "";
                    var Password = "";

                    // DocumentElement is null when there is no root element. Malformed text makes
                    // LoadXml throw instead, and the catch below turns that into false.
                    XmlNode docRoot = doc.DocumentElement;
                    if (docRoot == null)
                    {
                        LogToFile("params file does not have a root element and seems malformed", LogActionType.Error);
                        settings._bLastServerAndSameUser = false;
                        return false;
                    }

                    // Only direct children of the root are scanned, and names are matched
                    // case-sensitively, so nested or differently cased elements are ignored. When
                    // an element repeats, its last value wins. The root's own name is not checked,
                    // and SID is read but not used for the logon.
                    foreach (XmlNode node in docRoot.ChildNodes)
                    {
                        if (node.Name == "User")
                            Username = node.InnerText;
                        else if (node.Name == "Domain")
                            Domain = node.InnerText;
                        else if (node.Name.CompareTo("SID") == 0)
                            sUserSID = node.InnerText;
                        else if (node.Name.CompareTo("Pass") == 0)
                            Password = node.InnerText;
                    }

                    // Domain may be empty, but both user name and password are required for the
                    // logon.
                    if (String.IsNullOrEmpty(Username) || String.IsNullOrEmpty(Password))
                    {
                        LogToFile("failed reading parameters from server params file, username and/or password are not set");
                        settings._bLastServerAndSameUser = false;
                        return false;
                    }

                    // A new SessionManager is created on each call, and this method keeps no
                    // reference to it.
                    var session = new SessionManager();

                    // Logging is initialised to GUI.txt before the logon, and again after a
                    // successful one, so the second call happens after the identity change.
                    SessionLogger.InitLog("GUI.txt");

                    // The fourth argument is an empty string. A false result means the logon did
                    // not succeed, and only the user name is logged.
                    var impResult = session.LogOnAndImpersonate(Username, Domain, Password, "");
                    
                    if (!impResult)
                    {
                        LogToFile("Failed to logon user: " + Username);
                        settings._bLastServerAndSameUser = false;
                        return false;
                    }

                    SessionLogger.InitLog("GUI.txt");
                }
                catch (Exception ex)
                {
                    // Any exception from parsing the XML or from the logon attempt ends here, and
                    // the check fails with the exception message logged.
                    LogToFile("Exception logging on user: " + ex.Message);
                    settings._bLastServerAndSameUser = false;
                    return false;
                }
            }
            else
            {
                LogToFile("Failed loading params file", LogActionType.Error);
                settings._bLastServerAndSameUser = false;
                return false;
            }

            // Reached only after a successful logon, so true here always follows a completed
            // impersonation.
            settings._bLastServerAndSameUser = true;
            return true;
        }

        /// <summary>
        /// Outside server mode the result is always false, and for a system backup always true;
        /// neither case touches the cached flag. With bForceInit, the default, InitServerCheck
        /// recomputes _bLastServerAndSameUser. With false, the value stored by an earlier check is
        /// reused unchanged.
        /// </summary>
        public bool IsServerAndSameUser(bool bForceInit = true)
        {
            var settings = Settings.GetInstance();
            if (!settings.IsServerMode())
                return false;

            if (settings.IsSystemBackup())
                return true;

            if (bForceInit)
                InitServerCheck();

            // When the account check failed, the current identity and AppData folder are logged
            // for diagnosis before impersonation is tried as a second route.
            if (!settings._bLastServerAndSameUser)
            {
                LogToFile("Failed to verify installer when running in system session");
                var current = WindowsIdentity.GetCurrent();
                if(current != null)
                    LogToFile("Current Identity: " + current.Name);

                LogToFile("Current AppData path: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

                // Session 0 is the non-interactive session that Windows services run in.
                // Impersonation is attempted only there, so an interactive user who is not the
                // installer keeps a false result.
                if (Process.GetCurrentProcess().SessionId == 0)
                {
                    if (!ImpersonateInstaller())
                        LogToFile("Failed to impersonate installer");
                    else
                    {
                        LogToFile("impersonation success");
                        // Logged again after impersonation so the log shows whether the AppData
                        // folder resolves differently under the new identity.
                        LogToFile("Current AppData: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

                        var newID = WindowsIdentity.GetCurrent();
                        if(newID != null)
                            LogToFile("Current Identity: " + newID.Name);
                    }
                }
                LogToFile("Checking installer credentials for the first time --- DONE: " + settings._bLastServerAndSameUser);
            }
            // Returns whatever InitServerCheck or ImpersonateInstaller last stored.
            return settings._bLastServerAndSameUser;
        }

        /// <summary>
        /// Reads the EnableServerMode feature setting and caches in Settings both the answer and
        /// the fact that the check ran. Any value other than the string "0" enables server mode, so
        /// "1", "" and a null result all count as enabled.
        /// </summary>
        public bool IsServerMode()
        {
            var settings = Settings.GetInstance();
            settings._bServerModeCheckInit = true;

            var bServerMode = (string)settings.GetValue("AppConfig:EnableServerMode", Settings.SettingsType.Features);
            settings._bServerMode = (bServerMode != "0");
            return settings._bServerMode;
        }

        /// <summary>
        /// Returns the stored installer user name, or an empty string when the path or file is
        /// missing, loading fails, the text is empty, there is no root, there is no User element,
        /// or parsing throws. The password is never read. The stored SID comes back through SID,
        /// which is reset to empty first so that every early return leaves it defined.
        /// </summary>
        public string GetServerInstallerName(out string SID)
        {
            LogToFile("Getting installer username");
            var settings = Settings.GetInstance();
            var DecryptedParams = string.Empty;

            var path = settings.GetServerConfigPath();
            SID = "";
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                string msg = String.IsNullOrEmpty(path) ? "Failed to get server params path" : String.Format("Server params File: \"{0}\" does not exist", path);
                LogToFile(msg, LogActionType.Error);
                return string.Empty;
            }
            LogToFile(String.Format("Server params path: {0}", path));

            LogToFile("loading server params file");
            if (settings.LoadServerConfigFile(path, ref DecryptedParams))
            {
                LogToFile("params file has been loaded successfully");

                // Unlike the other readers, this method logs an empty file as an ordinary entry
                // rather than an error.
                if (String.IsNullOrEmpty(DecryptedParams))
                {
                    LogToFile("server params file is empty", LogActionType.Log);
                    return string.Empty;
                }

                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(DecryptedParams);

                    var Username = string.Empty;
                    var Domain = string.Empty;
                    var SSID = string.Empty;


                    XmlNode docRoot = doc.DocumentElement;
                    if (docRoot == null)
                    {
                        LogToFile("could not find param file xml root", LogActionType.Log);
                        return string.Empty;
                    }

                    foreach (XmlNode node in docRoot.ChildNodes)
                    {
                        if (node.Name == "User")
                            Username = node.InnerText;
                        else if (node.Name == "Domain")
                            Domain = node.InnerText;
                        else if (node.Name.CompareTo("SID") == 0)
                            SSID = node.InnerText;
                    }
                    LogToFile(String.Format("Saved username=\"{0}\" \n Saved Domain=\"{1}\"", Username, Domain));
                    LogToFile("Saved SID: " + SSID);
                    // SID is assigned before the user name check, so a file with a SID but no User
                    // element yields an empty name together with a non-empty SID.
                    SID = SSID;
                    if (String.IsNullOrEmpty(Username))
                        return string.Empty;

                    return Username;
                }
                catch (Exception x)
                {
                    LogToFile("failed reading parameters from server params file");
                    LogToFile("exception: " + x.Message);
                }
            }
            else
                LogToFile("Failed to load encrypted params file");

            // Reached after a failed load or a caught parsing exception.
            return string.Empty;
        }

        /// <summary>
        /// Writes the installer credentials as XML, a Credential root with User, Pass, Domain and
        /// SID children, which are the element names the readers in this class match. The text goes
        /// to Settings.SaveSecureFile with the _SK value from Settings. When no path is configured,
        /// the method logs and returns. Exceptions from directory creation or saving reach the
        /// caller.
        /// </summary>
        public void SaveServerCredentials(string sUser, string sPass, string sDomain, string sSID)
        {
            var ServerPath = Settings.GetInstance().GetServerConfigPath();
            if (string.IsNullOrEmpty(ServerPath))
            {
                LogToFile("Failed getting server credentials path");
                return;
            }

            // A missing parent directory is created first. When the path has no directory part,
            // GetDirectoryName gives null or empty and nothing is created.
            var ServerDir = Path.GetDirectoryName(ServerPath);
            if (!string.IsNullOrEmpty(ServerDir) && !Directory.Exists(ServerDir))
                Directory.CreateDirectory(ServerDir);
            var sXml = new XmlDocument();
            var declare = sXml.CreateXmlDeclaration("1.0", "utf-8", null);
            sXml.AppendChild(declare);
            var parent = sXml.CreateElement("Credential");
            sXml.AppendChild(parent);

            var child = sXml.CreateElement("User");
            child.InnerText = sUser;
            parent.AppendChild(child);

            child = sXml.CreateElement("Pass");
            child.InnerText = sPass;
            parent.AppendChild(child);

            child = sXml.CreateElement("Domain");
            child.InnerText = sDomain;
            parent.AppendChild(child);

            child = sXml.CreateElement("SID");
            child.InnerText = sSID;
            parent.AppendChild(child);

            // OuterXml includes the declaration, so the saved text is the utf-8 XML header
            // followed by the single Credential element.
            var sXmlnv = sXml.OuterXml;

            Settings.SaveSecureFile(ServerPath, Settings.GetInstance()._SK, sXmlnv);
        }
        #endregion

        #region private
        /// <summary>
        /// Compares the installer recorded in the server params file with the account the process
        /// runs as, and stores the verdict in _bLastServerAndSameUser instead of returning it.
        /// Every exit path assigns the flag. A matching SID or a case-insensitive user name match
        /// sets true. A missing file, empty data, a failed lookup of the current name, a name
        /// mismatch or an exception sets false.
        /// </summary>
        void InitServerCheck()
        {
            LogToFile("Starting server credentials check");
            Settings oSettings = Settings.GetInstance();
            // _bServerInit is set before any check, so Settings records that the check started
            // even when it fails early.
            oSettings._bServerInit = true;

            var path = oSettings.GetServerConfigPath();

            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                string msg = String.IsNullOrEmpty(path) ? "Failed to get server params path" : String.Format("Server params File: \"{0}\" does not exist", path);
                LogToFile(msg, LogActionType.Error);
                oSettings._bLastServerAndSameUser = false;
                return;
            }

            string DecryptedParams = string.Empty;

            LogToFile("loading server params file: " + path);
            if (oSettings.LoadServerConfigFile(path, ref DecryptedParams))
            {
                LogToFile("server params file loaded successfully");

                if (String.IsNullOrEmpty(DecryptedParams))
                {
                    LogToFile("params file seems to be empty", LogActionType.Error);
                    oSettings._bLastServerAndSameUser = false;
                    return;
                }

                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(DecryptedParams);

                    var Username = string.Empty;
                    var Domain = string.Empty;
                    var SSid = "";
                    var Pass = "";

                    XmlNode docRoot = doc.DocumentElement;
                    if (docRoot == null)
                    {
                        LogToFile("params file does not have a root element and seems malformed", LogActionType.Error);
                        oSettings._bLastServerAndSameUser = false;
                        return;
                    }

                    // Pass is read only so that the credentials can be rewritten with a resolved
                    // SID; the comparison itself never uses the password.
                    foreach (XmlNode node in docRoot.ChildNodes)
                    {
                        if (node.Name == "User")
                            Username = node.InnerText;
                        else if (node.Name == "Domain")
                            Domain = node.InnerText;
                        else if (node.Name.CompareTo("SID") == 0)
                            SSid = node.InnerText;
                        else if (node.Name.CompareTo("Pass") == 0)
                            Pass = node.InnerText;
                    }

                    LogToFile("Saved Username: " + Username);
                    LogToFile("Saved Domain: " + Domain);
                    LogToFile("Saved SID: " + SSid);

                    if (string.IsNullOrEmpty(SSid))
                    {
                        string sFullUsername = !string.IsNullOrEmpty(Domain)
                                                   ? string.Format("{0}@{1}", Username, Domain)
                                                   : Username;
                        try
                        {
                            SSid = WindowsAccountManager.GetAccountSid(sFullUsername);
                        }
                        catch (Exception x)
                        {
                            LogToFile("Exception getting installer SID: " + x.Message);
                        }
                        LogToFile("Installer SID: " + SSid);
                        if (!string.IsNullOrEmpty(SSid) && !string.IsNullOrEmpty(Username) && (!string.IsNullOrEmpty(Pass)))
                        {
                            try
                            {
                                SaveServerCredentials(Username, Pass, Domain, SSid);
                            }
                            catch (Exception) { }
                        }
                    }


                    // With neither a name nor a SID there is nothing to compare against, so the
                    // check fails.
                    if (String.IsNullOrEmpty(Username) && String.IsNullOrEmpty(SSid))
                    {
                        LogToFile("Saved username and SID are empty", LogActionType.Log);
                        oSettings._bLastServerAndSameUser = false;
                        return;
                    }
                    // A domain is appended only to bare names; a name already containing '@' or
                    // '/' is kept as is. Every name comparison below uses this qualified form, so
                    // the current account's name must be built the same way to match.
                    if (!String.IsNullOrEmpty(Domain) && (!Username.Contains("@") && !Username.Contains(@"/")))
                    {
                        Username += "@" + Domain;
                        LogToFile("Fully qualified username= " + Username);
                    }

                    // The builder asks for 1024 characters. size then takes the builder's actual
                    // capacity, which may be larger, and is passed as the buffer length.
                    uint size = 1024;
                    var builder = new StringBuilder((int)size);
                    size = (uint)builder.Capacity;
                    string s = string.Empty;
                    LogToFile("Getting current logged on user [NameUserPrincipal] username");
                    // First attempt uses the current user's principal name. The SID test runs
                    // first; if it does not match, a non-empty principal name settles the result
                    // either way through the name comparison.
                    if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal, builder, ref size) != 0)
                    {
                        s = builder.ToString();
                        LogToFile("Current logged on user username: " + s);

                        var sCurrentSid = "";
                        try
                        {
                            sCurrentSid = WindowsAccountManager.GetAccountSid(s);
                        }
                        catch (Exception x)
                        {
                            LogToFile("Exception getting current user sid: " + x.Message);
                        }
                        LogToFile("Currently logged on SID: " + sCurrentSid);
                        // SIDs are compared only when both are known, using a case-sensitive
                        // CompareTo. A mismatch or a missing SID falls through to the name
                        // comparison instead of failing.
                        if (!string.IsNullOrEmpty(SSid) && !string.IsNullOrEmpty(sCurrentSid))
                        {
                            LogToFile("Installer SID: " + SSid);
                            LogToFile("Current SID: " + sCurrentSid);
                            if (sCurrentSid.CompareTo(SSid) == 0)
                            {
                                LogToFile("SIDs match and application can run normally -- 1");
                                oSettings._bLastServerAndSameUser = true;
                                return;
                            }
                        }

                        if (!string.IsNullOrEmpty(s))
                        {

                            LogToFile(String.Format("Comparing {0} with {1}", Username, s));

                            if (string.Compare(Username, s, true) == 0)
                            {
                                LogToFile("usernames match, application can run on this session");
                                oSettings._bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                LogToFile("usernames do not match", LogActionType.Error);
                                oSettings._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            // A successful call that returns an empty principal name leads to a
                            // second attempt with the SAM-compatible name.
                            LogToFile("Failed getting [NameUserPrincipal]", LogActionType.Error);
                            LogToFile("last Windows error: " + Marshal.GetLastWin32Error(), LogActionType.Error);


                            LogToFile("Getting current logged on user [NameSamCompatible] username");
                            if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, builder, ref size) != 0)
                            {
                                LogToFile("NameSamCompatible was fetched successfully");
                                s = builder.ToString();

                                // in case name is domain\username
                                if (s.Contains(@"\"))
                                {
                                    LogToFile(@"modifying domain\username structure");

                                    var names = s.Split(new[] { '\\' });

                                    // check if username to be tested is fully qualified, and if it is then make NT username fully qualified as well
                                    if (Username.Contains("@"))
                                        s = string.Format("{0}@{1}", names[1], names[0]);
                                    else
                                        s = names[1];
                                }
                                else if (!String.IsNullOrEmpty(Environment.UserDomainName) && (Environment.UserDomainName.CompareTo(Environment.MachineName) != 0))
                                    s = s + "@" + Environment.UserDomainName;

                                LogToFile("Currently logged on username: " + s);

                                // A failed SID lookup is logged and leaves the SID empty, so the
                                // decision falls to the name comparison.
                                var sSid = "";
                                try
                                {
                                    sSid = WindowsAccountManager.GetAccountSid(s);
                                }
                                catch (Exception x)
                                {
                                    LogToFile("Exception getting current user sid: " + x.Message);
                                }
                                LogToFile("Currently logged on SID: " + sSid);
                                if (!string.IsNullOrEmpty(SSid) && !string.IsNullOrEmpty(sSid))
                                {
                                    LogToFile("Installer SID: " + SSid);
                                    LogToFile("Current SID: " + sSid);
                                    if (sSid.CompareTo(SSid) == 0)
                                    {
                                        LogToFile("SIDs match and application can run normally -- 2");
                                        oSettings._bLastServerAndSameUser = true;
                                        return;
                                    }
                                }

                                // As with the principal name, a non-empty name settles the result
                                // here, and there is no further fallback.
                                if (!string.IsNullOrEmpty(s))
                                {
                                    LogToFile(string.Format("comparing {0} with {1}", Username, s));

                                    if (string.Compare(Username, s, true) == 0)
                                    {
                                        LogToFile("usernames match and application can run normally");
                                        oSettings._bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        LogToFile("usernames do not match", LogActionType.Error);
                                        oSettings._bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    LogToFile("NameSamCompatible is empty", LogActionType.Error);
                                    oSettings._bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                // Both name queries failed, so the check fails, with the Windows
                                // error code logged.
                                LogToFile("Failed getting NameSamCompatible", LogActionType.Error);
                                LogToFile("last Windows error: " + Marshal.GetLastWin32Error());
                                oSettings._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Fallback when the principal name call fails. The error code is logged,
                        // and the current name is built from Environment.UserName, with "@" and
                        // the user domain appended unless that domain equals the machine name.
                        var ec = Marshal.GetLastWin32Error();
                        LogToFile("Failed getting username principal. WinERR: " + ec);

                        var sProvUsername = Environment.UserName;
                        if (!String.IsNullOrEmpty(Environment.UserDomainName) && (Environment.UserDomainName.CompareTo(Environment.MachineName) != 0))
                            sProvUsername = sProvUsername + "@" + Environment.UserDomainName;

                        var sCurrentSid = "";
                        try
                        {
                            sCurrentSid = WindowsAccountManager.GetAccountSid(sProvUsername);
                        }
                        catch (Exception x)
                        {
                            LogToFile("Exception getting current user sid: " + x.Message);
                        }
                        LogToFile("Currently logged on SID: " + sCurrentSid);
                        // Same SID-first rule as in the branches above: a match ends the check,
                        // otherwise the name comparison decides.
                        if (!string.IsNullOrEmpty(SSid) && !string.IsNullOrEmpty(sCurrentSid))
                        {
                            LogToFile("Installer SID: " + SSid);
                            LogToFile("Current SID: " + sCurrentSid);
                            if (sCurrentSid.CompareTo(SSid) == 0)
                            {
                                LogToFile("SIDs match and application can run normally -- 3");
                                oSettings._bLastServerAndSameUser = true;
                                return;
                            }
                        }

                        // When the built name is non-empty, this comparison decides the outcome
                        // without logging either result. The SAM-compatible query in the else
                        // branch runs only when the name is empty.
                        if (!string.IsNullOrEmpty(sProvUsername))
                        {
                            if (string.Compare(Username, sProvUsername, true) == 0)
                            {
                                oSettings._bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                oSettings._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            LogToFile("Failed getting [NameUserPrincipal]", LogActionType.Error);
                            LogToFile("last Windows error: " + Marshal.GetLastWin32Error(), LogActionType.Error);


                            LogToFile("Getting current logged on user [NameSamCompatible] username");

                            // Repeats the SAM-compatible lookup, the reshaping and the
                            // SID-then-name comparison used in the principal name branch above.
                            if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, builder, ref size) != 0)
                            {
                                LogToFile("NameSamCompatible was successfully fetched");
                                s = builder.ToString();

                                // in case name is domain\username
                                if (s.Contains(@"\"))
                                {
                                    LogToFile(@"modifying domain\username structure");

                                    var names = s.Split(new[] { '\\' });

                                    // check if username to be tested is fully qualified, and if it is then make NT username fully qualified as well
                                    if (Username.Contains("@"))
                                        s = string.Format("{0}@{1}", names[1], names[0]);
                                    else
                                        s = names[1];
                                }
                                else if (!String.IsNullOrEmpty(Environment.UserDomainName) && (Environment.UserDomainName.CompareTo(Environment.MachineName) != 0))
                                    s = s + "@" + Environment.UserDomainName;

                                LogToFile("Currently logged on username: " + s);

                                var sSid = "";
                                try
                                {
                                    sSid = WindowsAccountManager.GetAccountSid(s);
                                }
                                catch (Exception x)
                                {
                                    LogToFile("Exception getting current user sid: " + x.Message);
                                }
                                LogToFile("Currently logged on SID: " + sSid);
                                if (!string.IsNullOrEmpty(SSid) && !string.IsNullOrEmpty(sSid))
                                {
                                    LogToFile("Installer SID: " + SSid);
                                    LogToFile("Current SID: " + sSid);
                                    if (sSid.CompareTo(SSid) == 0)
                                    {
                                        LogToFile("SIDs match and application can run normally -- 4");
                                        oSettings._bLastServerAndSameUser = true;
                                        return;
                                    }
                                }

                                if (!string.IsNullOrEmpty(s))
                                {
                                    LogToFile(String.Format("comparing {0} with {1}", Username, s));

                                    if (string.Compare(Username, s, true) == 0)
                                    {
                                        LogToFile("usernames match and application can run normally");
                                        oSettings._bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        LogToFile("usernames do not match", LogActionType.Error);
                                        oSettings._bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    LogToFile("NameSamCompatible is empty", LogActionType.Error);
                                    oSettings._bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                // Failure of this last query leaves no name to compare, so the
                                // check fails.
                                LogToFile("Failed getting NameSamCompatible", LogActionType.Error);
                                LogToFile("last Windows error: " + Marshal.GetLastWin32Error());

                                oSettings._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any exception not caught locally, from parsing or from the comparisons,
                    // fails the check and is logged at Critical level.
                    LogToFile("exception while getting current user credentials", LogActionType.Critical);
                    LogToFile("Exception: " + x.Message, LogActionType.Critical);
                    oSettings._bLastServerAndSameUser = false;
                    return;
                }
            }
            else
            {
                // A false result from LoadServerConfigFile fails the check without looking at
                // DecryptedParams.
                LogToFile("Failed loading params file");
                oSettings._bLastServerAndSameUser = false;
                return;
            }
        }
        #endregion
    }
}
