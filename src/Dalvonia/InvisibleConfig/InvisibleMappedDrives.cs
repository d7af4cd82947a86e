using System;
using System.Collections.Generic;

namespace Dalvonia.InvisibleConfig
{
    /// <summary>
    /// Converts between paths on the network drives mapped on this machine and their UNC paths.
    /// </summary>
    public class InvisibleMappedDrives
    {
        private static readonly InvisibleMappedDrives _instance = new InvisibleMappedDrives();
        private Dictionary<string, string> _mappedDrives;

        public static InvisibleMappedDrives GetInstance()
        {
            return _instance;
        }

        /// <summary>Reads the mapped drives again (force) or the first time they are needed.</summary>
        public void ReloadMappedDrives(bool force)
        {
            if (force || _mappedDrives == null)
                _mappedDrives = LocalDrivesDetection.GetMappedDrivesWithPaths();
        }

        public string UNCToMappedDrive(string sPath)
        {
            ReloadMappedDrives(false);
            foreach (KeyValuePair<string, string> pair in _mappedDrives)
            {
                if (sPath.StartsWith(pair.Value, StringComparison.OrdinalIgnoreCase))
                    return pair.Key.TrimEnd('\\') + sPath.Substring(pair.Value.Length);
            }
            return sPath;
        }

        public string MappedDriveToUNC(string sPath)
        {
            ReloadMappedDrives(false);
            foreach (KeyValuePair<string, string> pair in _mappedDrives)
            {
                if (sPath.StartsWith(pair.Key.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return pair.Value + sPath.Substring(pair.Key.TrimEnd('\\').Length);
            }
            return sPath;
        }
    }
}
