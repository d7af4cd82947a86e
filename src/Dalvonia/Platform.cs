/*
 * Static helpers that choose between Mono and Windows behaviour. The profile and system folders
 * come from different environment variables, and the string hash variant depends on the runtime
 * and, on Windows, on the IsIntelli feature.
 */
using System;
using System.Net.Sockets;


namespace Dalvonia
{
    public class Platform
    {
        /// <summary>
        /// True whenever the Mono.Runtime type can be loaded, so any Mono runtime takes these
        /// branches.
        /// </summary>
        public static bool IsMacRunning()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
        
        public static bool IsWin8()
        {
            return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2;
        }
        
        public static string GetUserProfilePath()
        {
            if (IsMacRunning())
                return Environment.GetEnvironmentVariable("HOME");
            else
                return Environment.GetEnvironmentVariable("USERPROFILE");
        }
        
        public static string GetWinPath()
        {
            if (IsMacRunning())
                return "/sbin";
            else
                return Environment.GetEnvironmentVariable("windir");
        }
        
        /// <summary>
        /// Under Mono the plain variant is always used; on Windows the IsIntelli feature switches
        /// to the invariant one. ComputeHashEx makes the same choice between the s-prefixed
        /// variants.
        /// </summary>
        public static ulong ComputeHash(string s)
        {
            if (IsMacRunning())
                return HashGenerator.uComputeHashForString(s);
            if (Settings.GetInstance().IsIntelli())
                return HashGenerator.uComputeHashForStringInvariant(s);
            else
                return HashGenerator.uComputeHashForString(s);
        }
        
        public static ulong ComputeHashEx(string s)
        {
            if (IsMacRunning())
                return HashGenerator.sComputeHashForString(s);
            if (Settings.GetInstance().IsIntelli())
                return HashGenerator.sComputeHashForStringInvariant(s);
            else
                return HashGenerator.sComputeHashForString(s);
        }
    }
}
