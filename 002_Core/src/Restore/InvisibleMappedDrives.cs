using System.IO;
using System.Text;

namespace Dalvonia.InvisibleConfig
{
    /// <summary>The restore side's piece: a path on a mapped network drive as its UNC path ("Z:\dir" to "\\server\share\dir").</summary>
    public partial class InvisibleMappedDrives
    {
        public string MappedDriveToUNC(string sPath)
        {
            if (string.IsNullOrEmpty(sPath) || sPath.Length < 2 || sPath[1] != ':')
                return sPath;
            StringBuilder sbRemote = new StringBuilder(512);
            int nLength = sbRemote.Capacity;
            try
            {
                if (WNetGetConnection(sPath.Substring(0, 2), sbRemote, ref nLength) == 0)
                    return sbRemote.ToString() + sPath.Substring(2);
            }
            catch (System.Exception)
            {
            }
            return sPath;
        }
    }
}
