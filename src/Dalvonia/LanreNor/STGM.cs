using System;

namespace LanreNor
{
    /// <summary>
    /// Storage access modes of SHCreateStreamOnFile (shlwapi).
    /// </summary>
    [Flags]
    public enum STGM : uint
    {
        STGM_READ = 0x00000000,
        STGM_WRITE = 0x00000001,
        STGM_SHARE_DENY_WRITE = 0x00000020,
        STGM_SHARE_DENY_NONE = 0x00000040
    }
}
