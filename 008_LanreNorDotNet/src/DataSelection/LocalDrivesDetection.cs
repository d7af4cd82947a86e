using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LanreNor
{
    /// <summary>
    /// A drive of the machine, by its root (e.g. "E:\").
    /// </summary>
    public class DiskDrive
    {
        public string DriveLetter;
    }

    /// <summary>
    /// Which drives of the machine are local (fixed disks) and which are not (removable, network), and the
    /// network path each mapped drive stands for.
    /// </summary>
    public static class LocalDrivesDetection
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string sLocalName, StringBuilder sRemoteName, ref int nLength);

        public static List<DriveInfo> GetLocalDrives()
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed)
                    drives.Add(drive);
            }
            return drives;
        }

        public static List<DiskDrive> GetNonLocalDrives()
        {
            List<DiskDrive> drives = new List<DiskDrive>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Network)
                    drives.Add(new DiskDrive { DriveLetter = drive.Name });
            }
            return drives;
        }

        /// <summary>
        /// Mapped network drives: drive root in lower case ("z:\") -> the network path it maps.
        /// </summary>
        public static Dictionary<string, string> GetMappedDrivesWithPaths()
        {
            Dictionary<string, string> mapped = new Dictionary<string, string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Network)
                    continue;
                StringBuilder sbRemote = new StringBuilder(512);
                int nLength = sbRemote.Capacity;
                try
                {
                    if (WNetGetConnection(drive.Name.TrimEnd('\\'), sbRemote, ref nLength) == 0)
                        mapped[drive.Name.ToLower()] = sbRemote.ToString();
                }
                catch (System.DllNotFoundException)
                {
                    // no Windows networking here: no mapped drives
                }
            }
            return mapped;
        }
    }
}
