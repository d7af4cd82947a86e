using System;

namespace LanreNor
{
    /// <summary>
    /// Object which contains all the metadata connected with progress message sent by Backup dll.
    /// </summary>
    public class BackupProgressInfo
    {
        /// <summary>
        /// Full name of the file for which the progress information is being sent.
        /// </summary>
        public string sFullFileName;
        /// <summary>
        /// Name of the file for which the progress information is sent.
        /// </summary>
        public string sFileName;
        /// <summary>
        /// Progress information in percentage for the specified file
        /// </summary>
        public double dFileProgressPercentage;
        /// <summary>
        /// Count of other files for which the progress is in prepration with the specified file.
        /// </summary>
        public int nFilesCount;

        /// <summary>
        /// Count of other DBs for which the progress is in prepration with the specified file.
        /// </summary>
        public int nDBsCount;
        /// <summary>
        /// Enueration representing the progress state.
        /// </summary>
        public BackupProgressState enumProgressState;
        /// <summary>
        /// Is Delta backup progress
        /// </summary>
        public bool bIsXDeltaProgress;
        /// <summary>
        /// Is VSS backup progress
        /// </summary>
        public bool bIsVssProgress;
        /// <summary>
        /// Is SQL Backup Progress
        /// </summary>
        public bool bIsSQLBackupProgress;
        /// <summary>
        /// Default constructor for the BackupProgressInfo class, Used only in webservices
        /// </summary>
        public BackupProgressInfo()
        {
        }
        /// <summary>
        /// Constructor for the BackupProgressInfo class.
        /// </summary>
        /// <param name="_sFullFileName">Name of the file for which the progress information is being sent.</param>
        /// <param name="_sFileName">Name of the file for which the progress information is sent.</param>
        /// <param name="_dFileProgressPercentage">Progress information in percentage for the specified file</param>
        /// <param name="_nFilesCount">Count of other files for which the progress is in prepration with the specified file.</param>
        /// <param name="_enumProgressState">Enueration representing the progress state.</param>
        public BackupProgressInfo(string _sFullFileName, string _sFileName, double _dFileProgressPercentage, BackupProgressState _enumProgressState, int _nFilesCount, int _nDBsCount = 0)
        {
            // The XDelta, VSS and SQL flags are not set here and stay false unless the caller
            // assigns them afterwards.
            sFullFileName = _sFullFileName;
            sFileName = _sFileName;
            dFileProgressPercentage = _dFileProgressPercentage;
            enumProgressState = _enumProgressState;
            nFilesCount = _nFilesCount;
            nDBsCount = _nDBsCount;
        }

        /// <summary>
        /// Builds the one-line status text for the current state. Downloading and any unlisted
        /// state return an empty string, never null.
        /// </summary>
        public string sGenerateProgressString()
        {
            string stReturn = string.Empty;
            switch (enumProgressState)
            {
                case BackupProgressState.Preparing:
                    // The "#.0" format drops the leading zero, so 0.5 renders as ".5" and 0
                    // renders as ".0", while 42.36 renders as "42.4".
                    stReturn = string.Format(" Preparing : {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;
                case BackupProgressState.Copying:
                    stReturn = string.Format(" Copying: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;
                case BackupProgressState.Uploading:
                    // Only a count of exactly one gets the plain form. Any other count, including
                    // zero, uses the "and other N files" wording with nFilesCount as given, so 3
                    // gives "and other 3 files".
                    if (nFilesCount == 1)
                    {
                        stReturn = string.Format(" Uploading: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    }
                    else
                    {
                        stReturn = string.Format(" Uploading: {0} and other {1} files ... {2} % ", sFileName, nFilesCount, dFileProgressPercentage.ToString("#.0"));
                    }
                    break;
                case BackupProgressState.WaitingForNextScheduleToRun:
                    stReturn = "Waiting for next schedule to Run ... ";
                    break;
                case BackupProgressState.PreparingBackup:
                    stReturn = "Preparing ... ";
                    break;
                case BackupProgressState.Downloading:
                default:
                    break;
            }
            return stReturn;
        }
    }
}
