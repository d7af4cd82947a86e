/*
 * Holds a privilege count, one LUID and one attributes value, so it describes a single privilege
 * entry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
    /// <summary>
    /// Pack = 1 places each field directly after the previous one, with no alignment padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [
        SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix", MessageId = "T"),
        SuppressMessage("Microsoft.Naming", "CA1707:RemoveUnderscoresFromMemberName")
    ]
    internal struct TOKEN_PRIVILEGES
    {
        public UInt32 PrivilegeCount;
        public CommonWin32.LUID Luid;
        public UInt32 Attributes;
    }
}
