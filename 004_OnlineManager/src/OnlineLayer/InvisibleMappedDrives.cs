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

        public static InvisibleMappedDrives GetInstance()
        {
            return _instance;
        }

        public string UNCToMappedDrive(string sPath)
        {
            foreach (KeyValuePair<string, string> pair in LocalDrivesDetection.GetMappedDrivesWithPaths())
            {
                if (sPath.StartsWith(pair.Value, StringComparison.OrdinalIgnoreCase))
                    return pair.Key.TrimEnd('\\') + sPath.Substring(pair.Value.Length);
            }
            return sPath;
        }

        public string MappedDriveToUNC(string sPath)
        {
            foreach (KeyValuePair<string, string> pair in LocalDrivesDetection.GetMappedDrivesWithPaths())
            {
                if (sPath.StartsWith(pair.Key.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return pair.Value + sPath.Substring(pair.Key.TrimEnd('\\').Length);
            }
            return sPath;
        }
    }
}
