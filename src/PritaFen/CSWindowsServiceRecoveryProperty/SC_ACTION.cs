/*
 * Holds two 32-bit integers, an action type code and a delay, in declaration order.
 */
using System.Diagnostics.CodeAnalysis;

namespace CSWindowsServiceRecoveryProperty
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "SC"),
     SuppressMessage("Microsoft.Naming", "CA1707:RemoveUnderscoresFromMemberName")]
    internal struct SC_ACTION
    {
        public int Type;
        public int Delay;
    }
}
