/*
 * Holds the Windows interop used by the restore checks: the mpr.dll `WNetAddConnection3` call with
 * its error codes, connect flags and `NetResource` layout (used by `TryReconnectDrive` to
 * reconnect mapped drives), and kernel32 free-disk-space calls. `NetResource` is passed by ref, so
 * its field order must match the native structure. `GetFreeSpaceFromPath` wraps
 * `GetDiskFreeSpaceEx` and returns the volume's free bytes as an unsigned value.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalvonia
{
    public class Win32
    {
        /// <summary>
        /// Standard Win32 error codes; they are used as the return type of `WNetAddConnection3`, so
        /// codes not listed still come back as plain numbers.
        /// </summary>
        public enum ERRORS
        {
            NO_ERROR = 0,
            ERROR_ACCESS_DENIED = 5,
            ERROR_ALREADY_ASSIGNED = 85,
            ERROR_BAD_DEV_TYPE = 66,
            ERROR_BAD_DEVICE = 1200,
            ERROR_BAD_NET_NAME = 67,
            ERROR_BAD_PROFILE = 1206,
            ERROR_BAD_PROVIDER = 1204,
            ERROR_BUSY = 170,
            ERROR_CANCELLED = 1223,
            ERROR_CANNOT_OPEN_PROFILE = 1205,
            ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
            ERROR_EXTENDED_ERROR = 1208,
            ERROR_INVALID_PASSWORD = 86,
            ERROR_NO_NET_OR_BAD_PATH = 1203,
            ERROR_NO_NETWORK = 1222,
        }
        #region Win32 Actions

        /// <summary>
        /// Without an explicit character set, strings are marshalled with the platform-invoke
        /// default.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern ERRORS WNetAddConnection3(IntPtr hWndOwner, ref NetResource pnetResource, string psPassword, string psUsername, int piFlags);

        /// <summary>
        /// Bit flags meant to be OR-ed; `TryReconnectDrive` passes UPDATE_PROFILE | INTERACTIVE,
        /// which is 9.
        /// </summary>
        public enum CONNECTFLAGS
        {
            CONNECT_UPDATE_PROFILE = 0x00000001,
            CONNECT_UPDATE_RECENT = 0x00000002,
            CONNECT_TEMPORARY = 0x00000004,
            CONNECT_INTERACTIVE = 0x00000008,
            CONNECT_PROMPT = 0x00000010,
            CONNECT_NEED_DRIVE = 0x00000020,
            CONNECT_REFCOUNT = 0x00000040,
            CONNECT_REDIRECT = 0x00000080,
            CONNECT_LOCALDRIVE = 0x00000100,
            CONNECT_CURRENT_MEDIA = 0x00000200
        }

        public enum RESOURCEDISPLAYTYPE
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A
        }

        public enum RESOURCESCOPE
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003
        }

        public enum RESOURCETYPE
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002
        }

        public enum RESOURCEUSAGE
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// 0x1 | 0x2 | 0x10 = 0x13; the NOLOCALDEVICE and SIBLING bits are not included.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }

        /// <summary>
        /// No `StructLayout` attribute is given, so the default sequential layout keeps these
        /// fields in the declared order, which must follow the native NETRESOURCE.
        /// </summary>
        public struct NetResource
        {
            public RESOURCESCOPE dwScope;
            public RESOURCETYPE dwType;
            public RESOURCEDISPLAYTYPE dwDisplayType;
            public RESOURCEUSAGE dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }
        #endregion Win32 Actions


        #region Disk Spaces Functions

        /// <summary>
        /// Older call with 32-bit cluster counts; the file's own helper uses the Ex form below.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetDiskFreeSpace(string lpRootPathName, out int lpSectorsPerCluster, out int lpBytesPerSector, out int lpNumberOfFreeClusters, out int lpTotalNumberOfClusters);

        [DllImport("kernel32")]
        public static extern int GetDiskFreeSpaceEx(string lpDirectoryName, ref long lpFreeBytesAvailable, ref long lpTotalNumberOfBytes, ref long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Returns the volume's total free bytes, not `FreeBytesAvailable`, the amount usable by
        /// the calling user, which can be lower under disk quotas. The int result of the call is
        /// not checked.
        /// </summary>
        public static ulong GetFreeSpaceFromPath(string lpDirectoryName)
        {
            long FreeBytesAvailable = 0;
            long TotalNumberOfBytes = 0;
            long TotalNumberOfFreeBytes = 0;

            int result = Win32.GetDiskFreeSpaceEx(
                lpDirectoryName,
                ref FreeBytesAvailable,
                ref TotalNumberOfBytes,
                ref TotalNumberOfFreeBytes);
            // The signed 64-bit count is cast to ulong for callers.
            return (ulong)TotalNumberOfFreeBytes;
        }
        #endregion
    }
}
