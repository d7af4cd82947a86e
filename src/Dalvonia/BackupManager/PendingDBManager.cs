/*
 * Keeps a SQLite table of pending files, keyed by a hash of the lower-cased path, with each row's
 * original path and a PendingReason code. CreateDB builds the schema, and ConnectDB opens one
 * long-lived connection that VerifyDB, the searches and the reads reuse. CheckInitWriters prepares
 * the nested PendingFilesManager's parameterised commands and opens a transaction. Inserts and
 * deletes are counted; at 5000 the transaction is committed and a new one begun, and DisconnectDB
 * commits any remainder before closing. One static lock serialises all work, and Abort stops read
 * loops between rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Owns the connection, the transaction batching and every query. Writers are created lazily,
    /// and ConnectDB opens the connection on demand.
    /// </summary>
    internal class PendingDBManager 
    {
        /// <summary>
        /// Static, so one lock serialises database access across all instances and the nested
        /// manager. Monitor locks are re-entrant, which lets locked methods such as VerifyDB call
        /// ConnectDB and ForceCommitTransactions call EndTransaction while holding it.
        /// </summary>
        public static readonly object LockObj = new object();
        /// <summary>
        /// Null until CheckInitWriters or the first insert or delete creates it; its QueryCount is
        /// the only input to the commit threshold.
        /// </summary>
        private PendingFilesManager _filesManager;

        private readonly string _dbPath;
        /// <summary>
        /// Number of counted writes after which the open transaction is committed and a fresh one
        /// begun. For example, the 5000th successful insert or delete triggers END followed by
        /// BEGIN.
        /// </summary>
        private const int _maxqueryCount = 5000;

        #region Connection

        private SQLiteConnection _connection;
        /// <summary>
        /// Set only after Open succeeds and cleared by DisconnectDB; ConnectDB reuses the
        /// connection while this is true and _connection is non-null.
        /// </summary>
        private bool _bIsConnected;
        /// <summary>
        /// Checked first by ConnectDB; while it is true every connect attempt returns false, so no
        /// query method gets past its connection check.
        /// </summary>
        public bool _bTerminated;

        #endregion Connection

        /// <summary>
        /// Holds prepared insert and delete commands bound to one connection. Each call reuses the
        /// same parameter objects by overwriting their values, and successful statements since the
        /// last reset are counted.
        /// </summary>
        private class PendingFilesManager
        {
            private readonly SQLiteConnection _connection;
            
            #region Insert

            public int QueryCount
            {
                get { return _queryCount; }
            }

            /// <summary>
            /// Incremented after each successful ExecuteNonQuery; the outer class compares it with
            /// _maxqueryCount and resets it when a transaction ends or writers are created.
            /// </summary>
            private int _queryCount;

            /// <summary>
            /// Called when a transaction ends or writers are created, so the threshold applies to
            /// one transaction at a time.
            /// </summary>
            public void ResetCount()
            {
                _queryCount = 0;
            }

            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _pathParam;
            private SQLiteParameter _reasonParam;
          
            private SQLiteCommand _insertCommand;

            #endregion Insert

            #region Delete

            private SQLiteParameter _delfileidParam;
            private SQLiteCommand _deleteCommand;

            private SQLiteParameter _delfilepathParam;
            private SQLiteCommand _deletePathCommand;

            #endregion

            /// <summary>
            /// With a null connection, or readOnly true, no commands are built. Later InsertFile or
            /// DeleteFile calls then throw inside their try blocks, log, and return false.
            /// </summary>
            public PendingFilesManager(SQLiteConnection connection, bool readOnly=false)
            {
                lock (LockObj)
                {
                    if (connection != null)
                    {
                        _connection = connection;
                        
                        if (!readOnly)
                        {
                            InitInsert();
                            InitDelete();
                        }
                        
                    }
                    _queryCount = 0;
                }
            }

            /// <summary>
            /// Finalizer disposes the commands if the owner never called DeInitWriters.
            /// </summary>
            ~PendingFilesManager()
            {
                DeInitWriters();
            }

            /// <summary>
            /// Disposes insert and delete commands; each disposal failure is logged and ignored so
            /// the remaining disposals still run.
            /// </summary>
            public void DeInitWriters()
            {
                DeInitInsert();
                DeInitDelete();
            }

            private void DeInitInsert()
            {
                lock (LockObj)
                {
                    try
                    {
                        if (_insertCommand != null)
                        {
                            _insertCommand.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                    }
                }
            }

            /// <summary>
            /// INSERT OR REPLACE on the fileID primary key means inserting a path already present
            /// overwrites its Path and Reason instead of failing, so re-queuing a file just updates
            /// its reason. Values are bound in table column order: fileID, Path, Reason.
            /// </summary>
            private void InitInsert()
            {
                lock (LockObj)
                {
                    _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @Reason);",
                        _connection);

                    _fileIdParam = _insertCommand.CreateParameter();
                    _fileIdParam.ParameterName = "@fileID";
                    _insertCommand.Parameters.Add(_fileIdParam);

                    _pathParam = _insertCommand.CreateParameter();
                    _pathParam.ParameterName = "@Path";
                    _insertCommand.Parameters.Add(_pathParam);

                    _reasonParam = _insertCommand.CreateParameter();
                    _reasonParam.ParameterName = "@Reason";
                    _insertCommand.Parameters.Add(_reasonParam);
                }
            }
            /// <summary>
            /// Returns true and counts the statement on success. On any exception, including a
            /// command that was never built, it logs and returns false.
            /// </summary>
            public bool InsertFile(ulong key, string path, PendingReason reason)
            {
                lock (LockObj)
                {
                    try
                    {
                        // The cast reinterprets the 64-bit hash, so in an unchecked context hashes
                        // of 2^63 or more are stored as negative INTEGER keys. Lookups elsewhere
                        // cast the same way.
                        _fileIdParam.Value = (long) key;
                        // A null path is stored as an empty string, which ReadFileInfo and
                        // ReadLongPathFileInfo later skip.
                        _pathParam.Value = path ?? "";
                        _reasonParam.Value = (int)reason;
                      
                        _insertCommand.ExecuteNonQuery();
                        // Counted only on success; a failed statement is logged and leaves the
                        // count unchanged.
                        _queryCount++;

                        return true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed inserting into files table", JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                        CoreStaticMembers.ologger.LogException("Exception: " + e.Message , e);
                    }
                }

                 return false;
            }
            
            private void InitDelete()
            {
                lock (LockObj)
                {
                    // Two delete forms: by hashed key, which removes at most one row, and by LIKE
                    // pattern on Path, which can remove many rows in one statement.
                    _deleteCommand = new SQLiteCommand("delete from files where fileID = @fileid;", _connection);
                    _delfileidParam = _deleteCommand.CreateParameter();
                    _delfileidParam.ParameterName = "@fileid";
                    _deleteCommand.Parameters.Add(_delfileidParam);

                    _deletePathCommand = new SQLiteCommand("delete from files where Path LIKE @path;", _connection);
                    _delfilepathParam = _deletePathCommand.CreateParameter();
                    _delfilepathParam.ParameterName = "@path";
                    _deletePathCommand.Parameters.Add(_delfilepathParam);
                }
            }

            private void DeInitDelete()
            {
                lock (LockObj)
                {
                    try
                    {
                        if (_deleteCommand != null)
                        {
                            _deleteCommand.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                    }

                    try
                    {
                        if (_deletePathCommand != null)
                        {
                            _deletePathCommand.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                    }    
                }
            }

            public bool DeleteFile(string path)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        // The row is found by hashing the lower-cased path. A key with no matching
                        // row deletes nothing and is still counted as a success.
                        ulong key = Platform.ComputeHash(path.ToLower());
                        _delfileidParam.Value = (long) key;
                        _deleteCommand.ExecuteNonQuery();
                        _queryCount++;
                        return true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                    }
                }
                return false;
            }

            public bool DeleteFile(string path, bool isDirectory = false)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        // For a directory, a trailing % turns the pattern into a prefix match. For
                        // example, "C:\Data" becomes "C:\Data%" and deletes the entry itself and
                        // every path beginning with that text. Without it, LIKE must match the
                        // whole path; SQLite's default LIKE ignores ASCII letter case, and any %
                        // or _ inside path also acts as a wildcard.
                        _delfilepathParam.Value = path + (isDirectory ? "%" : "");
                        _deletePathCommand.ExecuteNonQuery();
                        _queryCount++;
                        return true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                    }
                }
                return false;
            }
        }

        #region Constructors

        /// <summary>
        /// Only stores the path; nothing is opened until CreateDB or ConnectDB is called.
        /// </summary>
        public PendingDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Logs destruction and the current stack. It neither commits nor closes, so pending writes
        /// are committed only through DisconnectDB or ForceCommitTransactions.
        /// </summary>
        ~PendingDBManager()
        {
            CoreStaticMembers.ologger.LogToFile("Destroying pending db manager instance");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
        }

        #endregion Constructors


        #region DB Handling

        /// <summary>
        /// Creates the file if needed and both tables, using a temporary connection that is closed
        /// before returning. CREATE TABLE IF NOT EXISTS leaves an existing database as it is.
        /// Returns false for a null or empty path or when any step throws.
        /// </summary>
        public bool CreateDB()
        {
           lock (LockObj)
           {
               if (string.IsNullOrEmpty(_dbPath))
               {
                   return false;
               }
               CoreStaticMembers.ologger.LogToFile("Creating Hybrid DB");
               bool bOpened = false;
               var strConnectionString = new SQLiteConnectionStringBuilder();
               strConnectionString.Add("Data Source", _dbPath);
               SQLiteConnection sqlConnection = new SQLiteConnection(strConnectionString.ConnectionString);
               try
               {
                   sqlConnection.Open();
                   bOpened = true;

                   var command = new SQLiteCommand(sqlConnection);
                   // fileID is INTEGER PRIMARY KEY, so it aliases the rowid. It is therefore a
                   // unique signed 64-bit value, and the paged search orders by it.
                   command.CommandText =
                       "CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY, Path TEXT, Reason INTEGER);";
                   command.ExecuteNonQuery();

                   var command2 = new SQLiteCommand(sqlConnection);
                   command2.CommandText =
                      "CREATE TABLE IF NOT EXISTS Version (version INTEGER PRIMARY KEY);";
                   command2.ExecuteNonQuery();


                   sqlConnection.Close();
                   return true;
               }
               catch (Exception ex)
               {
                   CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
                   CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message,
                       JalteTra.LogActionStatus.StatusError, JalteTra.LogActionType.ActionRun);
               }

               // Reached only after an exception; it closes the connection if Open had succeeded.
               if (bOpened) sqlConnection.Close();
           }

            return false;
        }

        /// <summary>
        /// Returns false without opening anything when terminated or when the file is absent, so
        /// CreateDB has to run before the first connect. An already open connection is reused and
        /// reported as true.
        /// </summary>
        public bool ConnectDB()
        {
            lock (LockObj)
            {
                try
                {
                    if (_bTerminated)
                    {
                        return false;
                    }
                    if (!File.Exists(_dbPath))
                    {
                        return false;
                    }
                    if (_bIsConnected && _connection != null)
                    {
                        return true;
                    }
                    CoreStaticMembers.ologger.LogToFile("Creating new hybrid db connection");
                    var strConnectionString = new SQLiteConnectionStringBuilder {{"Data Source", _dbPath}};

                    // The connection string carries only the data source, so SQLite's defaults
                    // apply to everything else.
                    _connection = new SQLiteConnection(strConnectionString.ConnectionString);
                    _connection.Open();
                    _bIsConnected = true;
                }
                catch
                {
                    // Any failure while opening deletes the database file and returns false. The
                    // next CreateDB therefore starts from an empty schema, and VerifyDB logs this
                    // outcome as a failed connection.
                    if (File.Exists(_dbPath))
                    {
                        File.Delete(_dbPath);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Passes only if a connection opens, sqlite_master lists at least one table, and a query
        /// against Version executes. A missing Version table makes that query throw, which is
        /// logged and returns false.
        /// </summary>
        public bool VerifyDB()
        {
            lock (LockObj)
            {
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Failed connecting DB, possible malformation");
                    return false;
                }
                CoreStaticMembers.ologger.LogToFile("Checking DB integrity");
                SQLiteCommand command = null;
                SQLiteDataReader reader = null;
                try
                {
                    command = new SQLiteCommand("SELECT * FROM sqlite_master WHERE type='table';", _connection);
                    reader = command.ExecuteReader();
                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check tables query");
                        return false;
                    }

                    if (!reader.HasRows)
                    {
                        CoreStaticMembers.ologger.LogError("Database has no tables.");
                        return false;
                    }

                    // Only whether this query executes matters here; an empty Version table still
                    // passes.
                    command = new SQLiteCommand("SELECT * FROM Version;", _connection);
                    reader = command.ExecuteReader();
                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check version query");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
                return true;
            }
           
        }

        /// <summary>
        /// If writers already exist, it returns true without starting a transaction. Otherwise it
        /// builds them on the current _connection, zeroes the count and issues BEGIN, so ConnectDB
        /// must already have succeeded. Writers created lazily by InsertFile or DeleteFile skip
        /// this BEGIN.
        /// </summary>
        public bool CheckInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager != null) return true;
                _filesManager = new PendingFilesManager(_connection);
                ResetQueryCounts();
            }

            return BeginTransaction();
        }

        /// <summary>
        /// Disposes the prepared commands and drops the manager without committing; DisconnectDB
        /// commits before calling this.
        /// </summary>
        public bool DeInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager == null) return true;
                _filesManager.DeInitWriters();
                _filesManager = null;
            }
            return true;
        }

        /// <summary>
        /// Pending counted writes are committed with END while the connection is still open, and no
        /// new transaction is started. The connection is then closed and the writers discarded.
        /// Clearing _bIsConnected makes the next ConnectDB open a fresh connection. An exception is
        /// logged and reported as false, and the steps after it are skipped.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Disconnecting pending DB connection");
                if (GetQueryCounts()>0)
                {
                    ForceCommitTransactions(false);
                }
                
                if (_connection != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Closing Pending DB connection");
                    _connection.Close();
                    CoreStaticMembers.ologger.LogToFile("Pending DB connection closed");
                }
                DeInitWriters();
                _filesManager = null;
               
              
                _bIsConnected = false;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed disconnecting DB: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Once set it stays set, because nothing in this class resets it. Read loops poll it
        /// without blocking and return false at their next row.
        /// </summary>
        private readonly ManualResetEvent _abortEvent = new ManualResetEvent(false);
        public void Abort()
        {
            _abortEvent.Set();
        }

        /// <summary>
        /// Issues a plain BEGIN. If SQLite raises an error, for example because a transaction is
        /// already open, it is swallowed and reported as false.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    var strBeginCommand = new SQLiteCommand("BEGIN", _connection);
                    strBeginCommand.ExecuteNonQuery();
                    strBeginCommand.Dispose();
                }
                catch
                {
                    return false;
                }
                
            }
            return true;
        }

        /// <summary>
        /// END commits the open transaction. The count is reset only on success, so after a failed
        /// commit the count stays at or above the threshold and the next counted write tries again.
        /// </summary>
        public bool EndTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    var strEndCommand = new SQLiteCommand("END", _connection);
                    strEndCommand.ExecuteNonQuery();
                    strEndCommand.Dispose();
                    ResetQueryCounts();
                }
                catch
                {
                    return false;
                }
                
            }   
            return true;
        }

        /// <summary>
        /// Does nothing when there are no counted writes. DisconnectDB passes false so that no
        /// transaction is left open before the connection closes.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            lock (LockObj)
            {
                if (GetQueryCounts() > 0)
                {
                    EndTransaction();
                    if (bStartNew)
                    {
                        BeginTransaction();
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 while no writer exists.
        /// </summary>
        private int GetQueryCounts()
        {
            int count = 0;
            if (_filesManager != null)
            {
                count += _filesManager.QueryCount;
            }

            return count;
        }

        private void ResetQueryCounts()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                {
                    _filesManager.ResetCount();
                }
            }
        }
        
        /// <summary>
        /// Creates writers lazily if needed and deletes by hashed key under the lock. Outside the
        /// lock, it commits and restarts the transaction once the count reaches the limit; a failed
        /// delete never triggers a commit.
        /// </summary>
        public bool DeleteFile(string path)
        {
            bool result;
            lock (LockObj)
            {
                if (_filesManager == null)
                {
                    _filesManager = new PendingFilesManager(_connection);
                }
                result =  _filesManager.DeleteFile(path);
            }

            if (result)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }

            return result;
        }

        /// <summary>
        /// Same batching as the key-based delete, but removes rows by Path pattern. With
        /// bIsDirectory true, every path beginning with path is removed in one statement, and that
        /// statement counts as one write.
        /// </summary>
        public bool DeleteFile(string path, bool bIsDirectory=false)
        {
            bool result;
            lock (LockObj)
            {
                if (_filesManager == null)
                {
                    _filesManager = new PendingFilesManager(_connection);
                }

                result = _filesManager.DeleteFile(path , bIsDirectory);
            }

            if (result)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }
            return result;
        }

        /// <summary>
        /// The key is the hash of the invariant-lower-cased path, while the stored Path keeps its
        /// original case, so searches and reads return paths as given. Deletes share the count; for
        /// example, 4999 inserts followed by one delete reach 5000 and commit.
        /// </summary>
        public bool InsertFile(string path, PendingReason reason)
        {
            bool result;
            lock (LockObj)
            {
                if (_filesManager == null)
                {
                    _filesManager = new PendingFilesManager(_connection);
                }
                var key = Platform.ComputeHash(path.ToLowerInvariant());
                result = _filesManager.InsertFile(key, path, reason);
            }

            if (result)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the largest fileID, optionally limited to paths containing query as a substring.
        /// MaxHash stays 0 when no row matches, because max() then yields NULL.
        /// </summary>
        public bool GetMaxHash(string query, out long MaxHash)
        {
            lock (LockObj)
            {
                MaxHash = 0;

                // Wildcards are stripped rather than translated, so "*.txt" searches for ".txt"
                // anywhere in the path.
                query = query.Replace("*", "").Replace("?", "");

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;

                try
                {
                    if (string.IsNullOrEmpty(query))
                    {
                        command = new SQLiteCommand(
                            $"SELECT max(fileID) as LastHash FROM Files", _connection);
                    }
                    else
                    {
                        command = new SQLiteCommand(
                            "SELECT max(fileID) as LastHash FROM Files WHERE Path like @query", _connection);
                        command.Parameters.AddWithValue("@query", "%" + query + "%");
                    }
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(reader.GetOrdinal("LastHash")))
                        {
                            MaxHash = reader.GetInt64(reader.GetOrdinal("LastHash"));
                        }
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading Files");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Pages through Files in ascending fileID order; passing the returned lastMark as marker
        /// fetches the next page of at most limit rows. skippedMode selects rows with Reason 4 and
        /// other modes select the rest. A non-empty query, with * and ? removed, restricts results
        /// to paths containing it.
        /// </summary>
        public bool SearchPendingEntries(string query, ViewMode viewMode, out List<PendingViewItem> result, out long lastMark, int limit = 1000,
        long marker = 0)
        {
            lock (LockObj)
            {
                
                query = query.Replace("*", "").Replace("?", "");
                result = new List<PendingViewItem>();
                // Stays long.MinValue when the page is empty.
                lastMark = long.MinValue;
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;
                // 0 means start from the beginning. It is mapped to long.MinValue so that negative
                // keys, from hashes of 2^63 and above, are included.
                if (marker == 0) marker = long.MinValue;

                // No key can exceed long.MaxValue, so an empty result is returned without running
                // a query.
                if (marker == long.MaxValue)
                {
                    lastMark = long.MinValue;
                    return true;
                }
                try
                {
                    if (string.IsNullOrEmpty(query))
                    {
                        if (viewMode == ViewMode.skippedMode)
                        {
                            command = new SQLiteCommand(
                           $"SELECT fileID, Path,Reason  FROM Files where fileID > {marker} AND Reason = 4 ORDER BY fileID ASC LIMIT {limit}",
                           _connection);
                        }
                        else
                        {
                            command = new SQLiteCommand(
                           $"SELECT fileID, Path,Reason  FROM Files where fileID > {marker} AND Reason != 4 ORDER BY fileID ASC LIMIT {limit}",
                           _connection);
                        }

                    }
                    else
                    {
                        if (viewMode == ViewMode.skippedMode)
                        {
                            command = new SQLiteCommand(
                                $"SELECT fileID, Path,Reason  FROM Files WHERE Path like @query and fileID > {marker} AND Reason = 4 ORDER BY fileID ASC LIMIT {limit}",
                                _connection);
                        }
                        else
                        {
                            command = new SQLiteCommand(
                                $"SELECT fileID, Path,Reason  FROM Files WHERE Path like @query and fileID > {marker} AND Reason != 4 ORDER BY fileID ASC LIMIT {limit}",
                                _connection);
                        }
                        command.Parameters.AddWithValue("@query", "%" + query + "%");
                    }
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            // Abort check per row; a page interrupted this way returns false, with
                            // the rows read so far already in result.
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            var path = reader.GetString(reader.GetOrdinal("Path"));
                            var pendingReason = (PendingReason)(reader.GetInt32(reader.GetOrdinal("Reason")));
                            try
                            {
                                // Tracks the largest key seen. Rows arrive in ascending order, so
                                // this ends as the last row's key; for example, keys 10, 42 and 97
                                // give lastMark 97.
                                long readMark = reader.GetInt64(reader.GetOrdinal("fileID"));
                                if (readMark > lastMark)
                                {
                                    lastMark = readMark;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            result.Add(new PendingViewItem(path, pendingReason));
                           
                        }
                        catch (Exception e)
                        {
                            // A row that fails to read is logged and skipped, and the rest of the
                            // page is still read.
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return true;
        }

        #endregion DB Handling

        #region Search methods

        /// <summary>
        /// Looks up the row keyed by the hash of the invariant-lower-cased path, the same key
        /// InsertFile builds; the numeric key is interpolated into the SQL. Returns false both when
        /// the file is not pending and when the connection or query fails.
        /// </summary>
        public bool IsFilePending(string path)
        {
            lock (LockObj)
            {
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;

                try
                {
                    command = new SQLiteCommand(
                        $"SELECT * FROM Files WHERE fileID = {(long)Platform.ComputeHash(path.ToLowerInvariant())}",
                        _connection);
                    reader = command.ExecuteReader();
                    // Any row means the file is pending. Returning from inside the loop still runs
                    // the finally block that disposes the reader and command.
                    while (reader.Read())
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects every stored path that begins with PathHelper.AddBS(path), using LIKE with a
        /// trailing %; the list is empty when nothing matches. On Abort it returns false with the
        /// paths read so far.
        /// </summary>
        public bool GetDirectoryReferences(string path, out List<string> paths)
        {
            lock (LockObj)
            {
                paths = new List<string>();
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;
                try
                {
                    command = new SQLiteCommand(
                        "SELECT Path FROM Files WHERE Path like @path",
                        _connection);
                    command.Parameters.AddWithValue("@path", PathHelper.AddBS(path) + "%");
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            paths.Add(reader.GetString(reader.GetOrdinal("Path")));
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return true;
        }

        #endregion  Search methods

        #region Read FileInfos

        /// <summary>
        /// Signature of a read notification: the path, its running index among non-empty rows, and
        /// its reason.
        /// </summary>
        public delegate void ReadDelegate(string path, int index , PendingReason reason );
   
        public event ReadDelegate ReadEvent;
        public event ReadLongPathDelegate ReadLongPathEvent;

        public delegate void ReadLongPathDelegate(string longPath);
       
        /// <summary>
        /// Streams the path of every row with Reason 4 to callback.OnReadLongPathEvent, skipping
        /// empty paths. A null callback still walks all the rows.
        /// </summary>
        public bool ReadLongPathFileInfo(BackupList callback)
        {
            lock (LockObj)
            {
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;
                try
                {
                    command = new SQLiteCommand(
                        $"SELECT Path, Reason FROM Files WHERE Reason = 4",
                        _connection);
                    reader = command.ExecuteReader();
                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }
                    int index = 0;
                    while (reader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            string longPath = reader.GetString(reader.GetOrdinal("Path"));
                            if (string.IsNullOrEmpty(longPath))
                            {
                                continue;
                            }
                            else
                            {
                                if (callback != null)
                                {
                                    callback.OnReadLongPathEvent(longPath);
                                }

                                index++;
                            }
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading long path");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Streams rows whose Reason is not 4 to callback.OnReadEvent with a zero-based index that
        /// counts only non-empty paths; for example, paths "a", "" and "b" are delivered as indexes
        /// 0 and 1. A limit of -1 reads every row, and any other value is appended as LIMIT. Both
        /// dictionaries are created empty here, and rows reach the caller only through the
        /// callback.
        /// </summary>
        public bool ReadFileInfo(int limit, out Dictionary<int, FileIndexInfo> dicIdxToPath, out Dictionary<string, BackupItem> dicPathToItem , BackupList callback)
        {
            lock (LockObj)
            {
                dicIdxToPath = new Dictionary<int, FileIndexInfo>();
                dicPathToItem = new Dictionary<string, BackupItem>();
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;
                try
                {
                    command = new SQLiteCommand(
                        limit == -1
                            ? "SELECT Path, Reason FROM Files WHERE Reason != 4"
                            : $"SELECT Path, Reason FROM Files WHERE Reason != 4 LIMIT {limit}",
                        _connection);
                    reader = command.ExecuteReader();
                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }
                    int index = 0;
                    while (reader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                // Stops on Abort and returns false, possibly after some rows have
                                // already been delivered.
                                return false;
                            }
                            string path = reader.GetString(reader.GetOrdinal("Path"));
                            // The stored integer is cast straight to PendingReason without
                            // checking it against the enum's defined values.
                            var pendingReason = (PendingReason)(reader.GetInt32(reader.GetOrdinal("Reason")));
                            if (string.IsNullOrEmpty(path))
                            {
                                continue;
                            }
                            else
                            {
                              if (callback!= null)
                                {
                                    callback.OnReadEvent(path, index, pendingReason);
                                }

                                index++;
                            }
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", e);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }
            return true;
        }

        #endregion Read FileInfos
    }

    /// <summary>
    /// Pairs a backup item with the reason it is pending.
    /// </summary>
    public class SkippedItems
    {
        public BackupItem Item;
        public PendingReason Reason;

        public SkippedItems()
        {
        }

        public SkippedItems(BackupItem item, PendingReason reason)
        {
            Item = item;
            Reason = reason;
        }
    }

    /// <summary>
    /// One row of a search page, as built by SearchPendingEntries: the stored path in its original
    /// case and its reason.
    /// </summary>
    public class PendingViewItem
    {
        public string Path;
        public PendingReason pendingReason;


        public PendingViewItem(string path, PendingReason reason)
        {
            Path = path;
            pendingReason = reason;
          
        }
    }
}
