/*
 * Wraps one bool, which default marshalling turns into a 4-byte Win32 BOOL.
 */
using System.Diagnostics.CodeAnalysis;

namespace CSWindowsServiceRecoveryProperty
{
    [SuppressMessage("Microsoft.Naming", "CA1707:RemoveUnderscoresFromMemberName")]
    internal struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public bool fFailureActionsOnNonCrashFailures;
    }
}
