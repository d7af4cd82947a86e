using System;

namespace LanreNor
{
    /// <summary>
    /// Object which contains all the metadata connected with the status of Backup process.
    /// </summary>
    public class BackupStatus
    {
        /// <summary>
        /// Number of files still waiting for backup, set by the constructor.
        /// </summary>
        public int nPendingFilesCount;
        /// <summary>
        /// Number of files skipped, taken from the last constructor argument.
        /// </summary>
        public int skippedFilesCount;
        /// <summary>
        /// protection level of the data which is being backedup
        /// </summary>
        public ProtectionLevel enumCurrentPLevel;
        /// <summary>
        /// Time when the last backup was issued.
        /// </summary>
        public DateTime dtiLastBackupRun;
        /// <summary>
        /// Time when the last DB backup was issued.
        /// </summary>
        public DateTime dtiLastDBBackupRun;
        /// <summary>
        /// Time when the next backup will be issued.
        /// </summary>
        public DateTime dtiNextBackupRun;
        /// <summary>
        /// Total files backedup in the current session
        /// </summary>
        public int nTotalFileBackedUp;
        /// <summary>
        /// Flag indicating wheather the pending count has reached limit or not.
        /// </summary>
        public bool bPendingCountLimitReached;
        /// <summary>
        /// Current transfer speed in Bytes/Sec
        /// </summary>
        public double dSpeedinBytes;

        /// <summary>
        /// Default constructor for the BackupStatus class.[Used only in webservices.]
        /// </summary>
        public BackupStatus()
        {
        }

        /// <summary>
        /// Constructor for the BackupStatus class.
        /// </summary>
        /// <param name="_nPendingFilesCount">No. of files still pending for backup</param>
        /// <param name="_enumCurrentPLevel">Enumeration representing Protection level</param>
        /// <param name="_dtiLastBackupRun">Time when the last backup was issued.</param>
        /// <param name="_dtiNextBackupRun">Time when the next backup will be issued.</param>
        /// <param name="_nTotalFileBackedUp">Total files backedup in the current session</param>
        /// <param name="_bPendingCountLimitReached">Flag indicating wheather the pending count has reached limit or not.</param>
        /// <param name="_dSpeedinBytes">Current transfer speed in Bytes/Sec</param>
        /// <param name="_skippedFilesCount">No of skipped files</param>
        public BackupStatus(int _nPendingFilesCount, ProtectionLevel _enumCurrentPLevel, DateTime _dtiLastBackupRun, DateTime _dtiNextBackupRun, int _nTotalFileBackedUp, bool _bPendingCountLimitReached, double _dSpeedinBytes,int _skippedFilesCount)
        {
            // dtiLastDBBackupRun is not set here and stays DateTime.MinValue unless assigned
            // afterwards.
            nPendingFilesCount = _nPendingFilesCount;
            enumCurrentPLevel = _enumCurrentPLevel;
            dtiLastBackupRun = _dtiLastBackupRun;
            dtiNextBackupRun = _dtiNextBackupRun;
            nTotalFileBackedUp = _nTotalFileBackedUp;
            bPendingCountLimitReached = _bPendingCountLimitReached;
            // Stored as given in bytes per second, with no unit conversion.
            dSpeedinBytes = _dSpeedinBytes;
            skippedFilesCount = _skippedFilesCount;
        }
    }
}
