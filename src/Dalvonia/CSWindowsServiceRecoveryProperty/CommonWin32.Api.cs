using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CSWindowsServiceRecoveryProperty
{
    /// <summary>
    /// Win32 calls to log a user on and load the user's profile (advapi32, userenv, kernel32).
    /// </summary>
    public static partial class CommonWin32
    {
        public enum LU_Type
        {
            LOGON32_LOGON_INTERACTIVE = 2
        }

        public enum LU_Provider
        {
            LOGON32_PROVIDER_DEFAULT = 0
        }

        public enum RegSAM_TYPE
        {
            KEY_READ = 0x20019
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROFILEINFO
        {
            public int dwSize;
            public int dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            public IntPtr hProfile;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, LU_Type dwLogonType, LU_Provider dwLogonProvider, out SafeTokenHandle phToken);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LoadUserProfile(IntPtr hToken, ref PROFILEINFO lpProfileInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll")]
        public static extern int RegOpenCurrentUser(RegSAM_TYPE samDesired, ref IntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, RegSAM_TYPE samDesired, out IntPtr phkResult);
    }

    /// <summary>
    /// A logon token, closed when released.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeTokenHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return CommonWin32.CloseHandle(handle);
        }
    }
}
