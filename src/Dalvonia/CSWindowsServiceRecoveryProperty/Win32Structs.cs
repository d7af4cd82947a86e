/*
 * Declares interop layouts for adjusting one token privilege and for describing service failure
 * actions. TOKEN_PRIVILEGES is packed to one byte and holds a single LUID and its attributes
 * inline.
 */
using System;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public CommonWin32.LUID Luid;
        public uint Attributes;
    }

    internal struct LUID_AND_ATTRIBUTES
    {
        public long Luid;
        public int Attributes;
    }

    internal enum SC_ACTION_TYPE
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        Run_Command = 3
    }
    /// <summary>
    /// Type is a plain int, so SC_ACTION_TYPE values have to be cast when filling it.
    /// </summary>
    internal struct SC_ACTION
    {
        public int Type;
        public int Delay;
    }
    internal struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public bool fFailureActionsOnNonCrashFailures;
    }
}
