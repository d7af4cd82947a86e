/*
 * Keeps restore progress in a SQLite database file. Five tables are created on a short-lived
 * connection, then one long-lived connection is opened and shared by five nested writer classes.
 * Each writer holds a single prepared INSERT OR REPLACE command whose parameter values are
 * refilled for every row. The expected call order is CreateDB, ConnectDB, InitWriters (which opens
 * a transaction), any number of insert calls, and then DisconnectDB. Each writer counts its
 * successful inserts; once the total across all writers reaches 250, the open transaction is
 * committed and a new one begins.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    public partial class CSDBManager
    {
        /// <summary>
        /// Guards _connection, the writer fields and the commands run on the shared connection.
        /// BeginTransaction and EndTransaction take it on their own, so the commit check in the
        /// insert methods runs between two separate lock scopes.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// Threshold for the summed count of successful inserts across all five writers, not per
        /// table. For example, 100 file rows plus 150 chunk rows add up to 250 and are committed
        /// together.
        /// </summary>
        private const int MAX_COUNT_INSERT = 250;

        /// <summary>
        /// Data Source for both the creation connection in CreateDB and the shared connection in
        /// ConnectDB; set once in the constructor.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Writers are created by InitWriters or, if still null, by the first matching insert call.
        /// Each writer binds to whatever _connection held at the moment it was built.
        /// </summary>
        private FileInfoManager _fileInfoManager;
        private DeltaInfoManager _deltaInfoManager;
        private FinishedItemsManager _finishedManager;
        private LastCSReadyItemsManager _csReadyManager;
        private ChunksManager _chunksManager;
        /// <summary>
        /// Shared connection opened by ConnectDB and closed by DisconnectDB; it stays null until
        /// ConnectDB runs.
        /// </summary>
        private SQLiteConnection _connection;

        /// <summary>
        /// Only stores the path; no file or connection is touched until CreateDB or ConnectDB is
        /// called.
        /// </summary>
        public CSDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }
        /// <summary>
        /// Finalizer commits any pending rows without opening a new transaction, then closes the
        /// connection. Any exception is caught and dropped, so nothing escapes the finalizer.
        /// </summary>
        ~CSDBManager()
        {
            try
            {
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }
                DisconnectDB();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Creates the database file and all five tables on its own connection, which is closed
        /// before returning. It therefore does not need ConnectDB first and leaves _connection
        /// untouched. Returns false for a null or empty path, or on any exception, which is logged.
        /// </summary>
        public bool CreateDB()
        {
            //lock for the path
            lock (_lockObj)
            {
                // Checked inside the lock; an empty path returns false without writing a log
                // entry.
                if (String.IsNullOrEmpty(_dbPath)) return false;
                bool bSuccess = false;
                System.Data.Common.DbConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder();
                connectionString.Add("Data Source", _dbPath);
                // Opening a SQLite connection to a file that does not exist creates the file, so
                // this is where the database file comes into being.
                using (SQLiteConnection connection = new SQLiteConnection(connectionString.ConnectionString))
                {
                    try
                    {
                        //Open (create) the connection
                        connection.Open();

                        // Marks that Open succeeded, so the catch path knows a close is still
                        // needed. On the success path the method returns before it reaches that
                        // close.
                        bSuccess = true;
                        // IF NOT EXISTS makes each statement a no-op on an existing table, so
                        // CreateDB can run on every start without touching stored rows. A failure
                        // stops at that table and goes to the catch.
                        using (SQLiteCommand command = new SQLiteCommand(connection))
                        {
                            //create tables
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS RestoreFileInfo (fileID INTEGER PRIMARY KEY,
                                                                                               RemotePath TEXT,
                                                                                               DownloadURL TEXT,
                                                                                               CSFileID INTEGER,
                                                                                               FileSizeFlat INTEGER,
                                                                                               FileSizeComp INTEGER,
                                                                                               FillSize INTEGER,
                                                                                               Attributes INTEGER,
                                                                                               ModificationDate INTEGER,
                                                                                               Flags INTEGER,
                                                                                               Finished INTEGER,
                                                                                               UseLongPath INTEGER,
                                                                                               IsRanged INTEGER);";
                            // The insert in FileInfoManager gives no column names, so its 13
                            // values must match these 13 columns in this exact order. Adding or
                            // reordering a column here means changing that statement too.
                            command.ExecuteNonQuery();

                            //delta file items
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS DeltaItems (BlockSourceID INTEGER PRIMARY KEY,
                                                                                          BlockItemID INTEGER,
                                                                                          HasBlock INTEGER,
                                                                                          IsLinkedRestored INTEGER,
                                                                                          IsAnyItemFinished INTEGER);";
                            // DeltaItems has 5 columns in the order DeltaInfoManager's VALUES list
                            // expects; BlockSourceID is the key that is replaced on a repeated
                            // insert.
                            command.ExecuteNonQuery();

                            //chunks
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS ChunkItems (OffsetID INTEGER PRIMARY KEY,
                                                                                          FileID INTEGER,
                                                                                          RangeStart INTEGER,
                                                                                          RangeEnd INTEGER,
                                                                                          DownloadURL TEXT,
                                                                                          Finished INTEGER);";
                            // ChunkItems is keyed by OffsetID alone, so two chunks with the same
                            // offset id replace each other even when their FileID differs. Its 6
                            // columns match the positional insert in ChunksManager.
                            command.ExecuteNonQuery();

                            //finished items
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS FinishedItems (FileId INTEGER PRIMARY KEY,
                                                                                             Path TEXT,
                                                                                             IsSuccess INTEGER,
                                                                                             FailErr INTEGER);";
                            // FinishedItems has 4 columns matched positionally by
                            // FinishedItemsManager and is keyed by FileId.
                            command.ExecuteNonQuery();

                            //last ready item
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS LastReadyItems (FileID INTEGER PRIMARY KEY,
                                                                                              Confirmed INTEGER);";
                            // LastReadyItems holds one row per FileID; the Confirmed flag is
                            // overwritten by later inserts of the same id.
                            command.ExecuteNonQuery();
                        }

                        //close the connection
                        connection.Close();
                        // Reached only when every CREATE statement ran without throwing.
                        return true;
                    }
                    catch (System.Exception e)
                    {
                        // The path and the exception message are logged as two separate lines. The
                        // connection is then closed only if bSuccess shows it was opened before
                        // the failure.
                        CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    }
                    if (bSuccess) connection.Close();
                }
            }
            return false;
        }
        /// <summary>
        /// Opens the shared connection that all writers use and returns false if opening throws.
        /// Tables are not created here, so CreateDB must already have run for the writers' inserts
        /// to succeed.
        /// </summary>
        public bool ConnectDB()
        {
            lock (_lockObj)
            {
                try
                {
                    SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                    _connection = new SQLiteConnection(connectionString.ConnectionString);
                    _connection.Open();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Builds all five writers on the current connection, so it must follow a successful
        /// ConnectDB. With a null connection the writer constructors prepare nothing, and every
        /// insert then fails with a caught null reference and returns false. It then zeroes the
        /// counts and opens the first transaction.
        /// </summary>
        public bool InitWriters()
        {
            lock (_lockObj)
            {
                _fileInfoManager = new FileInfoManager(_connection);
                _deltaInfoManager = new DeltaInfoManager(_connection);
                _finishedManager = new FinishedItemsManager(_connection);
                _csReadyManager = new LastCSReadyItemsManager(_connection);
                _chunksManager = new ChunksManager(_connection);

                ResetQueryCounts();
            }
            // The result reports only whether BEGIN succeeded; the writers are created either way.
            return BeginTransaction();
        }
        /// <summary>
        /// Commits pending rows first without starting a new transaction, then closes the
        /// connection. EndTransaction catches its own exceptions, so a false result here comes from
        /// closing rather than from the commit.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                // In SQLite, closing a connection with an open transaction rolls back its
                // uncommitted rows, so pending rows are committed before the close.
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }
                lock (_lockObj)
                {
                    if (_connection != null)
                    {
                        _connection.Close();
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts a SQLite transaction on the shared connection. SQLite does not allow nested
        /// transactions, so calling BEGIN while one is already open throws, and the method returns
        /// false.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (_lockObj)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("BEGIN", _connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// END is SQLite's synonym for COMMIT. Counts are zeroed only when the commit succeeds, so
        /// after a failed commit the pending total stays at or above the threshold.
        /// </summary>
        public bool EndTransaction()
        {
            lock (_lockObj)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("END", _connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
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
        /// Does nothing when no rows are pending, so repeated calls never produce empty commits.
        /// DisconnectDB and the finalizer pass false, which leaves the connection with no open
        /// transaction.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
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
        /// <summary>
        /// Sums each writer's count of rows written since the last reset; a writer that has not
        /// been created counts as zero. For example, file writer 200 plus chunk writer 49 plus 0
        /// for the rest gives 249, one below the threshold.
        /// </summary>
        private int GetQueryCounts()
        {
            int iCount = 0;
            if (_fileInfoManager != null)
            {
                iCount += _fileInfoManager.QueryCount;
            }
            if (_deltaInfoManager != null)
            {
                iCount += _deltaInfoManager.QueryCount;
            }
            if (_finishedManager != null)
            {
                iCount += _finishedManager.QueryCount;
            }
            if (_csReadyManager != null)
            {
                iCount += _csReadyManager.QueryCount;
            }
            if (_chunksManager != null)
            {
                iCount += _chunksManager.QueryCount;
            }
            return iCount;
        }
        /// <summary>
        /// Runs when the writers are set up in InitWriters and after each successful commit; a
        /// writer that is still null is skipped.
        /// </summary>
        private void ResetQueryCounts()
        {
            if (_fileInfoManager != null)
            {
                _fileInfoManager.ResetCount();
            }
            if (_deltaInfoManager != null)
            {
                _deltaInfoManager.ResetCount();
            }
            if (_finishedManager != null)
            {
                _finishedManager.ResetCount();
            }
            if (_csReadyManager != null)
            {
                _csReadyManager.ResetCount();
            }
            if (_chunksManager != null)
            {
                _chunksManager.ResetCount();
            }
        }
        /// <summary>
        /// Writes or overwrites one RestoreFileInfo row under the lock, creating the writer on
        /// first use. After a successful write, once the pending total across all writers reaches
        /// MAX_COUNT_INSERT, it commits and opens the next transaction. A failed write never
        /// triggers a commit.
        /// </summary>
        public bool InsertFileInfo(ulong key, RestoreFileInfoItem item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_fileInfoManager == null)
                {
                    _fileInfoManager = new FileInfoManager(_connection);
                }
                bSuccess = _fileInfoManager.InsertFileInfo(key, item);
            }
            // Example: the write that brings the total to 250 commits all 250 pending rows, the
            // counts drop to 0, and the next row goes into the new transaction.
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }
        /// <summary>
        /// Same flow as InsertFileInfo, targeting DeltaItems with key as BlockSourceID.
        /// </summary>
        public bool InsertDeltaInfo(ulong key, RestoreWorkers.DeltaItem item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_deltaInfoManager == null)
                {
                    _deltaInfoManager = new DeltaInfoManager(_connection);
                }
                bSuccess = _deltaInfoManager.InsertDeltaItem(key, item);
            }
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }
        /// <summary>
        /// Same flow as InsertFileInfo, targeting FinishedItems with key as FileId.
        /// </summary>
        public bool InsertFinishedItemInfo(ulong key, RestoreWorkers.FinishedItems item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_finishedManager == null)
                {
                    _finishedManager = new FinishedItemsManager(_connection);
                }
                bSuccess = _finishedManager.InsertFinishedItem(key, item);
            }
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }
        /// <summary>
        /// Records key in LastReadyItems with Confirmed 0, replacing any earlier row for that key.
        /// </summary>
        public bool InsertCSReadyItem(ulong key)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null)
                {
                    _csReadyManager = new LastCSReadyItemsManager(_connection);
                }
                bSuccess = _csReadyManager.InsertCSReadyItem(key, false);
            }
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }
        /// <summary>
        /// Stores one chunk with offsetID as the row key and fileID as a plain column. The
        /// pending-count check and commit follow the same flow as the other inserts.
        /// </summary>
        public bool InsertChunkItem(ulong fileID, ulong offsetID, RestoreChunkInfo info)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_chunksManager == null)
                {
                    _chunksManager = new ChunksManager(_connection);
                }
                bSuccess = _chunksManager.InserChunkItem(fileID, offsetID, info);
            }
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }
        /// <summary>
        /// Deletes nothing: it rewrites the key's LastReadyItems row with Confirmed 1, and INSERT
        /// OR REPLACE swaps out the earlier Confirmed 0 row. The writer created here passes
        /// readOnly false, the same as the default.
        /// </summary>
        public bool RemoveCSReadyItem(ulong key)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null)
                {
                    _csReadyManager = new LastCSReadyItemsManager(_connection, false);
                }
                bSuccess = _csReadyManager.InsertCSReadyItem(key, true);
            }
            if (bSuccess && GetQueryCounts() >= MAX_COUNT_INSERT)
            {
                ForceCommitTransactions(true);
            }
            return bSuccess;
        }

        /// <summary>
        /// Writer for RestoreFileInfo. Its command with 13 named parameters is prepared once and
        /// reused for every row by changing only the parameter values.
        /// </summary>
        private class FileInfoManager
        {
            readonly SQLiteConnection _connection;
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _remotePathParam;
            private SQLiteParameter _urlParam;
            private SQLiteParameter _csFileIdParam;
            private SQLiteParameter _sizeFlatParam;
            private SQLiteParameter _sizeCompParam;
            private SQLiteParameter _fillSizeParam;
            private SQLiteParameter _attParam;
            private SQLiteParameter _modDateParam;
            private SQLiteParameter _flagsParam;
            private SQLiteParameter _finishedParam;
            private SQLiteParameter _useLongPathParam;
            private SQLiteParameter _isRangedParam;

            /// <summary>
            /// Prepared once by InitInsert and disposed only by the finalizer; it stays null when
            /// there was no connection or readOnly was true.
            /// </summary>
            private SQLiteCommand _insertCommand;
            /// <summary>
            /// Counts successful executions since the last ResetCount; CSDBManager sums it with the
            /// other writers' counts to decide when to commit.
            /// </summary>
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            /// <summary>
            /// With a null connection, or with readOnly true, no command is prepared, so every
            /// later insert throws inside its try block and returns false.
            /// </summary>
            public FileInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
            }
            /// <summary>
            /// Finalizer disposes the prepared command; a failure is logged rather than thrown.
            /// </summary>
            ~FileInfoManager()
            {
                DeInitInsert();
            }
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null)
                    {
                        _insertCommand.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                }
            }
            /// <summary>
            /// Parameters bind by name, so the order they are added does not matter. The VALUES
            /// list itself must follow the table's column order, because the statement names no
            /// columns.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO RestoreFileInfo values(@fileID, @RemotePath, @DownloadURL, @CSFileID, @FileSizeFlat, @FileSizeComp, @FillSize, @Attributes, @ModificationDate, @Flags, @Finished, @UseLongPath, @IsRanged);", _connection);
                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@fileID";
                _insertCommand.Parameters.Add(_fileIdParam);
                _remotePathParam = _insertCommand.CreateParameter();
                _remotePathParam.ParameterName = "@RemotePath";
                _insertCommand.Parameters.Add(_remotePathParam);
                _urlParam = _insertCommand.CreateParameter();
                _urlParam.ParameterName = "@DownloadURL";
                _insertCommand.Parameters.Add(_urlParam);
                _csFileIdParam = _insertCommand.CreateParameter();
                _csFileIdParam.ParameterName = "@CSFileID";
                _insertCommand.Parameters.Add(_csFileIdParam);
                _sizeFlatParam = _insertCommand.CreateParameter();
                _sizeFlatParam.ParameterName = "@FileSizeFlat";
                _insertCommand.Parameters.Add(_sizeFlatParam);
                _sizeCompParam = _insertCommand.CreateParameter();
                _sizeCompParam.ParameterName = "@FileSizeComp";
                _insertCommand.Parameters.Add(_sizeCompParam);
                _fillSizeParam = _insertCommand.CreateParameter();
                _fillSizeParam.ParameterName = "@FillSize";
                _insertCommand.Parameters.Add(_fillSizeParam);
                _attParam = _insertCommand.CreateParameter();
                _attParam.ParameterName = "@Attributes";
                _insertCommand.Parameters.Add(_attParam);
                _modDateParam = _insertCommand.CreateParameter();
                _modDateParam.ParameterName = "@ModificationDate";
                _insertCommand.Parameters.Add(_modDateParam);
                _flagsParam = _insertCommand.CreateParameter();
                _flagsParam.ParameterName = "@Flags";
                _insertCommand.Parameters.Add(_flagsParam);
                _finishedParam = _insertCommand.CreateParameter();
                _finishedParam.ParameterName = "@Finished";
                _insertCommand.Parameters.Add(_finishedParam);
                _useLongPathParam = _insertCommand.CreateParameter();
                _useLongPathParam.ParameterName = "@UseLongPath";
                _insertCommand.Parameters.Add(_useLongPathParam);
                _isRangedParam = _insertCommand.CreateParameter();
                _isRangedParam.ParameterName = "@IsRanged";
                _insertCommand.Parameters.Add(_isRangedParam);
            }
            /// <summary>
            /// Fills every parameter from item and runs the statement; a row with an existing
            /// fileID is replaced in full. On any exception it logs, leaves the count unchanged and
            /// returns false.
            /// </summary>
            public bool InsertFileInfo(ulong key, RestoreFileInfoItem item)
            {
                try
                {
                    // A ulong-to-long cast is unchecked by default in C#, so keys above
                    // long.MaxValue are stored as negative numbers. For example,
                    // 18446744073709551615 is stored as -1, and casting back to ulong restores it.
                    _fileIdParam.Value = (long)key;
                    // Null strings are stored as empty text, so a null path and an empty path look
                    // the same once stored.
                    _remotePathParam.Value = item.FilePath ?? "";
                    _urlParam.Value = item.DownloadURL ?? "";
                    _csFileIdParam.Value = (long)item.CSFileID;
                    _sizeFlatParam.Value = (long)item.FileSizeFlat;
                    _sizeCompParam.Value = (long)item.FileSizeCompressed;
                    _fillSizeParam.Value = (long)item.FillSize;
                    _attParam.Value = item.FileAttributes;
                    // Stored as a Windows file-time tick count from DateTime.ToFileTime. A date
                    // earlier than that epoch throws ArgumentOutOfRangeException, which the catch
                    // turns into a false result.
                    _modDateParam.Value = item.ModDate.ToFileTime();
                    _flagsParam.Value = (long)item.Flags;
                    // Booleans are stored as the integers 1 and 0.
                    _finishedParam.Value = item.IsRestoreSuccess ? 1 : 0;
                    _useLongPathParam.Value = item.UseLongPathAsDest ? 1 : 0;
                    _isRangedParam.Value = item.IsRangedFile ? 1 : 0;
                    _insertCommand.ExecuteNonQuery();
                    // Incremented only after ExecuteNonQuery returns, so a failed row never counts
                    // toward the commit threshold.
                    _queryCount++;
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                }
                return false;
            }
        }
        /// <summary>
        /// Writer for DeltaItems keyed by BlockSourceID; it follows the same prepared-command and
        /// counting pattern as FileInfoManager, with 5 parameters.
        /// </summary>
        private class DeltaInfoManager
        {
            readonly SQLiteConnection _connection;
            private SQLiteParameter _blockSourceIdParam;
            private SQLiteParameter _blockItemIdParam;
            private SQLiteParameter _hasBlockParam;
            private SQLiteParameter _isLinkedRestoredParam;
            private SQLiteParameter _isAnyItemFinishedParam;

            private SQLiteCommand _insertCommand;
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            public DeltaInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
                _queryCount = 0;
            }
            ~DeltaInfoManager()
            {
                DeInitInsert();
            }
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null)
                    {
                        _insertCommand.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                }
            }
            private void InitInsert()
            {
                // Positional VALUES list; it must match the column order of DeltaItems as created
                // in CreateDB.
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO DeltaItems values(@BlockSourceID, @BlockItemID, @HasBlock, @IsLinkedRestored, @IsAnyItemFinished);", _connection);
                _blockSourceIdParam = _insertCommand.CreateParameter();
                _blockSourceIdParam.ParameterName = "@BlockSourceID";
                _insertCommand.Parameters.Add(_blockSourceIdParam);
                _blockItemIdParam = _insertCommand.CreateParameter();
                _blockItemIdParam.ParameterName = "@BlockItemID";
                _insertCommand.Parameters.Add(_blockItemIdParam);
                _hasBlockParam = _insertCommand.CreateParameter();
                _hasBlockParam.ParameterName = "@HasBlock";
                _insertCommand.Parameters.Add(_hasBlockParam);
                _isLinkedRestoredParam = _insertCommand.CreateParameter();
                _isLinkedRestoredParam.ParameterName = "@IsLinkedRestored";
                _insertCommand.Parameters.Add(_isLinkedRestoredParam);
                _isAnyItemFinishedParam = _insertCommand.CreateParameter();
                _isAnyItemFinishedParam.ParameterName = "@IsAnyItemFinished";
                _insertCommand.Parameters.Add(_isAnyItemFinishedParam);
            }
            public bool InsertDeltaItem(ulong key, RestoreWorkers.DeltaItem item)
            {
                try
                {
                    _blockSourceIdParam.Value = (long)key;
                    // BlockItemID does not come from item. It is computed from the key's decimal
                    // text through Platform.ComputeHash (key 42 passes "42") and cast to long.
                    _blockItemIdParam.Value = (long)Platform.ComputeHash(key.ToString());
                    // These three values are bound exactly as item holds them, without the
                    // explicit 1 or 0 conversion the other writers apply.
                    _hasBlockParam.Value = item.HasBlockItem;
                    _isLinkedRestoredParam.Value = item.bIsLinkedItemRestoredSuccessfully;
                    _isAnyItemFinishedParam.Value = item.IsAnyItemFinished;
                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                }
                return false;
            }
        }
        /// <summary>
        /// Writer for FinishedItems; it uses the same prepared-command pattern with 4 parameters,
        /// and a repeated key replaces the whole row.
        /// </summary>
        private class FinishedItemsManager
        {
            readonly SQLiteConnection _connection;
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _pathParam;
            private SQLiteParameter _isSuccessParam;
            private SQLiteParameter _failErrParam;

            private SQLiteCommand _insertCommand;
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            public FinishedItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
                _queryCount = 0;
            }
            ~FinishedItemsManager()
            {
                DeInitInsert();
            }
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null)
                    {
                        _insertCommand.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                }
            }
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO FinishedItems values(@FileId, @Path, @IsSuccess, @FailErr);", _connection);
                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@FileId";
                _insertCommand.Parameters.Add(_fileIdParam);
                _pathParam = _insertCommand.CreateParameter();
                _pathParam.ParameterName = "@Path";
                _insertCommand.Parameters.Add(_pathParam);
                _isSuccessParam = _insertCommand.CreateParameter();
                _isSuccessParam.ParameterName = "@IsSuccess";
                _insertCommand.Parameters.Add(_isSuccessParam);
                _failErrParam = _insertCommand.CreateParameter();
                _failErrParam.ParameterName = "@FailErr";
                _insertCommand.Parameters.Add(_failErrParam);
            }
            /// <summary>
            /// Records one finished item's path, success flag and error code. It returns false and
            /// logs on any exception, leaving the count unchanged.
            /// </summary>
            public bool InsertFinishedItem(ulong key, RestoreWorkers.FinishedItems item)
            {
                try
                {
                    _fileIdParam.Value = (long)key;
                    _pathParam.Value = item.ItemPath ?? "";
                    _isSuccessParam.Value = item.IsSuccess ? 1 : 0;
                    // The error code is widened to long before it is bound.
                    _failErrParam.Value = (long)item.ErrorCode;
                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into finishedItems table", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                }
                return false;
            }
        }
        /// <summary>
        /// Writer for LastReadyItems. The same key can be written twice, first through
        /// InsertCSReadyItem with Confirmed 0 and then through RemoveCSReadyItem with Confirmed 1.
        /// </summary>
        private class LastCSReadyItemsManager
        {
            readonly SQLiteConnection _connection;
            private SQLiteParameter _insertFileIdParam;
            private SQLiteParameter _insertConfirmedParam;

            private SQLiteCommand _insertCommand;
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            public LastCSReadyItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
                _queryCount = 0;
            }
            ~LastCSReadyItemsManager()
            {
                DeInit();
            }
            /// <summary>
            /// Disposes the prepared command when called from the finalizer, logging rather than
            /// throwing on failure.
            /// </summary>
            private void DeInit()
            {
                try
                {
                    if (_insertCommand != null)
                    {
                        _insertCommand.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                }
            }
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO LastReadyItems values(@FileId, @Confirmed);", _connection);
                _insertFileIdParam = _insertCommand.CreateParameter();
                _insertFileIdParam.ParameterName = "@FileId";
                _insertCommand.Parameters.Add(_insertFileIdParam);
                _insertConfirmedParam = _insertCommand.CreateParameter();
                _insertConfirmedParam.ParameterName = "@Confirmed";
                _insertCommand.Parameters.Add(_insertConfirmedParam);
            }
            /// <summary>
            /// Confirmed becomes 1 or 0. Because the statement is INSERT OR REPLACE, the last call
            /// for a key decides the stored value.
            /// </summary>
            public bool InsertCSReadyItem(ulong key, bool Confirmed)
            {
                try
                {
                    _insertFileIdParam.Value = (long)key;
                    _insertConfirmedParam.Value = Confirmed ? 1 : 0;
                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into LastReadyItems table", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                }
                return false;
            }
        }
        /// <summary>
        /// Writer for ChunkItems; it follows the same prepared-command and counting pattern, with 6
        /// parameters.
        /// </summary>
        private class ChunksManager
        {
            readonly SQLiteConnection _connection;
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _offsetIDParam;
            private SQLiteParameter _rangeStartParam;
            private SQLiteParameter _rangeEndParam;
            private SQLiteParameter _downloadURLParam;
            private SQLiteParameter _finishedParam;

            private SQLiteCommand _insertCommand;
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            public ChunksManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
                _queryCount = 0;
            }
            ~ChunksManager()
            {
                DeInitInsert();
            }
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null)
                    {
                        _insertCommand.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", e);
                }
            }
            private void InitInsert()
            {
                // The VALUES list starts with @OffsetID because OffsetID is the table's first
                // column and its primary key. The parameters below are added in a different order,
                // which works because they bind by name.
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO ChunkItems values(@OffsetID, @FileID, @RangeStart, @RangeEnd, @DownloadURL, @Finished);", _connection);
                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@FileID";
                _insertCommand.Parameters.Add(_fileIdParam);
                _offsetIDParam = _insertCommand.CreateParameter();
                _offsetIDParam.ParameterName = "@OffsetID";
                _insertCommand.Parameters.Add(_offsetIDParam);
                _rangeStartParam = _insertCommand.CreateParameter();
                _rangeStartParam.ParameterName = "@RangeStart";
                _insertCommand.Parameters.Add(_rangeStartParam);
                _rangeEndParam = _insertCommand.CreateParameter();
                _rangeEndParam.ParameterName = "@RangeEnd";
                _insertCommand.Parameters.Add(_rangeEndParam);
                _downloadURLParam = _insertCommand.CreateParameter();
                _downloadURLParam.ParameterName = "@DownloadURL";
                _insertCommand.Parameters.Add(_downloadURLParam);
                _finishedParam = _insertCommand.CreateParameter();
                _finishedParam.ParameterName = "@Finished";
                _insertCommand.Parameters.Add(_finishedParam);
            }
            /// <summary>
            /// Binds fileId, offsetID and the chunk's range, URL and finished flag, then runs the
            /// replace. The ulong values are cast to long the same way as the keys above, and a
            /// null URL is stored as empty text. It returns false and logs on any exception.
            /// </summary>
            public bool InserChunkItem(ulong fileId, ulong offsetID, RestoreChunkInfo item)
            {
                try
                {
                    _fileIdParam.Value = (long)fileId;
                    _offsetIDParam.Value = (long)offsetID;
                    _rangeStartParam.Value = (long)item.RangeStart;
                    _rangeEndParam.Value = (long)item.RangeEnd;
                    _downloadURLParam.Value = item.DownloadURL ?? "";
                    _finishedParam.Value = item.IsFinished ? 1 : 0;
                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ARCHIVE);
                }
                return false;
            }
        }
    }
}
