namespace LanreNor
{
    /// <summary>
    /// A file the online storage reported as uploaded (UploadComplete response).
    /// </summary>
    public class UploadedFileInfo
    {
        public string sFileName;
        public string sFileGUID;
        public long lModificationDate;
        public long lFileSize;
        public ulong nFileFlags;
        public string sCachePath;
    }

    /// <summary>
    /// Flags of an online item (the nFileFlags bits the online manager tests).
    /// </summary>
    public static class OnlineItemFlags
    {
        public const ulong Modified = 1024ul;
        public const ulong FullFile = 2048ul;
    }
}

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// A backed-up item that was deleted locally and is to be purged online.
    /// </summary>
    public class DeletedFile
    {
        public string sFilePath;
        public string sPathHash;
        public long lCompressedSize;
        public long lUnCompressedSize;
        public string sFileHash;
        public long lFileCost;
        public long lModificationDate;
        public ulong lFileFLags;

        public DeletedFile()
        {
        }

        public DeletedFile(string _sFilePath, string _sPathHash, long _lCompressedSize, long _lUnCompressedSize, string _sFileHash, long _lFileCost, long _lModificationDate, ulong _lFileFLags)
        {
            sFilePath = _sFilePath;
            sPathHash = _sPathHash;
            lCompressedSize = _lCompressedSize;
            lUnCompressedSize = _lUnCompressedSize;
            sFileHash = _sFileHash;
            lFileCost = _lFileCost;
            lModificationDate = _lModificationDate;
            lFileFLags = _lFileFLags;
        }
    }
}
