using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia
{
    /// <summary>
    /// A drive of this machine, by its root (e.g. "E:\").
    /// </summary>
    public class DiskDrive
    {
        public string DriveLetter;

        public DiskDrive(string sDriveLetter)
        {
            DriveLetter = sDriveLetter;
        }
    }

    /// <summary>
    /// The drives of this machine that are not fixed local disks, and the network drives mapped to UNC paths
    /// (mpr WNetGetConnection).
    /// </summary>
    public static partial class LocalDrivesDetection
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string sLocalName, StringBuilder sRemoteName, ref int nLength);

        public static List<DiskDrive> GetNonLocalDrives()
        {
            List<DiskDrive> lstDrives = new List<DiskDrive>();
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                if (oDrive.DriveType == DriveType.Network || oDrive.DriveType == DriveType.Removable)
                    lstDrives.Add(new DiskDrive(oDrive.Name));
            }
            return lstDrives;
        }

        /// <summary>Mapped network drives: lower-case root ("z:\") to the UNC path it maps.</summary>
        public static Dictionary<string, string> GetMappedDrivesWithPaths()
        {
            Dictionary<string, string> dicMapped = new Dictionary<string, string>();
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                if (oDrive.DriveType != DriveType.Network)
                    continue;
                StringBuilder sbRemote = new StringBuilder(512);
                int nLength = sbRemote.Capacity;
                try
                {
                    if (WNetGetConnection(oDrive.Name.TrimEnd('\\'), sbRemote, ref nLength) == 0)
                        dicMapped[oDrive.Name.ToLower()] = sbRemote.ToString();
                }
                catch (System.DllNotFoundException)
                {
                    break;
                }
            }
            return dicMapped;
        }
    }
}
