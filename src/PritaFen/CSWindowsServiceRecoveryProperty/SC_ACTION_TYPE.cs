/*
 * Int-backed codes 0 to 3: none, restart service, reboot computer and run command.
 */
using System.Diagnostics.CodeAnalysis;

namespace CSWindowsServiceRecoveryProperty
{
    [SuppressMessage("Microsoft.Naming", "CA1707:RemoveUnderscoresFromMemberName")]
    internal enum SC_ACTION_TYPE : int
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        Run_Command = 3
    }
}
