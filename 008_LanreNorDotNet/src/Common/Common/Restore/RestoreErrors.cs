namespace LanreNor
{
    public enum RestoreErrors
    {
        Success,
        DestinationInaccessible,
        DestinationPathTooLong,
        FailedBlockMerge,
        FailedCopy,
        FailedCopyChunk,
        FailedDownload,
        FileAborted,
        FileCorrupted,
        FileNotFoundRemotely,
        MissingFileInfo,
        SuccessSkip,
        SQLRestoreError
    }
}
