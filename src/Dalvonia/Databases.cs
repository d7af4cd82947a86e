/*
 * Holds one database's backup record: server, database name and job ID, the first and last backup
 * dates, a cold-storage flag, and a list of timeline entries. Each timeline entry describes one
 * backup file by its time, path, hash, size, ID and backup type. The members only store values and
 * contain no logic.
 */
using System;
using System.Collections.Generic;

namespace Dalvonia
{
    public class Databases
    {
        public string ServerName;
        public string DatabaseName;
        public string JobID;
        public DateTime LastBackupDate;
        /// <summary>
        /// This property stays null until a caller assigns it, because nothing here creates the
        /// list.
        /// </summary>
        public List<TimelineSelection> ListTimelineSelection { get; set; }
        public bool IsColdStorage;
        public DateTime FirstBackupDate;

        /// <summary>
        /// TimelineSelection is a struct, so each list element is a copy. To change one, read the
        /// element, set the property on that copy, and store it back at the same index.
        /// </summary>
        public struct TimelineSelection
        {
            DateTime backupTime;

            public DateTime BackupTime
            {
                get { return backupTime; }
                set { backupTime = value; }
            }
            string path;

            public string Path
            {
                get { return path; }
                set { path = value; }
            }
            string murmerHash;

            public string MurmerHash
            {
                get { return murmerHash; }
                set { murmerHash = value; }
            }
            ulong fileSize;

            public ulong FileSize
            {
                get { return fileSize; }
                set { fileSize = value; }
            }
            ulong fileID;

            public ulong FileID
            {
                get { return fileID; }
                set { fileID = value; }
            }

            SQLBackupManager.SharedClass.BackupType backupType;

            public SQLBackupManager.SharedClass.BackupType BackupType
            {
                get { return backupType; }
                set { backupType = value; }
            }
        }

    }
}
