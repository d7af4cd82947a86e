using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia
{
    /// <summary>
    /// A drive that is not a local fixed disk (removable, network, optical).
    /// </summary>
    public class DiskDrive
    {
        public string DriveLetter;
        public DriveType Type;
    }

    /// <summary>
    /// The machine's drives by kind: local fixed disks, the others, and mapped network drives with their UNC paths.
    /// </summary>
    public static class LocalDrivesDetection
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static List<DriveInfo> GetLocalDrives()
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType == DriveType.Fixed && di.IsReady)
                    drives.Add(di);
            }
            return drives;
        }

        public static List<DiskDrive> GetNonLocalDrives()
        {
            List<DiskDrive> drives = new List<DiskDrive>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType != DriveType.Fixed)
                    drives.Add(new DiskDrive() { DriveLetter = di.Name, Type = di.DriveType });
            }
            return drives;
        }

        /// <summary>
        /// Mapped drives: "z:\" -> "\\server\share".
        /// </summary>
        public static Dictionary<string, string> GetMappedDrivesWithPaths()
        {
            Dictionary<string, string> mapped = new Dictionary<string, string>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType != DriveType.Network)
                    continue;
                try
                {
                    StringBuilder sb = new StringBuilder(512);
                    int length = sb.Capacity;
                    if (WNetGetConnection(di.Name.TrimEnd('\\'), sb, ref length) == 0)
                        mapped[di.Name.ToLower()] = sb.ToString();
                }
                catch (Exception)
                {
                    // no Windows networking: no mapped drives
                }
            }
            return mapped;
        }
    }
}
