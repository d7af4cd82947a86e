using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// The SQLite record (_DalvoniaPaths.SQLBackupDBPath) of the SQL Server databases backed up: per job, database
    /// and backup type, the last backup date (file time UTC).
    /// </summary>
    public class SQLBackupDB
    {
        private static SQLBackupDB instance = null;
        private static readonly object padlock = new object();
        private SQLiteConnection myConnection;
        public Dictionary<string, List<DBLastBackupDate>> SQLItems = new Dictionary<string, List<DBLastBackupDate>>();

        public static SQLBackupDB Instance()
        {
            lock (padlock)
            {
                if (instance == null)
                    instance = new SQLBackupDB(Settings.GetInstance()._DalvoniaPaths.SQLBackupDBPath);
                return instance;
            }
        }

        private SQLBackupDB(string sDBFile)
        {
            SQLiteConnectionStringBuilder connectionBuilder = new SQLiteConnectionStringBuilder();
            connectionBuilder.DataSource = sDBFile;
            myConnection = new SQLiteConnection(connectionBuilder.ConnectionString);
            myConnection.Open();
            new SQLiteCommand("CREATE TABLE IF NOT EXISTS SQLItems (RowId TEXT PRIMARY KEY, JobID TEXT, DBName TEXT, Server TEXT, BackupType INT, LastBackupDate INTEGER)", myConnection).ExecuteNonQuery();
            using (SQLiteDataReader reader = new SQLiteCommand("SELECT JobID, DBName, BackupType, LastBackupDate FROM SQLItems", myConnection).ExecuteReader())
            {
                while (reader.Read())
                    vAddToItems(reader.GetString(0), new DBLastBackupDate() { DBName = reader.GetString(1), BkpType = (SharedClass.BackupType)reader.GetInt32(2), LastBKPDate = reader.GetInt64(3) });
            }
        }

        public static ulong CalculateHash(string JobID, string DBName, int BkpType)
        {
            return HashGenerator.sComputeHashForString(JobID + "_" + DBName + "_" + BkpType, false);
        }

        private void vAddToItems(string JobID, DBLastBackupDate item)
        {
            List<DBLastBackupDate> lst;
            if (!SQLItems.TryGetValue(JobID, out lst))
                SQLItems[JobID] = lst = new List<DBLastBackupDate>();
            if (!SQLBackupManager.bDBExistinLst(item, lst))
                lst.Add(item);
        }

        public void AddItem(ulong RowId, string JobID, string DBName, string Server, SharedClass.BackupType BkpType, long LastBackupDate)
        {
            lock (padlock)
            {
                SQLiteCommand command = new SQLiteCommand("INSERT OR REPLACE INTO SQLItems VALUES (@RowId, @JobID, @DBName, @Server, @BackupType, @LastBackupDate)", myConnection);
                command.Parameters.AddWithValue("@RowId", RowId.ToString());
                command.Parameters.AddWithValue("@JobID", JobID);
                command.Parameters.AddWithValue("@DBName", DBName);
                command.Parameters.AddWithValue("@Server", Server);
                command.Parameters.AddWithValue("@BackupType", (int)BkpType);
                command.Parameters.AddWithValue("@LastBackupDate", LastBackupDate);
                command.ExecuteNonQuery();
                vAddToItems(JobID, new DBLastBackupDate() { DBName = DBName, BkpType = BkpType, LastBKPDate = LastBackupDate });
            }
        }

        public int GetBackedupDBsCount()
        {
            return Convert.ToInt32(new SQLiteCommand("SELECT COUNT(DISTINCT JobID || '/' || DBName) FROM SQLItems", myConnection).ExecuteScalar());
        }

        public DateTime GetLastBackupDate()
        {
            object last = new SQLiteCommand("SELECT MAX(LastBackupDate) FROM SQLItems", myConnection).ExecuteScalar();
            return (last == null || last is DBNull) ? DateTime.MinValue : DateTime.FromFileTimeUtc(Convert.ToInt64(last));
        }
    }
}
