namespace LanreNor
{
    public class AuditActionTypes
    {
        public enum ActionType
        {
            CreateUser = 0,
            SuspendUser,
            DeleteUser,
            ActivateUser,
            SetUserInstantLimit,
            SetUserColdLimit,
            InviteUser,
            EditUserEmail,
            EditUserType,
            ResetPassword,

            ActivateMachine,
            SuspendMachine,
            ArchiveMachine,
            RenameMachine,
            MachineBackupStart,
            MachineBackupEnd,
            MachineRestoreStart,
            MachineRestoreEnd,
            SetMachineInstantLimit,
            SetMachineColdLimit,

            AddServer,
            DeleteServer,
            SuspendServer,
            ArchiveServer,
            ActivateServer,
            SetServerInstantLimit,
            SetServerColdLimit,

            GenerateDeploymentToken,
            GenerateDeploymentPasswordToken,

            Search,

            UpgradeAccount,

            CreatePolicy,
            EditPolicy,
            DeletePolicy,
            AssignPolicy,
            UnassignPolicy,

            CreateLabel,
            AssignLabel,
            UnassignLabel,
            DeleteLabel,
            ChangeWebSettings,
            DeleteFileMachine,
            DeleteFileWeb,
            OpenFile,
            ShareFile,
            UnshareFile,
            BackupFile,
            UploadFileWeb,
            RenameFile,
            RenameFileWeb,
            DownloadFile,
            CreateNewFolder,
            MoveFile,
            CopyFile,
            DeleteMachine,
            ChangeReportsSettings,
            SetUserOCRLimit,
            SetMachineOCRLimit,
            SetServerOCRLimit,
            RestoreDeletedFileWeb,
            UpdateAccountUserNameAndEmail,
            ChangeAccountPassword,
            AddDropboxMachine,
            ForceSyncDropboxMachine,
            SetAdmin,
            RemoveAdmin,
            SearchDeletedFiles,
            SearchFavorites,
            UnlinkDropboxMachine,
            DeleteDropboxMachine,
            AddRemoteRestoreFiles,
            DownLoadRemoteRestoreFiles,
            AddBoxMachine,
            ForceSyncBoxMachine,
            UnlinkBoxMachine,
            DeleteBoxMachine,

            AddFacebookMachine,
            ForceSyncFacebookMachine,
            UnlinkFacebookMachine,
            DeleteFacebookMachine,

            AddGoogleDriveMachine,
            ForceSyncGoogleDriveMachine,
            UnlinkGoogleDriveMachine,
            DeleteGoogleDriveMachine,

            AddOneDriveMachine,
            ForceSyncOneDriveMachine,
            UnlinkOneDriveMachine,
            DeleteOneDriveMachine,

            AddInstagramMachine,
            ForceSyncInstagramMachine,
            UnlinkInstagramMachine,
            DeleteInstagramMachine,

            AddSQLMachine,
            DeleteSQLMachine,
            ArchiveSQLMachine,
            RenameSQLMachine,
            DeleteSQLFile,
            UpdateLoginMethod,
            PermanentDeleteFile,
            StartSQLBackup,
            EndSQLBackup,
            UploadSQLFile,

            // the SQL backup manager's names
            SQLBackpCreationStarted = StartSQLBackup,
            SQLBackupCreationSuccess = EndSQLBackup

        }
    }
}
