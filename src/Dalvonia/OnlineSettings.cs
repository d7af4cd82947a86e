/*
 * Models the bit masks and account values that decide whether and how a backup may run. DaysOfWeek
 * and ConnectionsType each hold an integer mask and, through their setters, keep one boolean per
 * bit in step with it. ConnectionsType also checks the live network adapters and Windows'
 * connection cost against the allowed mask in the configuration. OnlineSettings carries the
 * account's paths, quotas, plan and flags, and its tests combine these with the features and
 * configuration held by the Settings singleton. BrandingVars and ServerInfo hold values that
 * Settings fills from Settings.xml, and DescendCompare orders ForcedCaps so that its largest
 * threshold comes first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using LanreNor;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Drawing.Imaging;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;

namespace Dalvonia
{
    /// <summary>
    /// Days selected for a schedule, held both as an integer mask (Sunday 1 up to Saturday 64, plus
    /// 128 for every day) and as one boolean per bit.
    /// </summary>
    public class DaysOfWeek
    {
        private bool bSunday;
        private bool bMonday;
        private bool bTuesday;
        private bool bWednesday;
        private bool bThursday;
        private bool bFriday;
        private bool bSaturday;
        private bool bAllDays;
        private int nDaysofWeek;
        
        /// <summary>
        /// ORs the day's bit into the mask, so adding a day that is already set leaves the mask
        /// unchanged; through the aliases below, MON and Monday add the same bit 2.
        /// </summary>
        public void vAddDay(enumDaysOfTheWeek enumDaysOfWeek)
        {
            nDaysofWeek |= (int)enumDaysOfWeek;
        }
        
        /// <summary>
        /// Splits the mask into the booleans; Convert.ToBoolean is true for any nonzero result. For
        /// example 65 (1 + 64) sets IsSunday and IsSaturday and leaves the other six false.
        /// </summary>
        public DaysOfWeek(int nDaysofWeek)
        {
            this.nDaysofWeek = nDaysofWeek;
            bSunday = Convert.ToBoolean(nDaysofWeek & 1);
            bMonday = Convert.ToBoolean(nDaysofWeek & 2);
            bTuesday = Convert.ToBoolean(nDaysofWeek & 4);
            bWednesday = Convert.ToBoolean(nDaysofWeek & 8);
            bThursday = Convert.ToBoolean(nDaysofWeek & 16);
            bFriday = Convert.ToBoolean(nDaysofWeek & 32);
            bSaturday = Convert.ToBoolean(nDaysofWeek & 64);
            bAllDays = Convert.ToBoolean(nDaysofWeek & 128);
        }
        
        public bool IsSunday
        {
            get
            {
                return bSunday;
            }
            // Each setter changes its boolean and then sets or clears the matching bit, so
            // DaysofWeek reads back the new mask; for example, clearing IsSunday on a mask of 65
            // leaves 64.
            set
            {
                bSunday = value;
                if (bSunday) nDaysofWeek |= 1; else nDaysofWeek &= ~1;
            }
        }
        
        public bool IsMonday
        {
            get
            {
                return bMonday;
            }
            set
            {
                bMonday = value;
                if (bMonday) nDaysofWeek |= 2; else nDaysofWeek &= ~2;
            }
        }
        
        public bool IsTuesday
        {
            get
            {
                return bTuesday;
            }
            set
            {
                bTuesday = value;
                if (bTuesday) nDaysofWeek |= 4; else nDaysofWeek &= ~4;
            }
        }
        
        public bool IsWednesday
        {
            get
            {
                return bWednesday;
            }
            set
            {
                bWednesday = value;
                if (bWednesday) nDaysofWeek |= 8; else nDaysofWeek &= ~8;
            }
        }
        
        public bool IsThursday
        {
            get
            {
                return bThursday;
            }
            set
            {
                bThursday = value;
                if (bThursday) nDaysofWeek |= 16; else nDaysofWeek &= ~16;
            }
        }
        
        public bool IsFriday
        {
            get
            {
                return bFriday;
            }
            set
            {
                bFriday = value;
                if (bFriday) nDaysofWeek |= 32; else nDaysofWeek &= ~32;
            }
        }
        
        public bool IsSaturday
        {
            get
            {
                return bSaturday;
            }
            set
            {
                bSaturday = value;
                if (bSaturday) nDaysofWeek |= 64; else nDaysofWeek &= ~64;
            }
        }
        
        public bool IsAllDays
        {
            get
            {
                return bAllDays;
            }
            set
            {
                bAllDays = value;
                if (bAllDays) nDaysofWeek |= 128; else nDaysofWeek &= ~128;
            }
        }
        
        public int DaysofWeek
        {
            get
            {
                return nDaysofWeek;
            }
            set
            {
                nDaysofWeek = value;
            }
        }
        
        /// <summary>
        /// Several names share one value, so Enum.Parse of SUN, SUNDAY or Sunday yields the same
        /// flag 1.
        /// </summary>
        public enum enumDaysOfTheWeek
        {
            Sunday=1,Monday=2,Tuesday=4,Wednesday=8,Thursday=16,Friday=32,Saturday=64,AllDays=128
            , SUNDAY=Sunday, MONDAY=Monday, TUESDAY=Tuesday, WEDNESDAY=Wednesday, THURSDAY=Thursday, FRIDAY=Friday, SATURDAY=Saturday, ALL_DAYS=AllDays, NoneOfTheAbove=AllDays, // the SQL schedule files' names
            SUN=Sunday, MON=Monday, TUE=Tuesday, WED=Wednesday, THU=Thursday, FRI=Friday, SAT=Saturday, EVERYDAY=AllDays // DalvoniaBackupManager's
        }
    }
    
    /// <summary>
    /// The network types a backup may use, as a mask with LAN 1, WiFi 2 and 3G 4, plus the check of
    /// the current adapters against the mask allowed in the configuration.
    /// </summary>
    public class ConnectionsType
    {
        private bool bLAN;
        private bool bWiFi;
        private bool b3G;
        private int nConnectionsTypes;
        
        public ConnectionsType()
        {
        }
        
        /// <summary>
        /// Adds one entry per adapter whose status is Up. Wireless80211 gives WiFi. A PPP adapter,
        /// a type whose text is "243", or a description containing hspa, 3g, hsdpa or dongle gives
        /// PPPoE_3G. Plain Ethernet gives LAN, and anything else, loopback included, gives Unknown.
        /// The list is never empty: with no adapter up, or on an exception, Unknown is added.
        /// </summary>
        private List<ConnectionsTypeEnum> GetConnectionType()
        {
            List<ConnectionsTypeEnum> types = new List<ConnectionsTypeEnum>();
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        types.Add(ConnectionsTypeEnum.WiFi);
                    }
                    else
                    {
                        string description = adapter.Description.ToLower();
                        bool isMobile = adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp
                            || adapter.NetworkInterfaceType.ToString() == "243"
                            || description.Contains("hspa")
                            || description.Contains("3g")
                            || description.Contains("hsdpa")
                            || description.Contains("dongle");

                        if (isMobile)
                            types.Add(ConnectionsTypeEnum.PPPoE_3G);
                        else if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            types.Add(ConnectionsTypeEnum.LAN);
                        else
                            types.Add(ConnectionsTypeEnum.Unknown);
                    }
                }
                if (types.Count == 0)
                    types.Add(ConnectionsTypeEnum.Unknown);
            }
            catch
            {
                types.Add(ConnectionsTypeEnum.Unknown);
            }
            return types;
        }
        
        /// <summary>
        /// Reaches Windows Runtime's NetworkInformation by reflection and dynamic calls and asks it
        /// for the cost of the current internet profile; Fixed and Variable count as metered.
        /// System backups always get false. So does any failure, such as the type not loading or no
        /// profile existing, and the connection is then treated as unmetered.
        /// </summary>
        private bool IsConnectionMetered()
        {
            try
            {
                if (Settings.GetInstance().IsSystemBackup())
                    return false;

                Type networkInformationType = Type.GetType("Windows.Networking.Connectivity.NetworkInformation, Windows, ContentType=WindowsRuntime");
                dynamic profile = networkInformationType.GetTypeInfo().GetDeclaredMethod("GetInternetConnectionProfile").Invoke(null, null);
                dynamic cost = profile.GetConnectionCost();
                // The cast relies on the local NetworkCostType using the same numbers as the
                // runtime's enumeration.
                NetworkCostType costType = (NetworkCostType)cost.NetworkCostType;
                return costType == NetworkCostType.Fixed || costType == NetworkCostType.Variable;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Decides whether a backup may run on the current network, in this order. System backups
        /// always pass. A metered connection fails unless BackupOnMeteredConnection is set. An
        /// allowed mask of 0 is replaced by 7, and mask 7 (all three types) passes without looking
        /// at adapters. Otherwise the first connection found whose type is in the mask passes, and
        /// Unknown entries never match. Example: mask 3 (LAN and WiFi) with connections [PPPoE_3G,
        /// WiFi] logs both and returns true on WiFi.
        /// </summary>
        public bool bIsConnectionTypeAllowed()
        {
            if (Settings.GetInstance().IsSystemBackup())
                return true;

            Settings settings = Settings.GetInstance();
            List<ConnectionsTypeEnum> connections = GetConnectionType();
            if (!settings._Configurations.BackupOnMeteredConnection && IsConnectionMetered())
                return false;

            // The 7 written here stays in the Settings object's configuration for later calls;
            // nothing in this method saves it.
            if (settings._Configurations.AllowedConnectionsTypes == 0)
                settings._Configurations.AllowedConnectionsTypes = 7;
            if (settings._Configurations.AllowedConnectionsTypes == 7)
                return true;

            ConnectionsType allowed = new ConnectionsType(settings._Configurations.AllowedConnectionsTypes);
            foreach (ConnectionsTypeEnum connection in connections)
            {
                settings.WriteLog("Found connection: " + connection.ToString());
                if (allowed.Is3G && connection == ConnectionsTypeEnum.PPPoE_3G) return true;
                if (allowed.IsLAN && connection == ConnectionsTypeEnum.LAN) return true;
                if (allowed.IsWiFi && connection == ConnectionsTypeEnum.WiFi) return true;
            }
            return false;
        }
        
        public void vAddConnectionType(ConnectionsTypeEnum connectionsType)
        {
            nConnectionsTypes |= (int)connectionsType;
        }
        
        /// <summary>
        /// Splits a mask into the three booleans; higher bits, such as Unknown's 8, stay in the
        /// number but have no boolean. Example: 5 gives IsLAN and Is3G.
        /// </summary>
        public ConnectionsType(int nConnectionsType)
        {
            nConnectionsTypes = nConnectionsType;
            bLAN = Convert.ToBoolean(nConnectionsType & 1);
            bWiFi = Convert.ToBoolean(nConnectionsType & 2);
            b3G = Convert.ToBoolean(nConnectionsType & 4);
        }
        
        public bool IsLAN
        {
            get
            {
                return bLAN;
            }
            // Like the DaysOfWeek setters, each setter keeps the mask in step: turning IsLAN on
            // for mask 2 gives 3, and turning it off again gives 2.
            set
            {
                bLAN = value;
                if (bLAN) nConnectionsTypes |= 1; else nConnectionsTypes &= ~1;
            }
        }
        
        public bool IsWiFi
        {
            get
            {
                return bWiFi;
            }
            set
            {
                bWiFi = value;
                if (bWiFi) nConnectionsTypes |= 2; else nConnectionsTypes &= ~2;
            }
        }
        
        public bool Is3G
        {
            get
            {
                return b3G;
            }
            set
            {
                b3G = value;
                if (b3G) nConnectionsTypes |= 4; else nConnectionsTypes &= ~4;
            }
        }
        
        public int nConnectionsType
        {
            get
            {
                return nConnectionsTypes;
            }
            set
            {
                nConnectionsTypes = value;
            }
        }
        
        /// <summary>
        /// True when at least one of LAN, WiFi or 3G is set; a mask of 0, or of 8 alone, is not
        /// valid.
        /// </summary>
        public bool IsValidConnection()
        {
            return IsLAN || IsWiFi || Is3G;
        }
        
        /// <summary>
        /// These values double as the mask bits above; Unknown (8) only labels an adapter in
        /// GetConnectionType's result.
        /// </summary>
        public enum ConnectionsTypeEnum
        {
            LAN=1,WiFi=2,PPPoE_3G=4,Unknown=8
        }
        
        public enum NetworkCostType
        {
            Unknown=0,Unrestricted=1,Fixed=2,Variable=3
        }
    }
    
    /// <summary>
    /// Reverses the natural order of ulong keys, so a SortedDictionary built with it enumerates
    /// from the largest key down; GetForcedCapSpeedinBytes depends on this to meet the highest
    /// threshold first.
    /// </summary>
    internal class DescendCompare : IComparer<ulong>
    {
        
        /// <summary>
        /// Compare(10, 3) returns -1, which places 10 before 3.
        /// </summary>
        public int Compare(ulong X, ulong Y)
        {
            if (X > Y) return -1; else if (X < Y) return 1; else return 0;
        }
    }
    
    /// <summary>
    /// Account and session values for the online service. They are filled from Settings.xml's
    /// Online section, the encrypted user-info file, onlinesetup.xml and the login. The class also
    /// holds tests that combine account flags with the Settings features.
    /// </summary>
    public class OnlineSettings
    {
        public string ServerURL;
        public string SignupServerURL;
        public string TempDir;
        public string LongPathFolder;
        public string MergeFolder;
        public string LogPath;
        public string Email;
        public string Password;
        public string EncryptionPassword;
        public string HashedEncryptionPassword;
        public string MachineGUID;
        public string MachineName;
        public string SystemAccount;
        public string ClientName;
        public string NoBackupZone;
        public string NoDalvoniaZone;
        public int MaxTransfer;
        public int MaxDownloadedFilesPerGroup;
        public int MaxUploadedFilesPerGroup;
        public int MinUpdateRate;
        public int BufferSize;
        public int MaxNameLength;
        public int LogLevel;
        public long ChunkSize;
        public long MaxDownloadFileSize;
        public long MaxUploadFileSize;
        public long MaxSpeed;
        public ulong UserID;
        public ulong TotalSpaceMachine;
        public ulong UsedSpaceMachine;
        public ulong UsedSpaceUser;
        public ulong UsedSpaceAccount;
        public ulong TotalSpaceUser;
        public ulong TotalSpaceAccount;
        public ulong UsedColdStorageMachine;
        public ulong TotalColdStorageMachine;
        public ulong UsedColdStorageUser;
        public ulong TotalColdStorageUser;
        public ulong UsedColdStorageAccount;
        public ulong TotalColdStorageAccount;
        public bool Throttle;
        public bool LogEnabled;
        public bool IsAdmin;
        public bool IsTrial;
        public bool IsColdStorageShown;
        public bool AllowNonLocalDrivesBackup;
        public bool AllowCustomEncryption;
        public DateTime registrationEndDate;
        /// <summary>
        /// Maps a threshold compared with UsedColdStorageAccount to the value
        /// GetForcedCapSpeedinBytes returns for it, ordered largest threshold first.
        /// </summary>
        public SortedDictionary<ulong, ulong> ForcedCaps;
        
        public bool IsFreeAccount = false;
        
        public bool IsIntelligentArchive = false;
        
        public bool IsOCREnabled = false;
        
        public bool IsMSSQLEnabled = false;
        
        /// <summary>
        /// Entries are lower-case with a leading dot, because IsOCRFile compares them with
        /// FileInfo.Extension after lower-casing it.
        /// </summary>
        public List<string> OCRExtensions = new List<string>()
        {
            ".jpg",".jpeg",".tif",".tiff",".pdf"
        };
        
        public bool IsPremiumAccount = false;
        
        public bool IsNeedUserInfo = false;
        
        public bool IsSearchOnlyUser = false;
        
        public PlanType planType = PlanType.Home;
        
        /// <summary>
        /// Combination of AccountFlagsEnum bits; 0 means none is set.
        /// </summary>
        public AccountFlagsEnum AccountFlags = 0;
        
        
        public enum AccountFlagsEnum
        {
            NONE = 0,EnableExternalDrive = 1,Imported = 2,VideoStreaming = 4,HideUpgrade = 8,IsDemoAccount = 16,EnableBetaLange = 32,SignupNotConfirmed = 64,IsInvited = 128,HasClaimedBonus = 256,IsADFSAccount = 512,DisableClientStorageAlert = 1024
        }
        
        public enum PlanType
        {
            Home=0,Business=1,MSP=2,Reseller=3,UNLIMITED=4,Unknown=-1
        }
        
        public enum SubFreq
        {
            Trial=0,Free=1,Monthly=2,Yearly=3,SixMonths=4,TwoYears=5,ThreeYears=6,FiveYears=7
        }
        
        /// <summary>
        /// Starts strings empty and numbers at zero. IsAdmin, AllowCustomEncryption and
        /// AllowNonLocalDrivesBackup start on, and registrationEndDate starts at DateTime.MaxValue,
        /// until account data overwrites them.
        /// </summary>
        public OnlineSettings()
        {
            ServerURL = SignupServerURL = TempDir = LongPathFolder = MergeFolder = LogPath = Email = Password = EncryptionPassword = MachineGUID = MachineName = SystemAccount = ClientName = NoBackupZone = NoDalvoniaZone = string.Empty;
            MaxTransfer = MaxDownloadedFilesPerGroup = MaxUploadedFilesPerGroup = MinUpdateRate = BufferSize = MaxNameLength = LogLevel = 0;
            ChunkSize = MaxDownloadFileSize = MaxUploadFileSize = MaxSpeed = 0;
            TotalSpaceMachine = UsedSpaceMachine = UsedSpaceUser = UsedSpaceAccount = TotalSpaceUser = TotalSpaceAccount = UsedColdStorageMachine = TotalColdStorageMachine = UsedColdStorageUser = TotalColdStorageUser = UsedColdStorageAccount = TotalColdStorageAccount = 0;
            Throttle = LogEnabled = IsTrial = false;
            IsAdmin = true;
            planType = PlanType.Home;
            // ForcedCaps must be built with this comparer for GetForcedCapSpeedinBytes to read
            // thresholds from the top down.
            ForcedCaps = new SortedDictionary<ulong, ulong>(new DescendCompare());
            AllowCustomEncryption = true;
            AllowNonLocalDrivesBackup = true;
            registrationEndDate = DateTime.MaxValue;
            UserID = 0;
        }
        
        /// <summary>
        /// Returns the value for the largest threshold that UsedColdStorageAccount exceeds. It does
        /// so only while TotalColdStorageAccount equals ulong.MaxValue and no xzbc.dat file sits in
        /// the job folder; otherwise, or on any exception, it returns 0. Example: with caps {1000:
        /// 50, 500: 100} and 700 used, 1000 is not exceeded but 500 is, giving 100. With exactly
        /// 500 used, neither is exceeded and the result is 0.
        /// </summary>
        public ulong GetForcedCapSpeedinBytes()
        {
            // Locks on the dictionary itself, so code that changes ForcedCaps under the same lock
            // cannot alter it mid-loop.
            lock (ForcedCaps)
            {
                try
                {
                    string outputfile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "xzbc.dat");
                    if (File.Exists(outputfile))
                        return 0;

                    if (TotalColdStorageAccount == ulong.MaxValue)
                    {
                        foreach (KeyValuePair<ulong, ulong> k in ForcedCaps)
                        {
                            ulong cap = k.Key;
                            if (UsedColdStorageAccount > cap)
                            {
                                return k.Value;
                            }
                        }
                    }
                    return 0;
                }
                catch (Exception)
                {
                }
                return 0;
            }
        }
        
        /// <summary>
        /// Decides whether a path goes to OCR. The result is false unless the extension list is
        /// non-empty and both IsIntelligentArchive and IsOCREnabled are set. Existing directories
        /// and share roots count, and other paths match by extension. Any exception, such as one
        /// from an invalid path, gives false.
        /// </summary>
        public bool IsOCRFile(string filePath)
        {
            try
            {
                if (OCRExtensions == null || OCRExtensions.Count == 0 || !IntelligentAndOCR())
                    return false;

                if (Directory.Exists(filePath))
                    return true;

                if (SharedWin32.PathIsUNC(filePath))
                {
                    // Slashes are normalised and the outer backslashes trimmed. So \\server\share
                    // becomes server\share, with one backslash, and counts;
                    // \\server\share\scan.doc keeps two backslashes and falls through to the
                    // extension test.
                    string share = filePath.Replace("/", "\\").Trim('\\');
                    if (share.Count(ch => ch == '\\') == 1)
                        return true;
                }

                FileInfo fi = new FileInfo(filePath);
                // The extension includes the dot and is compared lower-cased: C:\Docs\Scan.PDF
                // yields .pdf and matches. A name with no extension yields an empty string and
                // never matches.
                return OCRExtensions.Contains(fi.Extension.Trim().ToLower());
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        public bool IsStorageAlertsEnabled
        {
            get
            {
                // True unless the DisableClientStorageAlert bit (1024) is set in AccountFlags.
                return (AccountFlags & AccountFlagsEnum.DisableClientStorageAlert) == 0;
            }
        }
        
        public bool IntelligentAndOCR()
        {
            return IsIntelligentArchive && IsOCREnabled;
        }
        
        /// <summary>
        /// Gate for database backup, checked in order: the EnableSQLBackup and IsIntelli features,
        /// then a plan other than Home, then IsAdmin. IsAdmin must come with any of: MSSQL enabled
        /// on a branded product, server mode, or an installed MSSQL. The plan and MSSQL flag come
        /// from the singleton's OnlineSettings, while IsAdmin comes from this object. Because of
        /// short-circuiting, MSSQLVerifier is asked only when IsAdmin holds and both earlier
        /// alternatives are false.
        /// </summary>
        public bool IsDBBackupEnabled()
        {
            if (!Settings.GetInstance().EnableSQLBackup())
                return false;
            if (!Settings.GetInstance().IsIntelli())
                return false;
            if (Settings.GetInstance()._OnlineSettings.planType == PlanType.Home)
                return false;

            bool flag1 = Settings.GetInstance()._OnlineSettings.IsMSSQLEnabled && Settings.GetInstance()._brandingVars.IsBranded;
            return IsAdmin && (flag1 || Settings.GetInstance().IsServerMode() || MSSQLVerifier.IsMSSQLInstalled());
        }
        
        /// <summary>
        /// Restore needs the same two features but has no plan or admin test. Here MSSQL must be
        /// installed in every case, and then either the branded MSSQL flag or server mode must
        /// hold.
        /// </summary>
        public bool IsRestoreEnabled()
        {
            if (!Settings.GetInstance().EnableSQLBackup())
                return false;
            if (!Settings.GetInstance().IsIntelli())
                return false;

            bool flag = Settings.GetInstance()._OnlineSettings.IsMSSQLEnabled && Settings.GetInstance()._brandingVars.IsBranded;
            return MSSQLVerifier.IsMSSQLInstalled() && (flag || Settings.GetInstance().IsServerMode());
        }
        
        /// <summary>
        /// Tests case-insensitively for a backslash followed by MSSQLSERVER anywhere in the path,
        /// after turning slashes into backslashes. HOST/MSSQLSERVER gives true, HOST\SQLEXPRESS
        /// gives false, and null or empty gives false.
        /// </summary>
        public bool IsDefaultMSSQLInstance(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            path = path.Replace("/", "\\");
            return path.ToLower().Contains("\\" + "MSSQLSERVER".ToLower());
        }
    }
    
    /// <summary>
    /// Product and reseller names for the running brand. Settings reads them from the Branding
    /// section of Settings.xml and uses them to name the executables, the data folder and the
    /// registry key.
    /// </summary>
    public class BrandingVars
    {
        public string CompanyName;
        
        public string ProductName;
        
        public string ProductExeName;
        
        public string BrandLinkId;
        
        public string RestoreExeName;
        
        public string LauncherExeName;
        
        public string PWCheckExeName;
        
        public string ResellerID;
        
        public string ResellerServiceURL;
        
        public bool IsBranded;
        
        public bool ShowSignupButton;
        
        public BrandType brandType;
        
        
        public enum BrandType
        {
            NotBranded=0,FullyBranded=1,CoBranded=2
        }
        
        public BrandingVars()
        {
            CompanyName = ProductName = ResellerID = ProductExeName = RestoreExeName = ResellerServiceURL = "";
            IsBranded = ShowSignupButton = false;
            brandType = BrandType.NotBranded;
        }
        
        /// <summary>
        /// Only forwards the IsIntelli feature from Features.xml; no branding field is consulted.
        /// </summary>
        public bool IsGenie9Brand()
        {
            return Settings.GetInstance().IsIntelli();
        }
    }
    
    /// <summary>
    /// One Server element of Settings.xml, kept in Settings.Servers under its ID attribute.
    /// </summary>
    public class ServerInfo
    {
        public string ServerURL;
        
        public string SourceID;
    }
}
