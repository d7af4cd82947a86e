using System;

namespace LanreNor
{
    /// <summary>
    /// The operating system's name and word size, as the activation and sign-up handlers send them (WinVersion).
    /// </summary>
    public static class OSInfo
    {
        public static string Name
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static int Bits
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
