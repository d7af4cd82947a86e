/*
 * Holds a 64-bit identifier with a 32-bit attributes value, in default sequential layout.
 */
using System.Diagnostics.CodeAnalysis;

namespace CSWindowsServiceRecoveryProperty
{
    [SuppressMessage("Microsoft.Naming", "CA1707:RemoveUnderscoresFromMemberName")]
    internal struct LUID_AND_ATTRIBUTES
    {
        public long Luid;
        public int Attributes;
    }
}
