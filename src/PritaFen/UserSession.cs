using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security;
using Dalvonia;
using JalteTra;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using CSWindowsServiceRecoveryProperty;

namespace PritaFen
{
    class UserSession : IDisposable
    {
        private static JalteTra.Logger oLogger = null;
        public String m_sUser = "";
        public String m_sPassword = "";
        public String m_sDomain = "";
        public string m_sSID = string.Empty;
        static public String CredFileName = "params.genc";
        static public SecureString sEncryptPass = StringToSecureString("ENCRYPTION_PASSWORD_PLACEHOLDER");
       
        static public SecureString StringToSecureString(String input)
        {
            SecureString ss = new SecureString();
            int len = input.Length;
            char[] arr = input.ToCharArray(0, len);
            foreach (char c in arr)
                ss.AppendChar(c);
            return ss;
        }
        static public String SecureStringToString(SecureString input)
        {
            return PtrToStringBSTR(SecureStringToBSTR(input));
        }
        static private IntPtr SecureStringToBSTR(SecureString ss)
        {
            return Marshal.SecureStringToBSTR(ss);
        }
        static private string PtrToStringBSTR(IntPtr ptr)
        {
            string tmp = Marshal.PtrToStringBSTR(ptr);
            Marshal.ZeroFreeBSTR(ptr);
            return tmp;
        }

        private SafeTokenHandle m_UserToken = null;
        private bool m_bUserTokenAvailable = false;
        private System.Security.Principal.WindowsIdentity m_ImpersonatedUser = null;
        private System.Security.Principal.WindowsImpersonationContext m_ImpersonationContext = null;
        private System.IntPtr m_Admin_token = System.IntPtr.Zero;
        private System.IntPtr m_TokenDuplicate = System.IntPtr.Zero;

        private CommonWin32.PROFILEINFO profileInfo = new CommonWin32.PROFILEINFO();

        public UserSession(String sUser, String sPass, String sDomain, String SID)
        {
            m_sUser = sUser;
            m_sPassword = sPass;
            m_sDomain = sDomain;
            m_sSID = SID;
        }
        public bool IsOK()
        {
            return m_bUserTokenAvailable;
        }

        public void SetLogger(Logger lgr)
        {
            oLogger = lgr;
        }

        private void LogString(string sLog)
        {
            if (oLogger != null)
                oLogger.LogToFile(sLog, LogActionStatus.Info, LogActionType.Create);
        }
        private void LogException(string sException, Exception ex = null)
        {
            if (oLogger != null)
                if (ex == null)
                    oLogger.LogException(sException);
                else
                    oLogger.LogException(sException, ex);
        }

        static public bool IsCredFileExist()
        {
            String sCredPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

            String sCompPath = Path.Combine(sCredPath, Settings.GetInstance().COMPANY_NAME_GENERIC);
            String sPackPath = Path.Combine(sCompPath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
            sPackPath = Path.Combine(sPackPath, CredFileName);
            if (File.Exists(sPackPath) == false)
            {
                sCompPath = Path.Combine(sCredPath, "Zenmevio");
                String sPackGen = Path.Combine(sCompPath, "Dalvonia");
                var sPackPath2 = Path.Combine(sPackGen, CredFileName);
                return File.Exists(sPackPath2);
            }
            return true;                        
        }

        static public void SaveCredentials(String sUser, SecureString sPass, String sDomain, String sSID, String sFileNameOnly)
        {
            String sCredPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.GetInstance().COMPANY_NAME_GENERIC);
            sCredPath = Path.Combine(sCredPath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
            if (!Directory.Exists(sCredPath))
                Directory.CreateDirectory(sCredPath);
            sCredPath = Path.Combine(sCredPath, CredFileName);

            XmlDocument CredDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = CredDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            CredDoc.AppendChild(xmldecl);
            XmlElement credNode = CredDoc.CreateElement("Credential");
            CredDoc.AppendChild(credNode);

            XmlElement userElement = CredDoc.CreateElement("User");
            userElement.InnerText = sUser;
            credNode.AppendChild(userElement);

            userElement = CredDoc.CreateElement("Pass");
            userElement.InnerText = SecureStringToString(sPass);
            credNode.AppendChild(userElement);

            userElement = CredDoc.CreateElement("Domain");
            userElement.InnerText = sDomain;
            credNode.AppendChild(userElement);

            userElement = CredDoc.CreateElement("SID");
            userElement.InnerText = sSID;
            credNode.AppendChild(userElement);

            string sContent = CredDoc.OuterXml;
            Settings.SaveSecureFile(sCredPath, sEncryptPass, sContent);
        }

        static public bool QueryCredentials(ref String sUser, ref String sPass, ref String sDomain, ref String sSID, String sFileNameOnly)
        {
            String sCredPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

            String sCompPath = Path.Combine(sCredPath, Settings.GetInstance().COMPANY_NAME_GENERIC);
            String sPackPath = Path.Combine(sCompPath, Settings.GetInstance().PRODUCT_NAME_GENERIC);
            sPackPath = Path.Combine(sPackPath, CredFileName);
            if (System.IO.File.Exists(sPackPath) == false)
            {
                sCompPath = Path.Combine(sCredPath, "Zenmevio");
                String sPackGen = Path.Combine(sCompPath, "Dalvonia");
                sPackPath = Path.Combine(sPackGen, CredFileName);
                if (System.IO.File.Exists(sPackPath) == false)
                    return false;
            }

            String sContent = "";

            if (!Settings.LoadSecureFile(sPackPath, sEncryptPass, ref sContent))
            {
                return false;
            }

            XmlDocument CredDoc = new XmlDocument();
            CredDoc.XmlResolver = null;
            CredDoc.InnerXml = sContent;
            XmlNode root = CredDoc.DocumentElement;
            if (root == null)
                return false;

            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.Name == "User")
                    sUser = node.InnerText;
                else if (node.Name == "Pass")
                    sPass = node.InnerText;
                else if (node.Name == "Domain")
                    sDomain = node.InnerText;
                else if (node.Name == "SID")
                    sSID = node.InnerText;
            }
            return true;
        }

        public bool LogOn()
        {
            m_bUserTokenAvailable = false;

            try
            {
                if (!CommonWin32.RevertToSelf())
                {
                    return false;
                }
                string sPassAsterisks = "***************";
                LogString(string.Format("Logging in, Username: {0} , Password: {1} , Domain={2}, SID={3}", m_sUser, sPassAsterisks, m_sDomain, m_sSID));
                m_bUserTokenAvailable = CommonWin32.LogonUser(m_sUser, m_sDomain, m_sPassword, CommonWin32.LU_Type.LOGON32_LOGON_INTERACTIVE,
                    CommonWin32.LU_Provider.LOGON32_PROVIDER_DEFAULT, out m_UserToken) != 0;
                LogString("User token on logon: " + (m_UserToken != null ? m_UserToken.ToString() : "null"));
                LogString("Last Error: " + Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                LogException("Failed to get logon user token", e);

            }
            return m_bUserTokenAvailable;
        }
        public bool LoadProfile()
        {
            if (m_UserToken != null)
            {
                try
                {
                    LogString("Before Impersonation :  " + Environment.NewLine + "User Name: " + WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed).Name + Environment.NewLine + "SID: " + WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed).User.Value);
                    profileInfo.dwSize = Marshal.SizeOf(profileInfo);
                    profileInfo.lpUserName = m_sUser;
                    profileInfo.dwFlags = 1;
                    if (!CommonWin32.LoadUserProfile(m_UserToken.DangerousGetHandle(), ref profileInfo))
                    {
                        int nError = Marshal.GetLastWin32Error();
                        LogException("LoadUserProfile()  failed with error code: " + Marshal.GetLastWin32Error());
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    if (profileInfo.hProfile == IntPtr.Zero)
                    {
                        LogException("LoadUserProfile() failed -  HKCU handle was not loaded. Error code: " + Marshal.GetLastWin32Error());

                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    return true;
                }
                catch (Exception e)
                {
                    LogException("Exception happened while trying to impersonated logged in user. ", e);
                    return false;
                }
            }
            else
            {
                LogString("ERROR: User Token is Not valid, LogOn Should be called first.");
                return false;
            }
        }

        private Microsoft.Win32.RegistryKey _pointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            Microsoft.Win32.SafeHandles.SafeRegistryHandle safeHandle_hkcu = null;
            var t = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");

            var safeHandleConstructor = t.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(IntPtr), typeof(bool) }, null);
            safeHandle_hkcu = (Microsoft.Win32.SafeHandles.SafeRegistryHandle)safeHandleConstructor.Invoke(new object[] { hKey, ownsHandle });

            var registryKeyConstructor = typeof(Microsoft.Win32.RegistryKey).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { t, typeof(bool) }, null);
            return (Microsoft.Win32.RegistryKey)registryKeyConstructor.Invoke(new object[] { safeHandle_hkcu, writable });
        }

        public bool ConnectAllMappedDrives()
        {
            // only run network stuff , in case we are Not a system
            if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                return false;


            if (m_UserToken != null)
            {
                IntPtr hRegHive = IntPtr.Zero;

                if (CommonWin32.RegOpenCurrentUser(CommonWin32.KEY_READ, ref hRegHive) == 0)
                {
                    if (hRegHive != IntPtr.Zero)
                    {
                        string subKey = @"Network";
                        // no need to delete/change anything
                        IntPtr opened_regkey = IntPtr.Zero;
                        CommonWin32.RegOpenKeyEx(profileInfo.hProfile, subKey, 0, CommonWin32.KEY_READ, out opened_regkey);
                        Microsoft.Win32.RegistryKey hkcu_safeHandle = _pointerToRegistryKey(opened_regkey, false, false);
                        try
                        {
                            LogString("....children : (" + hkcu_safeHandle.Name + " )");
                            var l = hkcu_safeHandle.GetSubKeyNames();
                            foreach (var child_key in l)
                            {
                                var individual_network = hkcu_safeHandle.OpenSubKey(child_key);
                                if (individual_network != null)
                                {
                                    string local_map = String.Format("{0}:", child_key);
                                    string remote_map = (string)individual_network.GetValue("RemotePath");
                                    try
                                    {
                                        NetworkDrive nd = new NetworkDrive();
                                        int nMapResult = nd.MapNetworkDrive(remote_map, local_map, "", "");
                                        if ((nMapResult == 0) || (nMapResult == 85))
                                            LogString("Network " + remote_map + " into drive : " + local_map + " Connected successfully");
                                        else
                                            LogString(String.Format("couldn't map : Network {0}   into drive {1} . Error Code : {2}", remote_map, local_map, nMapResult));                                               
                                    }
                                    catch (Exception e)
                                    {
                                        LogException("While trying to Map network drive");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // no sub keys available
                        }
                        CommonWin32.CloseHandle((IntPtr)opened_regkey);
                        CommonWin32.CloseHandle(hRegHive);
                    }
                }
                return true;
            }
            return false;
        }

        public bool UnloadProfile()
        {
            bool bSuccess = true;
            if (oLogger != null)
                oLogger.LogToFile("Closing opened handles ", LogActionStatus.Info, LogActionType.Debug);
            if (m_UserToken != null)
            {
                try
                {
                    if (!CommonWin32.UnloadUserProfile(m_UserToken.DangerousGetHandle(), profileInfo.hProfile))
                    {
                        LogException("Failed to Unload User Profile");
                        LogException("WinErr: " + Marshal.GetLastWin32Error().ToString());
                        bSuccess = false;
                    }

                    // Undo Impersonate
                    try
                    {
                        m_ImpersonationContext.Undo();
                    }
                    catch (Exception e)
                    {
                        bSuccess = false;
                        LogException("Failed Undoing Impersonation : " + e.Message, e);
                    }
                }
                catch (Exception e)
                {
                    LogException("Failed unloading user profile : " + e.Message, e);
                }
            }
            return bSuccess;
        }
        public bool Impersonate()
        {
            LogString("Now , Try to impersonate logged in user... ");
            LogString(Environment.StackTrace);
            try
            {
                if (m_UserToken == null)
                {
                    LogString("Invalid or no token specified for impersonation");
                    return false;
                }
                else
                {
                    LogString("Init Windows Identity");
                    LogString("Token: " + (m_UserToken != null ? m_UserToken.DangerousGetHandle().ToString() : "null"));
                    m_ImpersonatedUser = new System.Security.Principal.WindowsIdentity(m_UserToken.DangerousGetHandle());
                    LogString("Init Windows Identity - Complete");
                    if (m_ImpersonatedUser != null)
                    {
                        LogString("Identity for token: " + m_ImpersonatedUser.Name);
                        LogString("Identity valid = start impersonate");
                        try
                        {
                            CommonWin32.RevertToSelf();
                            m_ImpersonationContext = m_ImpersonatedUser.Impersonate();
                        }
                        catch (Exception e)
                        {
                            LogException("Failed creating impersonation context", e);
                        }
                        catch
                        {
                            LogException("Failed creating impersonation context. NATIVE");
                        }
                        LogString("End impersonate");
                        System.Security.Principal.WindowsIdentity wI = System.Security.Principal.WindowsIdentity.GetCurrent();
                        if (wI != null)
                            LogString("I am: " + wI.Name);
                        else
                            LogString("Failed getting current identity");

                        if (m_ImpersonationContext != null)
                        {
                            LogString("Impersonation context valid");
                            LogString("After Impersonation succeeded:  " + Environment.NewLine + "User Name: " + WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed).Name + Environment.NewLine + "SID: " + WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed).User.Value);
                            return true;
                        }
                        else
                        {
                            LogString("ERROR: Could not impersonated logged on user");
                            return false;
                        }

                    }
                    else
                    {
                        LogString("ERROR: Could not Create WindowsIdentity for the logged on user token");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Make sure the source does not exist before creating it.
                if (!EventLog.SourceExists("PritaFen"))
                {
                    EventLog.CreateEventSource("PritaFen", "Application");
                }

                EventLog.WriteEntry("PritaFen", e.Message);
                LogException("Exception while impersonating logged in user");
                LogException("Message: " + e.Message);
                return false;
            }
        }

        public IntPtr UserToken
        {
            get { return m_UserToken.DangerousGetHandle(); }
        }

        public void Dispose()
        {
            UnloadProfile();
        }
    }
}
