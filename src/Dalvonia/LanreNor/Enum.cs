/*
 * Data and SettingsSnapshot equal BackupArchive (0), while Log and SysLog equal Logs (1).
 */
namespace LanreNor
{
    public enum UploadArchiveType
    {
        BackupArchive,
        Logs,
        PARCEL,
        Data = BackupArchive,
        SettingsSnapshot = BackupArchive,
        Log = Logs,
        SysLog = Logs,
    }
}
