/*
 * Keeps per-drive lists of include and exclude filters read from a backup-plan XML and decides,
 * path by path, whether an item is included, manually excluded or auto-excluded. Drive data comes
 * from DriveInfo, the volume map, DataXML "Volume" attributes and mapped network drives, which are
 * read from the registry or, in server mode, listed after logging on a configured user; the
 * results are published into the static AttachedDrives members. bLoadFilters fills and sorts
 * DicFilters and can set lstIncludedDrives, which bLoadSelectedDrivesWithGUIDz then reads, and
 * enumCheckForInclusion depends on that sorted order. Changes to DicFilters are made under a lock
 * on that dictionary.
 */
#region Using Directives

using CSWindowsServiceRecoveryProperty;
using JalteTra;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using Dalvonia;
using static Dalvonia.Scanner;
using LanreNor;
using DordeLix.Monitor;

#endregion Using Directives

namespace DordeLix.GSFilters
{
    /// <summary>
    /// Each instance owns its filter and drive dictionaries, but it also writes the static
    /// AttachedDrives members and the static GUID file name, so that state is shared by every
    /// instance.
    /// </summary>
    public class GsFiltersManager
    {
        #region Memeber Variables

        /// <summary>
        /// Keyed by the drive letter that GetMappedDrivesWithPaths reports. An entry's DriveInfo
        /// can still be null until vMonitorDrives asks bForceNetworkDriveConnection to fill it in.
        /// </summary>
        private Dictionary<string, SystemDriveInfo> DicAttachedDrivesInfo;
        /// <summary>
        /// Maps a lowercase drive root such as "c:\\" to the filters on that drive. sGetPathRoot
        /// produces keys in the same form, so lookups in enumCheckForInclusion, vAddSingleFilter
        /// and the update methods only line up when paths pass through it.
        /// </summary>
        private Dictionary<string, List<GsFilter>> DicFilters;
        /// <summary>
        /// Maps a lowercase volume ID to a drive root. vDeserializeDriveInfoList rebuilds it from
        /// DataXML and bUpdateFilterListWithNewDriveName extends it; bLoadSelectedDrivesWithGUIDz
        /// hands this same object to AttachedDrives.DicDeserialzedDrives.
        /// </summary>
        private Dictionary<string, string> DicSerializedDrivesInfo;
        /// <summary>
        /// The string that bSerializeDriveGUID writes to a drive's GUID file and that
        /// bDeserializeDriveDriveGUID reads back from it.
        /// </summary>
        private string sSerielizedGUID = string.Empty;
        /// <summary>
        /// Format string whose {0} receives the branding name. It gives the older GUID file name
        /// that vFixOldGUIDFileName renames and PurgeDriveGUIDFiles deletes.
        /// </summary>
        private static string sGUIDFileName = "{0}DONotDelete.GUID";
        /// <summary>
        /// Static, so the assignment from settings in the constructor replaces this default for
        /// every instance. The GUID helpers format it with the branding name.
        /// </summary>
        private static string sNewGUIDFileName = ".{0}_DONotDelete.GUID";
        /// <summary>
        /// Drive roots or UNC paths covered by the backup plan. bLoadFilters replaces the list only
        /// when it loads the DataXML file, while bLoadSelectedDrivesWithGUIDz and both registry
        /// readers iterate it.
        /// </summary>
        public List<string> lstIncludedDrives = new List<string>();
        /// <summary>
        /// Global exclusion rules collected by vReadAutoExcludeAndFiltersXMLz and passed to
        /// oScanOptions.AddGlobalRules at the end of bLoadFilters.
        /// </summary>
        private List<GlobalRuleObj> _autoExcludeAndFiltersPaths;
        private Settings oSettings;

        /// <summary>
        /// Scan options built up in two places: the constructor sets junction handling, and
        /// bLoadFilters adds excluded paths, global rules and the non-local-drive switch.
        /// </summary>
        public ScanOptions oScanOptions;

        #endregion Memeber Variables

        #region Win32 Imports

        /// <summary>
        /// Used by sGetVolumeID to read a volume's serial number. Each buffer size passed must
        /// match its StringBuilder, which sGetVolumeID ensures by passing each builder's Capacity.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation")]
        private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, uint VolumeNameSize, ref uint VolumeSerialNumber, ref uint MaximumComponentLength, ref uint FileSystemFlags, StringBuilder FileSystemNameBuffer, uint FileSystemNameSize);

        /// <summary>
        /// Maps a remote resource onto a local drive letter. bForceNetworkDriveConnection calls it
        /// with a null password and a null user name, so the credentials of the current context
        /// apply.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(ref NETRESOURCE oNetworkResource, string sPassword, string sUserName, int iFlags);

        #endregion Win32 Imports

        /// <summary>
        /// Reads the Settings singleton, so settings must be available before a manager is built.
        /// m_followJunctions is simply the negation of DontFollowJunctions.
        /// </summary>
        public GsFiltersManager()
        {
            DicFilters = new Dictionary<string, List<GsFilter>>();
            DicAttachedDrivesInfo = new Dictionary<string, SystemDriveInfo>();
            DicSerializedDrivesInfo = new Dictionary<string, string>();

            oScanOptions = new ScanOptions();

            oScanOptions.m_Invariant = Dalvonia.Settings.GetInstance().IsIntelli();
            oScanOptions.m_followJunctions = (Dalvonia.Settings.GetInstance()._Configurations.DontFollowJunctions) ? false : true;

            oSettings = Settings.GetInstance();

            _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();

            // Overwrites the static field on every construction, which changes the file name used
            // by all instances.
            sNewGUIDFileName = oSettings._DalvoniaPaths.DriveGUIDFileName;
        }

        #region Exposed Methods

        /// <summary>
        /// Adds an empty filter list for each drive root that DriveInfo.GetDrives reports, keyed in
        /// lowercase ("C:\\" becomes "c:\\"). Lists that already exist are kept, so filters added
        /// earlier survive a reload. It then reloads the volume map and logs each volume with its
        /// drive letter. The method returns false only when an exception escapes, after logging it.
        /// </summary>
        public bool bLoadDriveList()
        {
            try
            {
                DriveInfo[] oaDrives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in oaDrives)
                {
                    // The lock is taken per drive inside the loop, so other threads using
                    // DicFilters can run between drives.
                    lock (DicFilters)
                    {
                        if (!DicFilters.ContainsKey(drive.Name.ToLower()))
                        {
                            DicFilters.Add(drive.Name.ToLower(), new List<GsFilter>());
                        }
                    }
                }

                // Reloads the volume map here so that later calls to sGetVloumeGUID and
                // IsVolumePath see the drives mounted right now.
                VolumesPopulator.Instance().LoadVolumes();

                StaticMembers.ologger.LogToFile(@"************* Volumes Loaded *************");
                foreach (KeyValuePair<string, string> volume in VolumesPopulator.Instance().GetVolumes())
                {
                    StaticMembers.ologger.LogToFile(string.Format(@"Volume: {0} -- Drive Letter: {1}", volume.Key, volume.Value));
                }
                StaticMembers.ologger.LogToFile(@"*******************************************");

                return true;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadDriveList ...Exception" + oExp.Message, LogActionStatus.Success, LogActionType.Debug);
                return false;
            }
        }

        /// <summary>
        /// Resolves a volume ID for each drive in lstIncludedDrives and records the ready drives in
        /// AttachedDrives.DicCurrentlyAttachedDrives. It also stores the OS drive root and the
        /// mapped-drive list, and publishes the volume-to-drive map read from DataXML.
        /// lstIncludedDrives must already be filled, which bLoadFilters does when it loads DataXML.
        /// </summary>
        public bool bLoadSelectedDrivesWithGUIDz(bool bForceAddDrive = false)
        {
            // The root of the system directory in lowercase, for example "c:\\" when the system
            // directory is on C.
            AttachedDrives.sOSDriveLetter = Path.GetPathRoot(System.Environment.SystemDirectory).ToLower();
            AttachedDrives.lstMappedDrives = LocalDrivesDetection.GetMappedDrivesWithPaths().Keys.ToList();

            try
            {
                // Fills DicSerializedDrivesInfo before the loop, so the assignment after the loop
                // hands over the mapping read from DataXML.
                vDeserializeDriveInfoList();
                foreach (string sDriveLetter in lstIncludedDrives)
                {
                    string sVolumeID = string.Empty;

                    sVolumeID = sGetVloumeGUID(sDriveLetter.ToLower());

                    StaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadSelectedDrivesWithGUIDz --- Removable Media ... DriveLetter ::: " + sDriveLetter + " VolumeID ::: " + sVolumeID, LogActionStatus.Success, LogActionType.Debug);

                    // Add throws when the letter is already a key, and the DriveInfo constructor
                    // throws on an invalid name. Both land in the empty catch, so such drives are
                    // skipped without a log entry and the loop carries on.
                    try
                    {
                        // A drive that is not ready is not recorded, although its volume ID has
                        // already been looked up and logged above.
                        if (new DriveInfo(sDriveLetter).IsReady)
                        {
                            AttachedDrives.DicCurrentlyAttachedDrives.Add(sDriveLetter.ToLower(), sVolumeID);
                        }
                    }
                    catch
                    {
                    }
                }

                // Assigns the dictionary reference, so later additions made through
                // bUpdateFilterListWithNewDriveName also appear in AttachedDrives.
                AttachedDrives.DicDeserialzedDrives = DicSerializedDrivesInfo;

                return true;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadSelectedDrivesWithGUIDz ...Exception" + oExp.Message, LogActionStatus.Success, LogActionType.Debug);
                return false;
            }
            finally
            {
                // Sets the event in finally, so anything waiting on it is released whether loading
                // succeeded or threw. vSerializeDriveinfolist then runs the one-time DrivesInfo
                // migration.
                AttachedDrives.eventDesirizedDrivelsLoaded.Set();
                vSerializeDriveinfolist();
            }
        }

        /// <summary>
        /// Rebuilds DicSerializedDrivesInfo with the positions of two keys exchanged, relying on a
        /// freshly filled Dictionary enumerating in insertion order. Example: keys [a, b, c] with
        /// Swap(a, c) become [c, b, a], and each value stays under its own key. A key that is not
        /// present gives IndexOf -1, and the list indexer then throws.
        /// </summary>
        private void Swap(string key1, string key2)
        {
            if (key1 != key2)
            {
                List<string> desiredOrderKeys = new List<string>();

                foreach (var key in DicSerializedDrivesInfo.Keys)
                {
                    desiredOrderKeys.Add(key);
                }
                int index1 = desiredOrderKeys.IndexOf(key1);
                int index2 = desiredOrderKeys.IndexOf(key2);

                string temp = desiredOrderKeys[index1];
                desiredOrderKeys[index1] = desiredOrderKeys[index2];
                desiredOrderKeys[index2] = temp;

                Dictionary<string, string> desiredOrderDictionary = new Dictionary<string, string>();

                foreach (var key in desiredOrderKeys)
                {
                    desiredOrderDictionary.Add(key, DicSerializedDrivesInfo[key]);
                }

                DicSerializedDrivesInfo = desiredOrderDictionary;
            }
        }

        /// <summary>
        /// Deletes both GUID file names at a drive root, the old format and the current one. Each
        /// delete has its own try, so a failure on the first still lets the second run, and every
        /// failure is ignored. The branding name is the product name when the build is branded,
        /// otherwise the default literal.
        /// </summary>
        private void PurgeDriveGUIDFiles(string sDriveLetter)
        {
            var oSettings = Dalvonia.Settings.GetInstance();
            var brandingName = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";

            string oldFilePath = Path.Combine(sDriveLetter, string.Format(sGUIDFileName, brandingName));
            string newFilePath = Path.Combine(sDriveLetter, string.Format(sNewGUIDFileName, brandingName));
            try
            {
                File.Delete(oldFilePath);
            }
            catch (Exception oExp)
            {
            }

            try
            {
                File.Delete(newFilePath);
            }
            catch (Exception oExp)
            {
            }
        }

        /// <summary>
        /// Looks the volume GUID up in the volume map, keyed by the lowercased letter passed
        /// through RemoveBS. A miss triggers one reload of the volume map and a second lookup. If
        /// the drive is still unknown, it falls back to the mapped-drive map keyed by the
        /// lowercased letter as given, and returns an empty string when neither map knows the
        /// drive.
        /// </summary>
        private string sGetVloumeGUID(string sDriveLetter)
        {
            Dictionary<string, string> driveGUIDMap = VolumesPopulator.Instance().GetVolumesLetterKey();
            // In case new drive is mounted
            if (!driveGUIDMap.ContainsKey(Dalvonia.DataXMLGenerator.RemoveBS(sDriveLetter.ToLower())))
            {
                VolumesPopulator.Instance().LoadVolumes();
                driveGUIDMap = VolumesPopulator.Instance().GetVolumesLetterKey();
            }

            if (driveGUIDMap.ContainsKey(Dalvonia.DataXMLGenerator.RemoveBS(sDriveLetter.ToLower())))
            {
                return driveGUIDMap[Dalvonia.DataXMLGenerator.RemoveBS(sDriveLetter.ToLower())];
            }
            else
            {
                // For a mapped drive, the value returned is that map's entry for the letter, and
                // the rest of this class treats it as the drive's volume ID.
                Dictionary<string, string> mappedDrivesWithPath = LocalDrivesDetection.GetMappedDrivesWithPaths();
                if (mappedDrivesWithPath.ContainsKey(sDriveLetter.ToLower()))
                {
                    return mappedDrivesWithPath[sDriveLetter.ToLower()];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Starts file watchers after reloading the volume map. With bAllDrives, every mapped drive
        /// is added to DicAttachedDrivesInfo and every tracked fixed, removable or network drive is
        /// watched. Otherwise each listed drive is checked with
        /// AttachedDrives.bShouldDeletedOrScanFromUSB, and UNC paths are always watched. In both
        /// branches, watching happens only when the settings enable the watcher.
        /// </summary>
        public void vMonitorDrives(List<string> lstDrivesList, bool bAllDrives)
        {
            VolumesPopulator.Instance().LoadVolumes();

            if (bAllDrives)
            {
                Dictionary<string, string> dicDrivesWithPaths = LocalDrivesDetection.GetMappedDrivesWithPaths();

                foreach (var dictDrivePath in dicDrivesWithPaths)
                {
                    if (!DicAttachedDrivesInfo.ContainsKey(dictDrivePath.Key))
                    {
                        // Creates the entry with a null DriveInfo and the key passed in two
                        // positions. Existing entries are never overwritten.
                        DicAttachedDrivesInfo.Add(dictDrivePath.Key, new SystemDriveInfo(dictDrivePath.Value, dictDrivePath.Key, null, dictDrivePath.Key, true));
                    }
                }

                foreach (SystemDriveInfo oDriveInfo in DicAttachedDrivesInfo.Values)
                {
                    bool bResult = true;
                    // An entry without a DriveInfo gets one through bForceNetworkDriveConnection.
                    // If no DriveInfo can be built for it, the field stays null and the next check
                    // skips the entry.
                    if (oDriveInfo.oDriveInfo == null)
                    {
                        bResult = bForceNetworkDriveConnection(oDriveInfo);
                    }
                    if (oDriveInfo.oDriveInfo == null)
                        continue;
                    if (oDriveInfo.oDriveInfo.DriveType == DriveType.Fixed || oDriveInfo.oDriveInfo.DriveType == DriveType.Removable || oDriveInfo.oDriveInfo.DriveType == DriveType.Network)
                    {
                        // bResult is false only when a connection attempt failed; entries that
                        // already had a DriveInfo keep the initial true.
                        if (bResult)
                        {
                            if (Dalvonia.Settings.GetInstance().EnableWatcher())
                                MonitorLayer.Instance.MonitorPath(oDriveInfo.sDriveletter.ToLower());
                        }
                    }
                }
            }
            else
            {
                foreach (string sDriveLetter in lstDrivesList)
                {
                    bool bShouldBack, bWatchDrive;
                    // Only bWatchDrive from AttachedDrives decides below whether a listed drive is
                    // watched.
                    new AttachedDrives().bShouldDeletedOrScanFromUSB(sDriveLetter.ToLower(), Dalvonia.DataXMLGenerator.GetVolumeID(sDriveLetter, false), out bShouldBack, out bWatchDrive);

                    // A UNC path is watched no matter what bWatchDrive came back as.
                    if (LanreNor.SharedWin32.PathIsUNC(sDriveLetter))
                    {
                        bWatchDrive = true;
                    }

                    if (!bWatchDrive)
                    {
                        StaticMembers.ologger.LogToFile("DordeLix  ... vMonitorDrives ..... Should not Watch the Disk  :::  " + sDriveLetter.ToLower(), LogActionStatus.Fail, LogActionType.Read);
                        continue;
                    }

                    if (Dalvonia.Settings.GetInstance().EnableWatcher())
                        MonitorLayer.Instance.MonitorPath(sDriveLetter.ToLower());
                }
            }
        }

        /// <summary>
        /// Returns false when no DriveInfo can be built for the letter, leaving oDriveInfo null.
        /// Otherwise it attaches the DriveInfo first and then asks Windows to map the letter to
        /// VolumeID as a disk resource. The result is true whenever both steps complete without
        /// throwing.
        /// </summary>
        private bool bForceNetworkDriveConnection(SystemDriveInfo oDriveInfo)
        {
            try
            {
                oDriveInfo.oDriveInfo = new DriveInfo(oDriveInfo.sDriveletter);
            }
            catch (Exception oExp)
            {
                return false;
            }

            try
            {
                // Only the resource type, local name and remote name are set. The other fields
                // keep their defaults: zero for scope, display type and usage, and null for
                // comment and provider.
                NETRESOURCE oNetworkResource;
                oNetworkResource = new NETRESOURCE();
                oNetworkResource.oResourceType = ResourceType.RESOURCETYPE_DISK;
                oNetworkResource.sLocalName = oDriveInfo.sDriveletter;
                oNetworkResource.sRemoteName = oDriveInfo.VolumeID;
                WNetAddConnection2(ref oNetworkResource, null, null, 0);
                return true;
            }
            catch (Exception oExp)
            {
                return false;
            }
        }

        /// <summary>
        /// This function Reads Drives Letters currently connected to a Network from Registry
        ///
        /// </summary>
        private void vGetMappedNetworkDrivesFromRegistry()
        {
            if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                return;

            RegistryKey driveKey = Registry.CurrentUser.OpenSubKey("Network");
            string driveLetter = string.Empty;

            foreach (string subKey in driveKey.GetSubKeyNames())
            {
                RegistryKey subDriveKey = driveKey.OpenSubKey(subKey);
                if (subDriveKey == null)
                {
                    continue;
                }

                // The subkey Name is a full path such as "HKEY_CURRENT_USER\Network\Z". Removing
                // the parent's name plus a backslash leaves "Z", which becomes "z:\\".
                driveLetter = subDriveKey.Name.Replace(driveKey.Name + "\\", "").ToLower() + @":\";
                bool alreadyAdded = false;

                // The duplicate check compares the stored sDriveletter values rather than the
                // dictionary keys.
                foreach (SystemDriveInfo driveInfo in DicAttachedDrivesInfo.Values)
                {
                    if (driveInfo.sDriveletter == driveLetter)
                    {
                        alreadyAdded = true;
                        break;
                    }
                }
                if (!alreadyAdded)
                {
                    SystemDriveInfo oDriveInfo = new SystemDriveInfo(subDriveKey.GetValue("RemotePath").ToString(), driveLetter, null, driveLetter, true);
                    DicAttachedDrivesInfo.Add(driveLetter, oDriveInfo);
                }
            }
        }

        /// <summary>
        /// Wraps a raw registry handle in a RegistryKey so the managed subkey and value calls work
        /// on it. With ownsHandle false the wrapper does not release the handle, and the caller
        /// closes it, as ListUserDrivesFromRegistry does.
        /// </summary>
        private RegistryKey _pointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            // Create a SafeHandles.SafeRegistryHandle from this pointer - this is a HUGE hack, this depends on the
            // implementation of the CLR.  All this is doing is using reflection to call into a private CLR class.
            BindingFlags privateConstructors = BindingFlags.Instance | BindingFlags.NonPublic;
            // The type is found by name in the assembly that holds
            // SafeHandleZeroOrMinusOneIsInvalid. If the lookup or the constructor lookup returns
            // null, the chained calls throw.
            Type safeRegistryHandleType = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            Type[] safeRegistryHandleConstructorTypes = new Type[] { typeof(System.IntPtr), typeof(System.Boolean) };
            Object safeHandle = safeRegistryHandleType.GetConstructor(
                privateConstructors,
                null,
                safeRegistryHandleConstructorTypes,
                null).Invoke(new Object[] { hKey, ownsHandle });

            // Create a new Registry key using the private constructor using the SafeRegistryHandle created above.
            Type registryKeyType = typeof(Microsoft.Win32.RegistryKey);
            Type[] registryKeyConstructorTypes = new Type[] { safeRegistryHandleType, typeof(bool) };
            return (Microsoft.Win32.RegistryKey)registryKeyType.GetConstructor(privateConstructors, null, registryKeyConstructorTypes, null).Invoke(new Object[] { safeHandle, writable });
        }

        /// <summary>
        /// Logs the user on interactively with the given credentials and then loads that user's
        /// profile, whose registry hive becomes reachable through profileInfo.hProfile. It returns
        /// true only when logon produced a token and the profile loaded with a non-zero hProfile.
        /// profileInfo is assigned on every path, and exceptions in either stage are logged.
        /// </summary>
        private bool LoadProfile(string username, string domain, string password, out CommonWin32.PROFILEINFO profileInfo)
        {
            bool result = false;
            profileInfo = new CommonWin32.PROFILEINFO();
            SafeTokenHandle token = null;

            try
            {
                StaticMembers.ologger.LogToFile("Logging on user: " + username + "@" + domain);
                result = CommonWin32.LogonUser(username, domain, password, CommonWin32.LU_Type.LOGON32_LOGON_INTERACTIVE, CommonWin32.LU_Provider.LOGON32_PROVIDER_DEFAULT, out token) != 0;

                if (!result && token != null)
                {
                    StaticMembers.ologger.LogError("Failed logging on user. WINERR: " + Marshal.GetLastWin32Error());
                }
                // A token is required as well, so a non-zero return without a token still counts
                // as a failure.
                result = result && (token != null);
            }
            catch (Exception e)
            {
                StaticMembers.ologger.LogException("Exception logging on user", e);
            }
            StaticMembers.ologger.LogToFile("LogOnUser - Result: " + result.ToString());

            if (!result)
                return result;

            StaticMembers.ologger.LogToFile("Loading User profile");
            try
            {
                // dwSize must hold the marshalled size of the structure before LoadUserProfile
                // reads it.
                profileInfo.dwSize = Marshal.SizeOf(profileInfo);
                profileInfo.lpUserName = username;
                profileInfo.dwFlags = 1;

                StaticMembers.ologger.LogToFile("Loading user profile");
                bool retVal = CommonWin32.LoadUserProfile(token.DangerousGetHandle(), ref profileInfo);
                StaticMembers.ologger.LogToFile("User profile loaded: " + retVal.ToString());
                if (!retVal)
                {
                    StaticMembers.ologger.LogToFile("Failed loading profile. WINERR: " + Marshal.GetLastWin32Error());
                    // When loading fails but a handle came back anyway, that handle is closed
                    // here.
                    if (profileInfo.hProfile != System.IntPtr.Zero)
                    {
                        CommonWin32.CloseHandle(profileInfo.hProfile);
                    }
                    result = false;
                }
                // Runs regardless of retVal, so a reported success with a zero handle still ends
                // as a failure.
                if (profileInfo.hProfile == System.IntPtr.Zero)
                {
                    StaticMembers.ologger.LogToFile("Profile loaded successfully but the returned profile is invalid");
                    StaticMembers.ologger.LogToFile("WINERR: " + Marshal.GetLastWin32Error());
                    result = false;
                }
                if (result)
                    StaticMembers.ologger.LogToFile("profile loaded successfully");
            }
            catch (Exception e)
            {
                StaticMembers.ologger.LogException("Exception loading user profile", e);
            }

            return result;
        }

        /// <summary>
        /// Lists the drive letters mapped in the given profile's "Network" key as "x:\\" and then
        /// adds the UNC entries from lstIncludedDrives that are not already present. The list is
        /// empty during a system backup or when RegOpenCurrentUser fails. Subkeys are read under
        /// profileInfo.hProfile; the current-user handle only gates the call and is closed at the
        /// end.
        /// </summary>
        public List<string> ListUserDrivesFromRegistry(CommonWin32.PROFILEINFO profileInfo)
        {
            List<String> retVal = new List<string>();
            if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                return retVal;

            IntPtr userKeyHandle = System.IntPtr.Zero;

            int lRetVal;
            // Success requires a zero return code and a non-zero handle. On either failure the
            // method returns the empty list without opening anything else.
            lRetVal = CommonWin32.RegOpenCurrentUser(CommonWin32.RegSAM_TYPE.KEY_READ, ref userKeyHandle);
            if ((lRetVal != 0) || (userKeyHandle == System.IntPtr.Zero))
            {
                return retVal;
            }

            string subKey = "Network";
            IntPtr hKey;
            // Opens the key under the loaded profile's hive rather than under the current-user
            // handle.
            CommonWin32.RegOpenKeyEx(profileInfo.hProfile, subKey, 0, CommonWin32.RegSAM_TYPE.KEY_READ, out hKey);
            // Passes writable false and ownsHandle false, so hKey remains open until the
            // CloseHandle call after the try.
            RegistryKey regInstance = _pointerToRegistryKey(hKey, false, false);
            try
            {
                foreach (string driveKey in regInstance.GetSubKeyNames())
                {
                    RegistryKey driveValue = regInstance.OpenSubKey(driveKey);
                    if (driveValue != null)
                    {
                        // Subkey "Z" becomes "Z:\\", and the lowercasing on Add stores it as
                        // "z:\\".
                        string driveLetter = string.Format(@"{0}:\", driveKey);
                        string networkPath = (string)driveValue.GetValue("RemotePath");
                        // Subkeys without a RemotePath value are left out of the list.
                        if (!string.IsNullOrEmpty(driveLetter) && !string.IsNullOrEmpty(networkPath))
                        {
                            try
                            {
                                string sExcludedFolderPath = driveLetter;
                                retVal.Add(sExcludedFolderPath.ToLower());
                                StaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + sExcludedFolderPath, LogActionStatus.Success, LogActionType.Debug);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }

                // Plan paths that start with two backslashes are UNC shares; each one is added at
                // most once.
                foreach (string sRegularPath in lstIncludedDrives)
                {
                    if (sRegularPath.StartsWith(@"\\") && !retVal.Contains(sRegularPath))
                    {
                        retVal.Add(sRegularPath);
                        StaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + sRegularPath, LogActionStatus.Success, LogActionType.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Reached on every path after the try, including after an enumeration error, because
            // the catch swallows it. Both handles are closed here.
            CommonWin32.CloseHandle((IntPtr)hKey);
            CommonWin32.CloseHandle(userKeyHandle);
            return retVal;
        }

        /// <summary>
        /// Reads the server params file path from settings and loads the file into an XML string.
        /// It takes User, Domain, SID and Pass from the root element's children, logs that user on
        /// and loads the profile. Once that succeeds it returns the keys of
        /// GetMappedDrivesWithPaths. Every failure before logon clears _bLastServerAndSameUser and
        /// returns an empty list.
        /// </summary>
        private List<string> ListDrivesServer()
        {
            List<string> drivesList = new List<string>();

            Settings appSetting = Settings.GetInstance();
            string key = string.Empty;
            string oparams = appSetting.GetServerConfigPath();

            // Two separate log messages distinguish a missing setting from a missing file.
            if (string.IsNullOrEmpty(oparams) || !File.Exists(oparams))
            {
                var message = string.IsNullOrEmpty(oparams) ? "Failed to get server params path" : string.Format("Server params File: \"{0}\" does not exist", oparams);
                StaticMembers.ologger.LogToFile(message, LogActionStatus.Fail, LogActionType.Exception);
                appSetting._bLastServerAndSameUser = false;
                return drivesList;
            }

            StaticMembers.ologger.LogToFile("loading server params file: " + oparams);
            // LoadServerConfigFile fills key by ref. A false return goes straight to the empty
            // result without changing _bLastServerAndSameUser.
            if (appSetting.LoadServerConfigFile(oparams, ref key))
            {
                StaticMembers.ologger.LogToFile("server params file loaded successfully");
                if (string.IsNullOrEmpty(key))
                {
                    StaticMembers.ologger.LogToFile("params file seems to be empty", LogActionStatus.Fail, LogActionType.Exception);
                    appSetting._bLastServerAndSameUser = false;
                    return drivesList;
                }

                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(key);

                    string userName = string.Empty;
                    string domain = string.Empty;
                    string sid = string.Empty;
                    string pass = "";


                    XmlNode oRootNode = xmlDoc.DocumentElement;

                    if (oRootNode == null)
                    {
                        StaticMembers.ologger.LogToFile("params file does not have a root element and seems malformed", LogActionStatus.Fail, LogActionType.Exception);
                        appSetting._bLastServerAndSameUser = false;
                        return drivesList;
                    }

                    // Unknown child elements are ignored, and for a repeated element the text of
                    // the last one is kept.
                    foreach (XmlNode childNode in oRootNode.ChildNodes)
                    {
                        if (childNode.Name == "User")
                        {
                            userName = childNode.InnerText;
                        }
                        else if (childNode.Name == "Domain")
                        {
                            domain = childNode.InnerText;
                        }
                        else if (childNode.Name.CompareTo("SID") == 0)
                        {
                            sid = childNode.InnerText;
                        }
                        else if (childNode.Name.CompareTo("Pass") == 0)
                        {
                            pass = childNode.InnerText;
                        }
                    }

                    // Only the user name and password are required; Domain may be empty.
                    if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(pass))
                    {
                        StaticMembers.ologger.LogToFile("failed reading parameters from server params file, username and/or password are not set");
                        appSetting._bLastServerAndSameUser = false;
                        return drivesList;
                    }

                    CommonWin32.PROFILEINFO profile = new CommonWin32.PROFILEINFO();
                    if (LoadProfile(userName, domain, pass, out profile))
                    {
                        // Called only after logon and profile loading have succeeded; otherwise
                        // the list stays empty.
                        drivesList = LocalDrivesDetection.GetMappedDrivesWithPaths().Keys.ToList();
                    }
                }
                catch (Exception ex)
                {
                    StaticMembers.ologger.LogException("Failed listing mapped drives.", ex);
                }
            }
            return drivesList;
        }

        /// <summary>
        /// This function Reads Drives Letters currently connected to a Network from Registry
        ///
        /// </summary>
        private List<string> lstGetMappedNetworkDrivesFromRegistry()
        {
            // This local list hides the field of the same name; the field is reached further down
            // as this.lstIncludedDrives.
            List<string> lstIncludedDrives = new List<string>();
            if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                return lstIncludedDrives;

            string sAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (Dalvonia.Settings.GetInstance().IsServerMode() && Process.GetCurrentProcess().SessionId == 0)
            {
                lstIncludedDrives = ListDrivesServer();
                return lstIncludedDrives;
            }

            try
            {
                string sDriveLetter = string.Empty;

                RegistryKey oMappedNetworkDrives = Registry.CurrentUser.OpenSubKey("Network");

                foreach (string subKey in oMappedNetworkDrives.GetSubKeyNames())
                {
                    RegistryKey oSubRegKey = oMappedNetworkDrives.OpenSubKey(subKey);
                    if (oSubRegKey == null)
                    {
                        continue;
                    }
                    {
                        // Uses the same name stripping as vGetMappedNetworkDrivesFromRegistry, so
                        // "HKEY_CURRENT_USER\Network\Z" gives "z:\\".
                        sDriveLetter = oSubRegKey.Name.Replace(oMappedNetworkDrives.Name + "\\", "").ToLower() + @":\";
                        lstIncludedDrives.Add(sDriveLetter.ToLower());
                        StaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + sDriveLetter, LogActionStatus.Success, LogActionType.Debug);
                    }
                }

                foreach (string sRegularPath in this.lstIncludedDrives)
                {
                    if (sRegularPath.StartsWith(@"\\") && !lstIncludedDrives.Contains(sRegularPath))
                    {
                        lstIncludedDrives.Add(sRegularPath);
                        StaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + sRegularPath, LogActionStatus.Success, LogActionType.Debug);
                    }
                }
                return lstIncludedDrives;
            }
            catch (Exception oExp)
            {
                // Whatever was collected before the exception is still returned.
                StaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ...Exception" + oExp.Message, LogActionStatus.Success, LogActionType.Debug);
                return lstIncludedDrives;
            }
        }

        /// <summary>
        /// Records a newly seen drive. Its volume ID goes into
        /// AttachedDrives.DicCurrentlyAttachedDrives, replacing any earlier ID for that letter,
        /// newly mapped drives join AttachedDrives.lstMappedDrives, and the volume ID is added to
        /// DicSerializedDrivesInfo. The method returns true only when that volume ID was not
        /// already known, and the finally block still runs the migration step after either return.
        /// </summary>
        public bool bUpdateFilterListWithNewDriveName(string sNewDriveLetter)
        {
            try
            {
                string sVolumeID = sGetVloumeGUID(sNewDriveLetter);

                lock (AttachedDrives.DicCurrentlyAttachedDrives)
                {
                    // Assigns through the indexer, so re-attaching a letter replaces the old value
                    // instead of throwing.
                    AttachedDrives.DicCurrentlyAttachedDrives[sNewDriveLetter.ToLower()] = sVolumeID;
                }
                lock (AttachedDrives.lstMappedDrives)
                {
                    List<string> lstMappedDrives = LocalDrivesDetection.GetMappedDrivesWithPaths().Keys.ToList();

                    foreach (string sDrive in lstMappedDrives)
                    {
                        if (!AttachedDrives.lstMappedDrives.Contains(sDrive.ToLower()))
                        {
                            AttachedDrives.lstMappedDrives.Add(sDrive.ToLower());
                        }
                    }
                }
                lock (DicSerializedDrivesInfo)
                {
                    if (!DicSerializedDrivesInfo.ContainsKey(sVolumeID))
                    {
                        DicSerializedDrivesInfo.Add(sVolumeID, sNewDriveLetter.ToLower());
                        return true;
                    }
                    else
                        return false;
                }
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("GsFilterOperations --- bUpdateFilterListWithNewDriveName ...Exception" + oExp.Message, LogActionStatus.Success, LogActionType.Debug);
                return false;
            }
            finally
            {
                vSerializeDriveinfolist();
            }
        }

        /// <summary>
        /// Parses a backup-plan XML into GsFilter objects. File-level SizeMask and MDateMask
        /// provide defaults, then each "Item" element becomes a filter from its path, sub-folder,
        /// cold-storage, exclude, type, mask and skip-watch attributes. Volume-style paths are
        /// converted to drive paths first. Afterwards the lists are sorted, the drive roots are
        /// returned, global rules are read and the scan options are rebuilt. On any load or parse
        /// error it logs, sets lstSelectedDrives to null and returns false.
        /// </summary>
        public bool bLoadFilters(string sXmLFilePath, out List<string> lstSelectedDrives)
        {
            try
            {
                // -99 stands for "no mask": enumCheckForInclusion skips the size or date check
                // when a filter carries it.
                long lMDateMask = -99;
                long lSizeMask = -99;
                string sSizeMarkStatus = string.Empty;

                XmlDocument oDoc = new XmlDocument();
                try
                {
                    oDoc.Load(sXmLFilePath);
                }
                catch (Exception exp)
                {
                    StaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + exp.Message, LogActionStatus.Success, LogActionType.Debug);
                    lstSelectedDrives = null;
                    return false;
                }

                XmlNode stdStatusNode = oDoc.GetElementsByTagName("BackupFolderName").Item(0);
                if (stdStatusNode != null)
                {
                    string sStdStatus = stdStatusNode.InnerText;
                }
                else
                {
                    string sStdStatus = string.Empty;
                }

                // Convert.ToInt64 throws on non-numeric text, which sends the whole load to the
                // outer catch.
                XmlNode sizemasknode = oDoc.GetElementsByTagName("SizeMask").Item(0);
                if (sizemasknode != null)
                {
                    lSizeMask = Convert.ToInt64(sizemasknode.InnerText);
                }
                else
                {
                    lSizeMask = -99;
                }

                XmlNode oMDateMaskNode = oDoc.GetElementsByTagName("MDateMask").Item(0);
                if (oMDateMaskNode != null)
                {
                    lMDateMask = Convert.ToInt64(oMDateMaskNode.InnerText);
                }
                else
                {
                    lMDateMask = -99;
                }

                XmlNodeList itemNodes = oDoc.GetElementsByTagName("Item");

                bool bExcludeMaskExists = false;
                List<string> lstAddedDrives = new List<string>();

                foreach (XmlNode itemNode in itemNodes)
                {
                    bExcludeMaskExists = false;

                    GsFilter oFilter = new GsFilter();
                    // Lowercases paths on load to match the lowercased paths that
                    // enumCheckForInclusion compares against. A missing path or type attribute
                    // throws and fails the load.
                    oFilter.sItemPath = itemNode.Attributes["path"].Value.ToLower();

                    // Paths given in volume form are rewritten to their drive path before any root
                    // or prefix logic sees them.
                    if (VolumesPopulator.Instance().IsVolumePath(oFilter.sItemPath))
                    {
                        string convertedPath = VolumesPopulator.Instance().GetPath(oFilter.sItemPath);
                        StaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", oFilter.sItemPath, convertedPath));
                        oFilter.sItemPath = convertedPath;
                    }

                    XmlAttribute IncludeSubAtt = itemNode.Attributes["includeSub"];
                    if (IncludeSubAtt != null)
                    {
                        // Only the value 1 turns the option on; "0" or "2" leave it off, and
                        // non-numeric text fails the load.
                        oFilter.bIncludeSub = (Convert.ToInt32(IncludeSubAtt.Value) == 1 ? true : false);
                    }
                    else
                    {
                        oFilter.bIncludeSub = false;
                    }

                    XmlAttribute ofreezer = itemNode.Attributes["IsColdStorage"];
                    if (ofreezer != null)
                    {
                        oFilter.bIsColdStorage = Convert.ToInt32(ofreezer.Value) == 1 ? true : false;
                    }
                    else
                    {
                        oFilter.bIsColdStorage = false;
                    }

                    // exclude="1" makes the filter a manual exclusion, and bExcludeMaskExists
                    // records this so the mask type 2 split below does not apply to it.
                    XmlAttribute oExcludeAttr = itemNode.Attributes["exclude"];
                    if (oExcludeAttr != null)
                    {
                        if (Convert.ToInt32(oExcludeAttr.Value) == 1)
                        {
                            oFilter.enumFilterMode = FilterMode.Ecxlude;
                            oFilter.bManualExclude = true;
                            bExcludeMaskExists = true;
                        }
                        else
                        {
                            oFilter.enumFilterMode = FilterMode.Include;
                        }
                    }
                    else
                    {
                        oFilter.enumFilterMode = FilterMode.Include;
                    }

                    oFilter.enumItemType = (ItemType)Convert.ToInt32(itemNode.Attributes["type"].Value);

                    // Trims the trailing separator, so "c:\\docs\\" becomes "c:\\docs" and prefix
                    // tests and CountSlashes compare like with like.
                    if (oFilter.enumItemType == ItemType.Folder && oFilter.sItemPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        oFilter.sItemPath = oFilter.sItemPath.TrimEnd(Path.DirectorySeparatorChar);
                    }

                    XmlAttribute oMaskTypeAttr = itemNode.Attributes["masktype"];
                    if (oMaskTypeAttr != null)
                    {
                        oFilter.nMaskType = Convert.ToInt32(oMaskTypeAttr.Value);
                    }
                    else
                    {
                        oFilter.nMaskType = 0;
                    }

                    XmlAttribute oMask1Attr = itemNode.Attributes["mask"];
                    if (oMask1Attr != null)
                    {
                        // "jpg;;png" yields ["jpg", "png"] because empty segments are dropped.
                        string[] arrMasks = oMask1Attr.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        oFilter.sMasks = new List<string>(arrMasks);
                    }
                    else
                    {
                        oFilter.sMasks = new List<string>();
                    }

                    oFilter.bOCRAndBackup = false;
                    // The attribute's presence alone sets the flag; its value is never read.
                    if (itemNode.Attributes["ocrb"] != null)
                    {
                        oFilter.bOCRAndBackup = true;
                    }

                    XmlAttribute oSizeMaskAtt = itemNode.Attributes["sizemask"];
                    if (oSizeMaskAtt != null)
                    {
                        oFilter.lSizeMask = Convert.ToInt64(oSizeMaskAtt.Value);
                    }
                    else
                    {
                        // Falls back to the file-level default, which is itself -99 when that
                        // element is absent.
                        oFilter.lSizeMask = lSizeMask;
                    }

                    XmlAttribute oMDateMaskAtt = itemNode.Attributes["mdatemask"];
                    if (oMDateMaskAtt != null)
                    {
                        oFilter.lMDateMask = Convert.ToInt64(oMDateMaskAtt.Value);
                    }
                    else
                    {
                        oFilter.lMDateMask = lMDateMask;
                    }

                    XmlAttribute oSkipWatchAttr = itemNode.Attributes["skipwatch"];
                    if (oSkipWatchAttr != null)
                    {
                        oFilter.bSkipWatch = (Convert.ToInt32(oSkipWatchAttr.Value) == 1 ? true : false);
                    }
                    else
                    {
                        oFilter.bSkipWatch = false;
                    }

                    // A mask type 2 include item with masks becomes two filters on the same path.
                    // The original turns into a manual exclusion that keeps the masks, and a copy
                    // includes with no masks. Example: path "c:\\pics", masktype 2, mask "raw"
                    // yields include-all on c:\\pics plus a manual exclusion for "raw".
                    // bSkipWatch, bIsColdStorage and bOCRAndBackup are not copied, so the copy
                    // keeps GsFilter's defaults for them.
                    if (oFilter.nMaskType == 2 && oFilter.sMasks.Count > 0 && !bExcludeMaskExists)
                    {
                        GsFilter oNegatedFilter = new GsFilter();

                        oNegatedFilter.bIncludeSub = oFilter.bIncludeSub;
                        oNegatedFilter.bManualExclude = oFilter.bManualExclude;
                        oNegatedFilter.enumFilterMode = oFilter.enumFilterMode;
                        oNegatedFilter.enumItemType = oFilter.enumItemType;
                        oNegatedFilter.nMaskType = oFilter.nMaskType;
                        oNegatedFilter.sMasks = oFilter.sMasks;
                        oNegatedFilter.sItemPath = oFilter.sItemPath;
                        oNegatedFilter.lSizeMask = oFilter.lSizeMask;
                        oNegatedFilter.lMDateMask = oFilter.lMDateMask;

                        oFilter.enumFilterMode = FilterMode.Ecxlude;
                        oFilter.bManualExclude = true;

                        // Gives the copy a list of its own, so it no longer shares the original's
                        // mask list.
                        oNegatedFilter.sMasks = new List<string>();
                        oNegatedFilter.enumFilterMode = FilterMode.Include;
                        vAddSingleFilter(oNegatedFilter);
                    }

                    vAddSingleFilter(oFilter);

                    // Collects one root per drive; several items on C still yield a single "c:\\".
                    string sDriveRoot = sGetPathRoot(oFilter.sItemPath);
                    if (!lstAddedDrives.Contains(sDriveRoot))
                        lstAddedDrives.Add(sDriveRoot);
                }

                // Sorts each list with DepthComparer. enumCheckForInclusion walks the lists in
                // this order and can stop at the first decisive exclusion.
                vSortFiltersList();
                lstSelectedDrives = lstAddedDrives;
                // set only the drives from the backup plan as included drives, otherwise this will be overritten
                // by the monitored drives list prepared from scanoptions and will trigger autobackup
                if (sXmLFilePath.ToLower() == oSettings._DalvoniaPaths.DataXMLPath.ToLower())
                    this.lstIncludedDrives = lstAddedDrives;
                // Reads global rules and rebuilds the scan options after the filters. A failure
                // here still returns false even though DicFilters already holds the new filters.
                vReadAutoExcludeAndFiltersXMLz();
                oScanOptions.CreateExcludedPathsList();
                oScanOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                return true;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + oExp.Message, LogActionStatus.Success, LogActionType.Debug);
                lstSelectedDrives = null;
                return false;
            }
        }

        /// <summary>
        /// Resolves a junction target first when junctions are followed, then lowercases the path
        /// and walks its drive's filter list in sorted order. A matching include sets
        /// bIncludeExists and collects the filter. A matching exclusion returns at once unless an
        /// include already matched, and skip-watch, size and date rules can also end the walk. With
        /// an include match the result is Included, unless the item is hidden and hidden files are
        /// not allowed; with none it is AutoExcluded. sOriginalunctionPath receives the junction
        /// target, or empty.
        /// </summary>
        public InclusionType enumCheckForInclusion(string sPath, out List<GsFilter> lstMatchesFilters, out string sOriginalunctionPath, bool bRenameFolder = false, bool bFolder = false)
        {
            try
            {
                lstMatchesFilters = new List<GsFilter>();
                bool bIncludeExists = false;
                string sOriginalPath = string.Empty;

                // A non-empty target replaces the path, and its original casing is kept in
                // sOriginalPath for the caller.
                string sjunctionpath = JunctionPoint.GetTarget(sPath, true);
                if (!Settings.GetInstance()._Configurations.DontFollowJunctions && sjunctionpath != string.Empty)
                {
                    StaticMembers.ologger.LogToFile("Junction Point target Path  : " + sjunctionpath, LogActionStatus.Success, LogActionType.Debug);
                    sOriginalPath = sjunctionpath;
                    sPath = sjunctionpath.ToLower();
                }

                sPath = sPath.ToLower();
                string sDriveRoot = sGetPathRoot(sPath);

                // A drive that has no filter list at all counts as manually excluded, not
                // auto-excluded.
                if (!DicFilters.ContainsKey(sDriveRoot))
                {
                    sOriginalunctionPath = sOriginalPath;
                    return InclusionType.ManualyExcluded;
                }

                // Walks a ToArray snapshot, so filters added or removed by another thread do not
                // disturb this loop.
                foreach (GsFilter oFilter in DicFilters[sDriveRoot].ToArray())
                {
                    int nFilterLenght = oFilter.sItemPath.Length;

                    // Tests whether the path starts with the filter path. Filter "c:\\docs"
                    // matches "c:\\docs" and "c:\\docs\\a.txt", and also "c:\\docsx.txt", which
                    // the checks below weed out.
                    bool bStartWith = string.Compare(sPath, 0, oFilter.sItemPath, 0, nFilterLenght) == 0;

                    // Both sides of the condition need bStartWith, so the block is entered for any
                    // prefix match whatever the item type.
                    if (bStartWith && oFilter.enumItemType == ItemType.Folder || bStartWith)
                    {
                        // A file filter needs an exact match: the same prefix and the same length.
                        if (oFilter.enumItemType == ItemType.File && nFilterLenght != sPath.Length)
                        {
                            continue;
                        }

                        // A folder filter without sub-folders and without masks covers only paths
                        // at its own depth. Example: filter "c:\\docs" has 1 slash and
                        // "c:\\docs\\a.txt" has 2, so that file is skipped.
                        if (oFilter.enumItemType == ItemType.Folder && oFilter.bIncludeSub == false && CountSlashes(sPath) != CountSlashes(oFilter.sItemPath) && oFilter.sMasks.Count == 0)
                        {
                            continue;
                        }

                        // Once an include has matched, later exclusion filters are ignored, so
                        // filters earlier in the sorted order win.
                        if (bIncludeExists && oFilter.enumFilterMode == FilterMode.Ecxlude)
                        {
                            continue;
                        }

                        // fix file item names that are substrings of other file names with higher rank in the backup rules
                        if (oFilter.enumItemType == ItemType.Folder && !bFolder && System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sPath), System.IO.Path.GetFileNameWithoutExtension(sPath)).CompareTo(oFilter.sItemPath) == 0)
                            continue;

                        // When the path is longer than a folder filter and is not a folder, the
                        // next character must be a separator. Filter "c:\\docs" against
                        // "c:\\docsx.txt" finds 'x' at index 7 and skips; "c:\\docs\\x.txt" finds
                        // '\\' and passes.
                        if (sPath.Length > oFilter.sItemPath.Length)
                        {
                            char lastChar = sPath[oFilter.sItemPath.Length];
                            if (oFilter.enumItemType == ItemType.Folder && !bFolder && lastChar != Path.DirectorySeparatorChar)
                                continue;
                        }

                        // Skip-watch filters decide on the prefix match alone, before masks, size
                        // or date are looked at. Manual ones report ManualyExcluded and the rest
                        // AutoExcluded.
                        if (oFilter.bSkipWatch)
                        {
                            if (oFilter.bManualExclude)
                            {
                                sOriginalunctionPath = sOriginalPath;
                                return InclusionType.ManualyExcluded;
                            }
                            else
                            {
                                sOriginalunctionPath = sOriginalPath;
                                return InclusionType.AutoExcluded;
                            }
                        }

                        // For a filter without masks, an exclusion ends the walk if no include has
                        // matched yet; an include is recorded and the walk continues.
                        if (oFilter.sMasks.Count == 0)
                        {
                            if (bIncludeExists == false && oFilter.enumFilterMode == FilterMode.Ecxlude)
                            {
                                lstMatchesFilters.Add(oFilter);
                                if (oFilter.bManualExclude)
                                {
                                    sOriginalunctionPath = sOriginalPath;
                                    return InclusionType.ManualyExcluded;
                                }
                                else
                                {
                                    sOriginalunctionPath = sOriginalPath;
                                    return InclusionType.AutoExcluded;
                                }
                            }

                            if (oFilter.enumFilterMode == FilterMode.Include)
                            {
                                bIncludeExists = true;
                                lstMatchesFilters.Add(oFilter);
                            }
                        }
                        else
                        {
                            // A path that exists neither as a file nor as a folder and has no
                            // extension is treated as a folder. An error while probing leaves it
                            // treated as a file.
                            bool isDirectory = false;
                            try
                            {
                                if (!File.Exists(sPath) && !Directory.Exists(sPath) && Path.GetExtension(sPath).Length == 0)
                                {
                                    isDirectory = true;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                isDirectory = false;
                            }
                            // Masks are tested only for files; folders go to the else branch.
                            if (!bFolder && !isDirectory)
                            {
                                // An include filter marked OCR-and-backup accepts any file
                                // extension; masks are tested only when it is not marked.
                                if (!oFilter.bOCRAndBackup)
                                {
                                    foreach (string ossSubString in oFilter.sMasks)
                                    {
                                        // A mask matches the extension in one of two ways. Either
                                        // it matches exactly, as mask ".txt" for "a.txt", or it
                                        // matches with its first character dropped, as "*.txt"
                                        // read from index 1 giving ".txt". string.Compare here is
                                        // culture-sensitive and case-sensitive.
                                        if (string.Compare(ossSubString, 0, System.IO.Path.GetExtension(sPath), 0, Math.Max(ossSubString.Length, System.IO.Path.GetExtension(sPath).Length)) == 0
                                            || string.Compare(ossSubString, 1, System.IO.Path.GetExtension(sPath), 0, ossSubString.Length) == 0)
                                        {
                                            // A matching exclusion mask ends the walk. A matching
                                            // include mask records the filter once per matching
                                            // mask, so the same filter can be added more than
                                            // once.
                                            if (bIncludeExists == false && oFilter.enumFilterMode == FilterMode.Ecxlude)
                                            {
                                                lstMatchesFilters.Add(oFilter);
                                                if (oFilter.bManualExclude)
                                                {
                                                    sOriginalunctionPath = sOriginalPath;
                                                    return InclusionType.ManualyExcluded;
                                                }
                                                else
                                                {
                                                    sOriginalunctionPath = sOriginalPath;
                                                    return InclusionType.AutoExcluded;
                                                }
                                            }

                                            if (oFilter.enumFilterMode == FilterMode.Include)
                                            {
                                                bIncludeExists = true;
                                                lstMatchesFilters.Add(oFilter);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (oFilter.enumFilterMode == FilterMode.Include)
                                    {
                                        bIncludeExists = true;
                                        lstMatchesFilters.Add(oFilter);
                                    }
                                }
                            }
                            else
                            {
                                // For folders and folder-like paths, an include filter with masks
                                // counts as a match whatever its masks; an exclusion filter with
                                // masks adds nothing here.
                                if (oFilter.enumFilterMode == FilterMode.Include)
                                {
                                    if (bIncludeExists == false && oFilter.enumFilterMode == FilterMode.Ecxlude)
                                    {
                                        lstMatchesFilters.Add(oFilter);
                                        if (oFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        else
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }

                                    if (oFilter.enumFilterMode == FilterMode.Include)
                                    {
                                        bIncludeExists = true;
                                        lstMatchesFilters.Add(oFilter);
                                    }
                                }
                            }
                        }
                        // Size and date rules run after the mask checks, whichever branch ran, and
                        // only for paths that exist as files.
                        if (oFilter.lSizeMask != -99 || oFilter.lMDateMask != -99)
                        {
                            FileInfo oFileInfo = new FileInfo(sPath);
                            if (oFileInfo.Exists)
                            {
                                if (oFilter.lSizeMask != -99)
                                {
                                    // Files strictly smaller than the mask pass. With a mask of
                                    // 1048576, a 500 KB file passes, while a file of exactly 1 MB
                                    // or more ends the walk as excluded, even under an include
                                    // filter.
                                    if (oFileInfo.Length < oFilter.lSizeMask)
                                    {
                                        if (oFilter.enumFilterMode == FilterMode.Include)
                                        {
                                            bIncludeExists = true;
                                            lstMatchesFilters.Add(oFilter);
                                        }
                                    }
                                    else
                                    {
                                        if (oFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }
                                }

                                if (oFilter.lMDateMask != -99)
                                {
                                    try
                                    {
                                        // Opening with FileShare.None fails while anyone else has
                                        // the file open. In that case this filter is skipped with
                                        // a console message and the walk moves on to the next
                                        // filter.
                                        System.IO.FileStream oStream = new System.IO.FileStream(sPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
                                        oStream.Close();
                                    }
                                    catch (Exception)
                                    {
                                        System.Console.WriteLine("Failed to get MDate due to incomplete file");
                                        continue;
                                    }
                                    // Compares the last write time as a UTC FILETIME in 100-ns
                                    // ticks. A strictly older file passes; the same time or newer
                                    // excludes, just as with size.
                                    if (File.GetLastWriteTimeUtc(sPath).ToFileTime() < oFilter.lMDateMask)
                                    {
                                        if (oFilter.enumFilterMode == FilterMode.Include)
                                        {
                                            bIncludeExists = true;
                                            lstMatchesFilters.Add(oFilter);
                                        }
                                    }
                                    else
                                    {
                                        if (oFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        else
                                        {
                                            sOriginalunctionPath = sOriginalPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The hidden check applies only to included items. If the attributes cannot be
                // read, the failure is logged and the item stays Included.
                if (bIncludeExists)
                {
                    try
                    {
                        if ((System.IO.File.GetAttributes(sPath) & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden && oSettings._Configurations.AllowHiddenFiles == false)
                        {
                            sOriginalunctionPath = sOriginalPath;
                            return InclusionType.AutoExcluded;
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticMembers.ologger.LogException("Failed to check file attributes: " + sPath, ex);
                    }
                    sOriginalunctionPath = sOriginalPath;
                    return InclusionType.Included;
                }

                sOriginalunctionPath = sOriginalPath;
                return InclusionType.AutoExcluded;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("Failed Check for Inclusion  Ex message : " + oExp.Message);

                // Any exception reports AutoExcluded with an empty match list and an empty
                // junction path.
                lstMatchesFilters = new List<GsFilter>();

                sOriginalunctionPath = string.Empty;
                return InclusionType.AutoExcluded;
            }
        }

        /// <summary>
        /// Sorts each drive's list with DepthComparer under the DicFilters lock.
        /// enumCheckForInclusion relies on this order, so call it after adding filters.
        /// </summary>
        public void vSortFiltersList()
        {
            lock (DicFilters)
            {
                foreach (List<GsFilter> lstFilters in DicFilters.Values)
                {
                    lstFilters.Sort(new DepthComparer());
                }
            }
        }

        /// <summary>
        /// Adds the filter to the list for its drive root and creates that list for a new root.
        /// Paths whose root cannot be computed are dropped silently, and the list is not re-sorted
        /// here. The inner lock on the same object is simply re-entered by the owning thread, so
        /// the repeated check under it sees the same state as the outer check.
        /// </summary>
        public void vAddSingleFilter(GsFilter oFilter)
        {
            string sDriveRoot = sGetPathRoot(oFilter.sItemPath);
            if (sDriveRoot != string.Empty)
            {
                string sDriveRootVar = sDriveRoot;
                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(sDriveRootVar))
                    {
                        DicFilters[sDriveRootVar].Add(oFilter);
                        return;
                    }
                    else
                    {
                        //new drive , create a new filter entry
                        List<GsFilter> lstFilters = new List<GsFilter>();
                        lstFilters.Add(oFilter);
                        lock (DicFilters)
                        {
                            // check again if two threads did check the condition at the same time and begin updating dictionary
                            if (DicFilters.ContainsKey(sDriveRootVar))
                            {
                                DicFilters[sDriveRootVar].Add(oFilter);
                                return;
                            }
                            else
                            {
                                DicFilters.Add(sDriveRootVar, lstFilters);
                                return;

                            }
                        }

                    }
                }

            }

        }

        /// <summary>
        /// Renames every filter whose path equals sOldName, ignoring case, to the lowercased new
        /// name and records the change in the queue XML. DataXML is updated only when
        /// bRenamedFolder is false, and the XML writes also happen under the DicFilters lock. A
        /// root with no list makes the indexer throw KeyNotFoundException to the caller.
        /// </summary>
        public void vUpdateFileFilterPath(string sNewName, string sOldName, bool bRenamedFolder = false)
        {
            string sDriveRoot = sGetPathRoot(sOldName);
            if (sDriveRoot != string.Empty)
            {
                lock (DicFilters)
                {
                    string sDriveRootVar = sDriveRoot;
                    foreach (GsFilter oFilter in DicFilters[sDriveRootVar])
                    {
                        // Only exact matches change; filters under a renamed folder keep their old
                        // paths here.
                        if (oFilter.sItemPath.ToLower() == sOldName.ToLower())
                        {
                            oFilter.sItemPath = sNewName.ToLower();
                            DataXMLGenerator oXMLGenerator = new DataXMLGenerator(false);
                            // we don't update the paths in XML for backup sets when backup items are renamed, this will take place
                            // when the update monitoring event is called
                            if (!bRenamedFolder)
                            {
                                oXMLGenerator.vUpdateDataXML(sNewName, sOldName, oFilter.enumFilterMode == FilterMode.Ecxlude);
                            }
                            oXMLGenerator.UpdateQueueGUIXML(sNewName, sOldName, oFilter.enumFilterMode == FilterMode.Ecxlude, bRenamedFolder, oFilter.bIsColdStorage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes exclusion filters whose path equals sFilePath, ignoring case, and deletes the
        /// matching DataXML entry through vRemoveExcludeFile; include filters stay. The loop walks
        /// a copy, so Remove does not break the enumeration. The dictionary read is outside the
        /// lock and throws KeyNotFoundException for a root with no list.
        /// </summary>
        public void vDeleteFileFilterPath(string sFilePath)
        {
            string sDriveRoot = sGetPathRoot(sFilePath);
            if (sDriveRoot != string.Empty)
            {
                foreach (GsFilter oFilter in DicFilters[sDriveRoot].ToArray())
                {
                    if (oFilter.sItemPath.ToLower() == sFilePath.ToLower() && oFilter.enumFilterMode == FilterMode.Ecxlude)
                    {
                        lock (DicFilters)
                        {
                            DicFilters[sDriveRoot].Remove(oFilter);
                        }
                        new DataXMLGenerator(true).vRemoveExcludeFile(sFilePath);
                    }
                }
            }
        }

        #endregion Exposed Methods

        #region Utility Methods

        /// <summary>
        /// Gets the lowercase root through Directory.GetDirectoryRoot: "C:\\Data\\a.txt" gives
        /// "c:\\", and a UNC path gives its server and share. Any exception, for example on an
        /// empty or invalid path, returns an empty string, which callers treat as "no drive".
        /// </summary>
        private string sGetPathRoot(string sPath)
        {
            try
            {
                return Directory.GetDirectoryRoot(sPath).ToLower();
            }
            catch (Exception oExp)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts forward and back slashes, ignoring the last character, so a trailing separator
        /// adds no level. "c:\\docs\\" and "c:\\docs" both give 1, "c:\\docs\\a.txt" gives 2, and
        /// an empty string gives 0.
        /// </summary>
        private int CountSlashes(string sPath)
        {
            int nSlashCount = 0;
            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == @"/"[0] || sPath[i] == @"\"[0])
                {
                    nSlashCount++;
                }
            }
            return nSlashCount;
        }

        /// <summary>
        /// Swaps the root for sNewRoot, so ("d:\\music\\a.mp3", "e:\\") gives "e:\\music\\a.mp3".
        /// String.Replace changes every occurrence of the root text, not only the leading one.
        /// </summary>
        private string sUpdatePathRoot(string sPath, string sNewRoot)
        {
            string sDrivRoot = Path.GetPathRoot(sPath);
            return sPath.Replace(sDrivRoot, sNewRoot);
        }

        /// <summary>
        /// Returns the serial number as decimal text; serial 0x1A2B3C4D, for example, comes back as
        /// "439041101". If the API call fails without throwing, sn stays 0 and "0" is returned;
        /// only an exception produces an empty string.
        /// </summary>
        private string sGetVolumeID(string sDriveLetter)
        {
            try
            {
                uint sn = 0;
                uint maxCompLen = 0;

                StringBuilder sVolumeName = new StringBuilder(256);
                UInt32 VolFlags = new UInt32();
                StringBuilder sFileSystemName = new StringBuilder(256);

                GetVolumeInformation(sDriveLetter, sVolumeName, (uint)sVolumeName.Capacity, ref sn, ref maxCompLen, ref VolFlags, sFileSystemName, (uint)sFileSystemName.Capacity);

                return Convert.ToString(sn);
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile(" sGetVolumeID Exception ::: " + oExp.Message, LogActionStatus.Fail, LogActionType.Read);
                return string.Empty;
            }
        }

        /// <summary>
        /// One-time migration of the old DrivesInfo file. Each DataXML Item with a drive-letter
        /// path gets a "Volume" attribute holding the lowercase volume GUID or mapped path, and
        /// that drive's GUID files are deleted. DataXML is then saved, and DrivesInfo is renamed to
        /// ".old" so later calls stop at the third guard. The rename runs in finally even when
        /// migration failed, and a rename failure is rethrown to the caller.
        /// </summary>
        private void MigrateDrivesInfo()
        {
            // DrivesInfo file no longer exists
            if (!File.Exists(oSettings._DalvoniaPaths.DrivesInfoFilePath))
                return;
            // we cannot migrate if DataXML does not exist
            if (!File.Exists(oSettings._DalvoniaPaths.DataXMLPath))
                return;
            // the DrivesInfo File was already migrate once , no need to repeat
            if (File.Exists(oSettings._DalvoniaPaths.DrivesInfoFilePath + ".old"))
                return;

            try
            {
                XmlDocument dataXMLDoc = new XmlDocument();
                dataXMLDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList dataXMLNodes = dataXMLDoc.SelectNodes("Data/Item");
                if (dataXMLNodes == null)
                    return;

                Dictionary<string, string> drivesMap = VolumesPopulator.Instance().GetVolumesLetterKey();
                Dictionary<string, string> mappedDrives = LocalDrivesDetection.GetMappedDrivesWithPaths();

                // read drives from DataXML
                foreach (XmlNode childNode in dataXMLNodes)
                {
                    if (childNode.Attributes == null)
                        continue;
                    if (childNode.Attributes.Count == 0)
                        continue;

                    XmlAttribute pathAttribute = childNode.Attributes["path"];
                    if (pathAttribute == null)
                        continue;
                    if (pathAttribute.Value == null)
                        continue;

                    string path = pathAttribute.Value;
                    if (string.IsNullOrEmpty(path))
                        continue;
                    if (path.Contains(":") == false)
                        continue;

                    // For "d:\\photos", driveLetter is "d:" and path_root is the result of AddBS.
                    // The volume map is looked up by the bare letter and the mapped-drive map by
                    // path_root.
                    int driveLetterIndex = path.IndexOf(':');
                    string driveLetter = path.Substring(0, driveLetterIndex + 1);
                    string path_root = DataXMLGenerator.AddBS(driveLetter);

                    // Appends the attribute only when one of the maps knows the drive; otherwise
                    // the Item is saved unchanged.
                    XmlAttribute volumeAttribute = dataXMLDoc.CreateAttribute(@"Volume");

                    if (drivesMap.ContainsKey(driveLetter.ToLower()))
                    {
                        volumeAttribute.Value = drivesMap[driveLetter.ToLower()].ToLower();
                        childNode.Attributes.Append(volumeAttribute);
                    }
                    else
                    {
                        if (mappedDrives.ContainsKey(path_root.ToLower()))
                        {
                            volumeAttribute.Value = mappedDrives[path_root.ToLower()].ToLower();
                            childNode.Attributes.Append(volumeAttribute);
                        }
                    }

                    // also cleanup old drives metadata
                    try
                    {
                        // Purges the GUID files for every Item's root, whether or not a Volume was
                        // found.
                        PurgeDriveGUIDFiles(path_root);
                    }
                    catch (Exception oExp)
                    {
                    }
                }

                // Saves the document once, after all Items have been processed.
                Settings.SaveXml(dataXMLDoc, oSettings._DalvoniaPaths.DataXMLPath);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try
                {
                    File.Move(oSettings._DalvoniaPaths.DrivesInfoFilePath, oSettings._DalvoniaPaths.DrivesInfoFilePath + ".old");
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Only runs MigrateDrivesInfo, which returns straight away after its first completed run.
        /// </summary>
        private void vSerializeDriveinfolist()
        {
            MigrateDrivesInfo();
        }

        /// <summary>
        /// Renames any old-named GUID file first, then writes sSerielizedGUID to the GUID file at
        /// the drive root with BinaryFormatter and marks it hidden, system and read-only. A write
        /// failure is logged and returns false; attribute errors are ignored.
        /// </summary>
        private bool bSerializeDriveGUID(string sDriveLetter)
        {
            vFixOldGUIDFileName(sDriveLetter);

            FileStream oFile = null;
            try
            {
                oFile = new FileStream(Path.Combine(sDriveLetter, sNewGUIDFileName), FileMode.Create);
                BinaryFormatter oSerielizer = new BinaryFormatter();
                oSerielizer.Serialize(oFile, sSerielizedGUID);
                return true;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile(" Error Occured while Serializing DriveGUID ::: " + oExp.Message, LogActionStatus.Fail, LogActionType.Read);
                return false;
            }
            finally
            {
                if (oFile != null)
                {
                    try
                    {
                        oFile.Close();
                    }
                    catch { }
                }
                // mark guid file as hidden like a normal system file
                try
                {
                    File.SetAttributes(Path.Combine(sDriveLetter, sNewGUIDFileName), FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
                }
                catch { }
            }
        }

        /// <summary>
        /// Renames the old-format GUID file to the new format only when the old file exists and the
        /// new one does not, so an existing new file is never overwritten. Errors are only logged.
        /// </summary>
        private void vFixOldGUIDFileName(string sDriveLetter)
        {
            try
            {
                Settings oSettings = Settings.GetInstance();
                string brandingName = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
                string oldFilePath = string.Format(sGUIDFileName, brandingName);
                string newFilePath = string.Format(sNewGUIDFileName, brandingName);
                if (File.Exists(Path.Combine(sDriveLetter, oldFilePath)) && !File.Exists(Path.Combine(sDriveLetter, newFilePath)))
                    File.Move(Path.Combine(sDriveLetter, oldFilePath), Path.Combine(sDriveLetter, newFilePath));
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("Error on vFixOldGUIDFileName  Ex :: " + oExp.Message, LogActionStatus.Fail, LogActionType.Read);
            }
        }

        /// <summary>
        /// Runs the migration, then reads the DataXML Items that have both "Volume" and "path" and
        /// maps each lowercase volume ID to the lowercase drive part of the path passed through
        /// AddBS. A later Item with the same volume overwrites an earlier one, and a bad Item is
        /// logged and skipped. Without DataXML the dictionary is left unchanged, and a DataXML that
        /// will not parse throws to the caller.
        /// </summary>
        private void vDeserializeDriveInfoList()
        {
            MigrateDrivesInfo();

            if (!File.Exists(oSettings._DalvoniaPaths.DataXMLPath))
                return;
            {
                XmlDocument oDoc = new XmlDocument();
                oDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);

                XmlNodeList itemNodes = oDoc.SelectNodes("Data/Item");
                if (itemNodes == null)
                    return;

                foreach (XmlNode childNode in itemNodes)
                {
                    try
                    {
                        if (childNode.Attributes == null)
                            continue;
                        if (childNode.Attributes["Volume"]==null)
                            continue;
                        if (childNode.Attributes["path"] == null)
                            continue;

                        string volumeID = childNode.Attributes["Volume"].Value;
                        string strPath = childNode.Attributes["path"].Value;
                        if (string.IsNullOrEmpty(volumeID) || string.IsNullOrEmpty(strPath))
                            continue;

                        // "D:\\Photos" yields "d:" after lowercasing. A path without ':' gives
                        // IndexOf -1 and Substring(0, 0), an empty drive part.
                        string driveLetter = strPath.Substring(0, strPath.IndexOf(':') + 1);
                        DicSerializedDrivesInfo[volumeID.ToLower()] = DataXMLGenerator.AddBS(driveLetter.ToLower());
                    }
                    catch (Exception ex)
                    {
                        StaticMembers.ologger.LogException("Error reading volume ID from DataXML", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the drive's GUID string into sSerielizedGUID, preferring the new file name and
        /// falling back to the old one, with StringOnlyBinder set on the formatter. A missing file
        /// or any deserialization failure is logged and returns false, leaving sSerielizedGUID
        /// unchanged.
        /// </summary>
        private bool bDeserializeDriveDriveGUID(string sDriveLetter)
        {
            bool bOnlyNewGUIDFileExists = false;
            vFixOldGUIDFileName(sDriveLetter);

            if (File.Exists(Path.Combine(sDriveLetter, sNewGUIDFileName)))
                bOnlyNewGUIDFileExists = true;

            FileStream oFile = null;
            try
            {
                Settings oSettings = Settings.GetInstance();
                var brandingName = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
                string oldFilePath = string.Format(sGUIDFileName, brandingName);
                string newFilePath = string.Format(sNewGUIDFileName, brandingName);

                // Picks the name from the existence check above: the new name if that file is
                // present, otherwise the old one.
                oFile = new FileStream(Path.Combine(sDriveLetter, bOnlyNewGUIDFileExists ? newFilePath : oldFilePath), FileMode.Open, FileAccess.Read);
                BinaryFormatter oSerielizer = new BinaryFormatter();
                // the file only holds a string, any other type is rejected
                oSerielizer.Binder = new StringOnlyBinder();
                // The cast requires a string; any other result throws InvalidCastException, which
                // the catch below turns into false.
                sSerielizedGUID = (string)oSerielizer.Deserialize(oFile);
                return true;
            }
            catch (Exception oExp)
            {
                StaticMembers.ologger.LogToFile("Error on Deserialize  DriveDriveGUID  Ex :: " + oExp.Message, LogActionStatus.Fail, LogActionType.Read);
                return false;
            }
            finally
            {
                if (oFile != null)
                {
                    try
                    {
                        oFile.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Builds global exclusion rules from the Filters file. Each Filter with a non-empty Path
        /// becomes an exclusion that covers sub-folders, with an optional plain or regex mask, mask
        /// type, size rule and date rule, and volume paths are converted to drive paths. The hybrid
        /// backup folder and the parent of the cache folder are then added as excluded paths. Every
        /// rule is appended to the existing list.
        /// </summary>
        private void vReadAutoExcludeAndFiltersXMLz()
        {
            if (File.Exists(oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument oDoc = new XmlDocument();
                oDoc.Load(oSettings._DalvoniaPaths.FiltersPath);
                XmlNodeList oNodes = oDoc.SelectNodes("Filters/Filter");

                GlobalRuleObj oFilters;
                string Path, Mask, maskTypeVal, sizeFilter;
                bool isRegEx;
                DateTime timeRule;

                foreach (XmlNode oNode in oNodes)
                {
                    oFilters = new GlobalRuleObj();
                    Mask = string.Empty;
                    isRegEx = false;
                    maskTypeVal = string.Empty;
                    sizeFilter = string.Empty;
                    timeRule = DateTime.MinValue;

                    // Read outside the try, so a Filter without Path throws, which fails this
                    // method and bLoadFilters.
                    Path = oNode.Attributes["Path"].Value.ToString();

                    // Errors in the optional attributes are swallowed. Values read before the
                    // failure are kept, and the remaining ones keep their defaults.
                    try
                    {
                        if (oNode.Attributes["Mask"] != null)
                        {
                            Mask = oNode.Attributes["Mask"].Value.ToString();
                        }
                        if (oNode.Attributes["MaskType"] != null)
                        {
                            maskTypeVal = oNode.Attributes["MaskType"].Value.ToString();
                        }
                        if (oNode.Attributes["isRegEx"] != null)
                        {
                            // Any value other than "0" marks the mask as a regex.
                            isRegEx = oNode.Attributes["isRegEx"].Value.ToString() != "0";
                        }
                        if (oNode.Attributes["Size"] != null)
                        {
                            // "0" means no size rule.
                            sizeFilter = (oNode.Attributes["Size"].Value.ToString() == "0") ? string.Empty : oNode.Attributes["Size"].Value.ToString();
                        }
                        if (oNode.Attributes["Date"] != null)
                        {
                            // "0" means no date rule; any other value is parsed as a FILETIME tick
                            // count.
                            timeRule = (oNode.Attributes["Date"].Value == "0") ? DateTime.MinValue : System.DateTime.FromFileTime(long.Parse(oNode.Attributes["Date"].Value.ToString()));
                        }
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrEmpty(Path))
                    {
                        bool global = (Path.ToLower() == "$all$");

                        if (VolumesPopulator.Instance().IsVolumePath(Path))
                        {
                            string convertedPath = VolumesPopulator.Instance().GetPath(Path);
                            StaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", Path, convertedPath));
                            Path = convertedPath;
                        }
                        oFilters.Path = Path;
                        oFilters.IncludeSubDir = true;
                        oFilters.RuleType = ExcludeRule.Exclude;

                        if (!string.IsNullOrEmpty(Mask))
                        {
                            oFilters.UpdateMask(Mask, isRegEx);
                        }

                        if (!string.IsNullOrEmpty(maskTypeVal))
                        {
                            // "0" maps to ExludeMask and any other value to RestrictedBackup.
                            oFilters.maskType = maskTypeVal == "0" ? Dalvonia.Scanner.MaskType.ExludeMask : Dalvonia.Scanner.MaskType.RestrictedBackup;
                        }

                        if (!string.IsNullOrEmpty(sizeFilter))
                        {
                            // long.Parse sits outside the try here, so a non-numeric Size throws
                            // out of the method.
                            oFilters.SizeRule = long.Parse(sizeFilter);
                        }

                        // MinValue means no date rule, so only a parsed date is set.
                        if (timeRule > DateTime.MinValue)
                        {
                            oFilters.TimeRule = timeRule;
                        }

                        _autoExcludeAndFiltersPaths.Add(oFilters);
                    }
                }
            }

            if (Dalvonia.Settings.GetInstance()._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(Dalvonia.Settings.GetInstance()._Configurations.HybridBackupFolder))
            {
                GlobalRuleObj oFilters = new GlobalRuleObj();
                string pPath = Dalvonia.Settings.GetInstance()._Configurations.HybridBackupFolder;

                oFilters.Path = pPath;
                oFilters.IncludeSubDir = true;
                oFilters.RuleType = ExcludeRule.Exclude;
                _autoExcludeAndFiltersPaths.Add(oFilters);
            }

            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                GlobalRuleObj oFilters = new GlobalRuleObj();
                string pPath = oSettings._Configurations.CacheFolder;

                // Drops the last path segment, so "d:\\app\\cache" becomes "d:\\app" and the cache
                // folder's parent is excluded. A value without a backslash makes Remove throw.
                pPath = pPath.Remove(pPath.LastIndexOf(@"\"));
                oFilters.Path = pPath;
                oFilters.IncludeSubDir = true;
                oFilters.RuleType = ExcludeRule.Exclude;
                _autoExcludeAndFiltersPaths.Add(oFilters);
            }
        }

        /// <summary>
        /// Converts a size to bytes in multiples of 1024: 5 "MB" gives 5 × 1024 × 1024 = 5242880.
        /// "Byte" and any unknown unit return the size unchanged. The arithmetic is unchecked long,
        /// so very large values wrap.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    {
                        return size;
                    }

                case "KB":
                    {
                        return size * 1024;
                    }

                case "MB":
                    {
                        return size * 1024 * 1024;
                    }

                case "GB":
                    {
                        return size * 1024 * 1024 * 1024;
                    }
                default:
                    {
                        return size;
                    }
            }
        }
        #endregion Utility Methods

        #region Win32 Types

        /// <summary>
        /// Rejects every type the formatter asks it to resolve with a SerializationException, which
        /// bDeserializeDriveDriveGUID catches and reports as false.
        /// </summary>
        private sealed class StringOnlyBinder : SerializationBinder
        {
            /// <summary>
            /// Never returns a type; every call throws.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException("Unexpected type in drive GUID file: " + typeName);
            }
        }

        /// <summary>
        /// Marshalled by position to WNetAddConnection2, so the field order must stay as it is.
        /// </summary>
        private struct NETRESOURCE
        {
            public ResourceScope oResourceScope;
            public ResourceType oResourceType;
            public ResourceDisplayType oDisplayType;
            public ResourceUsage oResourceUsage;
            public string sLocalName;
            public string sRemoteName;
            public string sComments;
            public string sProvider;
        }

        /// <summary>
        /// No value of this enum is assigned in this class, so the field keeps 0, the GENERIC
        /// value.
        /// </summary>
        private enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3,
            RESOURCEDISPLAYTYPE_FILE = 4,
            RESOURCEDISPLAYTYPE_GROUP = 5,
            RESOURCEDISPLAYTYPE_NETWORK = 6,
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11,
        }

        /// <summary>
        /// Never assigned in this class, so the scope field stays 0.
        /// </summary>
        private enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3,
            RESOURCE_RECENT = 4,
            RESOURCE_CONTEXT = 5,
        }

        /// <summary>
        /// RESOURCETYPE_DISK is the only member that this class assigns, in
        /// bForceNetworkDriveConnection.
        /// </summary>
        private enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2,
            RESOURCETYPE_RESERVED = 3,
        }

        /// <summary>
        /// The values are distinct powers of two, so they can be combined as flags. None is
        /// assigned in this class.
        /// </summary>
        private enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 1,
            RESOURCEUSAGE_CONTAINER = 2,
            RESOURCEUSAGE_NOLOCALDEVICE = 4,
            RESOURCEUSAGE_SIBLING = 8,
            RESOURCEUSAGE_ATTACHED = 16,
        }

        #endregion Win32 Types
    }
}
