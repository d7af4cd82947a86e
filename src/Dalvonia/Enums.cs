/*
 * Shared enums for backup manager state, user actions and the CSE run state. The file also holds
 * Windows shell change-notification IDs and flags, hybrid filter kinds, icon overlay states and
 * comparison results. Small enums for the CommonTypes, DataXMlHandler, HybridBackup and Scheduler
 * namespaces follow.
 */
using System;

namespace Dalvonia
{
    public enum BackupManagerStatus
    {
        Running = 0,
        Paused,
        Aborted,
        WaitingFOrNextSchedule,
        Scanning,
        SoftAborted,
    }

    public enum ActionType 
    {
        Start = 0,
        Pause,
        Resume,
        Abort,
    }

    public enum CSEStatus 
    {
        Stopped = 0,
        Running,
        Finalizing,
    }

    /// <summary>
    /// Named after the Windows shell SHChangeNotify event IDs. As a Flags enum the values combine
    /// by bitwise OR, and SHCNE_ALLEVENTS sets every bit below the sign bit.
    /// </summary>
    [Flags]
    internal enum HChangeNotifyEventID
    {
        SHCNE_ALLEVENTS = 0x7FFFFFFF,
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_ATTRIBUTES = 0x00000800,
        SHCNE_CREATE = 0x00000002,
        SHCNE_DELETE = 0x00000004,
        SHCNE_DRIVEADD = 0x00000100,
        SHCNE_DRIVEADDGUI = 0x00010000,
        SHCNE_DRIVEREMOVED = 0x00000080,
        SHCNE_EXTENDED_EVENT = 0x04000000,
        SHCNE_FREESPACE = 0x00040000,
        SHCNE_MEDIAINSERTED = 0x00000020,
        SHCNE_MEDIAREMOVED = 0x00000040,
        SHCNE_MKDIR = 0x00000008,
        SHCNE_NETSHARE = 0x00000200,
        SHCNE_NETUNSHARE = 0x00000400,
        SHCNE_RENAMEFOLDER = 0x00020000,
        SHCNE_RENAMEITEM = 0x00000001,
        SHCNE_RMDIR = 0x00000010,
        SHCNE_SERVERDISCONNECT = 0x00004000,
        SHCNE_UPDATEDIR = 0x00001000,
        SHCNE_UPDATEIMAGE = 0x00008000,
        SHCNE_UPDATEITEM = 0x00002000,
    }

    /// <summary>
    /// Values below 0x1000 act as one type code, not independent bits: SHCNF_DWORD (3) overlaps
    /// SHCNF_PATHA (1) and SHCNF_PRINTERA (2). SHCNF_IDLIST is 0, so HasFlag reports it for any
    /// value. SHCNF_FLUSH and SHCNF_FLUSHNOWAIT are separate bits that can be ORed onto the code.
    /// </summary>
    [Flags]
    public enum HChangeNotifyFlags
    {
        SHCNF_DWORD = 0x0003,
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x2000,
    }

    public enum HybridFilterMaskType
    {
        Include = 0,
        Exclude = 1,
    }

    public enum HybridFilterType
    {
        File = 0,
        Folder = 1,
    }

    public enum IconOverLyStatus
    {
        OLS_BACKEDUP = 0,
        OLS_NOTBACKEDUP = 1,
        OLS_BACKEDUP_MODIFIED = 2,
        OLS_FOLDER_INCLOUD = 3,
        OLS_COLD_STORAGE = 4,
        NotFound = 5,
    }

    public enum DalvoniaComparingCodes
    {
        Same = 0,
        DataUpdated = 1,
        ConfigUpdate = 2,
    }
}

namespace Dalvonia.CommonTypes
{
    public enum eunmCPUMode
    {
        SmartMode = 0,
        TurboMode = 1,
        /// <summary>
        /// -1 keeps None outside the mode values; default(eunmCPUMode) is SmartMode, not None.
        /// </summary>
        None = -1, // no mode recorded
    }
}

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Numbering starts at 1, so default(FilesExtensionsTypes) is 0, which names no member.
    /// </summary>
    public enum FilesExtensionsTypes
    {
        OfficeFiles = 1,
        FinancialFiles = 2,
        Photoes = 3,
        Music = 4,
        Videos = 5,
        Misc = 6,
        Custom = 7,
        RAWImage = 8,
        GenerateThumbs = 9,
        NotSet = 10,
    }
}

namespace Dalvonia.HybridBackup
{
    public enum NetworkLocationsAccessErrorCodes
    {
        Success = 0,
        NotValidPath = 1,
        ConnectionAlreadyExist = 2,
        NotValidUsernameOrPassword = 3,
        AccessDenied = 4,
        Unknown = 5,
    }
}

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// A separate type from Dalvonia.BackupManager.ItemType despite sharing member names; FileItem
    /// is an alias with TypeFile's value, 0.
    /// </summary>
    public enum ItemType
    {
        TypeFile = 0,
        TypeFolder = 1,
        FileItem = TypeFile,
    }
}
