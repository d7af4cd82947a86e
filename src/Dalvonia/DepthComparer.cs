/*
 * Orders path strings deepest first by separator count, breaking ties with a case-insensitive
 * comparison.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    internal partial class DepthComparer : IComparer<string>
    {
        public int Compare(string X, string Y)
        {
            int iX = SlashCounter(X);
            int iY = SlashCounter(Y);
            if (iX > iY) return -1;
            if (iX < iY) return 1;
            return string.Compare(X, Y, true);
        }

        public static int SlashCounter(string stPath)
        {
            int iCount = 0;
            // The final character is skipped, so a trailing separator is not counted: "a/b/" gives
            // 1.
            for (int i = 0; i < stPath.Length - 1; i++) if (stPath[i] == '/' || stPath[i] == '\\') iCount++;
            return iCount;
        }
    }
}
