/*
 * Groups runtime settings, error timestamps and file locations into value-type records that have
 * public fields and no behavior. Configurations holds schedule, throttling, filter, update and
 * permission values. DalvoniaErrors holds one DateTime per error kind, and DalvoniaPaths holds
 * file and folder locations as strings. All three are structs, so assigning one copies every field
 * and a change made through a copy does not reach the original, although string and list
 * references are shared.
 */
using System;
using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// In a default instance every DateTime field is DateTime.MinValue, every number is zero, every
    /// flag is false and every string is null, so those values mean nothing was assigned.
    /// </summary>
    public struct Configurations
    {
        public DateTime LastTrialExpiredPopupShown;
        public DateTime LastFailedClientAccess;
        public DateTime LastSuccessScan;
        public DateTime LastOldVersionFlagReceived;
        public DateTime LastUpdateCheck;
        public DateTime LastForcedSSL;
        public DateTime LastForcedLogsSent;

        /// <summary>
        /// These are unsigned 64-bit, unlike the int throttle and schedule fields below, so they
        /// cannot hold a negative value.
        /// </summary>
        public ulong nUploadSpeedMax;
        public ulong thumbSizeBytes;

        /// <summary>
        /// Its type is the nested enum declared further down; a default instance holds 0, which is
        /// both Regular and Default.
        /// </summary>
        public UpdateLevel updateLevel;

        public int ThrottleSpeedBytes;
        public int ThrottleStartTime;
        public int ThrottleEndTime;
        public int ScheduleStartTime;
        public int ScheduleEndTime;
        public int BackupInterval;
        public int ScheduleDays;
        /// <summary>
        /// This is stored as an int rather than as the StorageType enum declared below, whose
        /// members carry the same numbers, so a cast converts between the two.
        /// </summary>
        public int StorageType;   //1: Instant     2: Cold        3: Instant and Cold
        public int AllowedConnectionsTypes;
        public int FullScanInterval;
        public int HybridSizeinGB;
        public int DelayStartMinutes;

        public int BlockLevelInterval;

        public string NonCompArchives;
        public string NonCompDocuments;
        public string NonCompAudio;
        public string NonCompImages;
        public string NonCompVideo;

        public string ForceCompressFiles;

        public string BlockLevelExt;
        public string ForcedVssExt;
        public string OnlineServiceURL;
        public string TempServiceURL;
        public string ExceptionsLogServiceURL;
        public string CacheFolder;
        public string RenameExclude;
        public string RenameExcludedExtensions;
        public string HybridBackupFolder;
        public string LinkSourceID;
        public string WifiSafelist;
        public string MandatoryUpdateVersionNumber;
        public string HybridPasswordProtectionUserName;
        public string HybridPasswordProtectionPassword;

        public String PassCode;

        public Boolean Compression;
        public Boolean Gamemode;
        public Boolean AllowHiddenFiles;
        public Boolean ShowHiddenFiles;
        public Boolean AllowBackupMarkers;
        public Boolean AllowBatteryMode;
        public Boolean EnableContextMenu;
        public Boolean ThrottleEnabled;
        public Boolean IsThrottleEnabledNow;
        public Boolean EnableTimedThrottling;
        public Boolean EnableBackupInterval;
        public Boolean EnableLog;
        public Boolean EnableAutoExclude;
        public Boolean EnableStream;
        public Boolean EnableColdStorage;
        public Boolean EnableRAWProcessing;
        public Boolean ShowCESNotification;
        public Boolean ShowExitMessage;
        public Boolean ShowBackgroundRunInfoBalloon;
        public Boolean EnableSSL;
        public Boolean EnableMultiThreadedUpload;
        public Boolean EnbaleHybridBackup;
        public Boolean LimitHybridBackupSize;
        public Boolean EnableHybridFilters;
        public Boolean IsColdSmartSelection;
        public Boolean ShowNoConfigToast;
        public Boolean AllowAllWifi;
        public Boolean IsOldVersion;
        public Boolean IsDeploymentEmailVarified;
        public Boolean BackupOnMeteredConnection;
        public Boolean DontFollowJunctions;
        public Boolean EnabledHybridPasswordProtection;
        /// <summary>
        /// Default is an alias that shares the value 0 with Regular, so a comparison against either
        /// one matches the same field value. Urgent is 1 and Mandatory is 2.
        /// </summary>
        public enum UpdateLevel
        {
            Regular,
            Urgent,
            Mandatory,
            Default = Regular
        }

        //Permissions
        public Boolean EnablePassCode;
        public Boolean EnableSharing;
        public Boolean EnableUninstall;
        public Boolean EnableAddFiles;
        public Boolean EnableRemoveFiles;
        public Boolean EnablePause;
        public Boolean EnableRunBackupNow;
        public Boolean EnableAppExit;

        /// <summary>
        /// Nothing in the struct assigns this field, so it is null in a default instance. When the
        /// struct is copied, the copy shares the same list reference.
        /// </summary>
        private List<string> _nonCompressionExtension;
    }

    /// <summary>
    /// These are the named values for Configurations.StorageType: 1 is instant, 2 is cold and 3 is
    /// both. Read as bits, 3 equals 1 | 2.
    /// </summary>
    public enum StorageType
    {
        InstantStorage = 1,
        ColdStorage = 2,
        InstantAndColdStorage = 3
    }

    /// <summary>
    /// System.DateTime and DateTime name the same type, so the mixed spellings below make no
    /// difference.
    /// </summary>
    public struct DalvoniaErrors
    {
        public System.DateTime LastAccountExpired;
        public System.DateTime LastAccountSuspended;
        public System.DateTime LastAccountQuotaExceeded;
        public System.DateTime LastUserSuspended;
        public System.DateTime LastInvalidUsername;
        public System.DateTime LastInvalidPassword;
        public System.DateTime LastUserQuotaExceeded;
        public System.DateTime LastMachineSuspended;
        public System.DateTime LastMachineArchived;
        public System.DateTime LastMachineDeleted;
        public System.DateTime LastColdStorageExceeded;
        public DateTime LastServerAuthCheck;
        public DateTime LastLowSpaceInstantError;
        public DateTime LastLowSpaceColdError;
        public DateTime LastCESDiskFull;
        public DateTime LastBackupDisabledError;
        public DateTime LastUnconfirmedEmail;
    }

    /// <summary>
    /// Nothing here fills these fields, so each is null until assigned. String and string are the
    /// same type.
    /// </summary>
    public struct DalvoniaPaths
    {
        public String ConfigPath;
        public String UserInfoPath;
        public String UserInfoSecurePath;
        public String JobFolder;
        public String RootDirectory;
        public String LogsFolder;
        public String DataXMLPath;
        public String DBPath;
        public String FailedESDBPath;
        public String SQLBackupDBPath;
        public String PendingSQLBackupDBPath;
        public String BackupCacheDirectory;
        public String SQLBackupCacheDirectory;
        public String AutoExcludeXMLPath;
        public String AutoExcludeXMLPathEx;
        public String RenameAutoExclude;
        public String RulesXMLPath;
        public String PolicyXMLPath;
        public String InvisibleClientDataSelectionPath;
        public String InvisibleClientSettingsPath;
        public String InvisibleClientFiltersPath;
        public String TempCredentialsPath;
        public String MachineInfoPath;
        public String SmartSelectionXMLPath;
        public String Editable_SmartSelectionXMLPath;
        public String FiltersPath;
        public String DeDupTempFolderPath;
        public String FoldersTempFolderPath;
        public String OnlineTempPath;
        public String BackupRunSettingXMLFilePath;
        public String OnlinePurgeTemp;
        public String DataSelectionPath;
        public String DataSelectionFreePath;

        public String xDeltaTempFolder;
        public String xDeltaBlocksTemp;
        public String xDeltaExecPath;

        public String RSyncTempFolder;
        public String RSyncBlocksTemp;
        public String RSyncExecPath;

        public String ThumbsCacheFolderPath;
        public String DalvoniaErrorManagment;
        public String DataFolderPath;
        public String SQLJobSettingsPath;
        public String DalvoniaLauncherPath;
        public String QueueXMLPath;
        public String OvelayStateXMLPath;
        public String OldMachineGUIDRef;
        public String dcRawExePath;
        public String RAWImagesCach;
        public String DrivesInfoFilePath;
        public String DriveGUIDFileName;
        public String CESConfigPath;
        public String CESTempFolder;
        public String CESSignTemp;
        public String VSSCache;
        public String CSRestoreJobPath;
        public String HybridDBPath;
        public String HybridConfigFile;
        public String HybridPasswordProtectionFilePath;
        public String HybridFiltersPath;
        public String ArchiveConfigFile;
        public String ArchiveTempPath;
        public String BrandFolder;
        public String LastCrashDate;
        public String BackupStatusReportsPath;
        public String NetworkInfoPath;
        public String RemoteRestoreInfoPath;
        public String ForceSSLMarker;
        public String SQLServerAuthenticationXmlPath;
        public String PauseStateFile;
        public String MappedDrivesFile;
        public string NetworkCredsFile;
        public String SyncedFolderPath;
        public String SyncedExecPath;
    }

}
