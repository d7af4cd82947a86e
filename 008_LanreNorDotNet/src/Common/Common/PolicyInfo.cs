namespace LanreNor
{
    public enum PolicyErrors
    {
        Same,
        ConfigUpdated,
        DataUpdated,
        BackupConfigUpdated
    }
}
