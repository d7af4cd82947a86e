/*
 * Records backed-up files in a SQLite snapshot table keyed by a hash of each path, and mirrors it
 * in memory: m_dicCachedDBRecords holds the date, size and flags per key, and
 * m_dicBackedUpSnapshotPrev holds the keys loaded from the table. The constructor opens one
 * long-lived connection and creates or upgrades the table. DeserializeFrom then fills both
 * collections on a BackgroundWorker, and WaitTillProcessingFinish or StopProcessing block on a
 * completion event. Backup decisions are answered from the cache. Adds, renames and deletions
 * write the table first and then update the collections, each under a lock on the collection
 * object itself, while shell overlay and notify handlers get status updates along the way.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using LanreNor;
using System.Data.SQLite;
using System.Globalization;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using System.Threading;

namespace Dalvonia.Versioning
{
    /// <summary>
    /// SQLite-backed VersioningManager. The cache, the snapshot key set, DicManuallyWatchedFiles,
    /// DicSpecialRulesExetinsions and the created/modified counters are inherited and used here
    /// without being declared. Most instance methods use the m_dbConn connection opened by the
    /// constructor.
    /// </summary>
    public class DBVersioningManager : VersioningManager
    {
        #region --------------- Fields --------------
        #region Private/Protected Fields
        /// <summary>
        /// Replaced by a new worker on each SerializeInto or DeserializeFrom call, so only the
        /// latest run is referenced.
        /// </summary>
        private BackgroundWorker BackgroundSerializeDeserialize = null;
        /// <summary>
        /// StopProcessing sets this, and both branches of SerializeDeserialize poll it with
        /// WaitOne(0) after each row. Nothing in this class resets it.
        /// </summary>
        private ManualResetEvent m_evtStopRequested = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset event that both the end of DoWork and the RunWorkerCompleted handler set.
        /// StopProcessing and WaitTillProcessingFinish block on it; nothing here resets it.
        /// </summary>
        private ManualResetEvent m_evtProcessingCompleted = new ManualResetEvent(false);       // Event to signal completern of processing

        /// <summary>
        /// Static so the static RemoveDisasterFiles can name the table too. Its columns are hash,
        /// moddate, size, ItemPath, flags and backupdate, in that order. The positional reads in
        /// PagedGet, GetBlockLevelFiles and GetBackedUpDirectoryChildren, and the positional
        /// inserts, depend on that order.
        /// </summary>
        static string s_sSnapshotTableName = "BackupSnapshot";
        /// <summary>
        /// Table that holds the compression engine version number.
        /// CreateCompressionEngineVersionTable keeps it at a single row.
        /// </summary>
        readonly string CompressionEngineTableName = "CompressionEngineVersion";
        #endregion

        #region Public Fields
        /// <summary>
        /// Result of creating or checking the snapshot table in the constructor. It is also false
        /// when opening the connection threw a SQLiteException.
        /// </summary>
        public bool m_bIsOK = false;
        #endregion

        /// <summary>
        /// Opened once by the constructor and kept open. vTerminateDBVersioningManager or the
        /// finalizer closes it.
        /// </summary>
        private SQLiteConnection m_dbConn = null;
        #endregion

        /// <summary>
        /// Raised from the deserialize loop with the current cache count, at most about once per
        /// second.
        /// </summary>
        public override event LoadCounterDelegate LoadCounterEvent;

        #region ------------- Public Methods --------------
        #region Constructor Destructor
        /// <summary>
        /// Opens its own connection to DBFile and deletes snapshot rows whose moddate lies between
        /// dateStart and dateEnd, both ends included. moddate is written as DateTime.ToFileTimeUtc
        /// ticks, so the bounds must be in those units. Only a SQLiteException is caught, and it
        /// skips QuickFixDisaster.
        /// </summary>
        public static void RemoveDisasterFiles(string DBFile, long dateStart, long dateEnd)
        {
            // Builds a connection string whose only key is the data source file.
            SQLiteConnectionStringBuilder ConnectionString = new SQLiteConnectionStringBuilder();
            ConnectionString.Add("Data Source", DBFile);

            try
            {
                SQLiteConnection _m_dbConn = new SQLiteConnection(ConnectionString.ConnectionString);
                _m_dbConn.Open();

                //Delete Disaster files
                SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} where moddate >= {1} AND moddate <= {2};", s_sSnapshotTableName, dateStart, dateEnd), _m_dbConn);
                // The two bounds are placed directly into the SQL text as numbers, not as
                // parameters.
                command.ExecuteNonQuery();

                // Reached only when the DELETE did not throw, because a SQLiteException jumps
                // straight to the catch.
                Settings.GetInstance().QuickFixDisaster();
            }
            catch (SQLiteException _sqle)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }

        }
        /// <summary>
        /// Opens m_dbConn on DBFile. When DBCreated is false, it creates the snapshot table and
        /// resets the compression engine version table. When true, it only makes sure the existing
        /// table has the backupdate column. Either outcome lands in m_bIsOK.
        /// </summary>
        public DBVersioningManager(string DBFile, bool DBCreated)
        {


            if (!File.Exists(DBFile))
            {
                this.bIsDBFileExists = true;
            }

            SQLiteConnectionStringBuilder ConnectionString = new SQLiteConnectionStringBuilder();
            ConnectionString.Add("Data Source", DBFile);

            try
            {
                this.m_dbConn = new SQLiteConnection(ConnectionString.ConnectionString);
                // The connection stays open for the object's lifetime and is shared by the
                // instance methods below.
                this.m_dbConn.Open();

                if (!DBCreated)
                {
                    // CreateSnapshotsTable uses CREATE TABLE IF NOT EXISTS, so an existing table
                    // is kept. The version table is still rewritten.
                    this.m_bIsOK = CreateSnapshotsTable(s_sSnapshotTableName);
                }
                else
                {
                    // CheckTable adds the backupdate column to an existing table that lacks it,
                    // giving old rows the default '0'.
                    this.m_bIsOK = CheckTable(s_sSnapshotTableName);
                }
            }
            catch (SQLiteException _sqle)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                this.m_bIsOK = false;
            }
        }

        /// <summary>
        /// Finalizer that clears both collections under their own locks and closes the connection
        /// when one was opened. Every exception is caught and logged so none escapes the finalizer
        /// thread.
        /// </summary>
        ~DBVersioningManager()
        {
            try
            {
                lock (this.m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Clear();
                }

                lock (this.m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }

                if (m_dbConn != null)
                {
                    m_dbConn.Close();
                }
            }
            catch (SQLiteException _sqle)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + _e.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }
        }
        /// <summary>
        /// Explicit shutdown that does the same clearing as the finalizer, then closes m_dbConn.
        /// Only a SQLiteException is caught, and methods that use m_dbConn afterwards fail on the
        /// closed connection.
        /// </summary>
        public override void vTerminateDBVersioningManager()
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- Terminating theDBVersioningManager", JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            try
            {
                lock (this.m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Clear();
                }
                lock (this.m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }
                m_dbConn.Close();
            }
            catch (SQLiteException sqlite)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~vTerminateDBVersioningManager Exception ::: " + sqlite.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }
        }
        /// <summary>
        /// Restarts the manual-watch interval of a path that is already watched by stamping it with
        /// the current time. bBackupManuallyWatchedFile measures its interval from this stamp. Keys
        /// are lower-cased full paths, unwatched paths are not added, and exceptions are swallowed.
        /// </summary>
        public override void ForceUpdateManualWatchEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || this.DicManuallyWatchedFiles == null)
            {
                return;
            }

            try
            {
                if (this.DicManuallyWatchedFiles.ContainsKey(filePath.ToLower()))
                {
                    this.DicManuallyWatchedFiles[filePath.ToLower()] = DateTime.Now;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region --------------- Operations -----------------
        /// <summary>
        /// Records a backup of one path. If its hash is already cached, the cached entry and the
        /// table row are updated. Otherwise a new entry is cached and the row is inserted or
        /// replaced. The cache changes before the SQL runs, so it keeps the new values even when
        /// the write fails and the method returns false.
        /// </summary>
        public override bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, ulong fileFlags)
        {
            CoreStaticMembers.ologger.LogToFile("Adding item to DB: "+sFullItemPath);
            bool	bRet = false;
		    // The same ComputeHashEx call is used for every lookup in this class, so callers must
		    // pass the path in the same form each time to hit the same key.
		    ulong ulKey = Platform.ComputeHashEx( sFullItemPath );
		    // This instance is discarded, because TryGetValue always assigns its out argument.
		    VersioningInfo _mapVi = new VersioningInfo();
		
            if( m_dicCachedDBRecords.TryGetValue( ulKey, out _mapVi ) )
            {
                // Update path only: when bit 2 is set in fileFlags, bit 17179869184 is added. For
                // example, flags 2 become 17179869186. The insert path below does not do this.
                // DeleteCorruptPSTFiles selects .pst rows that lack this bit.
                if ((fileFlags & 2UL) == 2UL)
                {
                    fileFlags |= 17179869184UL;
                }
                
                // VersioningInfo is a reference type, since it is compared with and assigned null
                // elsewhere. These writes therefore change the cached object itself, and the
                // indexed store below puts the same object back under the lock.
                _mapVi.m_ModDate = ModDate;
                _mapVi.m_llSize = ulItemSize;
                _mapVi.m_flags = fileFlags;

                lock (this.m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords[ulKey] = _mapVi;
                }
                
                try
                {
                    // Updates the row by hash and leaves ItemPath as it is. backupdate is set to
                    // the current time in FileTimeUtc ticks.
                    SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE {0} SET moddate = @moddate, size = @size, flags = @flags, backupdate = @backupdate where hash = @hash", s_sSnapshotTableName), m_dbConn);
                    command.Parameters.AddWithValue("@hash", ulKey.ToString());
                    command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                    command.Parameters.AddWithValue("@size", ulItemSize);
                    command.Parameters.AddWithValue("@backupdate", DateTime.Now.ToFileTimeUtc());
                    // Flags are sent as a signed 64-bit value. The readers cast GetInt64 back to
                    // ulong, so flags above long.MaxValue still come back with the same bits.
                    command.Parameters.AddWithValue("@flags", (long)fileFlags);
                    command.ExecuteNonQuery();

                    // Overlay updates are optional. Their exceptions are swallowed, so they never
                    // change bRet.
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            // The overlay chooses cold storage or backed up from the flags now
                            // stored in the cache.
                            Dalvonia.BackupManager.FileFlags fileflags = new Dalvonia.BackupManager.FileFlags(_mapVi.m_flags);
                            if (fileflags.IsColdStorage)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            }
                            else
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            }

                            if (CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                // Notifies the shell handler with the item's parent folder. For a
                                // root path GetParent returns null, and the resulting exception is
                                // swallowed by the empty catch.
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(sFullItemPath).FullName, false);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Reached whenever the UPDATE did not throw, even if it matched no row.
                    bRet = true;
                }
                catch (SQLiteException _sqle)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    bRet = false;
                }
                finally
                {
                    // Runs whether or not the write succeeded. It only refreshes the timestamp of
                    // paths that are already manually watched, using the lower-cased path as key.
                    if (this.DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                    {
                        this.DicManuallyWatchedFiles[sFullItemPath.ToLower()] = DateTime.Now;
                    }
                }
            }
            else
            {
                // No cached entry yet: a fresh object is created and cached before the row is
                // written.
                _mapVi = new VersioningInfo();
                _mapVi.m_ModDate = ModDate;
                _mapVi.m_llSize = ulItemSize;
                _mapVi.m_flags = fileFlags;

                lock (this.m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords[ulKey] = _mapVi;
                }

                try
                {
                    // The VALUES list is positional and must follow the column order hash,
                    // moddate, size, ItemPath, flags, backupdate. OR REPLACE overwrites a row with
                    // the same hash that existed in the table but not in the cache.
                    SQLiteCommand command = new SQLiteCommand(string.Format("insert or replace into {0} values(@hash,@moddate,@size ,@ItemPath, @flags, @backupdate)", s_sSnapshotTableName), m_dbConn);
                    command.Parameters.AddWithValue("@hash", ulKey.ToString());
                    command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                    command.Parameters.AddWithValue("@backupdate", DateTime.Now.ToFileTimeUtc());
                    command.Parameters.AddWithValue("@size", ulItemSize);
                    command.Parameters.AddWithValue("@ItemPath", sFullItemPath);
                    command.Parameters.AddWithValue("@flags", fileFlags);
                    command.ExecuteNonQuery();


                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            // Here the overlay status comes from the flags argument, which equals
                            // what was just cached.
                            Dalvonia.BackupManager.FileFlags fileflags = new Dalvonia.BackupManager.FileFlags(fileFlags);
                            if (fileflags.IsColdStorage)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            }
                            else
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            }

                            if (CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(sFullItemPath).FullName, false);
                            }
                        }
                        catch
                        {
                        }
                    }

                    bRet = true;
                }
                catch (SQLiteException _sqle)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);

                    bRet = false;
                }
                finally
                {
                    if (this.DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                    {
                        this.DicManuallyWatchedFiles[sFullItemPath.ToLower()] = DateTime.Now;
                    }
                }
            }

            return bRet;
        }
        /// <summary>
        /// Answers only from the in-memory cache and never queries the table. Until DeserializeFrom
        /// has finished loading, a file that has a row can still report false.
        /// </summary>
        public override bool IsBackedup(string sFullItemPath)
        {
            ulong ulKey = Platform.ComputeHashEx(sFullItemPath);
		    VersioningInfo _mapVi = new VersioningInfo();
            CoreStaticMembers.ologger.LogToFile(string.Format("Checking if file is already backed up: {0} -- Hash: {1}", sFullItemPath, ulKey));

            return (m_dicCachedDBRecords.TryGetValue(ulKey, out _mapVi) && (_mapVi != null));
        }
        /// <summary>
        /// Decides whether a file must be backed up. It first registers files with special-rule or
        /// forced block-level extensions for manual watching. It then returns true for uncached
        /// files and for cached files whose last write time or length differs, unless the
        /// manual-watch interval has not elapsed. Unchanged files return false. The counters and
        /// overlay icons are updated on the way.
        /// </summary>
        public override bool IsBackupNeeded(string sFullItemPath)
        {
		    FileInfo _oFileInfo = new FileInfo( sFullItemPath );
		    ulong ulKey = Platform.ComputeHashEx( sFullItemPath );
            // FileInfo.Extension includes the leading dot, as in ".docx", so both extension
            // lookups only match entries stored the same way.
            bool isForcedBlockLevel = Settings.GetInstance().GetForcedBlockLevelExts().Contains(_oFileInfo.Extension);
            if (this.DicSpecialRulesExetinsions.ContainsKey(_oFileInfo.Extension) || isForcedBlockLevel)
            {
                CoreStaticMembers.ologger.LogToFile("Extension is delayed: " + _oFileInfo.Extension);
                try
                {
                    if (!this.DicManuallyWatchedFiles.ContainsKey(_oFileInfo.FullName.ToLower()))
                    {
                        // A newly watched file starts at DateTime.MinValue.
                        // bBackupManuallyWatchedFile treats that as due, so the first check of a
                        // new watched file allows a backup, and AddItem later stamps it with the
                        // current time.
                        this.DicManuallyWatchedFiles.Add(_oFileInfo.FullName.ToLower(), DateTime.MinValue);
                    }
                }
                catch (Exception)
                {
                }
            }

            VersioningInfo _mapVi = new VersioningInfo();
		    // A cached entry means the file was backed up before, so it is compared with the
		    // stored write time and size.
		    if( m_dicCachedDBRecords.TryGetValue( ulKey, out _mapVi ) )
		    {
			    //check modifcation date, size
			    if( _oFileInfo.LastWriteTimeUtc != _mapVi.m_ModDate || _oFileInfo.Length != _mapVi.m_llSize )
			    {
				    // Counts each call, so checking the same file twice counts it twice.
				    nModifedFilesCount++;
                    //To handle Modified files Overlay icons
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        // The modified overlay is set even when the manual-watch check below then
                        // declines the backup.
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(_oFileInfo.FullName, IconOverLyStatus.OLS_BACKEDUP_MODIFIED);
                    }

				    // A watched file whose interval has not elapsed is reported as not needing a
				    // backup, even though it changed.
				    if( !bBackupManuallyWatchedFile( _oFileInfo ) )
				    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", _oFileInfo.FullName));
					    return false;
				    }
					
				    return true;
			    }
                else
                {
                    // Unchanged file: the overlay is refreshed from the cached flags, and control
                    // falls through to return false.
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            Dalvonia.BackupManager.FileFlags fileflags = new Dalvonia.BackupManager.FileFlags(_mapVi.m_flags);
                            if (fileflags.IsColdStorage)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            }
                            else
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            }

                            if (CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(sFullItemPath).FullName, false);
                            }

                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
            {
			    // No cached entry: the file is treated as new.
			    nCreatedFilesCount++;
                // Unlike the other branches, this overlay update needs both handlers to be
                // present.
                if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                {
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(_oFileInfo.FullName, IconOverLyStatus.OLS_NOTBACKEDUP);
                    CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(_oFileInfo.FullName).FullName, false);
                }
			    // New files also pass through the manual-watch check. A newly registered file has
			    // a MinValue stamp and passes.
			    if( !bBackupManuallyWatchedFile( _oFileInfo ) )
			    {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", _oFileInfo.FullName));
				    return false;
			    }

			    return true;
            }

            // Reached only for cached files whose write time and size both match.
            return false;
        }
        /// <summary>
        /// Makes the same new-or-changed decision as the string overload, but with no manual-watch
        /// check, extension registration or overlay updates. For example, a cached size of 100 and
        /// a file length of 120 return true and add one to the modified count. fi is never
        /// reassigned.
        /// </summary>
        public override bool IsBackupNeeded(ref FileInfo fi)
        {
            ulong ulKey = Platform.ComputeHashEx(fi.FullName);
            VersioningInfo _mapVi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(ulKey, out _mapVi))
            {
                //check modifcation date, size
                if (fi.LastWriteTimeUtc != _mapVi.m_ModDate || fi.Length != _mapVi.m_llSize)
                {
                    nModifedFilesCount++;
                    return true;
                }
            }
            else
            {
                nCreatedFilesCount++;
                return true;

            }
            return false;
        }
        /// <summary>
        /// Starts a background run that writes every cached record into the database file sFileName
        /// in one transaction. It returns true at once, even if starting the worker failed; that
        /// failure is only logged. Callers wait with WaitTillProcessingFinish. The target file must
        /// already hold the snapshot table with the same column order.
        /// </summary>
        public override bool SerializeInto(string sFileName)
        {
            try
            {
                this.BackgroundSerializeDeserialize = new System.ComponentModel.BackgroundWorker();
                this.BackgroundSerializeDeserialize.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnVersioningProcessor_DoWork);
                this.BackgroundSerializeDeserialize.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnVersioningProcessor_Completed);

                WorkerData _wdData;
                _wdData.m_DBFileName = sFileName;
                _wdData.m_type = ProcessingType.PROCESS_SERIALIZE;

                // DoWork runs on a thread-pool thread with _wdData boxed as e.Argument.
                this.BackgroundSerializeDeserialize.RunWorkerAsync(_wdData);
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeInto Exception ::: " + _e.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }

            return true;
        }
        /// <summary>
        /// Starts a background run that loads the snapshot table into the cache and the
        /// previous-snapshot keys, and returns true at once. The deserialize branch reads through
        /// m_dbConn. The file name in WorkerData is only opened by the serialize branch.
        /// </summary>
        public override bool DeserializeFrom(string sFileName)
        {
            try
            {
                this.BackgroundSerializeDeserialize = new System.ComponentModel.BackgroundWorker();
                // Removing a handler from a freshly created worker has no effect. The += below is
                // the only subscription.
                this.BackgroundSerializeDeserialize.DoWork -= new System.ComponentModel.DoWorkEventHandler(this.OnVersioningProcessor_DoWork);
                this.BackgroundSerializeDeserialize.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnVersioningProcessor_DoWork);
                this.BackgroundSerializeDeserialize.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnVersioningProcessor_Completed);

                WorkerData _wdData;
                _wdData.m_DBFileName = sFileName;
                _wdData.m_type = ProcessingType.PROCESS_DESERIALIZE;

                this.BackgroundSerializeDeserialize.RunWorkerAsync(_wdData);
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DeserializeFrom Exception ::: " + _e.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }

            return true;
        }

        /// <summary>
        /// Probes for a column by selecting it and reading one row. Any exception, such as an
        /// unknown column or table, gives false.
        /// </summary>
        private bool IsColumnExists(string columnName, string tableName)
        {
            try
            {
                SQLiteCommand command = new SQLiteCommand(this.m_dbConn);
                string cmdExpression = string.Format("select {0} from {1}", columnName, tableName);
                SQLiteCommand cmd = new SQLiteCommand(cmdExpression, this.m_dbConn);
                command.CommandText = cmdExpression;
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Adds a TEXT column with default '0', so rows that already exist read "0" in it.
        /// </summary>
        private bool AddColumn(string columnName, string tableName)
        {
            try
            {
                SQLiteCommand command = new SQLiteCommand(this.m_dbConn);
                string cmdExpression = string.Format("ALTER TABLE {0} ADD COLUMN {1} TEXT DEFAULT '0';", tableName, columnName);
                command.CommandText = cmdExpression;
                command.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException _sqle)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddColumn Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }

            return false;
        }
        /// <summary>
        /// True when backupdate already exists or was added. False when adding failed.
        /// </summary>
        private bool CheckTable(string sTableName)
        {
            try
            {
                if (IsColumnExists("backupdate", sTableName))
                {
                    return true;
                }

                return AddColumn("backupdate", sTableName);
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Creates the snapshot table if it is missing, then resets the compression engine version
        /// table to the CompEngEnum value passed here. The version reset's result is the method's
        /// result.
        /// </summary>
        private bool CreateSnapshotsTable(string sTableName)
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable", JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            try
            {
                SQLiteCommand command = new SQLiteCommand(this.m_dbConn);
                // hash is the text primary key and holds the decimal string of the ulong key,
                // which gives at most one row per key.
                string cmdExpression = String.Format("CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER, backupdate TEXT)", sTableName);
                command.CommandText = cmdExpression;
                command.ExecuteNonQuery();
                // The version row is rewritten on every call, even when the snapshot table already
                // existed.
                return CreateCompressionEngineVersionTable(CompEngEnum.XCeed, true);
            }
            catch (SQLiteException _sqle)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable Exception ::: " + _sqle.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                return false;
            }
        }
        /// <summary>
        /// Chooses which branch SerializeDeserialize runs.
        /// </summary>
        private enum ProcessingType
        {
            PROCESS_SERIALIZE,
            PROCESS_DESERIALIZE
        }
        /// <summary>
        /// Carried to the worker as e.Argument and unboxed at the start of SerializeDeserialize.
        /// </summary>
        private struct WorkerData
        {

            public string m_DBFileName;
            public ProcessingType m_type;
        }

        /// <summary>
        /// Runs on the worker thread. CultureInfo(string.Empty) is the invariant culture, so the
        /// Convert calls on stored text parse the same way whatever the user's culture is.
        /// </summary>
        private void OnVersioningProcessor_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // SerializeDeserialize always returns 1, so Result carries no outcome.
            e.Result = this.SerializeDeserialize(e);
            // Signals completion on the worker thread. The completed handler sets the same event
            // again later.
            m_evtProcessingCompleted.Set();
        }

        /// <summary>
        /// Returns every row whose flags have bit 64 set, keyed by hash. Columns are read by
        /// position, 0 hash, 1 moddate, 2 size and 4 flags, so ItemPath is not filled in. A row
        /// that fails to convert is skipped. The return value is always 0, and an exception from
        /// the query itself reaches the caller.
        /// </summary>
        public override int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteCommand _com = new SQLiteCommand(string.Format("SELECT * FROM {0} where ((flags & 64) = 64);", s_sSnapshotTableName), this.m_dbConn);
            SQLiteDataReader _reader = _com.ExecuteReader();
            while (_reader.Read())
            {
                try
                {
                    VersioningInfoEx _vi = new VersioningInfoEx();
                    // The hash text is parsed back to ulong. moddate has TEXT affinity, so the
                    // tick count written as a number comes back as a string before Convert.ToInt64
                    // restores it.
                    ulong key = Convert.ToUInt64(_reader.GetString(0));
                    _vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(_reader.GetString(1)));
                    _vi.m_llSize = _reader.GetInt64(2);
                    _vi.m_flags = (ulong)_reader.GetInt64(4);

                    result[key] = _vi;
                }
                catch (Exception)
                {
                    continue;
                }
            }


            return 0;
        }

        /// <summary>
        /// Does the work of one background run. Serialize copies the cache into another database
        /// file. Deserialize loads the snapshot table into the cache and the previous-snapshot
        /// keys. Errors are logged, and the method always returns 1.
        /// </summary>
        private int SerializeDeserialize(System.ComponentModel.DoWorkEventArgs e)
        {
            WorkerData _wData = (WorkerData)e.Argument;

            SQLiteConnection _dbConn = null;
            SQLiteDataReader _reader = null;
            // Set when a stop request is seen. In the serialize branch it turns the commit into a
            // rollback.
            bool _bSetExitEvent = false;

            SQLiteConnectionStringBuilder ConnectionString = new SQLiteConnectionStringBuilder();
            ConnectionString.Add("Data Source", _wData.m_DBFileName);
            {
                try
                {
                    switch (_wData.m_type)
                    {
                        case ProcessingType.PROCESS_SERIALIZE:
                            {
                                // The serialize branch writes through its own connection to the
                                // target file. The finally block closes that connection.
                                _dbConn = new SQLiteConnection(ConnectionString.ConnectionString);
                                _dbConn.Open();
                                // Every insert shares one transaction, so the target gets either
                                // the whole run or, after a stop, nothing from it.
                                using (SQLiteTransaction _trans = _dbConn.BeginTransaction())
                                {
                                    using (SQLiteCommand _com = new SQLiteCommand(_dbConn))
                                    {
                                        SQLiteParameter _hash = new SQLiteParameter("@hash");
                                        SQLiteParameter _moddate = new SQLiteParameter("@moddate");
                                        SQLiteParameter _size = new SQLiteParameter("@size");
                                        SQLiteParameter _itemPath = new SQLiteParameter("@ItemPath");

                                        SQLiteParameter _backupData = new SQLiteParameter("@backupdate");
                                        SQLiteParameter _flags = new SQLiteParameter("@flags");
                                        _com.CommandText = String.Format("INSERT OR REPLACE INTO {0} VALUES(@hash,@moddate,@size,@ItemPath,@flags,@backupdate)", s_sSnapshotTableName);
                                        // Parameters bind by name, so the order they are added in
                                        // does not matter. Only the VALUES list must follow the
                                        // column order.
                                        _com.Parameters.Add(_hash);
                                        _com.Parameters.Add(_itemPath);
                                        _com.Parameters.Add(_moddate);
                                        _com.Parameters.Add(_size);
                                        _com.Parameters.Add(_flags);
                                        _com.Parameters.Add(_backupData);

                                        // Walks the cache keys without holding its lock. If
                                        // another thread changes the dictionary meanwhile, the
                                        // enumerator throws, the outer catch logs it, and the
                                        // transaction is disposed without a commit, which rolls it
                                        // back.
                                        foreach (ulong _ulHash in m_dicCachedDBRecords.Keys)
                                        {
                                            VersioningInfo _vi = m_dicCachedDBRecords[_ulHash];

                                            VersioningInfoEx _viEx;
                                            // The cache does not hold paths, so each record costs
                                            // one query on m_dbConn to fetch its ItemPath. A key
                                            // with no row leaves the path at its default.
                                            GetBackupItemByKey(_ulHash, out _viEx);
                                            _itemPath.Value = _viEx.m_sItemFullPath;
                                            _hash.Value = _ulHash.ToString();
                                            _moddate.Value = _vi.m_ModDate.ToFileTimeUtc();
                                            _size.Value = _vi.m_llSize;
                                            _flags.Value = _vi.m_flags;
                                            // Every copied row gets the current time as its
                                            // backupdate, not the time stored in the source row.
                                            _backupData.Value = DateTime.Now.ToFileTimeUtc();
                                            _com.ExecuteNonQuery();

                                            // Polled after each insert, so a stop takes effect
                                            // once the current row is written.
                                            if (m_evtStopRequested.WaitOne(0))
                                            {
                                                _bSetExitEvent = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (_bSetExitEvent)
                                    {
                                        _trans.Rollback();
                                    }
                                    else
                                    {
                                        _trans.Commit();
                                    }
                                }

                                break;
                            }
                        case ProcessingType.PROCESS_DESERIALIZE:
                            {
                                // Reads the four columns by name from the main connection's table,
                                // which keeps the loop independent of column positions.
                                _reader = (new SQLiteCommand(string.Format("SELECT hash, moddate, size, flags FROM {0}", s_sSnapshotTableName), this.m_dbConn)).ExecuteReader();
                                VersioningInfo _vi = null;
                                // MinValue means no progress event has been raised yet in this
                                // run.
                                var updateTime = DateTime.MinValue;
                                while (_reader.Read())
                                {
                                    try
                                    {
                                        _vi = new VersioningInfo();
                                        // If a row fails to convert, the catch below logs it and
                                        // skips only that row.
                                        ulong key               = Convert.ToUInt64(_reader.GetString(_reader.GetOrdinal("hash")));
                                        _vi.m_ModDate           = DateTime.FromFileTimeUtc(Convert.ToInt64(_reader.GetString(_reader.GetOrdinal("moddate"))));
                                        _vi.m_llSize            = _reader.GetInt64(_reader.GetOrdinal("size"));
                                        _vi.m_flags             = (ulong)_reader.GetInt64(_reader.GetOrdinal("flags"));

                                        lock (this.m_dicBackedUpSnapshotPrev)
                                        {
                                            // Each loaded key joins the previous-snapshot set.
                                            // HandleDeletedItems and GetDeletedItems later walk
                                            // this set.
                                            m_dicBackedUpSnapshotPrev.Add(key);
                                        }

                                        lock (this.m_dicCachedDBRecords)
                                        {
                                            // The indexer overwrites any entry already cached for
                                            // this key.
                                            m_dicCachedDBRecords[key] = _vi;
                                        }

                                        // Raises progress on the first row and then whenever more
                                        // than one second has passed since the last event. For
                                        // example, rows read at 0 s, 0.4 s and 1.2 s raise events
                                        // at 0 s and 1.2 s only.
                                        if (updateTime == DateTime.MinValue || (DateTime.Now - updateTime).TotalSeconds > 1)
                                        {
                                            if (this.LoadCounterEvent != null)
                                            {
                                                // BeginInvoke runs the handler asynchronously, so
                                                // loading does not wait for it. This form of
                                                // asynchronous invocation needs a delegate with a
                                                // single subscriber.
                                                this.LoadCounterEvent.BeginInvoke(this.m_dicCachedDBRecords.Count, null, null);
                                            }

                                            updateTime = DateTime.Now;
                                        }

                                        // A stop ends the load, but the rows already read stay in
                                        // the cache and the snapshot set.
                                        if (m_evtStopRequested.WaitOne(0))
                                        {
                                            _bSetExitEvent = true;
                                            break;
                                        }

                                        _vi = null;
                                    }
                                    catch (Exception _e)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception (continue loading other DB records ) ::: " + _e.Message, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                                        continue;
                                    }
                                }

                                break;
                            }
                    }
                }
                catch (Exception _e)
                {
                    // Any other failure, such as opening the target or a failed commit, ends the
                    // run here. Work already done in memory is kept.
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception ::: " + _e.Message + "StackTrace ::: " + _e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                }
                finally
                {
                    // Closes the reader in either branch. For serialize it also closes the
                    // separate connection, while m_dbConn stays open.
                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader.Dispose();
                    }

                    if (_dbConn != null)
                    {
                        _dbConn.Close();
                    }
                }

                return 1;
            }
        }

        /// <summary>
        /// Sets the completion event again on the worker's completion. A manual-reset event stays
        /// set, so the second Set has no further effect.
        /// </summary>
        private void OnVersioningProcessor_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            m_evtProcessingCompleted.Set();
        }
        /// <summary>
        /// Asks the running load or save to stop, then blocks until the completion event is set.
        /// That event is only set by DoWork and the completed handler, so this waits for a run that
        /// was started.
        /// </summary>
        public override bool StopProcessing()
        {
            m_evtStopRequested.Set();
            m_evtProcessingCompleted.WaitOne();

            return true;
        }
        /// <summary>
        /// Blocks the caller until the completion event is set by a background run.
        /// </summary>
        public override void WaitTillProcessingFinish()
        {
            m_evtProcessingCompleted.WaitOne();
        }
        /// <summary>
        /// Builds a DeletedFile for every previous-snapshot key whose row still has a path and a
        /// modification date. It does not check whether the files exist on disk. Errors for single
        /// keys are swallowed.
        /// </summary>
        public override List<DeletedFile> GetDeletedItems()
        {
            List<DeletedFile> _deletedFiles = new List<DeletedFile>();
            VersioningInfoEx _vi = new VersioningInfoEx();
            foreach (ulong _hash in this.m_dicBackedUpSnapshotPrev)
            {
                try
                {
                    // GetBackupItemByKey assigns a fresh object through out on every call, so a
                    // key with no row does not inherit the previous key's values.
                    GetBackupItemByKey(_hash, out _vi);
                    if (!string.IsNullOrEmpty(_vi.m_sItemFullPath) && _vi.m_ModDate != DateTime.MinValue)
                    {
                        _deletedFiles.Add(new DeletedFile(_vi.m_sItemFullPath, _hash.ToString(), _vi.m_llSize, _vi.m_llSize, "", 0, _vi.m_ModDate.ToFileTimeUtc(), _vi.m_flags));
                    }
                }
                catch (Exception)
                {
                }
            }
            return _deletedFiles;
        }
        /// <summary>
        /// Loads one row by hash, reading columns by name. It returns 0 when a row was read or when
        /// no row matched; the latter leaves vi with default values. It returns -1 when a column
        /// failed to convert. hash is the primary key, so the loop reads at most one row.
        /// </summary>
        public override int GetBackupItemByKey(ulong key, out VersioningInfoEx vi)
        {
            vi = new VersioningInfoEx();

            SQLiteCommand command = new SQLiteCommand(string.Format("SELECT * FROM {0} where hash = \"{1}\";", s_sSnapshotTableName, key), this.m_dbConn);
            SQLiteDataReader _reader = command.ExecuteReader();
            while (_reader.Read())
            {
                try
                {
                    vi.m_sItemFullPath = _reader.GetString(_reader.GetOrdinal("ItemPath"));
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(_reader.GetString(_reader.GetOrdinal("moddate"))));
                    vi.m_llSize = _reader.GetInt64(_reader.GetOrdinal("size"));
                    vi.m_flags = (ulong)_reader.GetInt64(_reader.GetOrdinal("flags"));
                }
                catch (Exception)
                {
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// page is used as a row offset, not a page number: page 200 and limit 100 produce "limit
        /// 200,100", which skips 200 rows and returns up to the next 100. There is no ORDER BY, so
        /// row order is whatever SQLite returns. At the first unreadable row it returns -1, and
        /// result keeps the rows read so far.
        /// </summary>
        public override int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteCommand command = new SQLiteCommand(string.Format("SELECT * FROM {0} limit {1},{2};", s_sSnapshotTableName, page, limit), this.m_dbConn);
            SQLiteDataReader _reader = command.ExecuteReader();
            while (_reader.Read())
            {
                try
                {
                    VersioningInfoEx _vi = new VersioningInfoEx();
                    ulong key = Convert.ToUInt64(_reader.GetString(0));
                    _vi.m_sItemFullPath = _reader.GetString(3);
                    _vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(_reader.GetString(1)));
                    _vi.m_llSize = _reader.GetInt64(2);
                    _vi.m_flags = (ulong)_reader.GetInt64(4);

                    result[key] = _vi;
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            return 0;
        }

        

        /// <summary>
        /// Walks the previous-snapshot keys. For each whose file is gone while its root drive is
        /// still present, and which AttachedDrives says should be handled, it deletes the row and
        /// collects a DeletedFile. Deleted keys are then dropped from both collections. It returns
        /// null when the method as a whole fails.
        /// </summary>
        public override List<DeletedFile> HandleDeletedItems()
        {
            AttachedDrives _objUSBsDevices = new LanreNor.AttachedDrives();
            // Refreshes the volume list before the loop looks up volume IDs.
            VolumesPopulator.Instance().LoadVolumes();

            CoreStaticMembers.ologger.LogToFile("VersioningManager ----  HandleDeletedItems ... m_dicBackedUpSnapshotPrev.Count = " + m_dicBackedUpSnapshotPrev.Count, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_NONE);

            try
            {
                CoreStaticMembers.ologger.LogToFile("Init delete list");
                List<DeletedFile> _deletedPaths = new List<DeletedFile>();
                List<ulong> _deletedKeys = new List<ulong>();
                VersioningInfoEx _vi = new VersioningInfoEx();

                CoreStaticMembers.ologger.LogToFile("Iterate prev snapshot");

                foreach (ulong _hash in m_dicBackedUpSnapshotPrev)
                {
                    try
                    {
                        // A key with no row leaves a null path. File.Exists returns false for it,
                        // and GetDirectoryRoot then throws, which the per-item catch logs before
                        // moving to the next key.
                        GetBackupItemByKey(_hash, out _vi);

                        if (!File.Exists(_vi.m_sItemFullPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Backed up path does not exist: " + _vi.m_sItemFullPath);

                            string _sRootDrive = Directory.GetDirectoryRoot(_vi.m_sItemFullPath);

                            // If the root drive itself is absent, the row and both collection
                            // entries are kept unchanged.
                            if (Directory.Exists(_sRootDrive))
                            {
                                bool _bShouldHandled;
                                bool _bIsUSB;
                                // Only _bShouldHandled is used. When it is false the entry is left
                                // alone.
                                new LanreNor.AttachedDrives().bShouldDeletedOrScanFromUSB(_sRootDrive.ToLower(), DataXMLGenerator.GetVolumeID(_sRootDrive, false),
                                                                            out _bShouldHandled, out _bIsUSB);
                                if (_bShouldHandled == false)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Should NOT Delete the following Path form USB ", JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_NONE);
                                    continue;
                                }

                                SQLiteCommand _com = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), m_dbConn);
                                _com.Parameters.AddWithValue("@hash", _hash.ToString());

                                // A DeletedFile is reported only when a row was actually removed.
                                if (_com.ExecuteNonQuery() > 0)
                                {
                                    // The DeletedFile's hash is taken from the FixNetworkPathPath
                                    // form of the path, not from the table key.
                                    _deletedPaths.Add(new DeletedFile(_vi.m_sItemFullPath, Platform.ComputeHashEx(FixNetworkPathPath(_vi.m_sItemFullPath)).ToString(), _vi.m_llSize, _vi.m_llSize, "", 0, _vi.m_ModDate.ToFileTimeUtc(), _vi.m_flags));
                                    _deletedKeys.Add(_hash);
                                }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception processing deleted item: " + _hash, e);
                    }
                }

                // Keys are removed only after the loop, because removing from
                // m_dicBackedUpSnapshotPrev while enumerating it would throw.
                foreach (ulong _deletedKey in _deletedKeys)
                {
                    lock (this.m_dicBackedUpSnapshotPrev)
                    {
                        m_dicBackedUpSnapshotPrev.Remove(_deletedKey);
                    }

                    lock (this.m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(_deletedKey);
                    }
                }

                return _deletedPaths;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                return null;
            }
        }
        /// <summary>
        /// Processes each rename in order. An item counts as a folder rename when its new path now
        /// exists as a directory. An exception for one item is logged, and the remaining items are
        /// not processed.
        /// </summary>
        public override void HandleRenamedItems(List<Dalvonia.BackupManager.RenamedPath> lsRenamedFiles)
        {
            try
            {
                foreach (BackupManager.RenamedPath item in lsRenamedFiles)
                {
                    HandleRenamedItems(item.sOldFilePath, item.sNewFilePath, Directory.Exists(item.sNewFilePath));
                }
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems Exception ::: " + _e.Message + "StackTrace ::: " + _e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }
        }
        /// <summary>
        /// Re-keys renamed entries in the table and the cache. For a folder, every backed-up entry
        /// under the old folder gets a new path and a new hash. Afterwards the entry for sOldPath
        /// itself is moved to sNewPath when it is cached. moddate, size and flags are kept.
        /// </summary>
        public override void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename)
        {
            if (bFolderRename)
            {
                List<ulong> hashesToRemove = new List<ulong>();
                Dictionary<ulong, VersioningInfo> keysToAdd = new Dictionary<ulong, VersioningInfo>(10000);
                Dictionary<ulong, VersioningInfoEx> siblings;
                // The lock only covers the query, which reads the table and not the cache.
                lock (this.m_dicCachedDBRecords)
                {
                    CoreStaticMembers.ologger.LogToFile("Query localDB for files with path prefix: " + sOldPath);
                    // The LIKE is a plain prefix match, so "C:\Data" also returns entries under
                    // "C:\Data2". The parent-folder check below filters those out.
                    GetBackedUpDirectoryChildren(sOldPath, out siblings);
                    CoreStaticMembers.ologger.LogToFile("Found " + siblings.Count + " Files");
                }

                foreach (var item in siblings)
                {
                    CoreStaticMembers.ologger.LogToFile("Begin rename process for entry: " + item.Key);
                    VersioningInfoEx viEx = item.Value;

                    string finalPath = string.Empty;
                    CoreStaticMembers.ologger.LogToFile(String.Format("Comapring: {0} to {1}", Directory.GetParent(viEx.m_sItemFullPath).FullName, sOldPath));
                    // Both sides get AddBS and are compared case-insensitively. For old path
                    // "C:\Data", an item "C:\Data2\a.txt" has parent "C:\Data2\", which does not
                    // start with "C:\Data\", so it is skipped.
                    if (PathHelper.AddBS(Directory.GetParent(viEx.m_sItemFullPath).FullName).StartsWith(PathHelper.AddBS(sOldPath), StringComparison.OrdinalIgnoreCase))
                    {
                        // Cuts the old prefix by length, trims leading backslashes and joins the
                        // rest to the new folder. For example, old "C:\Data", new "C:\Docs" and
                        // item "C:\Data\sub\a.txt" give "\sub\a.txt", then "sub\a.txt", then
                        // "C:\Docs\sub\a.txt".
                        var val = viEx.m_sItemFullPath.Remove(0, sOldPath.Length);
                        var tmp = val.TrimStart(new char[] { '\\' });
                        finalPath = Path.Combine(sNewPath, tmp);
                        /// Replace Path
                        ulong key = item.Key;
                        var newKey = Platform.ComputeHashEx(finalPath);
                        // Rewrites hash and ItemPath of the existing row in place. The old key
                        // leaves the snapshot set, and the new key is not added to it.
                        this.vUpdateRenameFileOnDB(key.ToString(), newKey.ToString(), finalPath);
                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            m_dicBackedUpSnapshotPrev.Remove(key);
                        }

                        hashesToRemove.Add(key);
                        VersioningInfo _tempVer = new VersioningInfo();
                        _tempVer.m_ModDate = viEx.m_ModDate;
                        _tempVer.m_llSize = viEx.m_llSize;
                        _tempVer.m_flags = viEx.m_flags;
                        // Cache changes are collected here and applied after the loop.
                        keysToAdd.Add(newKey, _tempVer);

                        CoreStaticMembers.ologger.LogToFile(String.Format("renamed entry: {0} --> {1}", item.Key, finalPath));
                    }
                }

                // All old keys are removed before any new key is added, so a new key that equals
                // an old one is not rejected as a duplicate.
                foreach (ulong h in hashesToRemove)
                {
                    lock (this.m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(h);
                    }
                }

                foreach (ulong key in keysToAdd.Keys)
                {
                    lock (this.m_dicCachedDBRecords)
                    {
                        // Dictionary.Add throws when the new key is already cached. That exception
                        // leaves this method, and the list overload logs it.
                        m_dicCachedDBRecords.Add(key, keysToAdd[key]);
                    }
                }
            }

            // Runs for both files and folders. For a folder it moves the folder's own entry when
            // one is cached.
            ulong oldPathKey = Platform.ComputeHashEx(sOldPath);
            ulong newPathKey = Platform.ComputeHashEx(sNewPath);

            VersioningInfo _vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(oldPathKey, out _vi))
            {
                //Replace Path
                vUpdateRenameFileOnDB(oldPathKey.ToString(), newPathKey.ToString(), sNewPath);

                lock (m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Remove(oldPathKey);
                }

                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Remove(oldPathKey);
                }

                lock (m_dicCachedDBRecords)
                {
                    // The same cached object is stored under the new key, so its date, size and
                    // flags carry over.
                    m_dicCachedDBRecords.Add(newPathKey, _vi);
                }

            }
            else
            {
                // When the old path is not cached, the table is not changed either.
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems : Old File Path does not exists on Serialized Dictionary" + sOldPath, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
            }
        }

        /// <summary>
        /// Returns every row whose ItemPath starts with path, keyed by hash. No separator is
        /// appended, so sibling paths sharing the prefix are included, and SQLite LIKE ignores
        /// ASCII letter case. Rows that fail to convert are skipped, and the result is always 0.
        /// </summary>
        public override int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteCommand command = new SQLiteCommand(string.Format("SELECT * FROM {0} where ItemPath like @ItemPath;", s_sSnapshotTableName), this.m_dbConn);
            command.Parameters.AddWithValue("@ItemPath", path + "%");
            SQLiteDataReader _reader = command.ExecuteReader();
            while (_reader.Read())
            {
                try
                {
                    VersioningInfoEx _vi = new VersioningInfoEx();
                    ulong key = Convert.ToUInt64(_reader.GetString(0));
                    _vi.m_sItemFullPath = _reader.GetString(3);
                    _vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(_reader.GetString(1)));
                    _vi.m_llSize = _reader.GetInt64(2);
                    _vi.m_flags = (ulong)_reader.GetInt64(4);

                    result[key] = _vi;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Changes a row's key and path in place. If a row already holds the new hash, the primary
        /// key constraint makes the UPDATE throw a SQLiteException to the caller.
        /// </summary>
        private void vUpdateRenameFileOnDB(string sOldPathHash, string sNewPathHash, string sNewNamepath)
        {
            SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE {0} SET ItemPath = @ItemPath , hash = @Newhash  where hash = @hash", s_sSnapshotTableName), this.m_dbConn);
            command.Parameters.AddWithValue("@hash", sOldPathHash);
            command.Parameters.AddWithValue("@ItemPath", sNewNamepath);
            command.Parameters.AddWithValue("@Newhash", sNewPathHash);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the rows for the given keys inside an explicit BEGIN/END transaction, reusing
        /// one command. Each key also leaves the cache and the snapshot set right after its delete.
        /// If a delete fails, the catch issues END, which in SQLite commits, so the deletes done
        /// before the failure persist.
        /// </summary>
        public override void RemoveMultiItemsHashIds(List<ulong> ids)
        {
            bool transStarted = false;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand("BEGIN", this.m_dbConn))
                {
                    command.ExecuteNonQuery();
                }

                // Set only after BEGIN succeeded, so the catch issues END only for a transaction
                // that is open.
                transStarted = true;

                using (SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), this.m_dbConn))
                {
                    SQLiteParameter param = command.CreateParameter();
                    param.ParameterName = "@hash";
                    command.Parameters.Add(param);

                    foreach (ulong id in ids)
                    {
                        // The key is sent as its decimal string to match the text stored in the
                        // hash column.
                        param.Value = id.ToString();
                        command.ExecuteNonQuery();

                        lock (this.m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(id);
                        }
                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            m_dicBackedUpSnapshotPrev.Remove(id);
                        }
                    }


                    using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                    {
                        endCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                if (transStarted)
                {
                    try
                    {
                        using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                        {
                            endCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the rows for the given paths, except rows whose flags have bit 67108864 set,
        /// inside one BEGIN/END transaction. Cache and snapshot entries are removed only for rows
        /// that were actually deleted. It returns true only when every path was processed and END
        /// ran.
        /// </summary>
        public override bool DeleteNonOCRFiles(List<string> files)
        {
            bool transStarted = false;
            bool result = false;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand("BEGIN", this.m_dbConn))
                {
                    command.ExecuteNonQuery();
                }

                transStarted = true;

                using (SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash AND ((flags & 67108864) <> 67108864);", s_sSnapshotTableName), this.m_dbConn))
                {
                    SQLiteParameter param = command.CreateParameter();
                    param.ParameterName = "@hash";
                    command.Parameters.Add(param);

                    foreach (var file in files)
                    {
                        ulong id = Platform.ComputeHashEx(file);
                        param.Value = id.ToString();
                        // Zero affected rows means there was no row or it carried the protected
                        // bit, so the in-memory entries are kept.
                        if (command.ExecuteNonQuery() == 0)
                        {
                            continue;
                        }

                        lock (this.m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(id);
                        }
                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.Contains(id))
                            {
                                m_dicBackedUpSnapshotPrev.Remove(id);
                            }
                        }
                    }


                    using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                    {
                        endCmd.ExecuteNonQuery();
                    }

                    result = true;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting non OCR files", e);
                if (transStarted)
                {
                    try
                    {
                        using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                        {
                            endCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// For each directory, deletes rows at any depth below it whose path ends in .jpg, .jpeg,
        /// .pdf, .tif or .tiff, unless bit 67108864 is set in their flags. For example, "C:\Scans"
        /// matches "C:\Scans\2\A.PDF", because % spans separators and LIKE ignores ASCII case. It
        /// returns false if any directory's delete throws.
        /// </summary>
        public override bool DeleteNonOCRDirectories(List<string> directories)
        {
            bool result = false;
            
            try
            {
                
                    foreach(string dir in directories)
                    {
                        string fixedPath = PathHelper.AddBS(dir);
                        using (SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} where (ItemPath like @jpg OR ItemPath like @jpeg OR ItemPath like @pdf OR ItemPath like @tif OR ItemPath like @tiff) AND ((flags & 67108864) <> 67108864);", s_sSnapshotTableName), this.m_dbConn))
                        {
                            command.Parameters.AddWithValue("@jpg", fixedPath + "%.jpg");
                            command.Parameters.AddWithValue("@jpeg", fixedPath + "%.jpeg");
                            command.Parameters.AddWithValue("@pdf", fixedPath + "%.pdf");
                            command.Parameters.AddWithValue("@tif", fixedPath + "%.tif");
                            command.Parameters.AddWithValue("@tiff", fixedPath + "%.tiff");
                            command.ExecuteNonQuery();
                        }

                    }

                    result = true;
                
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting non OCR files", e);
            }
            return result;
        }

        /// <summary>
        /// Deletes rows by the hash of each path inside one BEGIN/END transaction. Cache and
        /// snapshot entries are removed even when no row matched. The catch ends the transaction,
        /// keeping the deletes done so far.
        /// </summary>
        public override void RemoveMultiItems(List<string> Paths)
        {
            bool transStarted = false;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand("BEGIN", this.m_dbConn))
                {
                    command.ExecuteNonQuery();
                }

                transStarted = true;

                using (SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), this.m_dbConn))
                {
                    SQLiteParameter param = command.CreateParameter();
                    param.ParameterName = "@hash";
                    command.Parameters.Add(param);

                    foreach (var path in Paths)
                    {
                        ulong id = Platform.ComputeHashEx(path);
                        param.Value = id.ToString();
                        command.ExecuteNonQuery();

                        lock (this.m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(id);
                        }
                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.Contains(id))
                            {
                                m_dicBackedUpSnapshotPrev.Remove(id);
                            }
                        }
                    }


                    using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                    {
                        endCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                if (transStarted)
                {
                    try
                    {
                        using (SQLiteCommand endCmd = new SQLiteCommand("END", this.m_dbConn))
                        {
                            endCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    }
                }
            }
        }

        /// <summary>
        /// Works only for a cached path. When the file is missing or bRemove is true, it deletes
        /// the row, drops the key from both collections and returns a DeletedFile built from the
        /// cached values. It returns null when the path is not cached, when the file still exists
        /// and no removal was forced, or when something throws.
        /// </summary>
        public override DeletedFile HandleDeletedItems(string sPath, bool bRemove)
        {
            DeletedFile _deletedFile = new DeletedFile();
            ulong ulKey = Platform.ComputeHashEx(sPath);
            VersioningInfo _vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(ulKey, out _vi))
            {
                try
                {
                    if (!File.Exists(sPath) || bRemove)
                    {
                        SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = \"{1}\"", s_sSnapshotTableName, ulKey), this.m_dbConn);
                        command.ExecuteNonQuery();
                        _deletedFile.sPathHash = Platform.ComputeHashEx(FixNetworkPathPath(sPath)).ToString();
                        // sFilePath is set to the key here and overwritten with the path below, so
                        // callers receive the path.
                        _deletedFile.sFilePath = ulKey.ToString();
                        _deletedFile.lFileCost = 0;
                        _deletedFile.lCompressedSize = _vi.m_llSize;
                        _deletedFile.lUnCompressedSize = _vi.m_llSize;
                        _deletedFile.lModificationDate = _vi.m_ModDate.ToFileTimeUtc();
                        _deletedFile.sFilePath = sPath;
                        _deletedFile.lFileFLags = _vi.m_flags;

                        lock (this.m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(ulKey);
                        }

                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.Contains(ulKey))
                            {
                                m_dicBackedUpSnapshotPrev.Remove(ulKey);
                            }
                        }

                        return _deletedFile;
                    }
                    else
                    {
                        return null;

                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Works only when the folder path itself is cached. File.Exists is false for a directory,
        /// so this check passes for any folder, and the delete removes all rows whose ItemPath
        /// starts with the AddBS form of sPath. The returned DeletedFile describes only the
        /// folder's own cached entry.
        /// </summary>
        public override DeletedFile HandleDeletedFolderItems(string sPath, bool bRemove)
        {
            DeletedFile _deletedFile = new DeletedFile();
            ulong ulKey = Platform.ComputeHashEx(sPath);
            VersioningInfo _vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(ulKey, out _vi))
            {
                try
                {
                    if (!File.Exists(sPath) || bRemove)
                    {
                        SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE ItemPath like @ItemPath", s_sSnapshotTableName), this.m_dbConn);
                        command.Parameters.AddWithValue("@ItemPath", PathHelper.AddBS(sPath) + "%");
                        command.ExecuteNonQuery();
                        _deletedFile.sPathHash = Platform.ComputeHashEx(FixNetworkPathPath(sPath)).ToString();
                        _deletedFile.sFilePath = ulKey.ToString();
                        _deletedFile.lFileCost = 0;
                        _deletedFile.lCompressedSize = _vi.m_llSize;
                        _deletedFile.lUnCompressedSize = _vi.m_llSize;
                        _deletedFile.lModificationDate = _vi.m_ModDate.ToFileTimeUtc();
                        _deletedFile.sFilePath = sPath;
                        _deletedFile.lFileFLags = _vi.m_flags;

                        lock (this.m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(ulKey);
                        }

                        lock (this.m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.Contains(ulKey))
                            {
                                m_dicBackedUpSnapshotPrev.Remove(ulKey);
                            }
                        }
                        return _deletedFile;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedFolderItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.STATUS_FAIL, JalteTra.LogActionType.TYPE_WRITE);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Turns a path into a separator-neutral form. For example, "\\server\share\a.txt" becomes
        /// "NETWORK/server\share\a.txt" and then "NETWORK/server/share/a.txt". A local
        /// "C:\Data\a.txt" becomes "C:/Data/a.txt" and then "C/Data/a.txt" once colons are removed.
        /// </summary>
        private string FixNetworkPathPath(string path)
        {
            return path.Replace("\\\\", "NETWORK/").Replace("//", "NETWORK/").Replace("\\", "/").Replace(":", "");
        }
        /// <summary>
        /// Paths that are not manually watched always pass. A watched path passes when its stamp is
        /// still MinValue or when its interval has elapsed since the stamp. The interval comes from
        /// the special-rule extensions. Without a rule, forced block-level extensions use the
        /// configured minutes, and any other extension uses 24 hours. For example, with 24 hours
        /// and a stamp 10 hours old the result is false, and at 25 hours it is true.
        /// </summary>
        public override bool bBackupManuallyWatchedFile(FileInfo oFileInfo)
        {
            if (this.DicManuallyWatchedFiles.ContainsKey(oFileInfo.FullName.ToLower()))
            {
                bool _IsHours = false;
                BackupInterval _objBackupInterval;

                // On a miss, TryGetValue leaves the default value, whose fields the branches below
                // fill in.
                if (!this.DicSpecialRulesExetinsions.TryGetValue(oFileInfo.Extension, out _objBackupInterval))
                {
                    bool isForcedBlockLevel = Settings.GetInstance().GetForcedBlockLevelExts().Contains(oFileInfo.Extension);
                    if (isForcedBlockLevel)
                    {

                        _objBackupInterval.enumIntervalDesc = IntervalDescription.Minutes;
                        _objBackupInterval.nInterval = Settings.GetInstance()._Configurations.BlockLevelInterval;
                    }
                    else
                    {
                        _objBackupInterval.enumIntervalDesc = IntervalDescription.Hours;
                        _objBackupInterval.nInterval = 24;
                    }
                }

                if (_objBackupInterval.enumIntervalDesc == IntervalDescription.Hours)
                {
                    _IsHours = true;
                }

                if (this.DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()] == DateTime.MinValue)
                {
                    return true;
                }

                // Any description other than Hours is measured in minutes.
                if (_IsHours ? (DateTime.Now - this.DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()]).TotalHours >= _objBackupInterval.nInterval : (DateTime.Now - this.DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()]).TotalMinutes >= _objBackupInterval.nInterval)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the stored version number equals compEngVer, and false when it
        /// differs, when the table is empty (versNum stays -1) or when the query fails. With
        /// several rows, the last one read decides. A table reset with updateWithLatestVersion
        /// false holds -1.
        /// </summary>
        public override bool IsNewCompressionEngineVersion(CompEngEnum compEngVer)
        {
            try
            {
                SQLiteCommand command = new SQLiteCommand(string.Format("Select Version from {0}", CompressionEngineTableName), this.m_dbConn);
                SQLiteDataReader reader = command.ExecuteReader();

                int versNum = -1;

                while (reader.Read())
                {
                    versNum = reader.GetInt32(0);
                }

                return (int)compEngVer == versNum;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed checking compression engine version number.", e);
            }

            return false;
        }

        /// <summary>
        /// Creates the version table if it is missing, then deletes its rows and inserts
        /// compEngVer, or -1 when updateWithLatestVersion is false. Both happen in one
        /// multi-statement command, so the table ends with one row. It returns false on any
        /// exception.
        /// </summary>
        public override bool CreateCompressionEngineVersionTable(CompEngEnum compEngVer, bool updateWithLatestVersion)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Creating new comp table");
                SQLiteCommand command = new SQLiteCommand(this.m_dbConn);
                string cmdExpression = string.Format("CREATE TABLE IF NOT EXISTS {0} (Version INTEGER PRIMARY KEY)", CompressionEngineTableName);
                command.CommandText = cmdExpression;
                int rows = command.ExecuteNonQuery();

                if (rows >= 0)
                {
                    // clear the table and store the new value
                    SQLiteCommand dropCommand = new SQLiteCommand(string.Format("DELETE FROM {0}; Insert or replace into {0} values (@Version);", CompressionEngineTableName), this.m_dbConn);
                    dropCommand.Parameters.AddWithValue("@Version", updateWithLatestVersion ? (int)compEngVer: -1);
                    // The count returned covers both statements and includes the inserted row, so
                    // a value of 0 or less means nothing was inserted.
                    rows = dropCommand.ExecuteNonQuery();

                    if (rows <= 0)
                    {
                        throw new Exception("Failed inserting compression engine version. SQLite error: " + rows);
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                CoreStaticMembers.ologger.LogException("Failed inserting compression engine version number");
            }

            return false;
        }


        /// <summary>
        /// Finds .pst rows whose flags lack bit 17179869184, the bit AddItem adds on update when
        /// bit 2 is set. For each, it deletes the file at RSyncManager.GetSignatureFilePath, then
        /// removes all those rows through RemoveMultiItemsHashIds. An exception while deleting a
        /// file aborts the loop and returns false before any row is removed.
        /// </summary>
        public override bool DeleteCorruptPSTFiles()
        {
            try
            {
                SQLiteCommand command = new SQLiteCommand(string.Format("Select * from {0} where flags & 17179869184 <> 17179869184 AND ItemPath LIKE '%.pst'", s_sSnapshotTableName), this.m_dbConn);
                SQLiteDataReader reader = command.ExecuteReader();

                List<ulong> hashesToRemove = new List<ulong>();

                while (reader.Read())
                {
                    string _sFullItemPath = reader.GetString(reader.GetOrdinal("ItemPath"));
                    ulong hash = Convert.ToUInt64(reader.GetString(reader.GetOrdinal("hash")));

                    try
                    {
                        string filePath = RSyncManager.GetSignatureFilePath(_sFullItemPath);
                        CoreStaticMembers.ologger.LogToFile("Checking file: " + filePath);

                        if (File.Exists(filePath))
                        {
                            int retries = 0;
                            // Deletes, waits 500 ms and re-checks, up to five attempts (about 2.5
                            // s). If the file is still there, the row is queued for removal
                            // anyway.
                            do
                            {
                                File.Delete(filePath);
                                Thread.Sleep(500);
                                retries++;
                            }
                            while (File.Exists(filePath) && retries < 5);

                        }
                        CoreStaticMembers.ologger.LogToFile("Done checking file: " + filePath + " Success: " + (!File.Exists(filePath)));


                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    hashesToRemove.Add(hash);
                }

                if (hashesToRemove.Count > 0)
                {
                    // Row removal happens in one batch after all signature files were handled,
                    // which also clears the keys from the cache and the snapshot set.
                    this.RemoveMultiItemsHashIds(hashesToRemove);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting PST file entries from DB.", e);
                return false;
            }

            return true;
        }
        #endregion
        #endregion
    }


}
