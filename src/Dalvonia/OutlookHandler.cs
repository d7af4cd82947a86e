/*
 * Builds EmailPathInfo rules for Outlook data files and caches from the current user's registry.
 * GetOutlookRules calls FindVersion to pick the highest Office version that has an Outlook key.
 * GetOutlookPSTPaths then lists the mail profiles for that version, and ReadProfileData takes a
 * data file path from each service subkey of a profile. The existing files are reduced to one .pst
 * include rule per containing folder, followed by fixed .nk2 and .dat include rules for the local
 * and roaming Outlook folders. If FindVersion finds no usable version, the returned list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Dalvonia;

namespace Dalvonia{

class OutlookHandler{
        /// <summary>
        /// Replaced with a new list on every GetOutlookRules call and returned directly, so each
        /// call hands back a fresh list.
        /// </summary>
        private List<EmailPathInfo> _aOutlookRules;

        public List<EmailPathInfo> GetOutlookRules() {

            _aOutlookRules = new List<EmailPathInfo>();

            int nVersion = 0;
            string stOutlookKey = "";
            if (FindVersion(ref nVersion, ref stOutlookKey) == true)
            {
                List<string> aPSTPaths = GetOutlookPSTPaths(nVersion, stOutlookKey);

                //// write the existing PST files to the regexr list
                List<string> addedPSTfolders = new List<string>();
                // Each path becomes a folder: an existing file gives its parent directory, an
                // existing directory gives itself, and a path that is neither is skipped.
                foreach (string stPST in aPSTPaths)
                {
                    string pstfolder = "";
                    if (System.IO.File.Exists(stPST))
                    {
                        pstfolder = System.IO.Directory.GetParent(stPST).ToString();
                    }
                    else if (System.IO.Directory.Exists(stPST))
                    {
                        pstfolder = stPST;
                    }
                    else continue;

                    // Folders are compared lower-cased, so C:\Mail\a.pst and c:\mail\b.pst produce
                    // one rule; that rule keeps the casing of the first path seen.
                    if (!addedPSTfolders.Contains(pstfolder.ToLower()))
                    {
                        EmailPathInfo newRule = new EmailPathInfo();
                        newRule.FullPath = EmailPathInfo.AddBS(pstfolder);
                        newRule.pathType = EmailPathInfo.PathType.TypeFolder;
                        newRule.Mask = ".pst";
                        newRule.maskType = EmailPathInfo.MaskType.MaskInclude;
                        addedPSTfolders.Add(pstfolder.ToLower());
                        _aOutlookRules.Add(newRule);
                    }
                }


                /// root folder for settings
                string sLocalAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string sRoamingAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                /// local app data
                string localOutlookFolder = System.IO.Path.Combine(
                                                sLocalAppDataFolder,
                                                "Microsoft\\Outlook");

                string roamingOutlookFolder = System.IO.Path.Combine(
                                                sRoamingAppDataFolder,
                                                "Microsoft\\Outlook");


                // when they are different, add the rules to both folders (.src .dat)
                string localOutlookRoamCacheFolder = System.IO.Path.Combine(localOutlookFolder, "RoamCache");
                string roamingOutlookRoamCacheFolder = System.IO.Path.Combine(roamingOutlookFolder, "RoamCache");

                // These four rules are added whenever a version was found. They are added without
                // checking that the folders exist, and both local and roaming rules are added even
                // when the two paths are the same.
                EmailPathInfo ePathInfo = new EmailPathInfo()
                {
                    FullPath = roamingOutlookFolder,
                    Mask = ".nk2",
                    maskType = EmailPathInfo.MaskType.MaskInclude,
                    pathType = EmailPathInfo.PathType.TypeFolder
                };
                _aOutlookRules.Add(ePathInfo);

                EmailPathInfo ePathInfoLocal = new EmailPathInfo()
                {
                    FullPath = localOutlookFolder,
                    Mask = ".nk2",
                    maskType = EmailPathInfo.MaskType.MaskInclude,
                    pathType = EmailPathInfo.PathType.TypeFolder
                };
                _aOutlookRules.Add(ePathInfoLocal);

                // The RoamCache subfolders of both roots get a .dat include mask, separate from
                // the .nk2 rules on their parent folders.
                EmailPathInfo ePathinfoRoamDat = new EmailPathInfo()
                {
                    FullPath = roamingOutlookRoamCacheFolder,
                    Mask = ".dat",
                    maskType = EmailPathInfo.MaskType.MaskInclude,
                    pathType = EmailPathInfo.PathType.TypeFolder
                };
                _aOutlookRules.Add(ePathinfoRoamDat);

                EmailPathInfo ePathinfoLocalRoamDAT = new EmailPathInfo()
                {
                    FullPath = localOutlookRoamCacheFolder,
                    Mask = ".dat",
                    maskType = EmailPathInfo.MaskType.MaskInclude,
                    pathType = EmailPathInfo.PathType.TypeFolder
                };
                _aOutlookRules.Add(ePathinfoLocalRoamDAT);
            }

            return _aOutlookRules;

        }

        private List<string> GetOutlookPSTPaths(int nOLVersion, string stOutlookKey) {
            List<string> aPSTPaths = new List<string>();

            // profiles key
            string sProfileKeyRoot = string.Format("Software\\Microsoft\\Office\\{0}.0\\Outlook\\Profiles",
                                                   nOLVersion);
            // Outlook 15 and later keep profiles under
            // Software\Microsoft\Office\<n>.0\Outlook\Profiles, so 16 gives
            // ...\16.0\Outlook\Profiles; older versions use the Windows Messaging Subsystem
            // profiles key.
            string sOLStandardProfilesKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles";
            string sProfilesKey = "";
            if (nOLVersion >= 15)
            {
                sProfilesKey = sProfileKeyRoot;
            }
            else
            {
                sProfilesKey = sOLStandardProfilesKey;
            }
            
            RegistryKey hkcu = Registry.CurrentUser;
            RegistryKey sProfileRoot = hkcu.OpenSubKey(sProfilesKey);
            string[] aProfileKeys = null;
            if (sProfileRoot != null)
            {
                // The subkey names are read before the key is closed, and the array stays usable
                // afterwards; each name is one profile.
                aProfileKeys = sProfileRoot.GetSubKeyNames();
                sProfileRoot.Close();
            }
            
            // for each profile
            if (aProfileKeys != null)
            {
                foreach (string subkey in aProfileKeys)
                {
                    // The profile path is AddBS of the profiles key plus the profile name. It is
                    // passed as a string, so ReadProfileData opens it from HKCU itself.
                    string profileKey = EmailPathInfo.AddBS(sProfilesKey);
                    profileKey += subkey;
                    ReadProfileData(ref aPSTPaths, profileKey, nOLVersion);
                }
            }
            
            return aPSTPaths;
        }


        /// <summary>
        /// Appends to aPSTPaths the existing data files named by the service subkeys of one
        /// profile. A single handle is reused: it is closed before each service key is opened, so
        /// after the loop it holds the last service key opened, or null.
        /// </summary>
        private void ReadProfileData(ref List<string> aPSTPaths, string stProfileRegKey, int nOLVersion) {

            RegistryKey hkcu = Registry.CurrentUser;
            RegistryKey oProfileRegKey = hkcu.OpenSubKey(stProfileRegKey);

            if (oProfileRegKey != null)
            {
                // for each service
                string[] aServiceKeys = oProfileRegKey.GetSubKeyNames();
                if (aServiceKeys != null)
                {
                    foreach (string subkey in aServiceKeys)
                    {
                        // Any failure for one service, such as a failed cast or a registry error,
                        // is swallowed, and the loop moves on to the next service.
                        try
                        {
                            // The service path is rebuilt from the profile path string each time,
                            // not from the open handle, which has already been replaced.
                            string stServiceKey = stProfileRegKey;
                            stServiceKey = EmailPathInfo.AddBS(stServiceKey);
                            stServiceKey += subkey;
                            stServiceKey = EmailPathInfo.AddBS(stServiceKey);
                            oProfileRegKey.Close();
                            oProfileRegKey = hkcu.OpenSubKey(stServiceKey);
                            if (oProfileRegKey != null)
                            {
                                // Version 10 and older read value 001e6700 as bytes in the system
                                // default ANSI code page; later versions read 001f6700 and decode
                                // it as UTF-16.
                                if (nOLVersion <= 10)
                                { // Outlook 2002 and older
                                    string stValue = "";
                                    // A value that is not binary makes this cast throw, which the
                                    // catch turns into skipping this service.
                                    byte[] recValue = (byte[])oProfileRegKey.GetValue("001e6700", null);
                                    if (recValue != null)
                                    {
                                        stValue = System.Text.Encoding.Default.GetString(recValue);
                                        if (!string.IsNullOrEmpty(stValue))
                                        {
                                            //the filename may end with a series of \0, we will remove them
                                            int nIndex = stValue.IndexOf('\0');
                                            if (nIndex != -1)
                                            {
                                                // Replace removes every NUL, not only trailing ones:
                                                // "C:\a.pst\0\0" becomes "C:\a.pst".
                                                stValue = stValue.Replace("\0", "");
                                            }
                                            // Only paths that exist as files at this moment are
                                            // collected; the same file can be added more than once
                                            // from different profiles, and GetOutlookRules later
                                            // collapses these by folder.
                                            if (System.IO.File.Exists(stValue))
                                            {
                                                aPSTPaths.Add(stValue);
                                            }
                                        }
                                    }
                                }
                                else
                                { // other versions, 2003 and up
                                    string stValue = "";
                                    byte[] recValue = (byte[])oProfileRegKey.GetValue("001f6700", null);
                                    if (recValue != null)
                                    {
                                        stValue = System.Text.Encoding.Unicode.GetString(recValue);
                                        if (!string.IsNullOrEmpty(stValue))
                                        {
                                            //the filename may end with a series of \0, we will remove them
                                            int nIndex = stValue.IndexOf('\0');
                                            if (nIndex != -1)
                                            {
                                                stValue = stValue.Replace("\0", "");
                                            }
                                            if (System.IO.File.Exists(stValue))
                                            {
                                                aPSTPaths.Add(stValue);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                }
                
            }
            // Closes whatever the handle last held: the profile key if it had no services,
            // otherwise the last service key opened.
            if (oProfileRegKey != null)
            {
                oProfileRegKey.Close();
            }

        }

        /// <summary>
        /// Finds the highest numeric subkey under the user's Office key, then steps downward until
        /// a &lt;n&gt;.0\Outlook key opens. On success nVersion holds that version and stOLKey the
        /// full Outlook key path; on false, nVersion ends below 8 and stOLKey is left as passed in.
        /// </summary>
        private bool FindVersion(ref int nVersion, ref string stOLKey)
        {
            nVersion = 0;

            RegistryKey hkcu = Registry.CurrentUser;
            string sKey = "Software\\Microsoft\\Office";
            RegistryKey key = hkcu.OpenSubKey(sKey);
            string[] subkeys = null;
            // The Wow6432Node path is tried only when the plain Office key is missing, not when
            // that key has no subkeys.
            if (key != null)
            {
                subkeys = key.GetSubKeyNames();
            }
            else
            {
                // attempt x64 (64 bit platform) registy location
                sKey = "SOFTWARE\\Wow6432Node\\Microsoft\\Office";
                key = hkcu.OpenSubKey(sKey);
                if (key != null)
                {
                    subkeys = key.GetSubKeyNames();
                }
            }

            if (key != null) key.Close();

            if (subkeys == null || subkeys.Length == 0)
            { // Outlook NOT Detected
                return false;
            }

            // get latest Office version installed on the system
            string sOLReg;
            if (subkeys.Length != 0)
            { // Outlook Detected
                sOLReg = sKey;
                sOLReg = EmailPathInfo.AddBS(sOLReg);

                foreach (string subkey in subkeys)
                {
                    try
                    {
                        string strVersion = subkey;
                        // Parsed the same way as Outlook Express versions: the text before the
                        // first dot, so 16.0 gives 16. Names such as Common make Convert.ToInt32
                        // throw and are skipped by the catch.
                        int nIndexOf = strVersion.IndexOf('.');
                        if (nIndexOf != -1)
                        {
                            strVersion = strVersion.Remove(nIndexOf, strVersion.Length - nIndexOf);
                        }
                        int nDetectedVersion = 0;
                        nDetectedVersion = Convert.ToInt32(strVersion);

                        if (nDetectedVersion > nVersion)
                            nVersion = nDetectedVersion;
                    }
                    catch
                    { // just ignore this it means it's probabably a word subkey or a lnk subkey
                    }
                }

                // we will consider that version 8 and above are supported
                if (nVersion < 8)
                { // Outlook too old
                    return false;
                }
                // get the right outlook version data, to indicate whether we're using 2000/2002+
                // and the registry path for the profiles
                while (true)
                {
                    // Only versions 8 through 16 append a "<n>.0\Outlook" suffix. When the key
                    // fails to open, the version is decremented and sOLReg reset: a highest
                    // version of 16 with no 16.0\Outlook key retries 15.0, and so on, until
                    // dropping below 8 returns false.
                    switch (nVersion)
                    {
                        case 8: sOLReg += "8.0\\Outlook"; break;
                        case 9: sOLReg += "9.0\\Outlook"; break;
                        case 10: sOLReg += "10.0\\Outlook"; break;
                        case 11: sOLReg += "11.0\\Outlook"; break;
                        case 12: sOLReg += "12.0\\Outlook"; break;
                        case 13: sOLReg += "13.0\\Outlook"; break;
                        case 14: sOLReg += "14.0\\Outlook"; break;
                        case 15: sOLReg += "15.0\\Outlook"; break;
                        case 16: sOLReg += "16.0\\Outlook"; break;
                    }

                    key = hkcu.OpenSubKey(sOLReg);
                    if (key == null)
                    { // invalid installation, likely the new version is corrupted, try with the previous one
                        nVersion = nVersion - 1;
                        if (nVersion < 8)
                        {
                            return false;
                        }
                        sOLReg = sKey;
                        sOLReg = EmailPathInfo.AddBS(sOLReg);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                return false;
            }

            if (string.IsNullOrEmpty(sOLReg))
            { // Outlook NOT Detected
                return false;
            }
            // stOLKey is assigned only on this success path.
            stOLKey = sOLReg;
            return true;
        }

    }
}
