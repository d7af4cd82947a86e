using System;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.IO;
using System.Data;
using System.Threading;
namespace Dalvonia.SQLBackupManager
{
#region sqlPendingBackups
    /// <summary>
    /// This Class is a singlton class, which provides a sqlite interaction which saves Jobs on disk and retrieves them.
    /// For each jobs, these properties are saved:
    /// HashKey, JobID, BackupType, InsertionDate, Finished.
    /// </summary>
    public class SQLPendingBackups
    {
        private static Mutex SyncLock = new Mutex();

        /// <summary>
        /// This is the instance of the singlton.
        /// </summary>
        private static SQLPendingBackups instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// Connection to the pending jobs database.
        /// </summary>
        public SQLiteConnection myConnection;

        
        // This Function returns the only instance of the SQLBackup manager class.
        public static SQLPendingBackups Instance()
        {
            lock(padlock)
            {
                if (instance != null)
                    return instance;
                instance = new SQLPendingBackups(Dalvonia.Settings.GetInstance()._DalvoniaPaths.PendingSQLBackupDBPath);
                return instance;
            }
        }
       
        /// <summary>
        /// sqlBackupManager Empty class.
        /// </summary>
        public SQLPendingBackups(){}
        
        // This function sets the database to be used for retrieving pending jobs.
        
        private SQLPendingBackups(string pendingBackupsFile)
        {
            //pendingJobs file.
            SQLiteConnectionStringBuilder connectionBuilder = new SQLiteConnectionStringBuilder();
            connectionBuilder.DataSource = pendingBackupsFile;
            try
            {
                myConnection = new SQLiteConnection(connectionBuilder.ConnectionString);
                myConnection.Open();

                // Create Table if required
                if (File.Exists(pendingBackupsFile))
                {
                        CreateTable();
                }
            }
            catch(Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
           
        }

        /// <summary>
        /// This instances creates the table using the connections created and the db file.
        /// </summary>
        private void CreateTable()
        {
            try
            {
                //autonumber is not defined in this case, if u want to use it, u should change ( Hashkey primary Key).
                new SQLiteCommand("CREATE TABLE IF NOT EXISTS Jobs (HashKey TEXT PRIMARY KEY, JobID TEXT, BackupType INT, InsertionDate TEXT, Finished INT)", myConnection).ExecuteNonQuery();
               
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }
      
        
        
        /// <summary>
        /// This provides us with a Static Mechanism of computing hash codes for all our backups this is not sqlbackup specific.
        /// HashKey is the unique ID for our PendingJobs.
        /// </summary>
        /// <param name="JobID"></param>
        /// <param name="BkpType"></param>
        /// <param name="DatabaseName"></param>
        /// <returns></returns>
        public static UInt64 CalculateHash(String JobID, int BkpType, String DatabaseName)
        {
            string HashString = JobID + "_" + BkpType.ToString() + "_" + DatabaseName;
            string returnVal = HashGenerator.sComputeHashForString(HashString, false).ToString();

            return Convert.ToUInt64(returnVal);
        }
        /// <summary>
        /// This is the most important function in this class, it uses the db instance created
        /// and updates records or inserts them depending on the jobs HashKey.
        /// </summary>
        /// <param name="HashKey"></param>
        /// <param name="JobID"></param>
        /// <param name="BackupType"></param>
        public void InsertRow(string HashKey, string JobID, int BackupType)
        {
            
           lock(TableLock)
           {
               try
               {
                   int Status = 0;
                   string DateString = DateTime.UtcNow.ToString();
                   SQLiteCommand Command = new SQLiteCommand(string.Format("INSERT or REPLACE into "
                                                                        + "  Jobs"
                                                                        + " (HashKey, JobID, BackupType, InsertionDate, Finished)" +
                                                                         " VALUES (@HashKey, @JobID, @BackupType, @InsertionDate, @Finished)"), myConnection);
               Command.Connection = this.myConnection;
               Command.Parameters.Add(new SQLiteParameter("@HashKey", HashKey));
               Command.Parameters.Add(new SQLiteParameter("@JobID", JobID));
               Command.Parameters.Add(new SQLiteParameter("@BackupType",BackupType));
               Command.Parameters.Add(new SQLiteParameter("@InsertionDate", DateString));
               Command.Parameters.Add(new SQLiteParameter("@Finished", Status));
               Command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
                
            }
           }
        }
        /// <summary>
        /// This Function will simply flag Rows as finished, and all further User diagnostic
        /// Applications can query the db and retrieve all records that have Finished=1.
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="backupType"></param>
        /// <param name="DatabaseName"></param>
        public void FlagRow(string ID, int backupType, string DatabaseName)
        {
            int Finished = 1;
            string Hashkey = CalculateHash(ID, backupType, DatabaseName).ToString();
            SQLiteCommand UpdateCommand = new SQLiteCommand("UPDATE Jobs SET [Finished]=$Finished WHERE [HashKey]=$HashKey", myConnection);
                UpdateCommand.Parameters.AddWithValue("$HashKey", Hashkey);
                UpdateCommand.Parameters.AddWithValue("$Finished", Finished);
                UpdateCommand.ExecuteNonQuery();

        }
        
        /// <summary>
        /// This function will remove a row from the Database, and if the finished flag has been placed, it will be deleted as well.
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="backupType"></param>
        /// <param name="DatabaseName"></param>
        public void RemoveRow(string ID, int backupType, string DatabaseName)
        {
            string Hashkey = "";
            int RowCount = 0;
            lock(TableLock)
            {
            try
            {
                Hashkey = CalculateHash(ID, backupType, DatabaseName).ToString();
                
                SQLiteCommand CountCommand = new SQLiteCommand("SELECT COUNT(*) FROM Jobs WHERE [HashKey]=$HashKey", myConnection);
                CountCommand.Parameters.AddWithValue("$HashKey", Hashkey);
                RowCount = Convert.ToInt32(CountCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            }
            if (RowCount > 0)
            {
                try
                {
                    int Flag = 1;
                    SQLiteCommand DeleteCommand = new SQLiteCommand("DELETE FROM Jobs WHERE [HashKey]=$HashKey OR [Finished]=$Finished", myConnection);
                    DeleteCommand.Parameters.AddWithValue("$HashKey", Hashkey);
                    DeleteCommand.Parameters.AddWithValue("$Finished", Flag);
                    
                    DeleteCommand.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
            }
        }
        static readonly object TableLock = new object();

        public void RetrieveAllPendingJobs()
        {
            SQLiteCommand GetPendingJobs = new SQLiteCommand("SELECT * from Jobs WHERE Finished=0 ORDER BY rowid DESC", myConnection);
            SQLiteDataReader Reader = GetPendingJobs.ExecuteReader();
            while (Reader.Read())
            {
                Job pjob = new Job();
                pjob.JobID = Reader.GetString(Reader.GetOrdinal("JobID"));
                pjob.BkpType = (SharedClass.BackupType) Reader.GetInt32(Reader.GetOrdinal("BackupType"));

                SQLBackupManager.AddJobtoQ(pjob);
            }
        }
    }
    #endregion

}
