namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// The "Type" of a SQL backup schedule in the job XML (any other value: at Windows logon).
    /// </summary>
    public enum BkpScheduleType
    {
        EveryFewHours = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Once = 4,
        WindowsLogin = 5
    }
}
