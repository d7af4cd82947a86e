using System;
using System.IO;
using Microsoft.Win32;

namespace Dalvonia
{
    public class EmailPathInfo
    {
        public enum PathType
        {
            TypeFile = 0,
            TypeFolder = 1
        }

        public enum MaskType
        {
            MaskInclude = 0,
            MaskExclude = 1
        }

        public string FullPath;
        public PathType pathType;
        public MaskType maskType;
        public string Mask;

        #region ctor
        public EmailPathInfo()
        {
            FullPath = String.Empty;
            pathType = PathType.TypeFile;
            maskType = MaskType.MaskInclude;
            Mask = String.Empty;
        }
        #endregion

        public static string GetParentPath(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            var parentInfo = Directory.GetParent(stPath);
            var parent = parentInfo == null ? null : parentInfo.ToString();

            if (string.IsNullOrEmpty(parent))
                return stPath;
            else
                return AddBS(parent);

        }

        public static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            if (!stPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                stPath += Path.DirectorySeparatorChar;

            return stPath;
        }

        public static string ReadBinaryReg(byte[] bytes)
        {
            string sValue = "";
            if (bytes != null && bytes.Length != 0)
            {
                foreach (byte b in bytes)
                {
                    if (b == (byte)0)
                    {
                        continue;
                    }

                    sValue += ((char)b).ToString();
                }
            }
            return sValue;
        }

        public static bool IsWin8()
        {
            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;
            if ((vs.Major == 6) && (vs.Minor > 1))
            {
                return true;
            }
            return false;
        }

    }
}
