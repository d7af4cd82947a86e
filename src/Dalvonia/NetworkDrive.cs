using System.Runtime.InteropServices;

namespace Dalvonia
{
    /// <summary>
    /// Maps a network share to a drive letter (mpr's WNetAddConnection2).
    /// </summary>
    public class NetworkDrive
    {
        private const int RESOURCETYPE_DISK = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        /// <summary>Returns the Win32 result: 0 when mapped, 85 when the letter is already mapped.</summary>
        public int MapNetworkDrive(string sRemotePath, string sLocalDrive, string sUser, string sPassword)
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpLocalName = sLocalDrive;
            resource.lpRemoteName = sRemotePath;
            return WNetAddConnection2(ref resource, string.IsNullOrEmpty(sPassword) ? null : sPassword, string.IsNullOrEmpty(sUser) ? null : sUser, 0);
        }
    }
}
