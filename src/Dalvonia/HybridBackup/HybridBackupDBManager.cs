/*
 * Keeps a SQLite table of backed-up files (id, path, insert date, size, flags) and lets callers
 * create the schema, connect, add and remove rows, and read a size total or the full list.
 * HybridDBManager owns one connection. Its nested FilesManager holds prepared insert and delete
 * commands on that connection and counts the writes they run. Writes are batched in explicit
 * transactions: CheckInitWriters opens one, and once twenty writes are pending a successful write
 * commits them and starts another. Calls are expected in the order CreateDB, ConnectDB,
 * CheckInitWriters, writes, and then DisconnectDB, which commits what is pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dalvonia.CommonTypes;


namespace Dalvonia.HybridBackup
{

    /// <summary>
    /// Wraps one SQLite database file given by path. The connection is opened by ConnectDB and
    /// reused by every later call until DisconnectDB.
    /// </summary>
    class HybridDBManager    
    {
        /// <summary>
        /// Static, so all managers and their FilesManager objects in the process serialize on this
        /// one monitor, even for different files. C# locks are re-entrant, so the nested calls
        /// between these methods do not deadlock.
        /// </summary>
        public static readonly object LockObj = new object();  // sync

        #region Private members
            /// <summary>
            /// a private class to encapsulate access to the files table in files db
            /// </summary>
            private class FilesManager
            {
                private static readonly object FileLock = new object();

                /// <summary>
                /// Shared with the owning manager; FilesManager never opens or closes it.
                /// </summary>
                private readonly SQLiteConnection _connection;

                /// <summary>
                /// The parameters are created once and only their Value changes per call, so each
                /// write reuses the same prepared command.
                /// </summary>
                private SQLiteParameter _fileIdParam;
                private SQLiteParameter _pathParam;
                private SQLiteParameter _insertDateParam;
                private SQLiteParameter _sizeParam;
                private SQLiteParameter _flagsParam;
                private SQLiteCommand _insertCommand;
                private SQLiteParameter _delfileidParam;
                private SQLiteCommand _deleteCommand;
                private SQLiteParameter _delfilepathParam;
                private SQLiteCommand _deletePathCommand;
                /// <summary>
                /// Counts successful writes since the last reset. The manager commits when it
                /// reaches twenty and resets it through EndTransaction.
                /// </summary>
                private int _queryCount;
                public int QueryCount
                {
                    get { return _queryCount; }
                }
                public void ResetCount()
                {
                    _queryCount=0;
                }

                /// <summary>
                /// With readOnly true or a null connection no commands are prepared. Later
                /// InsertFile or DeleteFile calls then fail on the missing command, log the error
                /// and return false.
                /// </summary>
                public FilesManager(SQLiteConnection connection, bool readOnly = false)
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
                /// Disposes the commands if the object is collected without DeInitWriters having
                /// been called.
                /// </summary>
                ~FilesManager()
                {
                    DeInitWriters();
                }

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
                private void InitInsert()
                {
                    lock (LockObj)
                    {
                        // INSERT OR REPLACE makes fileID an upsert key: inserting an existing id
                        // replaces the whole row, insert date included, instead of failing. Values
                        // are positional, so they must follow the column order fileID, Path,
                        // InsertDate, Size, Flags set by CreateDB.
                        _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @InsertDate, @Size, @Flags);", _connection);

                        _fileIdParam = _insertCommand.CreateParameter();
                        _fileIdParam.ParameterName = "@fileID";
                        _insertCommand.Parameters.Add(_fileIdParam);

                        _pathParam = _insertCommand.CreateParameter();
                        _pathParam.ParameterName = "@Path";
                        _insertCommand.Parameters.Add(_pathParam);

                        _insertDateParam = _insertCommand.CreateParameter();
                        _insertDateParam.ParameterName = "@InsertDate";
                        _insertCommand.Parameters.Add(_insertDateParam);

                        _sizeParam = _insertCommand.CreateParameter();
                        _sizeParam.ParameterName = "@Size";
                        _insertCommand.Parameters.Add(_sizeParam);

                        _flagsParam = _insertCommand.CreateParameter();
                        _flagsParam.ParameterName = "@Flags";
                        _insertCommand.Parameters.Add(_flagsParam);
                    }
                }
                /// <summary>
                /// Returns false instead of throwing. The manager's InsertFile uses that result to
                /// decide on a retry.
                /// </summary>
                public bool InsertFile(ulong key, string path, ulong size, int flags)
                {
                    lock (LockObj)
                    {
                        try
                        {
                            // The ulong is stored as a signed 64-bit integer: 2^63 becomes -2^63,
                            // and ReadFileInfo's cast back to UInt64 restores 2^63, so the round
                            // trip keeps every value.
                            _fileIdParam.Value = (long)key;
                            _pathParam.Value = path ?? "";
                            // Stored as a Windows file time (100-nanosecond ticks since 1601),
                            // which ReadFileInfo turns back into a DateTime with FromFileTimeUtc.
                            _insertDateParam.Value = DateTime.Now.ToFileTimeUtc();
                            _sizeParam.Value = (long)size;
                            _flagsParam.Value = flags;

                            _insertCommand.ExecuteNonQuery();
                            // Counted only after the command succeeded, so failed writes never
                            // push the batch toward a commit.
                            _queryCount++;
                            return true;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed inserting into files table", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                        }
                    }
                    return false;
                }

                private void InitDelete()
                {
                    lock (LockObj)
                    {
                        // Deletes by primary key. An unknown id changes no row but still counts as
                        // a successful write.
                        _deleteCommand = new SQLiteCommand("delete from files where fileID = @fileid;", _connection);

                        _delfileidParam = _deleteCommand.CreateParameter();
                        _delfileidParam.ParameterName = "@fileid";
                        _deleteCommand.Parameters.Add(_delfileidParam);

                        // The ESCAPE '!' clause pairs with EscapeLike, so %, _ and ! inside a
                        // stored path are matched literally.
                        _deletePathCommand = new SQLiteCommand("delete from files where Path LIKE @path ESCAPE '!';", _connection);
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
                public bool DeleteFile(ulong key)
                {
                    lock (LockObj)
                    {
                        try
                        {
                            _delfileidParam.Value = (long) key;

                            _deleteCommand.ExecuteNonQuery();
                            _queryCount++;
                            return true;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                        }
                    }
                    return false;
                }
                /// <summary>
                /// Prefixes LIKE wildcards and the escape character with '!': a_b%! becomes
                /// a!_b!%!!. The ! is doubled first so the marks added by the later replacements
                /// are not escaped again.
                /// </summary>
                private static string EscapeLike(string value)
                {
                    return value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
                }
                /// <summary>
                /// Removes rows by path rather than id. SQLite's LIKE ignores ASCII case by
                /// default, so this match does too.
                /// </summary>
                public bool DeleteFile(string path, bool isDirectory = false)
                {
                    lock (LockObj)
                    {
                        try
                        {
                            // Trailing separators are stripped before the directory pattern is
                            // built, so C:\data\ and C:\data give the same pattern.
                            string dir = (path ?? "").TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                            // For a directory the pattern is the escaped path, one separator and
                            // %: on Windows C:\data becomes C:\data\%. That matches C:\data\a.txt
                            // and deeper entries but not C:\data itself or C:\database. For a file
                            // there is no wildcard, so only that exact path matches; a null path
                            // becomes the empty string.
                            _delfilepathParam.Value = isDirectory ? EscapeLike(dir) + System.IO.Path.DirectorySeparatorChar + "%" : EscapeLike(path ?? "");

                            _deletePathCommand.ExecuteNonQuery();
                            _queryCount++;
                            return true;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// orders insert dates ascending
            /// </summary>
            private class DateComparer : IComparer<DateTime>
            {
                /// <summary>
                /// Gives the same order as DateTime's own comparison. Equal dates compare as 0,
                /// which is why ReadFileInfo shifts duplicate keys.
                /// </summary>
                public int Compare(DateTime x, DateTime y)
                {
                    if (x > y)
                    {
                        return 1;
                    }
                    if (x < y)
                    {
                        return -1;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Created by CheckInitWriters or lazily by a write method, and set back to null by
            /// DeInitWriters.
            /// </summary>
            private FilesManager _filesManager;
            private readonly string _dbPath; // db file to be used
            private SQLiteConnection _connection;
            /// <summary>
            /// Set only after Open succeeds and cleared by DisconnectDB. ConnectDB reuses the
            /// connection while it is set.
            /// </summary>
            private bool _bIsConnected;

        #endregion

        #region Public types

        /// <summary>
        /// One row of the Files table as returned by ReadFileInfo.
        /// </summary>
        public struct HybridFileInfo
        {
            public ulong FileID;
            public string Path;
            public ulong FileSize;
            public DateTime InsertDate;
            /// <summary>
            /// Written as an int and read back through a 64-bit cast, so a negative flag such as -1
            /// comes back as 0xFFFFFFFFFFFFFFFF.
            /// </summary>
            public ulong Flags;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only stores the path; nothing is opened until CreateDB or ConnectDB.
        /// </summary>
        public HybridDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        // DBManager object was created with a db file. CreateDB will create and initiate the file's schema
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
                // Opens its own short-lived connection, separate from _connection, and closes it
                // before returning.
                DbConnectionStringBuilder b = new SQLiteConnectionStringBuilder { { @"Data Source", _dbPath } };
                SQLiteConnection connection = new SQLiteConnection(b.ConnectionString);
                try
                {
                    connection.Open();
                    bOpened = true;
                    DbCommand command = new SQLiteCommand(connection);
                    
                    // IF NOT EXISTS makes the call harmless on a file that already has the table.
                    // fileID INTEGER PRIMARY KEY makes the id the rowid, so ids are unique.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY,
                                                                        Path TEXT,
                                                                        InsertDate INTEGER,
                                                                        Size INTEGER,
                                                                        Flags INTEGER
                                                                        );";
                    command.ExecuteNonQuery();

                    connection.Close();
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                }
                // Reached only on failure. The connection is closed only if Open had succeeded.
                if (bOpened)
                {
                    connection.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Calling it again is harmless: while a connection is marked open it is reused. Any
        /// failure to open is swallowed and reported as false, leaving _bIsConnected false.
        /// </summary>
        public bool ConnectDB()
        {
            lock (LockObj)
            {
                try
                {
                    if (_bIsConnected && _connection != null)
                    {
                        return true;
                    }

                    CoreStaticMembers.ologger.LogToFile("Creating new hybrid db connection");

                    SQLiteConnectionStringBuilder b = new SQLiteConnectionStringBuilder{{@"Data Source",_dbPath}};

                    _connection = new SQLiteConnection(b.ConnectionString);
                    _connection.Open();
                    _bIsConnected = true;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Builds the FilesManager on the current connection and opens a transaction, so ConnectDB
        /// must have succeeded first. If the writers already exist it returns true without starting
        /// another transaction.
        /// </summary>
        public bool CheckInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                {
                    return true;
                }

                _filesManager = new FilesManager(_connection);
                ResetQueryCounts();
            }
            // Runs outside the lock, so the result reflects only whether BEGIN succeeded.
            return BeginTransaction();
        }
        
        /// <summary>
        /// Disposes the prepared commands but neither commits nor closes the connection. Callers
        /// commit first when writes are pending.
        /// </summary>
        public bool DeInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager == null)
                {
                    return true;
                }//already deleted

                _filesManager.DeInitWriters();
                _filesManager = null;
            }
            return true;
        }

        /// <summary>
        /// Commits pending writes without opening a new transaction, then closes the connection and
        /// drops the writers. The next use must call ConnectDB again.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }
                lock (LockObj)
                {
                    if (_connection != null)
                    {
                        _connection.Close();
                    }
                    DeInitWriters();
                    _filesManager = null;
                    _bIsConnected = false;  
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// BEGIN starts a SQLite transaction. If another transaction is already open it fails and
        /// the method returns false.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    SQLiteCommand command = new SQLiteCommand("BEGIN", _connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// END is SQLite's synonym for COMMIT. The write count resets only on success, so after a
        /// failed commit the count stays and the next write tries again.
        /// </summary>
        public bool EndTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    SQLiteCommand command = new SQLiteCommand("END", _connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
                    ResetQueryCounts();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Does nothing when no writes are pending. With bStartNew false, used before disconnecting
        /// or retrying, later statements autocommit one by one until BeginTransaction is called.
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
        /// Sums the write counters of the current writers; with no writers it is zero.
        /// </summary>
        private int GetQueryCounts()
        {
            int total = 0;
            if(_filesManager != null)
            {
                total += _filesManager.QueryCount;
            }
            return total;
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

        // Delete a file from the files table
        public bool DeleteFile(ulong key)
        {
            bool ret;
            lock (LockObj)
            {
                // Unlike CheckInitWriters, this lazy creation opens no transaction, so the write
                // autocommits until one is begun.
                if (_filesManager == null) { _filesManager = new FilesManager(_connection); }
                ret = _filesManager.DeleteFile(key);
            }

            // Commit files transaction if needed
            if (GetQueryCounts() >= 20 && ret)
            {
                // Reached when the twentieth pending write succeeds: the batch is committed, the
                // counter returns to zero and a new transaction begins.
                ForceCommitTransactions();
            }
            return ret;
        }
        // Delete a file from the files table
        public bool DeleteFile(string path, bool bIsDirectory = false)
        {
            bool ret;
            lock (LockObj)
            {
                if (_filesManager == null) { _filesManager = new FilesManager(_connection); }
                // With bIsDirectory true, every row under the folder is removed in one statement,
                // yet it counts as a single write toward the batch of twenty.
                ret = _filesManager.DeleteFile(path, bIsDirectory);
            }

            // Commit files transaction if needed
            if (GetQueryCounts() >= 20 && ret)
            {
                ForceCommitTransactions();
            }
            return ret;
        }

        // Insert a file into the files table
        public bool InsertFile(ulong key, string path, ulong size, int flags)
        {
            bool ret;
            lock (LockObj)
            {
                if (_filesManager == null) { _filesManager = new FilesManager(_connection); }
                    // Allows up to five attempts in total. After each failure the pending batch is
                    // committed, the writers are rebuilt on the same connection with a fresh
                    // transaction, and the thread sleeps one second while still holding LockObj,
                    // so other callers wait. The sleep also follows the fifth failure.
                    int tryCount = 0;
                    do
                    {
                        ret = _filesManager.InsertFile(key, path, size, flags);

                        if (ret == false)
                        {
                            ForceCommitTransactions(false);
                            DeInitWriters();
                            CheckInitWriters();
                            tryCount++;
                            Thread.Sleep(1000);
                        }
                    } while (ret == false && tryCount < 5);
            }

            // Commit files transaction if needed
            if (GetQueryCounts() >= 20 && ret)
            {
                ForceCommitTransactions();
            }
            return ret;
        }

        public bool GetTotalSize(out ulong totalSize)
        {
            lock (LockObj)
            {
                totalSize = 0;

                // Connects on demand, so this works without a prior ConnectDB.
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                // Commits pending writes and starts a new transaction before reading.
                ForceCommitTransactions();

                SQLiteCommand cmd = null;
                SQLiteDataReader reader = null;

                try
                {
                    cmd = new SQLiteCommand("SELECT sum(Size) as totalSize FROM Files", _connection);
                    reader = cmd.ExecuteReader();
                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing totalSize query");
                        return false;
                    }
                    if (reader.Read())
                    {
                        try
                        {
                            // SUM over an empty table yields NULL, so GetInt64 throws here. The
                            // error is logged, totalSize stays 0 and the method still returns
                            // true.
                            totalSize = (ulong)reader.GetInt64(reader.GetOrdinal("totalSize"));
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                            CoreStaticMembers.ologger.LogException("Exception message: ", e);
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

                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns every row keyed by insert date, oldest first, plus the sum of their sizes.
        /// Unlike GetTotalSize, it does not commit pending writes first.
        /// </summary>
        public bool ReadFileInfo(out SortedDictionary<DateTime, HybridFileInfo> filesList, out ulong totalFilesSize)
        {
            lock (LockObj)
            {
                filesList = new SortedDictionary<DateTime, HybridFileInfo>(new DateComparer());
                totalFilesSize = 0;

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand cmd = null;
                SQLiteDataReader reader = null;

                try
                {
                    cmd = new SQLiteCommand("SELECT * FROM Files ORDER BY InsertDate ASC;", _connection);
                    reader = cmd.ExecuteReader();

                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }
                    while (reader.Read())
                    {
                        HybridFileInfo fileInfo = new HybridFileInfo();
                        // A row whose columns can't be read throws before the size is added, so it
                        // is left out of both the total and the dictionary.
                        try
                        {
                            fileInfo.FileID = (UInt64)reader.GetInt64(reader.GetOrdinal("fileID"));
                            fileInfo.Path = reader.GetString(reader.GetOrdinal("Path"));
                            fileInfo.InsertDate = DateTime.FromFileTimeUtc(reader.GetInt64(reader.GetOrdinal("InsertDate")));
                            fileInfo.FileSize = (UInt64)reader.GetInt64(reader.GetOrdinal("Size"));
                            fileInfo.Flags = (UInt64)reader.GetInt64(reader.GetOrdinal("Flags"));
                            totalFilesSize += fileInfo.FileSize;

                            DateTime key = fileInfo.InsertDate;
                            // Rows with the same insert date would collide as keys, so each later
                            // one moves forward one tick: three rows at T become T, T plus 1 tick
                            // and T plus 2 ticks.
                            while (filesList.ContainsKey(key)) { key = key.AddTicks(1); }
                            filesList[key] = fileInfo;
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

                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
            }
            return true;
        }


        #endregion


    }
}
