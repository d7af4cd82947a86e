using System.Xml.Serialization;

namespace LanreNor
{
    public enum BackupProgressState
    {
        Inactive = -1,
        Preparing = 0,//The state while the data selection is being prepared
        Scanning = 1,//The state while the data selection is being scanned for changes
        PreparingBackup = 2,//The state while the ChangeLog is being prepared for upload
        Copying = 3,//The state while copying the files to the upload archive
        Uploading = 4,//The state while uploading the upload archive
        Verifying = 5,//The state while verifying the upload archive	
        Paused = 6,
        WaitingForNextScheduleToRun = 7,//The state while the agent is sleeping till it is time for the next schedule to run
        Downloading = 8,
        Hybrid = 9,
        SQLDBBackup = 10,
        SQLDBUpload = 11,
        InitializingBackup = 12,
        CES = 13,//The state while the cold storage (CES) job runs
        VersioningEntriesRecover = 14,//The state while the versioning entries are read back from the database
        DeDupCheckDone = 15,
        Complete = 16,
        ApplyingHybrideBackupPlugin = 17,
        CompressingBackupPlugin = 18,
        CreateMetadataFileBackupPlugin = 19,

        // the callers' names for the states above
        Unknown = Inactive,
        FileListingInitialization = Preparing,
        BPS_Checking = Scanning,
        ScanningStartedByBackupLastRun = Scanning,
        Processing = PreparingBackup,
        BackupCopyProgress = Copying,
        InUpload = Uploading,
        InVerification = Verifying,
        Waiting = WaitingForNextScheduleToRun,
        HybridBackup = Hybrid,
        SQLBackup = SQLDBBackup,
        ProcessingSQL = SQLDBBackup,
        UploadingSQL = SQLDBUpload
    }
}
