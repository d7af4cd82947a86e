using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia.InvisibleConfig
{
    /// <summary>
    /// Maps UNC paths to the network drives mapped on this machine (mpr WNetGetConnection).
    /// </summary>
    public class InvisibleMappedDrives
    {
        private static readonly InvisibleMappedDrives _instance = new InvisibleMappedDrives();

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string sLocalName, StringBuilder sRemoteName, ref int nLength);

        public static InvisibleMappedDrives GetInstance()
        {
            return _instance;
        }

        public string UNCToMappedDrive(string sPath)
        {
            if (!sPath.StartsWith(@"\\"))
                return sPath;
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                if (oDrive.DriveType != DriveType.Network)
                    continue;
                StringBuilder sbRemote = new StringBuilder(512);
                int nLength = sbRemote.Capacity;
                if (WNetGetConnection(oDrive.Name.TrimEnd('\\'), sbRemote, ref nLength) == 0 && sPath.StartsWith(sbRemote.ToString(), System.StringComparison.OrdinalIgnoreCase))
                    return oDrive.Name.TrimEnd('\\') + sPath.Substring(sbRemote.Length);
            }
            return sPath;
        }
    }
}
