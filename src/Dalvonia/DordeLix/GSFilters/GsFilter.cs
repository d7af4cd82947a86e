using System.Collections.Generic;

namespace DordeLix.GSFilters
{
    public enum FilterMode
    {
        Include = 0,
        Exclude = 1,
        Ecxlude = Exclude
    }

    public enum ItemType
    {
        File = 0,
        Folder = 1
    }

    /// <summary>
    /// One item of the data selection (data XML / queue XML): a file or folder included or excluded, with its masks.
    /// </summary>
    public class GsFilter
    {
        public string sItemPath;
        public ItemType enumItemType;
        public FilterMode enumFilterMode;
        public bool bIncludeSub;
        public bool bManualExclude;
        public bool bSkipWatch;
        public bool bIsColdStorage;
        public bool bOCRAndBackup;
        public int nMaskType;
        public List<string> sMasks = new List<string>();
        public long lSizeMask = -99;
        public long lMDateMask = -99;
    }
}
