namespace LanreNor
{
    public enum UploadArchiveType
    {
        BackupArchive,
        Logs,
    }
}
