using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Fills the restore worker with the files (ListFilesForDownload) or database backups (ListDBForDownload)
    /// of the items chosen to restore, on its own thread; the restore window polls it until it stops.
    /// </summary>
    public class PopulateFiles : Form
    {
        public enum PopulationError { PE_None, PE_ListFailed, PE_InstanceRunningError, Files_Integrity_Check_Failed, PE_Aborted }

        public class ExitCode
        {
            public PopulationError ExitError = PopulationError.PE_None;

            public override string ToString()
            {
                return ExitError.ToString();
            }
        }

        private RestoreWorkers _worker;
        private readonly bool _continueCS;
        private Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> _files;
        private Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> _sqlFiles;
        private GetFilesAndFolders.UserInfo _userInfo;
        private ListFilesForDownload _filesLister;
        private ListDBForDownload _dbLister;
        private readonly ExitCode _exitCode = new ExitCode();
        private volatile bool _running;

        public bool Failed;
        public PopulationError FailReason = PopulationError.PE_None;

        public PopulateFiles(RestoreWorkers worker, bool continueCS)
        {
            _worker = worker;
            _continueCS = continueCS;
            Text = GHelper.GetResourceString("RESTORE_STATUS_READYING", true);
            ClientSize = new Size(300, 60);
            Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        public void SetFilesToPopulate(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files)
        {
            _files = files;
        }

        public void SetSQLFilesToPopulate(Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> files)
        {
            _sqlFiles = files;
        }

        public void SetUserInfo(GetFilesAndFolders.UserInfo userInfo)
        {
            _userInfo = userInfo;
        }

        public void StartPopulating(bool forceCancelPreviousJobs = false)
        {
            _running = true;
            _exitCode.ExitError = PopulationError.PE_None;
            MachineInfo info = new MachineInfo();
            info.AccountEmail = _userInfo.UserName;
            info.AccountPassWord = _userInfo.Password;
            info.MachineGUID = _userInfo.GUID;
            info.Flags = _userInfo.MachineFlags;
            Settings settings = Settings.GetInstance();
            settings._Configurations.TempServiceURL = _userInfo.Server;
            settings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, info.MachineGUID,
                string.Empty, string.Empty, string.Empty, string.Empty);
            Thread thread = new Thread(() =>
            {
                if (_sqlFiles != null)
                {
                    _dbLister = new ListDBForDownload();
                    _dbLister.SetSettings(settings);
                    _dbLister.eventDownloadListFilesComplete += (code, worker) => Complete(worker);
                    _dbLister.eventDownloadListFilesError += code => Error(code, forceCancelPreviousJobs);
                    _dbLister.eventDownloadListFilesProgress += count => { }; // raised unchecked by the lister
                    _dbLister.GetDBBackupForDownload(info, ref _sqlFiles, _worker, _worker.bIsColdStorageRestore);
                }
                else
                {
                    _filesLister = new ListFilesForDownload();
                    _filesLister.SetSettings(settings);
                    _filesLister.ForceResetCSJobs = forceCancelPreviousJobs;
                    _filesLister.eventDownloadListFilesComplete += (code, worker) => Complete(worker);
                    _filesLister.eventDownloadListFilesError += code => Error(code, forceCancelPreviousJobs);
                    _filesLister.eventDownloadListFilesProgress += count => { }; // raised unchecked by the lister
                    _filesLister.GetFilesList(info, ref _files, _worker, _worker.bIsColdStorageRestore);
                }
            });
            thread.Name = "PopulateFiles";
            thread.IsBackground = true;
            thread.Start();
        }

        private void Complete(RestoreWorkers worker)
        {
            _worker = worker;
            _running = false;
        }

        /// <summary>A failed list of a continued cold-storage job may be retried once with its previous jobs cancelled.</summary>
        private void Error(DalvoniaErrorCodes code, bool forced)
        {
            CoreStaticMembers.ologger.LogToFile("Population failed: " + code);
            if (_continueCS && !forced)
            {
                FailReason = PopulationError.Files_Integrity_Check_Failed;
                _exitCode.ExitError = FailReason;
                Failed = true;
                return;
            }
            _exitCode.ExitError = PopulationError.PE_ListFailed;
            _running = false;
        }

        public bool IsRunning()
        {
            return _running;
        }

        public void AbortJob()
        {
            if (_filesLister != null)
                _filesLister.AbortPopulation();
            if (_dbLister != null)
                _dbLister.AbortPopulation();
            _exitCode.ExitError = PopulationError.PE_Aborted;
            _running = false;
        }

        public ExitCode GetExitCode()
        {
            return _exitCode;
        }

        public bool IsFailIntegrity()
        {
            return FailReason == PopulationError.Files_Integrity_Check_Failed;
        }

        public RestoreWorkers GetFinishedWorker()
        {
            return _worker;
        }
    }
}
