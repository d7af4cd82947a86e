using System.Collections.Generic;
using DordeLix.GSFilters;

namespace Dalvonia
{
    // Filters sort as their paths: deepest first.
    internal partial class DepthComparer : IComparer<GsFilter>
    {
        public int Compare(GsFilter X, GsFilter Y)
        {
            return Compare(X.sItemPath, Y.sItemPath);
        }
    }
}
