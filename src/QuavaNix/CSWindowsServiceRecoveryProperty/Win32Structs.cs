using System;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
    #region <win32 defs>

    //
    // SC_ACTION structure
    //
    internal struct SC_ACTION
    {
        // The SC_ACTION_TYPE value.
        public Int32 Type;

        // The delay before the action is taken.
        public Int32 Delay;
    };

    /// <summary>
    /// Numbers are written into SC_ACTION.Type, so each member must keep its listed number.
    /// </summary>
    internal enum SC_ACTION_TYPE
    {
        None                  = 0 ,        // No action.
        RestartService        = 1 ,        // Restart the service.
        RebootComputer        = 2 ,        // Reboot the computer.
        Run_Command           = 3 ,        // Run a command.
    };

    
    //
    // SERVICE_FAILURE_ACTIONS_FLAG structure
    //
    internal struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        // TRUE: Enables the service to take failure actions on non-crash failures
        // otherwise FALSE
        public Boolean fFailureActionsOnNonCrashFailures;
    };

    //
    // LUID_AND_ATTRIBUTES structure
    //
    internal struct LUID_AND_ATTRIBUTES
    {
        /// <summary>
        /// The LUID is held as one 64-bit value.
        /// </summary>
        public Int64 Luid;
        public Int32 Attributes;
    }

    //
    // TOKEN_PRIVILEGES structure
    //
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// Holds one privilege inline after the count; Pack = 1 keeps the fields adjacent without
        /// padding.
        /// </summary>
        public UInt32 PrivilegeCount;
        public CommonWin32.LUID Luid;
        public UInt32 Attributes;
    }

    #endregion
}
