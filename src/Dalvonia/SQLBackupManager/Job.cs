using System;
using System.Timers;

namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// A SQL Server backup to run: the job (schedule) and its backup type.
    /// </summary>
    public class Job
    {
        public string JobID;
        public SharedClass.BackupType BkpType;
        public bool FirstTimeRun;
    }

    /// <summary>
    /// The last backup of one database of a job, for one backup type.
    /// </summary>
    public class DBLastBackupDate
    {
        public string DBName;
        public SharedClass.BackupType BkpType;
        public long LastBKPDate;
    }

    /// <summary>
    /// The timer of an "every N hours" schedule: each tick queues the job.
    /// </summary>
    public class DBBackupTimer : Timer
    {
        public string JobID;
        public SharedClass.BackupType BkpType;

        public void OnTimer(object sender, ElapsedEventArgs e)
        {
            SQLBackupManager.AddJobtoQ(new Job() { JobID = JobID, BkpType = BkpType });
        }
    }
}
