using System;
using System.IO;

namespace LanreNor
{
    public static class PathHelper
    {
        public static string AddBS(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\") || path.EndsWith("/"))
                return path;
            return path + Path.DirectorySeparatorChar;
        }

        public static string RemoveBS(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return path.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Deletes everything inside a folder, keeping the folder.
        /// </summary>
        public static void EmptyDirectory(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
                return;
            foreach (FileInfo fi in di.GetFiles())
            {
                fi.Attributes = FileAttributes.Normal;
                fi.Delete();
            }
            foreach (DirectoryInfo sub in di.GetDirectories())
            {
                sub.Delete(true);
            }
        }

        /// <summary>
        /// Turns a volume path (\\?\Volume{...}\) or a \\?\ long path into the path Windows shows.
        /// </summary>
        public static string GetWindowsPhysicalPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (VolumesPopulator.Instance().IsVolumePath(path))
                return VolumesPopulator.Instance().GetPath(path);
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\"))
                return path.Substring(4);
            return path;
        }
    }
}
