/*
 * Collects EmailPathInfo rules for Windows Contacts, Windows Live Contacts, the Windows Live Mail
 * or Windows Mail store, and the Windows 8 mail app folder. GetWindowsLiveRules concatenates the
 * contacts, live contacts and mail lists in that order. Each helper checks a folder or a registry
 * value and returns an empty list when nothing is found. Contacts use an include mask, while the
 * other store folders share one exclude mask for .jrs, .log, .chk and tmp.edb files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Dalvonia
{
    class WindowsLiveHandler{
        /// <summary>
        /// Replaced with a new list on each GetWindowsLiveRules call.
        /// </summary>
        private List<EmailPathInfo> _aWindowsLivePaths;

        public List<EmailPathInfo> GetWindowsLiveRules() {
            _aWindowsLivePaths = new List<EmailPathInfo>();

            List<EmailPathInfo> aWindowsContactsPaths = new List<EmailPathInfo>();
            List<EmailPathInfo> aWindowsLiveContactsPaths = new List<EmailPathInfo>();
            List<EmailPathInfo> aWindowsMailPaths = new List<EmailPathInfo>();

            aWindowsContactsPaths = GetWindowsContactsRules();
            aWindowsLiveContactsPaths = GetWindowsLiveContactsRules();
            aWindowsMailPaths = GetWindowsMailRules();

            if (aWindowsContactsPaths.Count > 0)
                _aWindowsLivePaths.AddRange(aWindowsContactsPaths);

            if (aWindowsLiveContactsPaths.Count > 0)
                _aWindowsLivePaths.AddRange(aWindowsLiveContactsPaths);

            if (aWindowsMailPaths.Count > 0)
                _aWindowsLivePaths.AddRange(aWindowsMailPaths);

            return _aWindowsLivePaths;
        }


        private List<EmailPathInfo> GetWindowsContactsRules() {
            List<EmailPathInfo> aWindowsContactsPaths = new List<EmailPathInfo>();
            // Takes the parent of the Desktop folder and appends Contacts; no separator is added
            // here.
            string parentFolder = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            parentFolder += "Contacts";

            if (Directory.Exists(parentFolder))
            {
                EmailPathInfo pathInfo = new EmailPathInfo();
                pathInfo.FullPath = EmailPathInfo.AddBS(parentFolder);
                pathInfo.maskType = EmailPathInfo.MaskType.MaskInclude;
                // Semicolon-separated extensions to include from the Contacts folder.
                pathInfo.Mask = ".contact;.log;.group;.WindowsLiveContact";
                pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                aWindowsContactsPaths.Add(pathInfo);
            }
            return aWindowsContactsPaths;
        }

        private List<EmailPathInfo> GetWindowsLiveContactsRules() {
                List<EmailPathInfo> aWindowsLiveContactsPaths = new List<EmailPathInfo>();
                string stLocalAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                stLocalAppDataFolder = EmailPathInfo.AddBS(stLocalAppDataFolder);
                // The two Live Contacts locations are checked independently, and each one that
                // exists produces its own rule.
                string stWindowsLiveSendersPath = stLocalAppDataFolder + @"Microsoft\Windows Live Contacts";
                if (Directory.Exists(stWindowsLiveSendersPath))
                {
                    EmailPathInfo pathInfo = new EmailPathInfo();
                    pathInfo.FullPath = EmailPathInfo.AddBS(stWindowsLiveSendersPath);
                    pathInfo.Mask = ".jrs;.log;.chk;tmp.edb";
                    pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                    pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                    aWindowsLiveContactsPaths.Add(pathInfo);
                }

                string stWindowsLiveSenders8_1Path = stLocalAppDataFolder + @"Microsoft\Windows Live\Contacts";
                if (Directory.Exists(stWindowsLiveSenders8_1Path))
                {
                    EmailPathInfo pathInfo = new EmailPathInfo();
                    pathInfo.FullPath = EmailPathInfo.AddBS(stWindowsLiveSenders8_1Path);
                    pathInfo.Mask = ".jrs;.log;.chk;tmp.edb";
                    pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                    pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                    aWindowsLiveContactsPaths.Add(pathInfo);
                }
                return aWindowsLiveContactsPaths;
        }

        private List<EmailPathInfo> GetWindowsMailRules() {
            List<EmailPathInfo> aWindowsMailPaths = new List<EmailPathInfo>();
            string stStoreRoot = "";
            // Registry or cast failures are swallowed, leaving stStoreRoot with whatever was read
            // before the failure.
            try
            {
                RegistryKey hkcu = Registry.CurrentUser;
                // The Windows Live Mail Store Root wins; Windows Mail is consulted only when that
                // value is missing or empty.
                RegistryKey oStoreRootKey = hkcu.OpenSubKey("Software\\Microsoft\\Windows Live Mail");
                if (oStoreRootKey != null){
                    stStoreRoot = (string)oStoreRootKey.GetValue("Store Root", "");
                }

                if (string.IsNullOrEmpty(stStoreRoot))
                {
                    if (oStoreRootKey != null) oStoreRootKey.Close();
                    oStoreRootKey = hkcu.OpenSubKey("Software\\Microsoft\\Windows Mail");
                    if (oStoreRootKey != null){
                        // Unlike the first read, this one has no default, so a missing value gives
                        // null, which IsNullOrEmpty below treats like empty.
                        stStoreRoot = (string)oStoreRootKey.GetValue("Store Root");
                    }
                }

                if (oStoreRootKey != null) oStoreRootKey.Close();
            }
            catch (Exception) { 
            }

            // The store root is used as read, with no environment expansion and no AddBS, unlike
            // the contacts rules above.
            if (!String.IsNullOrEmpty(stStoreRoot))
            {
                EmailPathInfo pathInfo = new EmailPathInfo();
                pathInfo.FullPath = stStoreRoot;
                pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                pathInfo.Mask = ".jrs;.log;.chk;tmp.edb";
                pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                aWindowsMailPaths.Add(pathInfo);
            }

            return aWindowsMailPaths;
        }

        /// <summary>
        /// Scans the user's LocalAppData\Packages folders for the first one whose name starts with
        /// microsoft.windowscommunicationsapps and that contains LocalState\Indexed\LiveComm\, and
        /// returns one exclude-mask rule for that folder.
        /// </summary>
        private List<EmailPathInfo> GetWin8MailAppRules()
        {
            List<EmailPathInfo> aWindows8MailAppPaths = new List<EmailPathInfo>();
            string wincommfolder = System.String.Empty;
            string packagesDir = System.String.Empty;
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            packagesDir = localAppData + @"\Packages";
            // A missing Packages folder makes GetDirectories throw, and the catch turns this into
            // an empty list.
            try
            {
                DirectoryInfo packagesDirectory = new DirectoryInfo(packagesDir);
                Boolean bwincommapssettingsfoldeerfound = false;
                foreach(DirectoryInfo dInfo in packagesDirectory.GetDirectories()){
                    // Comparing over the prefix length is a case-sensitive prefix test. A matching
                    // package without the LiveComm folder resets wincommfolder, and the scan
                    // continues with the next package.
                    if (String.Compare(dInfo.Name, 0, "microsoft.windowscommunicationsapps", 0, "microsoft.windowscommunicationsapps".Length) == 0)
                    {
                        wincommfolder = EmailPathInfo.AddBS(dInfo.FullName) + @"LocalState\Indexed\LiveComm\";
                        if (Directory.Exists(wincommfolder))
                        {
                            bwincommapssettingsfoldeerfound = true;
                            break;
                        }
                        wincommfolder = String.Empty;
                    }
                }

                if (bwincommapssettingsfoldeerfound && !String.IsNullOrEmpty(wincommfolder))
                {
                    EmailPathInfo pathInfo = new EmailPathInfo();
                    pathInfo.FullPath = wincommfolder;
                    pathInfo.pathType = EmailPathInfo.PathType.TypeFolder;
                    pathInfo.Mask = ".jrs;.log;.chk;tmp.edb";
                    pathInfo.maskType = EmailPathInfo.MaskType.MaskExclude;
                    aWindows8MailAppPaths.Add(pathInfo);
                }

            }
            catch (Exception)
            {
            }
            return aWindows8MailAppPaths;
        }
    }
}
