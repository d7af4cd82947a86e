namespace LanreNor
{
    public enum PolicyErrors
    {
        Same,
        ConfigUpdated,
        DataUpdated,
        BackupConfigUpdated,

        // the callers' names: no difference, the part of the policy that differs, or an unreadable policy
        None = Same,
        NoError = Same,
        POLICY_SAME = Same,
        DataChange = DataUpdated,
        PolicyChanged = DataUpdated,
        POLICY_DIFFERS = DataUpdated,
        Settings = ConfigUpdated,
        Schedule = 4,
        Connection = 5,
        Hybrid = 6,
        Corrupted = 7
    }
}
