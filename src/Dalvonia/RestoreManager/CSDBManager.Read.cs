/*
 * Loads saved restore state from a SQLite database: each Read method pulls every row of one table
 * (only unconfirmed rows for lastreadyitems) and hands it to a callback field instead of returning
 * a collection. Every method takes the same path: check the shared _connection, run a SELECT, map
 * columns by name into typed values, then invoke the matching delegate with a success flag. A row
 * that fails to convert is logged and, if its key was already read as nonzero, reported with
 * false; reading then goes on with the next row. The callback fields are invoked without a null
 * check, so they need to be assigned before the matching Read method is called.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    public partial class CSDBManager
    {
        /// <summary>
        /// Gets one restorefileinfo row keyed by fileID; on failure the item holds only the fields
        /// read before the exception, with the rest as the constructor left them.
        /// </summary>
        public delegate void ReadFileInfoCallback(ulong key, RestoreFileInfoItem item, bool bSuccess);
        /// <summary>
        /// Gets one deltaitems row as a source/delta ID pair and three flags; on failure the flags
        /// not yet read are false.
        /// </summary>
        public delegate void ReadDeltaItemCallback(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess);
        /// <summary>
        /// Has no success parameter, so the receiver cannot tell a fully read chunk from one cut
        /// short by a conversion error.
        /// </summary>
        public delegate void ReadChunksItemsCallback(ulong fileID, ulong offsetID, RestoreChunkInfo item);
        public delegate void ReadFinishedItemCallback(RestoreWorkers.FinishedItems item, bool bSuccess);
        public delegate void ReadyLastReadyItemsCallback(ulong key, bool bSuccess);

        /// <summary>
        /// Public callback fields, set by the consumer; each Read method calls its own field once
        /// per row, or twice when the callback itself throws.
        /// </summary>
        public ReadFileInfoCallback FInfoCallback = null;
        public ReadDeltaItemCallback DeltaInfCbk = null;
        public ReadChunksItemsCallback ChunksInfCbk = null;
        public ReadFinishedItemCallback FinishedInfoCbk = null;
        public ReadyLastReadyItemsCallback LastReadyItemsCbk = null;

        public bool ReadFileInfo()
        {
            // Without a connection no command can be built, so the method fails at once with false
            // and makes no callback.
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                cmd = new SQLiteCommand("SELECT * FROM restorefileinfo", _connection);
                dr = cmd.ExecuteReader();

                if (dr == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing restorefileinfo read query");
                    return false;
                }

                // Each row gets its own try block, so one bad row is logged and skipped rather
                // than ending the whole read.
                while (dr.Read())
                {
                    RestoreFileInfoItem item = new RestoreFileInfoItem(false);
                    UInt64 key = 0;
                    try
                    {
                        // The signed column is cast to ulong in the default unchecked context, so
                        // a stored -1 becomes 18446744073709551615; a NULL or missing column
                        // throws here and leaves key at 0.
                        key = (ulong)dr.GetInt64(dr.GetOrdinal("fileID"));
                        item.FilePath = dr.GetString(dr.GetOrdinal("RemotePath"));
                        item.DownloadURL = dr.GetString(dr.GetOrdinal("DownloadURL"));
                        item.CSFileID = (ulong)dr.GetInt64(dr.GetOrdinal("CSFileID"));
                        item.FileSizeFlat = (ulong)dr.GetInt64(dr.GetOrdinal("FileSizeFlat"));
                        item.FileSizeCompressed = (ulong)dr.GetInt64(dr.GetOrdinal("FileSizeComp"));
                        item.FileAttributes = dr.GetInt32(dr.GetOrdinal("Attributes"));
                        // The stored integer is read as a Windows file time (100-ns ticks since
                        // 1601 UTC) and turned into local time; a negative value throws and fails
                        // the row.
                        item.ModDate = DateTime.FromFileTime(dr.GetInt64(dr.GetOrdinal("ModificationDate")));
                        item.Flags = (BackupManager.FileFlags.FlagsNumbers)dr.GetInt64(dr.GetOrdinal("Flags"));
                        // Integer flags count as true only when positive: 1 or 2 give true, while
                        // 0 or -1 give false.
                        item.IsRestoreSuccess = dr.GetInt32(dr.GetOrdinal("Finished")) > 0;
                        item.UseLongPathAsDest = dr.GetInt32(dr.GetOrdinal("UseLongPath")) > 0;
                        item.IsRangedFile = dr.GetInt32(dr.GetOrdinal("IsRanged")) > 0;
                        item.FillSize = (ulong)dr.GetInt64(dr.GetOrdinal("FillSize"));

                        // An exception thrown by the callback itself lands in the catch below too,
                        // so the same key can be reported first with true and then with false.
                        FInfoCallback(key, item, true);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading fileinfo");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        // A zero key means the fileID column itself could not be read, so there is
                        // nothing to identify the row and no callback is made.
                        if (key > 0)
                        {
                            FInfoCallback(key, item, false);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                // Reached when the query, a row advance or a callback called from the inner catch
                // throws; the method then reports false after the rows handled so far were already
                // passed on.
                CoreStaticMembers.ologger.LogException("Exception reading from restorefileinfo table");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                return false;
            }
            finally
            {
                // The reader is disposed before the command that created it, whether the method
                // succeeded, returned early or threw.
                if (dr != null)
                {
                    dr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return true;
        }
        public bool ReadDeltaItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                cmd = new SQLiteCommand("SELECT * FROM deltaitems", _connection);
                dr = cmd.ExecuteReader();

                if (dr == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing deltaitems read query");
                    return false;
                }

                while (dr.Read())
                {
                    // These locals are reset for every row, so values from an earlier row cannot
                    // leak into a failure report for this one.
                    ulong sourceId = 0;
                    ulong deltaId = 0;
                    bool bHasBlock = false;
                    bool bIsLinkedRestored = false;
                    bool bIsAnyItemFinished = false;
                    try
                    {
                        // The columns are read in a fixed order, and the failure callback shows
                        // how far it got. If HasBlock fails, sourceId and deltaId keep the values
                        // just read while all three flags stay false.
                        sourceId = (ulong)dr.GetInt64(dr.GetOrdinal("BlockSourceID"));
                        deltaId = (ulong)dr.GetInt64(dr.GetOrdinal("BlockItemID"));
                        bHasBlock = dr.GetInt32(dr.GetOrdinal("HasBlock")) > 0;
                        bIsLinkedRestored = dr.GetInt32(dr.GetOrdinal("IsLinkedRestored")) > 0;
                        bIsAnyItemFinished = dr.GetInt32(dr.GetOrdinal("IsAnyItemFinished")) > 0;

                        DeltaInfCbk(sourceId, deltaId, bHasBlock, bIsLinkedRestored, bIsAnyItemFinished, true);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading deltaitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        // The guard checks only sourceId, so a failure report can carry a deltaId
                        // of 0 when BlockItemID was the column that threw.
                        if (sourceId > 0)
                        {
                            DeltaInfCbk(sourceId, deltaId, bHasBlock, bIsLinkedRestored, bIsAnyItemFinished, false);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from deltaitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return true;
        }
        public bool ReadChunksItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                cmd = new SQLiteCommand("SELECT * FROM ChunkItems", _connection);
                dr = cmd.ExecuteReader();

                if (dr == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing ChunkItems read query");
                    return false;
                }

                while (dr.Read())
                {
                    ulong FileID = 0;
                    ulong offsetID = 0;
                    // A fresh chunk per row keeps a failed row from carrying fields over from the
                    // row before it.
                    RestoreChunkInfo chunk = new RestoreChunkInfo();
                    try
                    {
                        // FileID and offsetID together identify the chunk; RangeStart and RangeEnd
                        // are passed on exactly as stored, with no check of their order.
                        FileID = (ulong)dr.GetInt64(dr.GetOrdinal("FileID"));
                        offsetID = (ulong)dr.GetInt64(dr.GetOrdinal("offsetID"));
                        chunk.RangeStart = (ulong)dr.GetInt64(dr.GetOrdinal("RangeStart"));
                        chunk.RangeEnd = (ulong)dr.GetInt64(dr.GetOrdinal("RangeEnd"));
                        chunk.DownloadURL = dr.GetString(dr.GetOrdinal("DownloadURL"));
                        chunk.IsFinished = dr.GetInt32(dr.GetOrdinal("Finished")) > 0;

                        ChunksInfCbk(FileID, offsetID, chunk);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading ChunkItems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        if (FileID > 0)
                        {
                            // Hands over the partly filled chunk, with the fields up to the
                            // failing column set and the rest at whatever new RestoreChunkInfo()
                            // gave them.
                            ChunksInfCbk(FileID, offsetID, chunk);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from ChunkItems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return true;
        }
        public bool ReadFinishedItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                cmd = new SQLiteCommand("SELECT * FROM finisheditems", _connection);
                dr = cmd.ExecuteReader();

                if (dr == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing finisheditems read query");
                    return false;
                }

                while (dr.Read())
                {
                    // The item itself carries the key, so the failure guard below reads
                    // ItemPathHash rather than a separate local.
                    RestoreWorkers.FinishedItems item = new RestoreWorkers.FinishedItems();
                    try
                    {
                        // ItemPathHash is filled from the FileId column; this is the only place it
                        // is set before the failure guard checks it.
                        item.ItemPathHash = (ulong)dr.GetInt64(dr.GetOrdinal("FileId"));
                        item.ItemPath = dr.GetString(dr.GetOrdinal("Path"));
                        item.IsSuccess = dr.GetInt32(dr.GetOrdinal("IsSuccess")) > 0;
                        // The stored integer is cast to the error enum without a range check, so a
                        // value that no member names still passes through as a number.
                        item.ErrorCode = (LanreNor.RestoreErrors)dr.GetInt32(dr.GetOrdinal("FailErr"));

                        FinishedInfoCbk(item, true);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading finisheditems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        // This branch decides whether a failed row is reported; a row whose FileId
                        // could not be read gets only log output.
                        if (item.ItemPathHash > 0)
                        {
                            FinishedInfoCbk(item, false);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from finisheditems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return true;
        }
        public bool ReadLastReadyItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                // Only rows with Confirmed = 0 are returned, so a confirmed item never reaches the
                // callback.
                cmd = new SQLiteCommand("SELECT * FROM lastreadyitems WHERE Confirmed = 0;", _connection);
                dr = cmd.ExecuteReader();

                if (dr == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing lastreadyitems read query");
                    return false;
                }

                while (dr.Read())
                {
                    ulong key = 0;
                    try
                    {
                        // FileId is the only column read, so a failure here almost always leaves
                        // key at 0 and suppresses the false callback, unless the callback on the
                        // next line throws.
                        key = (ulong)dr.GetInt64(dr.GetOrdinal("FileId"));

                        LastReadyItemsCbk(key, true);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading lastreadyitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                        if (key > 0)
                        {
                            LastReadyItemsCbk(key, false);
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from lastreadyitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            // True only means the table was walked to the end; single rows may still have failed
            // and been reported through the callback with false.
            return true;
        }
    }
}
