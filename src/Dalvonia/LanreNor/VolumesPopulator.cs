using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LanreNor
{
    /// <summary>
    /// Maps volume names (\\?\Volume{GUID}\) to drive letters ("c:") and back.
    /// </summary>
    public class VolumesPopulator
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, uint cchBufferLength);

        private static VolumesPopulator s_oInstance = new VolumesPopulator();
        private Dictionary<string, string> m_dicVolumes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_dicLetters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static VolumesPopulator Instance()
        {
            return s_oInstance;
        }

        public void LoadVolumes()
        {
            Dictionary<string, string> volumes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> letters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    StringBuilder sb = new StringBuilder(260);
                    if (GetVolumeNameForVolumeMountPoint(PathHelper.AddBS(di.Name), sb, (uint)sb.Capacity))
                    {
                        string letter = PathHelper.RemoveBS(di.Name).ToLower();
                        volumes[sb.ToString()] = letter;
                        letters[letter] = sb.ToString();
                    }
                }
                catch (Exception)
                {
                    // no volume manager (not Windows): no volume names
                }
            }
            lock (this)
            {
                m_dicVolumes = volumes;
                m_dicLetters = letters;
            }
        }

        public Dictionary<string, string> GetVolumes()
        {
            return m_dicVolumes;
        }

        public Dictionary<string, string> GetVolumesLetterKey()
        {
            return m_dicLetters;
        }

        public bool IsVolumePath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase);
        }

        public string GetPath(string path)
        {
            foreach (KeyValuePair<string, string> volume in m_dicVolumes)
            {
                if (path.StartsWith(volume.Key, StringComparison.OrdinalIgnoreCase))
                    return PathHelper.AddBS(volume.Value) + path.Substring(volume.Key.Length);
            }
            return path;
        }
    }
}
