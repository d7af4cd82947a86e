/*
 * Runs SQL Server backup, restore and recovery by building T-SQL text and executing it over
 * connections kept per server name in dictionaries. BuildConnectionString stores a connection
 * string under each server name. OpenDBConnection turns that string into an opened connection in
 * the backup dictionary, and most operations call it on demand when their server key is missing.
 * BACKUP and RESTORE statements block their connection until they finish, so a second dictionary
 * of progress connections, built from the same strings, lets percent-complete queries run
 * alongside them. Results come back as result objects, status strings, events and static
 * in-progress flags, and the SQLServerInstalled flag set in the constructor short-circuits most
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO;

namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// This class is responsible for performing the SQL Server database operations,
    /// including Backup (Full OR Differential OR Transactional) and Restoration
    /// </summary>
    public class DBBackup
    {
        #region Variables Definitions

        /// <summary>
        /// Holds the string from the most recent BuildConnectionString call; sConnectToServer reads
        /// it straight after building, so it must be read before any other build call replaces it.
        /// </summary>
        private string connectionString;
        
        /// <summary>
        /// 8/2/2017
        /// 
        /// This Parameter to check if the SQL Server we have logged in is installed 
        /// You can't use SQL Backup Manager when the backup process is performed on client other than 
        /// the server which is currently running SQL Server
        /// </summary>
        public bool SQLServerInstalled { get; set; }

        /// <summary>
        /// Used for SQL Queries
        /// A connection to SQL Server
        /// </summary>
        private SqlConnection sqlBackupConnection;
        /// <summary>
        /// 24/2/2017
        /// 
        /// To check the progress of the current backup process, we need a different connection
        /// because the one used for backing up the DB is busy with the backup command operation
        /// </summary>
        private SqlConnection sqlProgressConnection;

        /// <summary>
        /// Holds the last command created on a backup connection; every operation overwrites it
        /// before executing, and KillSession cancels whichever command it holds at that moment.
        /// </summary>
        private SqlCommand SQLCommand;
        /// <summary>
        /// Used only by the constructor to load serversList.
        /// </summary>
        private ServerAuth authObject = new ServerAuth();
        /// <summary>
        /// 18/12/2016
        /// 
        /// Because connection properties have to be globalized so that all methods can use them
        /// A dictionary would store all the properties of the connection list
        /// Each method would assing the connection to its correct instance requested by the methdo
        /// The key is the Server name, which will do as the db pool
        /// </summary>
        private Dictionary<string, string> connectionStringDictionary = new Dictionary<string, string>();
    
        /// <summary>
        ///to activate each connection for each server name and contain these connections in db pool
        /// </summary>
        private Dictionary<string, SqlConnection> DBBackupDictionary = new Dictionary<string, SqlConnection>();
        /// <summary>
        /// 24/2/2017
        /// 
        /// to check each DB backup progress throguh a DB connection
        /// these connection separates from connection which responsible for backup process
        /// </summary>
        private Dictionary<string, SqlConnection> DBProgressDictionary = new Dictionary<string, SqlConnection>();
        
        /// <summary>
        /// Loaded once in the constructor; OpenDBConnection searches it by exact server name when
        /// no connection string exists yet for a requested server.
        /// </summary>
        private List<ServerAuth> serversList;
        /// <summary>
        /// Static so FillServersList can set it without an instance; OpenDBConnection consumes it
        /// once, then sets it back to null.
        /// </summary>
        private static ServerAuth RestoreServer;
        #endregion /*Variables Definitions*/

        public enum NodeType : int
        {
            Root = 0,
            Server = 1,
            Database = 2,
            Loading = 3,
        }

        /// <summary>
        /// Loads the known servers, records whether SQL Server is present, and enumerates local
        /// servers only when it is.
        /// </summary>
        public DBBackup()
        {
            // Runs before the installation check, so serversList is populated even when SQL Server
            // is absent.
            serversList = authObject.LoadServers();
            /// 8/2/2017
            /// 
            /// Check if SQL Server is installed
            SQLServerInstalled = LanreNor.MSSQLVerifier.IsMSSQLInstalled();

            /// 8/2/2017
            /// 
            /// SQLEnumerate class is responsible for getting a list of instalaled servers
            if (SQLServerInstalled)
            {
                // The enumerator is a local variable, and nothing it returns is stored by this
                // class.
                SQLEnumerate SQLenum = new SQLEnumerate();
                SQLenum.findLocalServers();
            }
        }       
   
        /// <summary>
        /// fill restore server when user want to restore but no database node added in backup tree(ie. first time to restore)
        /// </summary>
        /// <param name="_serverAuth"></param>
        public static void FillServersList(ServerAuth _serverAuth , string serverNameFromDB)
        {   
            // Stores the passed object itself, so the name change below is made on the caller's
            // object as well.
            RestoreServer = _serverAuth;
            // BuildConnectionString keys its entry by this name, so OpenDBConnection's later
            // lookup by its own serverName argument only succeeds when that argument equals
            // serverNameFromDB.
            RestoreServer.ServerName = serverNameFromDB;
        }

        #region SQL Text Helpers

        /// <summary>
        /// Wraps a database name in brackets, escaping the closing brackets it holds
        /// </summary>
        private static string QuoteName(string name)
        {
            // Closing brackets are doubled so the name cannot end the identifier early: "Sales]DB"
            // becomes "[Sales]]DB]", and null becomes "[]".
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Escapes the single quotes of a value placed inside a SQL string literal
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            // Doubles each single quote, for example O'Neil becomes O''Neil; it adds no
            // surrounding quotes, so callers wrap the result in N'...'.
            return (value ?? string.Empty).Replace("'", "''");
        }

        #endregion /*SQL Text Helpers*/

        #region Connection Management

        #region Build String Connection for Each server

        /// <summary>
        /// Method is responsible for creating connection dictionary 
        /// with currently logged in as master only
        /// </summary>
        /// <returns>
        /// Returns a boolean indicating weather the process succeeded ot failed
        /// </returns>
        public bool BuildConnectionString(List<ServerAuth> serversList)
        {
            // Returns before the dictionary is touched, so nothing is added when SQL Server is
            // absent.
            if (SQLServerInstalled == false)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Microsoft SQL Server is not currently installed on this device");
                return false;
            }

            // Dictionary.Add throws when a server name is already a key, and this overload has no
            // catch, so that exception reaches the caller. Entries added for earlier servers in
            // the list stay in the dictionary, whether the loop throws or returns false.
            foreach (ServerAuth _serverAuth in serversList)
            {
                string sServerName = _serverAuth.ServerName;
                // When the check reports a default instance, the instance suffix is dropped from
                // the server part of the string only: "HOST\MSSQLSERVER" connects as "HOST", while
                // the dictionary key keeps the full name.
                if (Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(sServerName))
                {
                    sServerName = sServerName.Replace(@"\MSSQLSERVER", "");
                }
                // An AuthType matching neither case adds no entry, and the loop moves on to the
                // next server.
                switch (_serverAuth.AuthType)
                {
                    case SharedClass.AuthenticationType.SQLAuthentication:
                        {
                            // A single server with missing credentials makes the whole call return
                            // false, and the servers after it are not processed.
                            if (string.IsNullOrEmpty(_serverAuth.Username) || string.IsNullOrEmpty(_serverAuth.Password))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Username and/or password were not set for SQL Server authentication");
                                return false;
                            }
                             
                            // The assignment inside the Add call also updates connectionString, so
                            // the field ends up holding the last SQL-authentication string built
                            // by the loop.
                            connectionStringDictionary.Add(_serverAuth.ServerName, connectionString = "Server=" + sServerName + ";Initial Catalog=master;User ID =" + _serverAuth.Username + "; Password =" + _serverAuth.Password);      
                            break;
                        }
                    case SharedClass.AuthenticationType.WindowsAuthentication:
                        {
                            // SSPI uses the Windows identity of the running process, so no user
                            // name or password is needed.
                            connectionStringDictionary.Add(_serverAuth.ServerName, "Server=" + sServerName + "; Initial Catalog=master;Integrated Security = SSPI;");
                            break;
                        }
                }
            }

            return true;
        }

        /// <summary>
        /// Method is responsible for creating connection dictionary only for one server
        /// it's used when is user tries to check some instance (ie. connect to selected server) 
        /// with currently logged in as master only
        /// </summary>
        /// <returns>
        /// Returns a boolean indicating weather the process succeeded ot failed
        /// </returns>
        public bool BuildConnectionString(ServerAuth _server)
        {
            // Unlike the list overload, any exception in this overload is caught and reported as
            // false.
            if (SQLServerInstalled == false)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Microsoft SQL Server is not currently installed on this device");
                return false;
            }

            try
            {
                string sServerName = _server.ServerName;
                // Same default-instance handling as the list overload: only the Server part loses
                // the suffix, while the key keeps the name as given.
                if (Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(sServerName))
                {
                    sServerName = sServerName.Replace(@"\MSSQLSERVER", "");
                }
                switch (_server.AuthType)
                {
                    case SharedClass.AuthenticationType.SQLAuthentication:
                        {
                            if (string.IsNullOrEmpty(_server.Username) || string.IsNullOrEmpty(_server.Password))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Username and/or password were not set for SQL Server authentication");
                                return false;
                            }

                            // Built into the shared field first, so sConnectToServer can open a
                            // test connection from exactly this string.
                            connectionString = "Server=" + sServerName + ";Initial Catalog=master;User ID =" + _server.Username + "; Password =" + _server.Password;
                            

                            break;
                        }
                    case SharedClass.AuthenticationType.WindowsAuthentication:
                        {
                            connectionString = "Server=" + sServerName + "; Initial Catalog=master;Integrated Security = SSPI;";
                           

                            break;
                        }
                }

                // Replacing an existing entry means a reconnect picks up changed credentials.
                // Calling this repeatedly for the same server therefore never throws, unlike the
                // list overload.
                if(connectionStringDictionary.ContainsKey(_server.ServerName))
                {
                    connectionStringDictionary.Remove(_server.ServerName);
                    connectionStringDictionary.Add(_server.ServerName, connectionString);
                }
                else
                    connectionStringDictionary.Add(_server.ServerName, connectionString);
                
                return true;
            }
            catch (Exception ex)
            {
               // Errors are logged and turned into false; nothing is rethrown.
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return false;
            }
        }

        /// <summary>
        /// Method is responsible for Opening db connection for each server on db pool
        /// with currently logged in as master only
        /// </summary>
        public void OpenDBConnection(string serverName)
        {
            try
            {
                Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName);

                // Sources are tried in order: a stored connection string, then the pending
                // RestoreServer, then a match in serversList.
                if (connectionStringDictionary.ContainsKey(serverName))
                {
                    // A new connection object replaces any entry already stored under this name.
                    sqlBackupConnection = new SqlConnection(connectionStringDictionary[serverName]);
                    if (DBBackupDictionary.ContainsKey(serverName))
                    {
                        DBBackupDictionary.Remove(serverName);
                        DBBackupDictionary.Add(serverName, sqlBackupConnection);
                    }
                    else
                        DBBackupDictionary.Add(serverName, sqlBackupConnection);
                }
                else if (RestoreServer != null) // when no nodes in treeview
                {
                    // Builds and stores the string under RestoreServer.ServerName; the lookup
                    // below uses serverName, so both names have to be equal.
                    BuildConnectionString(RestoreServer);
                    string restoreServerName = serverName;
                    sqlBackupConnection = new SqlConnection(connectionStringDictionary[restoreServerName]);
                    DBBackupDictionary.Add(serverName, sqlBackupConnection);
                    // Cleared so a later call falls through to serversList instead of reusing the
                    // restore server.
                    RestoreServer = null;
                }
                else if (serversList != null)   // open connection for new servers that isn't opened yet during current session
                {
                    // Names are compared with string.Equals, which is exact and case-sensitive,
                    // and only the first match is used.
                    foreach (ServerAuth serv in serversList)
                    {
                        if (serv.ServerName.Equals(serverName))
                        {
                            BuildConnectionString(serv);
                            string servName = serverName;
                            sqlBackupConnection = new SqlConnection(connectionStringDictionary[servName]);
                            DBBackupDictionary.Add(serverName, sqlBackupConnection);
                            break;
                        }
                    }
                }
                
                // When no branch stored an entry, the indexer throws KeyNotFoundException, which
                // the catch logs. Callers that then index DBBackupDictionary themselves get the
                // same exception outside this method.
                DBBackupDictionary[serverName].Open();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a caller cannot tell from this method whether the
                // connection opened.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
            }
        }
        #endregion /*Build String Connection for Each server*/

        /// <summary>
        /// Method is responsible for closing db connection for each server on db pool
        /// </summary>
        public void CloseDBConnection(string serverName)
        {
            try
            {
                Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName);

                if (!string.IsNullOrEmpty(serverName))
                {
                    // An unknown name makes the indexer throw, and the catch logs it. Only open
                    // connections are closed and removed, so a closed or broken entry stays in the
                    // dictionary, and the ContainsKey checks elsewhere keep skipping the reopen
                    // for it.
                    if (DBBackupDictionary[serverName] != null && DBBackupDictionary[serverName].State == ConnectionState.Open)
                    {
                        DBBackupDictionary[serverName].Close();
                        DBBackupDictionary.Remove(serverName);
                    }
                }
                else
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("couldn't close the connection, Server name was empty");
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
            }
        }



        /// <summary>
        /// 24/2/2017
        /// 
        /// Method builds a connection to check the progress of the current backup process
        /// </summary>
        /// <param name="serverName"></param>
        public void OpenProgressDBConnection(string serverName)
        {
            try
            {
                Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName);

                if (!string.IsNullOrEmpty(serverName) )
                {
                    // A progress connection is opened only while the backup connection for that
                    // server exists and is open, and it reuses the same connection string and so
                    // the same credentials. A separate physical connection is needed because a
                    // SqlConnection cannot start a second command while ExecuteNonQuery is still
                    // running on it.
                    if (DBBackupDictionary[serverName] != null && DBBackupDictionary[serverName].State == ConnectionState.Open)
                    {
                        sqlProgressConnection = new SqlConnection(connectionStringDictionary[serverName]);
                        if (DBProgressDictionary.ContainsKey(serverName))
                        {
                            DBProgressDictionary.Remove(serverName);
                            DBProgressDictionary.Add(serverName, sqlProgressConnection);
                        }
                        else
                            DBProgressDictionary.Add(serverName, sqlProgressConnection);
                            
                        // If the backup connection was not open, no entry is added here, and the
                        // indexer in the percent-complete getters then throws outside their try
                        // blocks.
                        DBProgressDictionary[serverName].Open();
                    }
                }
                else
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("couldn't close the progress connection, Server name was empty");
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
            }
        }

        /// <summary>
        /// 24/2/2017
        /// 
        /// method to close the connection opened for checking backup progress
        /// </summary>
        public void vCloseProgressDBConnection(string serverName)
        {
            try
            {
                Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName);

                if (!string.IsNullOrEmpty(serverName))
                {
                    // Same behaviour as CloseDBConnection: unknown names throw and are logged, and
                    // entries that are not open stay in the dictionary.
                    if (DBProgressDictionary[serverName] != null && DBProgressDictionary[serverName].State == ConnectionState.Open)
                    {
                        DBProgressDictionary[serverName].Close();
                        DBProgressDictionary.Remove(serverName);
                    }
                }
                else
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("couldn't close the connection, Server name was empty");
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
            }
        }
        #endregion /* Connection Management */
  
        #region Backup

        /// <summary>
        /// Receives a percentage; in this class it is raised once, with 100, after BackupDatabase's
        /// statement returns.
        /// </summary>
        public delegate void BackupManagerProgress(double percent);
        public event BackupManagerProgress BackupManagerProgressEvent;

        /// <summary>
        /// Method is responsible for recovering a specific Database
        /// </summary>
        /// <param name="_databaseName">_databaseName is the database to backup</param>
        /// <returns>
        /// Using the Output Parameter we know the Status of the Process, <br/>
        /// weather it succeeded or failed, and the Error Message if there was an error.
        /// </returns>
        public SharedClass.BkpRstrResult RecoverDatabase(string _databaseName, string serverName)
        {
            // Brings a database that an earlier NORECOVERY restore left in the restoring state
            // back online, without reading any backup file.
            SharedClass.BkpRstrResult RecoveryResult = new SharedClass.BkpRstrResult();
            /// 8/2/2017
            /// 
            /// Check if SQL Server is installed
            if(SQLServerInstalled == false)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Error : SQL Server not Installed");
                RecoveryResult.bSuccess = false;
                RecoveryResult.sErrorMsg = "Error : SQL Server not Installed";
                return RecoveryResult;
            }

            // The raw name is kept for the success message, and the bracketed form goes into the
            // SQL, for example RESTORE DATABASE [Sales] WITH RECOVERY.
            string _dbName = QuoteName(_databaseName);

            string CommandString = "RESTORE DATABASE " + _dbName + " WITH RECOVERY";

            /// 18/12/2016
            /// 
            /// Check if connection is open
            /// In case a previous command closed it
            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                // Only a missing key triggers a reopen; an entry that exists but is closed is used
                // as it is, and executing on it throws, which the catch below reports.
                OpenDBConnection(serverName);
            }

            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);

            try
            {
                //18/12/2016
                //
                //Use instead of all database methods
                SQLBackupManager.bIsDBBkpOperationInProgress = true;
                // CommandTimeout is not set here, so the ADO.NET default of 30 seconds applies.
                // The static flag set just above is cleared in finally, on success and on failure
                // alike.
                SQLCommand.ExecuteNonQuery();
                
                RecoveryResult.bSuccess = true;
                RecoveryResult.sErrorMsg = "Recover Database " + _databaseName + " Completed Successfuly";
                return RecoveryResult;
            }
            catch (System.Exception e)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(e.Message , e);
                RecoveryResult.bSuccess = false;
                RecoveryResult.sErrorMsg = e.Message;
                return RecoveryResult;
            }
            finally
            {
                //18/12/2016
                //
                //Use instead of all database methods
                SQLBackupManager.bIsDBBkpOperationInProgress = false;
            }
        }

        /// <summary>
        /// Method is responsible for performing a database backup Action
        /// </summary>
        /// <param name="BackUpLocation">Backup Location In ofrmation</param>
        /// <param name="DatabaseName">The name of the database to backup</param>
        /// <param name="nBackupType">The type of the action to perform, WHether it's Full,diferential,transactional ...</param>
        /// <param name="RecovState">Information indicated weather we should recover the database with or without</param>
        /// <returns>
        /// Using the Output Parameter we know the Status of the Process, <br/>
        /// weather it succeeded or failed, and the Error Message if there was an error.
        /// </returns>
        public SharedClass.BkpRstrResult BackupDatabase(string BackUpLocation, string DatabaseName, SharedClass.BackupType nBackupType, string BackUpFileName, string serverName , SharedClass.RecoveryState RecovState = SharedClass.RecoveryState.WithRecovery)
        {
            // bSuccess and sErrorMsg are set on every return path, including the early one for a
            // missing SQL Server.
            SharedClass.BkpRstrResult Backupresult = new SharedClass.BkpRstrResult();

            /// 14/2/2017
            /// 
            /// Check if SQL Server is installed
            if (SQLServerInstalled == false)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Error : SQL Server not Installed");
                Backupresult.bSuccess = false;
                Backupresult.sErrorMsg = "Error : SQL Server not Installed";
                return Backupresult;
            }

            /// 18/12/2016
            /// 
            /// Check location is valid and is not empty
            if (!Directory.Exists(BackUpLocation))
            {
                // The folder is created on this machine's file system, while BACKUP TO DISK
                // resolves the path on the server. The two only match when the backup runs on the
                // server machine itself.
                Directory.CreateDirectory(BackUpLocation);
            }

            // From here on DatabaseName holds the bracketed form, for example [Sales].
            DatabaseName = QuoteName(DatabaseName);

            string CommandString;

            #region Choosing the Proper SQL Statement

            
            // A log backup requires the full or bulk-logged recovery model, so the database is
            // switched to FULL first, in the same batch. Example: USE master; ALTER DATABASE
            // [Sales] SET RECOVERY FULL; Select @@spid;  BACKUP LOG [Sales] TO DISK =
            // N'D:\Bk\Sales.trn'.
            if (nBackupType == SharedClass.BackupType.Trans)
            {
                    CommandString = "USE master; ALTER DATABASE "+ DatabaseName +" SET RECOVERY FULL; Select @@spid;  BACKUP LOG " 
                        + DatabaseName + " TO DISK = N'" 
                        + QuoteLiteral(BackUpLocation + @"\" + BackUpFileName) + "'";
                                        
                    // NORECOVERY on a log backup leaves the database in the restoring state; this
                    // option is added only for transaction-log backups.
                    if (RecovState == SharedClass.RecoveryState.WithNoRecovery)
                    {
                        CommandString = CommandString + " WITH NORECOVERY";
                    }
            }
            else
            {
                // Full and differential backups share this BACKUP DATABASE statement; the session
                // id select comes first in the batch.
                CommandString ="Select @@spid;  BACKUP DATABASE " + DatabaseName + " TO DISK = N'" 
                        + QuoteLiteral(BackUpLocation + @"\" + BackUpFileName) + "'";
            }
                       
            // A transaction-log type never reaches this point with a WITH clause of its own, so at
            // most one WITH clause is appended. Example: Select @@spid;  BACKUP DATABASE [Sales]
            // TO DISK = N'D:\Bk\Sales.bak' WITH DIFFERENTIAL.
            if (nBackupType == SharedClass.BackupType.Diff)
            {
                CommandString = CommandString + " WITH DIFFERENTIAL";
            }
            #endregion

            #region Performing  The ACtion
            /// 18/12/2016
            /// 
            /// Check if connection is open
            /// In case a previous command closed it
            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }

            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);

            #region Process Progress Monitor 
            // A timeout of 0 means no limit, so a backup that runs longer than the default 30
            // seconds is not cut off.
            SQLCommand.CommandTimeout = 0;

            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable table = new DataTable();
            #endregion /*Process Progress Monitor*/
            try
            {
                SQLBackupManager.bIsDBBkpOperationInProgress = true;
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("set IsDBBkpOperationInProgress to true, there is an DB that is backing up, after that start executing backup command");
                
                // Blocks until the server finishes the whole batch; the @@spid result set is
                // discarded by ExecuteNonQuery. Meanwhile, progress can be polled through
                // GetBKPPercentComplete on the progress connection, and KillSession can cancel
                // this command, which makes this call throw into the catch below.
                SQLCommand.ExecuteNonQuery();
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("backup command executed successfuly");
                /// 18/2/2017
                /// 
                /// Set Backup progress to 100% after drive has finished
                /// take in consideration that SQL server also takes some time, this time is excluded from the progress
                if (BackupManagerProgressEvent != null)
                    BackupManagerProgressEvent(100);
 
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("backup progress = 100%");
               
                // Reached only after the statement returns without an exception and the 100
                // percent event has been raised.
                Backupresult.bSuccess = true;
                Backupresult.sErrorMsg = "Backup Operation Completed Successfuly" ;
                return Backupresult;
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                Backupresult.bSuccess = false;
                Backupresult.sErrorMsg = ex.Message;
                return Backupresult;
            }
            finally
            {
                //18/12/2016
                //
                //Use instead of all database methods
                SQLBackupManager.bIsDBBkpOperationInProgress = false;
            }
            #endregion /*end Performing  The ACtion*/
        }

        /// <summary>
        /// Restores a full backup into a database that does not exist yet on the server. It places
        /// the data and log files in the server's default folders and leaves the database restoring
        /// (NORECOVERY), so differential or log backups can follow. It returns a status text, an
        /// error message, or an empty string when SQL Server is absent.
        /// </summary>
        public string RestoreFullDBIfDBnotExist(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            // Fallback target paths for the data and log files, used when the server reports no
            // default folders; despite their names, both variables hold physical file paths.
            string LogicalFilePath = "C:\\Program Files\\Microsoft SQL Server\\MSSQL11.MSSQLSERVER\\MSSQL\\DATA\\" + DatabaseName + ".mdf";
            string PhysicalString = "C:\\Program Files\\Microsoft SQL Server\\MSSQL11.MSSQLSERVER\\MSSQL\\DATA\\" + DatabaseName + "_log.ldf";
            // The unbracketed name is kept for the file names, because the bracketed form would
            // put brackets into the .mdf and .ldf names.
            string rawDatabaseName = DatabaseName;
            DatabaseName = QuoteName(DatabaseName);
            string CommandString ;
            // Fallback logical file names, used only when FILELISTONLY returns no data row or no
            // log row.
            string physicalFile = "dbuserbackuptest1";
            string physiclaLogFile = "dbuserbackuptest1_log";
            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            try
            {
                DataTable fileList = new DataTable();
                // RESTORE FILELISTONLY returns one row per file in the backup, with its
                // LogicalName and a Type of D for data or L for log.
                new SqlDataAdapter(new SqlCommand("RESTORE FILELISTONLY FROM DISK = N'" + QuoteLiteral(Location) + "'", DBBackupDictionary[serverName])).Fill(fileList);
                bool dataFound = false, logFound = false;
                foreach (DataRow row in fileList.Rows)
                {
                    string fileType = row["Type"].ToString();
                    // Only the first data row and the first log row are taken. Example: rows
                    // (Sales, D) and (Sales_log, L) give physicalFile = Sales and physiclaLogFile
                    // = Sales_log, and any further data file is left out of the MOVE clauses.
                    if (fileType == "D" && !dataFound) { physicalFile = row["LogicalName"].ToString(); dataFound = true; }
                    else if (fileType == "L" && !logFound) { physiclaLogFile = row["LogicalName"].ToString(); logFound = true; }
                }
                DataTable paths = new DataTable();
                // Reads the instance's default data and log folders, cast to nvarchar, in a single
                // row.
                new SqlDataAdapter(new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))", DBBackupDictionary[serverName])).Fill(paths);
                if (paths.Rows.Count > 0)
                {
                    // A NULL column comes back as DBNull, and the as-cast turns it into null, so
                    // the fallback path is kept for that file.
                    string dataPath = paths.Rows[0][0] as string;
                    string logPath = paths.Rows[0][1] as string;
                    // Example: a data path of D:\Data\ and the name Sales give D:\Data\Sales.mdf.
                    if (!string.IsNullOrEmpty(dataPath))
                        LogicalFilePath = Path.Combine(dataPath, rawDatabaseName + ".mdf");
                    if (!string.IsNullOrEmpty(logPath))
                        PhysicalString = Path.Combine(logPath, rawDatabaseName + "_log.ldf");
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                // Any failure while reading the file list or the folders stops the method before
                // the restore runs and returns the error message.
                return ex.Message;
            }
            // Example: restore database [Sales] from disk = N'D:\Bk\Sales.bak' with file = 1, move
            // N'Sales' to N'D:\Data\Sales.mdf', move N'Sales_log' to N'D:\Log\Sales_log.ldf'
            // ,norecovery ,nounload , STATS = 5. FILE = 1 picks the first backup set in the file,
            // each MOVE places a logical file at the target path, and STATS = 5 makes the server
            // report progress every 5 percent.
            CommandString = "restore database " + DatabaseName + " from disk = N'" + QuoteLiteral(Location) + "' with file = 1, move N'" + QuoteLiteral(physicalFile) + "' to N'" + QuoteLiteral(LogicalFilePath) + "', move N'" + QuoteLiteral(physiclaLogFile) + "' to N'" + QuoteLiteral(PhysicalString) + "' ,norecovery ,nounload , STATS = 5";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
        
            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);

            try
            {
                // CommandTimeout is not set, so the default of 30 seconds limits this restore.
                SQLCommand.ExecuteNonQuery();

                return "Full Restoration Done Successfully";
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.Message;
            }
        }
        #endregion /*end Backup*/

        #region Restore

        public delegate void DBRestoreProgressDelegate(ulong DBTotalProgress , ulong FileSize ,ulong FileID);
        public delegate void DBRestoreCompletedDelegate(ulong fileID, bool bSuccess, string RestoreLocation);        
        public delegate void DBRestoreErrorDelegate(ulong SourceFileId , bool bSuccess , LanreNor.RestoreErrors err);
        
        public event DBRestoreProgressDelegate DBRestoreEventProgress;
        public event DBRestoreCompletedDelegate DBRestoreEventCompleted;
        public event DBRestoreErrorDelegate DBRestoreEventError;

        /// <summary>
        /// Builds one RESTORE statement from the restore type, the recovery state and at most one
        /// extra option, and runs it without a timeout. It raises the completed or error event, and
        /// sets the static RestoreWorkers fields around the call.
        /// </summary>
        public SharedClass.BkpRstrResult RestoreDB(string Location, string _databaseName, string serverName, SharedClass.RestorationType RestoreType, bool WithReplace,  bool WithKeepReplication , bool WithRestrictedUser, SharedClass.RecoveryState RecoverState, ulong FileSize , ulong FileID , string StandbyLocation = "")
        {
            SharedClass.BkpRstrResult RestorationResult = new SharedClass.BkpRstrResult();

            if (SQLServerInstalled == false)
            {
                RestorationResult.bSuccess = false;
                RestorationResult.sErrorMsg = "SQL Server Is Not Installed";
                return RestorationResult;
            }

            string _dbName = QuoteName(_databaseName);

            string CommandString = "";

            #region Restore Type
            // Complete and Diff produce the same RESTORE DATABASE text, because the server reads
            // from the file whether the backup is full or differential; Trans uses RESTORE LOG.
            switch (RestoreType)
            {
                case SharedClass.RestorationType.Complete:
                    {
                        CommandString = "use master; restore database " + _dbName + " From disk = N'" + QuoteLiteral(Location) + "'";
                        break;
                    }
                case SharedClass.RestorationType.Diff:
                    {
                        CommandString = "use master; restore database " + _dbName + " FROM DISK = N'" + QuoteLiteral(Location) + "'";
                        break;
                    }
                case SharedClass.RestorationType.Trans:
                    {
                        CommandString = "use master;  restore log " + _dbName + " FROM DISK = N'" + QuoteLiteral(Location) + "'";
                        break;
                    }
            }
            #endregion /*Restore Type*/

            #region Recovery State
            // Any state other than NoRecovery and StandBy, including WithRecovery, falls to
            // RECOVERY. STANDBY takes the path of the undo file the server writes, which leaves
            // the database read-only between log restores.
            switch (RecoverState)
            {
                case SharedClass.RecoveryState.WithNoRecovery:
                    {
                        CommandString = CommandString + " with norecovery";
                        break;
                    }
                case SharedClass.RecoveryState.WithStandBy:
                    {
                        CommandString = CommandString + " with standby = N'" + QuoteLiteral(StandbyLocation) + "'";
                        break;
                    }
                default:
                    {
                        CommandString = CommandString + " with recovery";
                        break;
                    }
            }
            #endregion /*Recovery State*/

            #region Extra parameters
            // The else-if chain adds at most one option, with REPLACE before KEEP_REPLICATION
            // before RESTRICTED_USER. Example: WithReplace and WithRestrictedUser both true give
            // use master; restore database [Sales] From disk = N'D:\Bk\Sales.bak' with recovery ,
            // replace.
            if (WithReplace)
            {
                CommandString = CommandString + " , replace";
            }
            else if (WithKeepReplication)
            {
                CommandString = CommandString + " , keep_replication";
            }
            else if (WithRestrictedUser)
            {
                CommandString = CommandString + " , Restricted_User";
            }
            #endregion

            try
            {
                /// 18/12/2016
                /// 
                /// Check if connection is open
                /// In case a previous command closed it
                if (!DBBackupDictionary.ContainsKey(serverName))
                {
                    OpenDBConnection(serverName);
                }

                /// 18/12/2016
                /// 
                /// Execute Statement
                SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);
                // No timeout, because a large restore can run far longer than the default 30
                // seconds.
                SQLCommand.CommandTimeout = 0;


                // The static RestoreWorkers fields are set before the blocking call, so during the
                // statement they describe this file and its size.
                RestoreWorkers.bIsDBRstrOperationInProgress = true;
                RestoreWorkers.FileSize = FileSize;
                RestoreWorkers.FileID = FileID;
                SQLCommand.ExecuteNonQuery();
                // Reset only after success; when the statement fails, TotalPerFile keeps its
                // value.
                RestoreWorkers.TotalPerFile = 0;

                // The completed event carries the file id and the backup location that was
                // restored.
                if (DBRestoreEventCompleted != null)
                    DBRestoreEventCompleted(FileID, true, Location);

                RestorationResult.bSuccess = true;
                RestorationResult.sErrorMsg = "Restoration Operation Completed Successfully";
                return RestorationResult;
            }
            catch (System.Exception e)
            {
                // Raised before logging, with DBRestoreFailed, for any exception, including one
                // from opening the connection.
                if (DBRestoreEventError != null)
                    DBRestoreEventError(FileID, false ,LanreNor.RestoreErrors.DBRestoreFailed);

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(e.Message , e);
                RestorationResult.bSuccess = false;
                RestorationResult.sErrorMsg = e.Message;
                return RestorationResult;
            }
            finally
            {
                // Cleared in finally, so the in-progress flag never stays set after a failed
                // restore.
                RestoreWorkers.bIsDBRstrOperationInProgress = false;
            }
        }

        /// <summary>
        /// Restores a full backup over any existing database of that name (REPLACE) and brings it
        /// online (RECOVERY); it returns a status text, the error message, or an empty string when
        /// SQL Server is absent.
        /// </summary>
        public string RestoreFullDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            DatabaseName = QuoteName(DatabaseName);
            // Produces, for example, use master restore database[Sales]from disk =
            // N'D:\Bk\Sales.bak' with replace, recovery; the brackets mark where the identifier
            // starts and ends.
            string CommandString =  "use master restore database" + DatabaseName + "from disk = N'" + QuoteLiteral(Location) + "' with replace, recovery";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);

            try
            {
                SQLCommand.ExecuteNonQuery();

                return "Full Restoration Done Successfully";
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Restores a differential backup WITH NORECOVERY, so log restores can follow and
        /// RecoverDatabase can later bring the database online. On failure it returns
        /// ex.ToString(), which includes the stack trace.
        /// </summary>
        public string RestoreDiffDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            DatabaseName = QuoteName(DatabaseName);
            string CommandString = "use master RESTORE DATABASE " + DatabaseName + " FROM DISK = N'" + QuoteLiteral(Location) + "' WITH norecovery";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);

            try
            {
                SQLCommand.ExecuteNonQuery();
                return "Diffrential Restoration Done Successfully";
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.ToString();
            }
        }

        /// <summary>
        /// Applies one log backup WITH NORECOVERY, leaving the database restoring for the next log
        /// file or for RecoverDatabase. Failures return the full exception text.
        /// </summary>
        public string RestoreTransDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            DatabaseName = QuoteName(DatabaseName);
            string CommandString = "RESTORE LOG " + DatabaseName + " FROM DISK = N'" + QuoteLiteral(Location) + "' WITH norecovery";
            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);


            try
            {
                SQLCommand.ExecuteNonQuery();
                return "Transactional Restoration Done Successfully";
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.ToString();
            }
        }

        /// <summary>
        /// Takes a log backup into BackUpLocation, which here is the full file path itself and is
        /// not combined with a file name. INIT overwrites any backup sets already in that file, and
        /// CONTINUE_AFTER_ERROR lets the backup go on when the server meets damaged data.
        /// </summary>
        public  string BackupTailLog(string BackUpLocation, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            DatabaseName = QuoteName(DatabaseName);
            string CommandString = "Select @@spid;  BACKUP LOG " + DatabaseName + " TO DISK = N'" + QuoteLiteral(BackUpLocation) + "' with init , Continue_After_Error";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(CommandString , DBBackupDictionary[serverName]);
            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable table = new DataTable();

            try
            {
                // Runs under the default 30 second timeout; the @@spid result set is discarded.
                SQLCommand.ExecuteNonQuery();

                
                return "Tail Log Backup Done Successfully";
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back the open transactions of other sessions
        /// and disconnects them, giving the current connection exclusive use, for example ahead of
        /// a restore. The database stays in single-user mode after this call.
        /// </summary>
        public string CloseConnsToDB(string DatabaseName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            DatabaseName = QuoteName(DatabaseName);

            string CommandString = "alter database " + DatabaseName + " set single_user with rollback immediate";
            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(CommandString, DBBackupDictionary[serverName]);


            try
            {
                SQLCommand.ExecuteNonQuery();

                // DatabaseName is bracketed at this point, so the message reads, for example, All
                // Connections to [Sales]Database Closed Successfully.
                return "All Connections to " + DatabaseName + "Database Closed Successfully";
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return ex.ToString();
            }

        }

        #endregion /*end Restore*/

        #region Getters

        /// <summary>
        /// Method is responsible for filling the Combo Box With The List Of Databases In the Server
        /// </summary>
        /// <returns>Returns a datatable containing the database names and id's</returns>
        public DataTable FillCBDatabases(string serverName)
        {
            // Returns null when SQL Server is absent; on a query error it returns the table as
            // filled so far, which may be empty.
            if (SQLServerInstalled == false)
            {
                return null;
            }

            // Excludes the four system databases, so only user databases are returned, with their
            // names and ids.
            string SqlStr = "SELECT name, database_id FROM sys.databases " +
                "Where [name] NOT IN ('master', 'tempdb', 'model', 'msdb')";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
        // CommandText is set again on the next line with the same text.
        SQLCommand = new SqlCommand(SqlStr, DBBackupDictionary[serverName]);
            SQLCommand.CommandText = SqlStr;

            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable Sqlresult = new DataTable();

            try
            {
                adapter.Fill(Sqlresult);
                return Sqlresult;
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return Sqlresult;
            }
        }


        public string GetDBCreationDate(string Database, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return string.Empty;
            }

            // The name is compared in a string literal, using the server's collation for case.
            string SqlStr = "SELECT create_date FROM sys.databases where name = '" + QuoteLiteral(Database) + "'";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(SqlStr, DBBackupDictionary[serverName]);
            SQLCommand.CommandText = SqlStr;

            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable Sqlresult = new DataTable();

            string Creationdate = "";
            try
            {
                // No matching database leaves Creationdate empty; a match is converted with
                // ToString, which formats the date in the current culture.
                adapter.Fill(Sqlresult);

                if (Sqlresult != null && Sqlresult.Rows.Count > 0)
                {
                    Creationdate = Sqlresult.Rows[0][0].ToString();
                }
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
            }
            return Creationdate;
        }

        /// <summary>
        /// Returns one row per user database with the summed size of its files, or null when SQL
        /// Server is absent or the query fails.
        /// </summary>
        public DataTable GetDBsSize(string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return null;
            }

            // sys.master_files lists both data and log files, with size counted in 8 KB pages, and
            // each database's values are summed. Example: 1280 pages times 8.0 times 1024 gives
            // 10485760, which is the byte count of a 10 MB file.
            string SqlStr = "with fs as (select database_id, size* 8.0 * 1024 size from sys.master_files) " +
                "select name, (select sum(size) from fs where fs.database_id = db.database_id) DataFileSizeMB " +
                "from sys.databases db Where [name] NOT IN ('master', 'tempdb', 'model', 'msdb')";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(SqlStr, DBBackupDictionary[serverName]);
            SQLCommand.CommandText = SqlStr;

            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable Sqlresult = new DataTable();

            try
            {
                adapter.Fill(Sqlresult);
                return Sqlresult;
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return null;
            }
        }

        /// <summary>
        /// Polls the progress connection for the server's percent_complete of a running BACKUP
        /// DATABASE request on the named database. It returns 0 when nothing matches, when the
        /// query fails, or when SQL Server is absent.
        /// </summary>
        public double GetBKPPercentComplete(string DBName, string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return 0;
            }
            /// 24/2/2017
            /// 
            /// Use a different connection for monitoring the process communication
            /// because the current one is busy with executing the backup command

            string SqlStr = string.Format("SELECT percent_complete FROM sys.dm_exec_requests WHERE command In ('BACKUP DATABASE') and database_id = (select DB_ID ('" + QuoteLiteral(DBName) + "')) ");
            // Stays 0 when no matching request exists, for example before the backup has started
            // or after it has finished.
            double Sqlresult = 0;

            // Opens the secondary connection on first use; that succeeds only while the backup
            // connection for the server is open.
            if (!DBProgressDictionary.ContainsKey(serverName))
            {
                OpenProgressDBConnection(serverName);
            }
            /// 24/2/2017
            /// 
            /// Use the secondary connection instead of the primary one
            SqlCommand Comm = new SqlCommand(SqlStr, DBProgressDictionary[serverName]);
            // Repeats the connection already passed to the constructor above.
            Comm.Connection = DBProgressDictionary[serverName];
            Comm.CommandText = SqlStr;
            SqlDataAdapter adapter = new SqlDataAdapter(Comm);
            DataTable dt = new DataTable();

            try
            {
                adapter.Fill(dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    Sqlresult = Convert.ToDouble(dt.Rows[0][0].ToString());
                }

                return Sqlresult;
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return Sqlresult;
            }
        }

        /// <summary>
        /// Like GetBKPPercentComplete, but with no database filter: when several restores run on
        /// the server, the first matching row decides the result, whichever database it belongs to.
        /// </summary>
        public double GetRestorePercentComplete( string serverName)
        {
            if (SQLServerInstalled == false)
            {
                return 0;
            }

            string SqlStr = string.Format("SELECT percent_complete FROM sys.dm_exec_requests WHERE command In ('RESTORE DATABASE')");
            // Stays 0 when no RESTORE DATABASE request is running.
            double Sqlresult = 0;

            /// 24/2/2017
            /// 
            /// Use a different connection for monitoring the process communication
            /// because the current one is busy with executing the backup command
            if (!DBProgressDictionary.ContainsKey(serverName))
            {
                OpenProgressDBConnection(serverName);
            }

            /// 24/2/2017
            /// 
            /// Use the secondary connection instead of the primary one
            SqlCommand Comm = new SqlCommand(SqlStr, DBProgressDictionary[serverName]);
            Comm.Connection = DBProgressDictionary[serverName];
            SqlDataAdapter adapter = new SqlDataAdapter(Comm);
            DataTable dt = new DataTable();

            try
            {
                adapter.Fill(dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Reads the first row only, using the same culture round trip as the backup
                    // getter.
                    Sqlresult = Convert.ToDouble(dt.Rows[0][0].ToString());
                }

                return Sqlresult;
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                return Sqlresult;
            }
        }

        /// <summary>
        /// Reports whether a database with this exact name exists on the server; the connection
        /// comes from the dictionary, keyed by serverName.
        /// </summary>
        public bool CheckIfDBNameUsed(string serverName, string sLogin, string sPassword, string DBName)
        {
            if (SQLServerInstalled == false)
            {
                return false;
            }

            // The name is matched inside a string literal, with its quotes doubled.
            string SqlStr = "SELECT name, database_id FROM sys.databases where name = '"+QuoteLiteral(DBName)+"'";

            if (!DBBackupDictionary.ContainsKey(serverName))
            {
                OpenDBConnection(serverName);
            }
            SQLCommand = new SqlCommand(SqlStr, DBBackupDictionary[serverName]);
            SQLCommand.CommandText = SqlStr;

            SqlDataAdapter adapter = new SqlDataAdapter(SQLCommand);
            DataTable Sqlresult = new DataTable();

            try
            {
                adapter.Fill(Sqlresult);

                if (Sqlresult != null && Sqlresult.Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                // A failed query is reported as true, so an unknown state is treated as the name
                // being taken.
                return true;
            }
        }
        #endregion /*end Getters*/

        #region DB Connection Area

        /// <summary>
        /// Attempts to open a connection with the SQL Server
        /// </summary>
        /// <returns>
        /// Returns a structure indicating operation status
        /// includes bool value for Connection status and a string containing Conenction Error Msg
        /// </returns>
        public ConnectingData sConnectToServer(ServerAuth server)
        {
            // Builds and stores the server's connection string, then proves it by opening and
            // closing a separate connection. The stored string stays in the dictionary for
            // OpenDBConnection to use later, but the test connection itself is not kept.
            ConnectingData ConnectionStatus = new ConnectingData();

            /// 10/2/2017
            /// 
            /// Check if SQL Server is installed
            if (SQLServerInstalled == false)
            {
                ConnectionStatus.ResultMessage = "SQL Server isn't installed";
                ConnectionStatus.IsSucceeded = false;
                return ConnectionStatus;
            }

            /// 18/12/2016
            /// 
            /// Process Steps
            /// Building Connection String
            /// Creating Connection Object
            /// Open Connecction
            /// Close Connection
            /// Send Status
           
            /// Build Connection String  (not multi server only one server)
            if (!BuildConnectionString(server))
            {
                // A false here comes from a missing SQL Server, missing SQL credentials, or an
                // exception while building the string.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed creating connection string");
                ConnectionStatus.ResultMessage = "Failed creating connection string";
                ConnectionStatus.IsSucceeded = false;
                return ConnectionStatus;
            }


           
            // Masks the password before logging, from "Password" through the next semicolon, with
            // or without spaces before the equals sign. Example: User ID =sa; Password =abc
            // becomes User ID =sa; Password=*****. Windows-authentication strings have no
            // password, so they pass through unchanged.
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection string: " + System.Text.RegularExpressions.Regex.Replace(connectionString ?? string.Empty, @"Password\s*=[^;]*", "Password=*****", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

            /// Build a temp connection
            SqlConnection tempConnection = new SqlConnection(connectionString);
            
            try
            {
                /// Attempt to connect
                tempConnection.Open();
                // Reaching this point means the server accepted the credentials in the string.
                ConnectionStatus.ResultMessage = "Connection Passed";
                ConnectionStatus.IsSucceeded = true;
            }
            catch (Exception ex)
            {
                /// Attempt Failed
               Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message , ex);
                ConnectionStatus.ResultMessage = "An exception occured, the exception message is: " + ex.Message;
                ConnectionStatus.IsSucceeded = false;
            }
            finally
            {
                /// Close Connection
                if (tempConnection.State == ConnectionState.Open)
                {
                    // Closed in finally, so the test connection never stays open, whether the open
                    // succeeded or failed.
                    tempConnection.Close();
                }
            }
            return ConnectionStatus;
        }

        #endregion /*end DB Connection Area*/

        #region Activity FromKillingDB
        /// <summary>
        /// Cancels the current command, then closes and reopens the server's backup connection. A
        /// backup blocked in ExecuteNonQuery then throws and returns a failed result from its catch
        /// block.
        /// </summary>
        public void KillSession(string serverName)
        {
            if (SQLCommand != null)
            {
                // SqlCommand.Cancel asks the server to stop the running statement; when no command
                // is running, the call does nothing.
                SQLCommand.Cancel(); // in case killing session during the backup 
            }
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("cancel backup command in pause status");                

            /// 18/12/2016
            /// 
            /// Close Connections
            CloseDBConnection(serverName);
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("close DB connection");


            /// 18/12/2016
            /// 
            /// Open Connection again
            OpenDBConnection(serverName);
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("reopen DB connection");
        }
        #endregion
    }
}
