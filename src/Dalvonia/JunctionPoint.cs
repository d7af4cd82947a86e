using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dalvonia
{
    /// <summary>
    /// Junctions and symbolic links (reparse points): where they lead and whether that can be reached.
    /// </summary>
    public static class JunctionPoint
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        [DllImport("libc", EntryPoint = "realpath")]
        private static extern IntPtr realpath(string path, IntPtr resolved);

        private const uint FILE_SHARE_ALL = 7;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        private static bool IsReparsePoint(string path)
        {
            return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        /// <summary>
        /// The path a reparse point leads to ("" when the path is no reparse point or its target can't be read).
        /// bFinalTarget: follow links inside the target too (the final path), else only this link.
        /// </summary>
        public static string GetTarget(string path, bool bFinalTarget)
        {
            if (!IsReparsePoint(path))
                return string.Empty;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (SafeFileHandle h = CreateFile(path, 0, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                    {
                        if (h.IsInvalid)
                            return string.Empty;
                        StringBuilder sb = new StringBuilder(1024);
                        if (GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0) == 0)
                            return string.Empty;
                        return LanreNor.PathHelper.GetWindowsPhysicalPath(sb.ToString());
                    }
                }
                IntPtr p = realpath(path, IntPtr.Zero);
                if (p == IntPtr.Zero)
                    return string.Empty;
                string target = Marshal.PtrToStringAnsi(p);
                Marshal.FreeHGlobal(p);
                return target;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static bool IsReparsePointAccessible(string path)
        {
            string target = GetTarget(path, true);
            return !string.IsNullOrEmpty(target) && (Directory.Exists(target) || File.Exists(target));
        }

        /// <summary>
        /// True when the path lies under a junction; target is the same path under the junction's target.
        /// </summary>
        public static bool IsJunctionTarget(string path, out string target)
        {
            target = string.Empty;
            for (string cur = path; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
            {
                if (IsReparsePoint(cur))
                {
                    string linkTarget = GetTarget(cur, true);
                    if (string.IsNullOrEmpty(linkTarget))
                        return false;
                    target = linkTarget + path.Substring(cur.Length);
                    return true;
                }
            }
            return false;
        }
    }
}
