using System;
using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// One backed up item of the snapshot: modification date, size and FileFlags bits.
    /// </summary>
    public class VersioningInfo
    {
        public DateTime m_ModDate;
        public long m_llSize;
        public ulong m_flags;

        /// <summary>
        /// Orders items newest modification first.
        /// </summary>
        public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
        {
            public int Compare(VersioningInfo x, VersioningInfo y)
            {
                return y.m_ModDate.CompareTo(x.m_ModDate);
            }
        }
    }

    /// <summary>
    /// A snapshot item with its full path (read back from the DB).
    /// </summary>
    public class VersioningInfoEx : VersioningInfo
    {
        public string m_sItemFullPath;
    }

    [Flags]
    public enum VersioningInfoFlags : ulong
    {
        eFlag_None = 0,
        eFlag_StoredAsBlockLevel = 64
    }
}
