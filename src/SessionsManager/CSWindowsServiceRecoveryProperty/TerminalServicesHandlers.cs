using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
    /// <summary>
    /// Terminal services: the sessions of a server (empty name: this machine), a session's information, its user's token.
    /// </summary>
    public static class TerminalServicesHandlers
    {
        public static List<CommonWin32.WTS_SESSION_INFO> EnumerateSessions(string serverName)
        {
            List<CommonWin32.WTS_SESSION_INFO> sessions = new List<CommonWin32.WTS_SESSION_INFO>();
            IntPtr server = string.IsNullOrEmpty(serverName) ? IntPtr.Zero : CommonWin32.WTSOpenServer(serverName);
            IntPtr sessionInfo;
            int count;
            if (CommonWin32.WTSEnumerateSessions(server, 0, 1, out sessionInfo, out count))
            {
                int size = Marshal.SizeOf(typeof(CommonWin32.WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                    sessions.Add((CommonWin32.WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessionInfo.ToInt64() + i * size), typeof(CommonWin32.WTS_SESSION_INFO)));
                CommonWin32.WTSFreeMemory(sessionInfo);
            }
            if (server != IntPtr.Zero)
                CommonWin32.WTSCloseServer(server);
            return sessions;
        }

        /// <summary>The buffer holding the answer (free it with WTSFreeMemory); IntPtr.Zero when the query fails.</summary>
        public static IntPtr QuerySessionInformation(IntPtr server, int sessionId, CommonWin32.WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer;
            int bytes;
            if (!CommonWin32.WTSQuerySessionInformation(server, sessionId, infoClass, out buffer, out bytes))
                return IntPtr.Zero;
            return buffer;
        }

        public static bool GetSessionToken(int sessionId, out IntPtr token)
        {
            return CommonWin32.WTSQueryUserToken(sessionId, out token);
        }
    }
}
