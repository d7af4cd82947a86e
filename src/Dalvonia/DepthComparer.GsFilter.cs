using System.Collections.Generic;
using DordeLix.GSFilters;

namespace Dalvonia
{
    // Filters sort as their paths: deepest first; at one path the exclude filter (the extensions a folder leaves out,
    // GsFiltersManager.bLoadFilters splits masktype 2 into it and an include) is checked before the include.
    internal partial class DepthComparer : IComparer<GsFilter>
    {
        public int Compare(GsFilter X, GsFilter Y)
        {
            int byPath = Compare(X.sItemPath, Y.sItemPath);
            if (byPath != 0)
                return byPath;
            return Y.enumFilterMode.CompareTo(X.enumFilterMode);
        }
    }
}
