using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia.InvisibleConfig
{
    /// <summary>
    /// The network drives mapped in the user's session, so that a job running as a service (which sees no
    /// mapped drives) can use their UNC paths: "Z:\dir" becomes "\\server\share\dir" and back.
    /// </summary>
    public class InvisibleMappedDrives
    {
        private static readonly InvisibleMappedDrives _instance = new InvisibleMappedDrives();
        private readonly Dictionary<string, string> _drives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool _loaded;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static InvisibleMappedDrives GetInstance()
        {
            return _instance;
        }

        public void ReloadMappedDrives(bool force)
        {
            lock (_drives)
            {
                if (_loaded && !force)
                    return;
                _drives.Clear();
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Network)
                        continue;
                    string letter = drive.Name.TrimEnd('\\');
                    try
                    {
                        StringBuilder remote = new StringBuilder(512);
                        int length = remote.Capacity;
                        if (WNetGetConnection(letter, remote, ref length) == 0)
                            _drives[letter] = remote.ToString();
                    }
                    catch (Exception)
                    {
                    }
                }
                _loaded = true;
            }
        }

        public string MappedDriveToUNC(string path)
        {
            ReloadMappedDrives(false);
            lock (_drives)
            {
                string remote;
                if (!string.IsNullOrEmpty(path) && path.Length >= 2 && _drives.TryGetValue(path.Substring(0, 2), out remote))
                    return remote + path.Substring(2);
            }
            return path;
        }

        public string UNCToMappedDrive(string path)
        {
            ReloadMappedDrives(false);
            lock (_drives)
            {
                foreach (KeyValuePair<string, string> drive in _drives)
                {
                    if (!string.IsNullOrEmpty(path) && path.StartsWith(drive.Value, StringComparison.OrdinalIgnoreCase))
                        return drive.Key + path.Substring(drive.Value.Length);
                }
            }
            return path;
        }
    }
}
