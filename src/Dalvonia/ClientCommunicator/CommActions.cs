namespace ClientCommunicator
{
    public enum CommActions
    {
        Undefined = -1,

        // To get client backup status
        GetStatus,

        // To activate the client
        Activate,

        // Backup control
        StartBackupNow,
        PauseBackup,
        ResumeBackup,
        StopBackup,

        // Backup configuration
        TurboMode,
        SmartMode,
        UpdateDataSelection,
        UpdateSettings,
        UpdateFilters,

        // Browse and restore
        ListDevices,
        Browse,
        GetRestoreStatus,
        RestoreFiles,
        AbortRestore,
        FinalizeRestore,
        ListVersions,
        ListPendingFiles,
        SetNetworkCredentials,
        RestartFileScanner,

        // UI settings and plan version (fetched with GET), and a liveness check
        GetUISettings,
        GetBackupPlanVersion,
        PING
    }
}
