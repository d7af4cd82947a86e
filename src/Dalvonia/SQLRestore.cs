/*
 * Carries the choices for restoring one SQL database from a backup file. These cover the target
 * server and database name, overwrite, replication, restricted access, recovery state, standby
 * file, tail-log and restoring-state options, and where the backup is downloaded, cached and
 * whether it is deleted. Each property only wraps its private field and does no checks.
 */
namespace Dalvonia
{
    /// <summary>
    /// Because this is a struct, assigning or passing it copies every option. A default instance
    /// has every flag false and every string null.
    /// </summary>
    public struct SQLRestoreOptions
    {
        string sServerName;
        public string ServerName { get { return sServerName; } set { sServerName = value; } }

        string sDBName;
        public string DBName { get { return sDBName; } set { sDBName = value; } }

        bool ckbOverwriteDatabase;
        public bool ckbOverWriteDatabase { get { return ckbOverwriteDatabase; } set { ckbOverwriteDatabase = value; } }

        bool ckbPreserveepreplication;
        public bool ckbPreserveReplication { get { return ckbPreserveepreplication; } set { ckbPreserveepreplication = value; } }

        bool ckbRestrictAcess;
        public bool ckbRestrictAccess { get { return ckbRestrictAcess; } set { ckbRestrictAcess = value; } }

        SQLBackupManager.SharedClass.RecoveryState recoveryState;
        public SQLBackupManager.SharedClass.RecoveryState RecoveryState { get { return recoveryState; } set { recoveryState = value; } }

        string standbyFile;
        public string StandbyFile { get { return standbyFile; } set { standbyFile = value; } }

        bool ckbtaillogbeforerestore;
        public bool ckbTaillogBeforeRestore { get { return ckbtaillogbeforerestore; } set { ckbtaillogbeforerestore = value; } }

        bool ckbmaintainrestoringstate;
        public bool ckbMaintainRestoringState { get { return ckbmaintainrestoringstate; } set { ckbmaintainrestoringstate = value; } }

        string backupFile;
        public string BackupFile { get { return backupFile; } set { backupFile = value; } }

        string downloadLocation;
        public string DownloadLocation { get { return downloadLocation; } set { downloadLocation = value; } }

        /// <summary>
        /// Unlike the other members, this is a public field with no property wrapper.
        /// </summary>
        public string sDownloadCacheFolder;

        bool ckbdeletebackup;
        public bool ckbDeleteBackup { get { return ckbdeletebackup; } set { ckbdeletebackup = value; } }
    }
}
