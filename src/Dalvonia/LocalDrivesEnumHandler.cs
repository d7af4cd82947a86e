using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia
{
    /// <summary>
    /// The machine's local drives (fixed disks, and removable ones when asked), as the backup may use them.
    /// </summary>
    public static class LocalDrivesEnumHandler
    {
        private static List<DriveInfo> s_lstLocalDrives = new List<DriveInfo>();

        public static List<DriveInfo> LocalDrivesList
        {
            get { return s_lstLocalDrives; }
        }

        public static void LoadLocalDrivesList(bool bIncludeRemovable)
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType == DriveType.Fixed || (bIncludeRemovable && di.DriveType == DriveType.Removable))
                    drives.Add(di);
            }
            s_lstLocalDrives = drives;
        }

        public static bool IsDriveLocal(string path)
        {
            if (s_lstLocalDrives.Count == 0)
                LoadLocalDrivesList(false);
            return ForceGetDriveType(path) == DriveType.Fixed;
        }

        /// <summary>
        /// The type of the drive holding the path, asked of the system now (the longest matching drive root).
        /// </summary>
        public static DriveType ForceGetDriveType(string path)
        {
            DriveInfo found = null;
            string full = Path.GetFullPath(path);
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (full.StartsWith(di.Name, StringComparison.OrdinalIgnoreCase) && (found == null || di.Name.Length > found.Name.Length))
                    found = di;
            }
            if (found == null)
                return full.StartsWith(@"\\") ? DriveType.Network : DriveType.Unknown;
            return found.DriveType;
        }
    }
}
