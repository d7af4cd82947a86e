/*
 * Keeps the working state of one restore job and moves it between memory, a local database and the
 * copy and SQL restore engines. In memory it holds the items to restore, the pairs of block source
 * and block (delta) files, the finished items and a map from chunk offset IDs to file IDs, each
 * guarded by its own lock, plus copy and delta queues that worker threads drain. Events from
 * RestoreCopyManager and DBBackup are re-raised through this class's own events, and chunk
 * completions are also recorded in the database. For cold-storage jobs, InitCSRestoreJob must open
 * the CSRestore.db database before any Read*FromDB call; those reads then refill the lists through
 * callbacks, and the job settings are saved to and reloaded from an encrypted RestoreInfo.xml.
 * FilterDeltaList then trims the delta pairs and recomputes the byte totals that progress
 * reporting uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Timers;
using JalteTra;
using LanreNor;
using Dalvonia.SQLBackupManager;
using System.Security;
using System.Security.Cryptography;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using static Dalvonia.Databases;
using Dalvonia.RestoreManager;

namespace Dalvonia
{
    /// <summary>
    /// Shared state and helpers for a restore run; one instance serves one job, and the nested
    /// types below are the records it stores in its lists and queues.
    /// </summary>
    public class RestoreWorkers
    {
        #region Classes

        /// <summary>
        /// Describes one SQL backup file that can be restored, with its size, stored hash string,
        /// file ID and backup time.
        /// </summary>
        public class RestoreSQLItemInfo
        {
            public string Path { get; set; }
            public bool Completed { get; set; }
            public SharedClass.RestorationType RestoreType { get; set; }
            public UInt64 FileSize { get; set; }
            public string MurmerHash { get; set; }
            public UInt64 FileID { get; set; }
            public DateTime BackupDate { get; set; }
        }

        /// <summary>
        /// One restorable path of a machine, with the version to restore and whether it is a
        /// folder.
        /// </summary>
        public class RestoreItemInfo
        {
            public string Path { get; set; }
            public bool Folder { get; set; }
            public int Version { get; set; }
            public string AlternativeName { get; set; } //If both are the same should send null here
        }

        /// <summary>
        /// Groups every restorable item of one machine with that machine's flags and cold-storage
        /// job ID.
        /// </summary>
        public class RestoreMachineItemInfo
        {
            public List<RestoreItemInfo> Items { get; set; }

            // the machine flags - deleted, not-deleted etc. 
            public MachineInfo.FlagsNumbers MachineFlags { get; set; }

            // the CS ColdJob ID
            public string ColdJobID { get; set; }

            public RestoreMachineItemInfo()
            {
                this.Items = new List<RestoreItemInfo>(); //A list of ALL Restorable items and foldersin this machine.
                this.MachineFlags = MachineInfo.FlagsNumbers.None; //The Machine Flags, e.g. Deleted Machine etc...
                this.ColdJobID = "-1"; //This will be generated for each machine item, with CS Restore only, else will be -1
            }
        }

        /// <summary>
        /// Same grouping as RestoreMachineItemInfo, but for SQL backup items.
        /// </summary>
        public class RestoreMachineSQLItemInfo
        {
            public List<RestoreSQLItemInfo> Items { get; set; }

            // the machine flags - deleted, not-deleted etc. 
            public MachineInfo.FlagsNumbers MachineFlags { get; set; }

            // the CS ColdJob ID
            public string ColdJobID { get; set; }

            public RestoreMachineSQLItemInfo()
            {
                this.Items = new List<RestoreSQLItemInfo>(); //A list of ALL Restorable items and foldersin this machine.
                this.MachineFlags = MachineInfo.FlagsNumbers.None; //The Machine Flags, e.g. Deleted Machine etc...
                this.ColdJobID = "-1"; //This will be generated for each machine item, with CS Restore only, else will be -1
            }
        }

        /// <summary>
        /// A unit of work for the copy queue: either a whole file (IsRanged false) or one chunk of
        /// a file located by offset ID and byte range.
        /// </summary>
        public struct CopyItem
        {
            public RestoreFileInfoItem RestoreItem;

            // direct chunk copy only if true
            public bool IsRanged;

            // the offset id
            public System.UInt64 RangeOffsetId;

            // the range start
            public System.UInt64 RangeStart;

            // the range end
            public System.UInt64 RangeEnd;

            // the final chunk location
            public string ChunkLocation;

            /// <summary>
            /// default(CopyItem) would leave RestoreItem null; this constructor gives it an empty
            /// item instead, so AddItemToCopyQueue can read RestoreItem.FilePath without a null
            /// check. The parameter value does not change the result.
            /// </summary>
            public CopyItem(bool bInit = false)
            {
                this.RestoreItem = new RestoreFileInfoItem(false);
                this.RangeOffsetId = 0;
                this.RangeStart = 0;
                this.RangeEnd = 0;
                this.IsRanged = false;
                this.ChunkLocation = string.Empty;
            }
        }

        /// <summary>
        /// An item that cannot be restored, with its list key and the verification error found
        /// before the restore began; defaults are key 0 and Success.
        /// </summary>
        public class NonRestorableItems
        {
            public UInt64 ListKey;
            public RestoreFileInfoItem Item;
            public DownloadVerificationError PreRestoreErr;

            public NonRestorableItems()
            {
                this.ListKey = 0;
                this.PreRestoreErr = DownloadVerificationError.Success;
            }
        }

        /// <summary>
        /// Pairs a block source file with its block file; _DeltaList stores these under the source
        /// item's ID, and the block file sits in the restore list under Platform.ComputeHash of
        /// that ID's decimal string.
        /// </summary>
        public class DeltaItem
        {
            private bool _bHasBlock;
            public bool HasBlockItem { get { return _bHasBlock; } set { _bHasBlock = value; } }
            public RestoreFileInfoItem BlockSourceItem = new RestoreFileInfoItem(false);
            public RestoreFileInfoItem BLockItem = new RestoreFileInfoItem(false);
            public bool bIsLinkedItemRestoredSuccessfully = false; //file is present in restored folder and in hybrid

            //this implementetion is for the case where both file and deltafile are restored ex: restore folder examples/testcopy
            public bool IsAnyItemFinished = false;
        }

        /// <summary>
        /// Outcome of one item, stored in _FinishedItems under ItemPathHash; a failed item keeps
        /// its RestoreErrors code here.
        /// </summary>
        public class FinishedItems
        {
            public UInt64 ItemPathHash; //This is the Src ID
            public string ItemPath;
            public bool IsSuccess;
            public RestoreErrors ErrorCode;
        }

        /// <summary>
        /// URL, destination, ID and size for one file to download.
        /// </summary>
        public class DownloadFileInfo
        {
            public string sURL;
            public string sDownloadDestination;
            public UInt64 fileID;
            public UInt64 size;
        }

        #endregion

        /// <summary>
        /// Signatures of the events this class re-raises from the copy manager and the SQL restore
        /// engine.
        /// </summary>
        public delegate void WorkerCopyProgressDelegate(UInt64 fileId, UInt64 totalSize, UInt64 TransferredSize);
        public delegate void WorkerXDeltaCompleteDelegate(UInt64 SourcefileId, bool bSuccess, RestoreErrors code);
        public delegate void WorkerCopyCompleteDelegate(UInt64 fileId, bool bSuccess, RestoreErrors err);
        public delegate void WorkerCopyChunkCompleteDelegate(UInt64 offsetId, bool bSuccess, RestoreErrors err);
        public delegate void WorkerDBRestoreErrorDelegate(UInt64 SourcefileId, bool bSuccess, RestoreErrors code);
        public delegate void WorkerDBRestoreCompleteDelegate(UInt64 fileID, bool bSuccess, string RestoreLocation);
        public delegate void WorkerDBRestoreProgressDelegate(UInt64 TotalDBProgress, UInt64 FileSize, UInt64 FileId);
        /// <summary>
        /// Several names are aliases of the same value, e.g. DVE_FailedContents, FileHashMismatch
        /// and ItemCorrupted are all equal, so a switch can hold only one case label for each such
        /// group.
        /// </summary>
        public enum DownloadVerificationError { Success, AccessDenied, ItemCorrupted, NoNeedToDownload,
            DestinationAccessWarningOnly, DVE_NoBlock, DVE_RemovedFromS3, NoUploadId, NoDownloadUrl, Unknown,
            None = Success, NoError = Success, DVE_None = Success, DestinationAccessFailure = AccessDenied,
            FileHashMismatch = ItemCorrupted, DVE_FailedContents = ItemCorrupted }
        //either restores deletes files, or deleted by date, modification date
        public delegate void DBFileInfoProgressDelegate(Int64 Count);
        /// <summary>
        /// EntryDate and ModifiedDate are aliases of BackupDate and ModificationDate and compare
        /// equal to them.
        /// </summary>
        public enum DateRangeOptions { BackupDate, ModificationDate, EntryDate = BackupDate, ModifiedDate = ModificationDate };

        #region variables

        /// <summary>
        /// Restore settings; LoadCSReastoreInfoFromXml fills many of its fields and
        /// CreateCSRestoreJobXml writes them back.
        /// </summary>
        public RestoreOptions Options;
        public SQLRestoreOptions SQLOptions;
        public Dictionary<string, List<TimelineSelection>> DicRestoreDBFiles;
        /// <summary>
        /// Items to restore, keyed by source file ID; block files use the hashed key described on
        /// DeltaItem. Guarded by _RestoreListLock.
        /// </summary>
        private Dictionary<UInt64, RestoreFileInfoItem> _RestoreList;
        /// <summary>
        /// Delta pairs keyed by the block source's ID; guarded by _DeltaListLock.
        /// </summary>
        private Dictionary<UInt64, DeltaItem> _DeltaList;
        /// <summary>
        /// Items already done, keyed by source ID; guarded by _FinishedItemsLock, and the first
        /// entry for a key is kept.
        /// </summary>
        private Dictionary<UInt64, FinishedItems> _FinishedItems;
        /// <summary>
        /// Maps a chunk offset ID to the ID of the file that owns it; guarded by
        /// _ChunkReferenceLock. A lookup that finds nothing yields 0, so 0 is never a valid file ID
        /// here.
        /// </summary>
        private Dictionary<UInt64, UInt64> _ChunksReferenceList;
        private MachineInfo _machineInfo;
        private List<string> _StatusList;
        /// <summary>
        /// Byte totals for progress: flat (uncompressed) bytes to copy, compressed bytes to
        /// download and flat bytes of database files; DBFileInfoCallback, FilterDeltaList and
        /// UpdateRestoreSize adjust them.
        /// </summary>
        public UInt64 nTotalCopySize;
        public UInt64 nTotalDownloadSize;
        public UInt64 nTotalDBRestoreSize;
        public UInt64 nCurrentBytesDownloaded;
        public UInt64 nCurrentBytesCopied;
        public bool bRestoreDeletedFiles;
        public bool bIsColdStorageRestore;
        public bool IsRemoteRestore;
        public bool IsMobile;
        public Dictionary<string, string> sColdStorageJobIDs;
        public bool IsCustomEncrypted;
        public string EncryptionPassword;
        private RestoreCopyManager _CopyManager;
        public DBBackup _SQLRestore;
        /// <summary>
        /// One lock per collection so that unrelated lists do not block each other;
        /// RemoveChunkTempFiles takes _ChunkReferenceLock and then _RestoreListLock inside it, so
        /// code that needs both should take them in that order.
        /// </summary>
        private object _RestoreListLock;
        private object _BlockLvelListLock;
        private object _FinishedItemsLock;
        private object _ProgressStatusLock;
        private object _DeltaListLock;
        private object _CopyQueueLock;
        private object _DeltaQueueLock;
        private object _ChunkReferenceLock;
        /// <summary>
        /// Manual-reset, so once AbortWorker sets it every later IsWorkerAborted call returns true.
        /// </summary>
        private ManualResetEvent _eventAbort;
        public DBFileInfoProgressDelegate DBFileInfoProgressCbk;
        private Queue<CopyItem> _CopyQueue;
        private Queue<DeltaItem> _DeltaQueue;
        /// <summary>
        /// With _progressSpan, limits DBFileInfoProgressCbk to one call per 100 ms while rows are
        /// read from the database.
        /// </summary>
        private DateTime _lastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _progressSpan = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// One verifier reused by VerifyFileDownload for every item.
        /// </summary>
        private VerifyRestoreRequirements _verify = new VerifyRestoreRequirements();

        public string TempServer {get; set;}
        public bool IsVersionRestore {get; set;}
        public int FileVersion {get; set;}
        public bool EnableDateRange {get; set;}
        public bool MultiThreadedDownload {get; set;}
        public string tvSourceMachineGUID {get; set;}
        public string tvRestoreToken {get; set;}

        // store DateTimes with date only, or with explicit timestamps? "true" for explicit timestamps
        private DateTime _dateStart;
        /// <summary>
        /// Without explicit dates only the day counts: a start set to 15:30 on some day reads back
        /// as midnight at the start of that day.
        /// </summary>
        public DateTime DateRangeStart
        {
            get
            {
                if (UseExplicitDates == true)
                {
                    return _dateStart;
                }
                else
                {
                    return _dateStart.Date;
                }
            }
            set
            {
                _dateStart = value;
            }
        }

        //date range to check
        private DateTime _dateEnd;
        /// <summary>
        /// Without explicit dates the end is moved to midnight after the stored day, so a range
        /// ending at 10:00 on a day takes in that whole day. DateTime.MaxValue is returned
        /// unchanged, and for any other time on the last day DateTime can hold, AddDays throws and
        /// the catch falls back to that day's midnight.
        /// </summary>
        public DateTime DateRangeEnd
        {
            get
            {
                // no "day after" for MaxValue case.
                if ((_dateEnd == DateTime.MaxValue) || (UseExplicitDates == true))
                {
                    return _dateEnd;
                }
                else
                {
                    DateTime tempDate;
                    try
                    {
                        tempDate = _dateEnd.Date;
                        tempDate = tempDate.AddDays(1);
                    }
                    catch (System.Exception)
                    {
                        tempDate = _dateEnd.Date;
                    }
                    return tempDate;
                }
            }
            set
            {
                _dateEnd = value;
            }
        }

        // store DateTimes with date only (false), or with explicit timestamps (true)?
        public bool UseExplicitDates {get; set;}

        //Either date or modification date
        public DateRangeOptions DateRangeOption {get; set;}
        /// <summary>
        /// Upper bound on files per download request, 2000, exposed read-only through
        /// MAX_FILES_PER_DOWNLOAD.
        /// </summary>
        private static int _MAX_FILES_PER_DOWNLOAD_REQUEST = 2000;
        public static int MAX_FILES_PER_DOWNLOAD
        {
            get
            {
                return _MAX_FILES_PER_DOWNLOAD_REQUEST;
            }
        }
        /// <summary>
        /// Time of the last DBProgressEvent raised by CreateBackupDB, used to space those events at
        /// least 500 ms apart.
        /// </summary>
        private DateTime _LastProgress = DateTime.Now;

        public event WorkerCopyProgressDelegate eventWorkerCopyProgress;
        /// <summary>
        /// These wrappers raise the event directly, so a handler must be attached before the copy
        /// manager or SQL engine calls them, or the call throws NullReferenceException.
        /// </summary>
        private void WorkerCopyProgress(UInt64 fileId, UInt64 totalSize, UInt64 TransferredSize)
        {
            eventWorkerCopyProgress(fileId, totalSize, TransferredSize);
        }

        public event WorkerXDeltaCompleteDelegate eventWorkerXDeltaComplete;
        private void WorkerXDeltaComplete(UInt64 SourceFileId, bool bSuccess, RestoreErrors error)
        {
            eventWorkerXDeltaComplete(SourceFileId, bSuccess, error);
        }

        public event WorkerCopyCompleteDelegate eventWorkerCopyComplete;
        private void WorkerCopyComplete(UInt64 fileId, bool bSuccess, RestoreErrors err)
        {
            eventWorkerCopyComplete(fileId, bSuccess, err);
            
        }

        public event WorkerCopyChunkCompleteDelegate eventWorkerCopyChunkComplete;
        /// <summary>
        /// Runs for every finished chunk, whatever bSuccess is: the offset is removed from the
        /// ready table, the removal is committed, and UpdateChunkInfo marks the chunk finished and
        /// clears its download URL and cache path before listeners hear of it, so a resumed job
        /// never retries the chunk.
        /// </summary>
        private void WorkerCopyChunkComplete(UInt64 offsetId, bool bSuccess, RestoreErrors err)
        {
            RemoveReadyCSItemFromDB(offsetId);
            ForceCommitAllPendingTransactions();
            UpdateChunkInfo(offsetId, true);

            eventWorkerCopyChunkComplete(offsetId, bSuccess, err);
        }

        public event WorkerDBRestoreCompleteDelegate eventWorkerDBRestoreComplete;
        private void WorkerDBRestoreComplete(UInt64 fileID, bool bSuccess, string RestoreLocation)
        {
            eventWorkerDBRestoreComplete(fileID, bSuccess, RestoreLocation);
        }

        public event WorkerDBRestoreProgressDelegate eventWorkerDBRestoreProgress;
        private void WorkerDBRestoreProgress(UInt64 TotalDBProgress, UInt64 FileSize, UInt64 FileId)
        {
            eventWorkerDBRestoreProgress(TotalDBProgress, FileSize, FileId);
        }

        public event WorkerDBRestoreErrorDelegate eventWorkerDBRestoreError;
        private void WorkerDBRestoreError(UInt64 SourceFileId, bool bSuccess, RestoreErrors error)
        {
            eventWorkerDBRestoreError(SourceFileId, bSuccess, error);
        }

        /// <summary>
        /// Deletes the "&lt;restore location&gt;.zlztmp" file of every referenced chunk, first
        /// building the destination if the item has none. Each file gets up to five delete attempts
        /// 500 ms apart, stopping once it is gone; File.Delete does not throw when the file is
        /// already absent, and a failure on one item is logged and the loop moves to the next.
        /// </summary>
        public void ClearChunkCache()
        {
            foreach (KeyValuePair<UInt64, UInt64> element in _ChunksReferenceList)
            {
                try
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(element.Value);
                    if (item == null)
                        continue;

                    //build destination if not set
                    VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, this.Options);

                    if (!String.IsNullOrEmpty(item.RestoreLocation))
                    {
                        string ChunkLoc = item.RestoreLocation + ".zlztmp";

                        CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + ChunkLoc);

                        //try delete the chunk 5 times
                        int n = 0;
                        do
                        {
                            File.Delete(ChunkLoc);
                            if (File.Exists(ChunkLoc) == false)
                                break;
                            System.Threading.Thread.Sleep(500);
                        } while (++n < 5);
                    }
                }
                catch (Exception exc)
                {
                    CoreStaticMembers.ologger.LogException(exc.Message, exc);
                }
            }    
        }

        public delegate void DBProgressDelegate(double dPercentageComplete);
        public event DBProgressDelegate DBProgressEvent;

        /// <summary>
        /// Writes every restore-list item with a file path into the MiniDBManager database at the
        /// configured DB path, all inside one transaction, and reports progress through
        /// DBProgressEvent. Returns false if any step throws; the three flags record which setup
        /// steps succeeded so that the finally block undoes only those, in reverse order.
        /// </summary>
        public bool CreateBackupDB()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadFeaturesXML();
            MiniDBManager DBManager = new MiniDBManager(settings._DalvoniaPaths.DBPath);
            bool bRet = true;
            bool bIsDbConnected = false;
            bool bIsTransactionBegan = false;
            bool bIsInsertInitialized = false;

            try
            {
                //create database if it doesn't exist
                if (File.Exists(settings._DalvoniaPaths.DBPath) == false)
                {
                    if (DBManager.CreateDB() == false)
                        throw new Exception("Failed creating database at path: " + settings._DalvoniaPaths.DBPath);
                }

                //connect to database
                if (DBManager.ConnectDB() == false)
                    throw new Exception("Failed initializing DB connection");
                bIsDbConnected = true;

                //begin transaction
                if (DBManager.BeginTransaction() == false)
                    throw new Exception("Failed beginning transaction");
                bIsTransactionBegan = true;

                //initialize insert statement
                if (DBManager.InitInsert() == false)
                    throw new Exception("Failed initializing Insert command");
                bIsInsertInitialized = true;

                int nCurCount = 0;
                // Items without a FilePath are skipped but still counted, so progress still
                // reaches the full list size.
                foreach (UInt64 key in _RestoreList.Keys)
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(key);
                    if (item != null && !String.IsNullOrEmpty(item.FilePath))
                    {
                        MiniDBManager.DBItem DBItemToInsert;
                        // Each row is keyed by a hash of the destination path, not of the source
                        // path.
                        DBItemToInsert.Hash = Platform.ComputeHashEx(item.RestoreLocation).ToString();
                        DBItemToInsert.ModDate = item.ModDate;
                        DBItemToInsert.Size = item.FileSizeFlat;
                        DBItemToInsert.Path = item.RestoreLocation;
                        DBItemToInsert.Flags = (long)item.Flags;

                        //Add item to database via Insert command within a transaction
                        if (DBManager.InsertInDB(DBItemToInsert) == false)
                            throw new Exception("Failed inserting into DB: " + item.RestoreLocation);
                    }

                    nCurCount++;

                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, 500);
                    DateTime now = System.DateTime.Now;

                    if (now >= _LastProgress.Add(ts))
                    {
                        // Percentage of keys visited: after 250 of 1000 keys this gives 25.0. It
                        // is sent without waiting, and at most once per 500 ms.
                        double dPercent = ((double)nCurCount / (double)_RestoreList.Keys.Count) * 100;
                        DBProgressEvent.BeginInvoke(dPercent, null, null);
                        _LastProgress = now;
                    }

                }

                // A final 100 always follows the loop, because the throttle may have held back the
                // last update.
                DBProgressEvent.BeginInvoke(100, null, null);
            }
            catch(System.Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while creating the restore DB", LogActionStatus.Success, LogActionType.TypeProcessing);
                CoreStaticMembers.ologger.LogToFile("Exception: " + exc.Message, LogActionStatus.Success, LogActionType.TypeProcessing);
                bRet = false;
            }
            finally
            {
                //close the insert
                if (bIsInsertInitialized == true)
                    DBManager.DeInitInsert();

                //end transaction
                if (bIsTransactionBegan == true)
                    DBManager.EndTransaction();

                //disconnect from database
                if (bIsDbConnected == true)
                    DBManager.DisconnectDB();
            }

            return bRet;
        }
        #endregion

        #region ColdStorage
        /// <summary>
        /// SQL server name that OnProgressTimer passes to the restore engine when asking for
        /// progress.
        /// </summary>
        private string _serverName;
        private System.Timers.Timer Progresstimer = new System.Timers.Timer();
        /// <summary>
        /// Static, so every instance serializes its reads and writes of RestoreInfo.xml on the same
        /// lock.
        /// </summary>
        public static object _csjobxmlLock = new object();

        /// <summary>
        /// Cold-storage database and its path; _bIsCSDBInitialized becomes true only after
        /// InitCSRestoreJob has connected, and every Read*FromDB call checks it.
        /// </summary>
        private CSDBManager _csDBManager;
        private string _csDBPath;
        private bool _bIsCSDBInitialized;

        //boolean to track if the restore is a files restore or db restore
        public bool IsFilesRestore = true;

        //files that have been detected as ready to be downloaded -- as soon as their end downloadurls
        //were received they will be batch updated in the db as ready -- then consumed as a batch by the
        //restore engine such that the file is ready for download from the server
        public List<UInt64> PendingCSReadyIDs = new List<UInt64>();

        //total files processed and read from the file info db, required to update a progress indicator
        private long _nTotalFilesProcessed;

        /// <summary>
        /// Static flag read by OnProgressTimer; while it is false each tick only restarts the
        /// timer.
        /// </summary>
        static public bool bIsDBRstrOperationInProgress = false;

        public bool IsDBConnected
        {
            get { return _bIsCSDBInitialized; }
        }

        /// <summary>
        /// Called by the database manager for each file-info row. A good row goes into the restore
        /// list without being written back (bAddToCSDB false), since it came from the database.
        /// Sizes are added to the totals even for a bad row, and DBFileInfoProgressCbk must be set
        /// before reading because it is called without a null check.
        /// </summary>
        private void DBFileInfoCallback(UInt64 key, RestoreFileInfoItem item, bool bSuccess)
        {
            if (bSuccess == true)
            {
                AddOrUpdateItemInRestoreList(key, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from restorefileinfo table");
                CoreStaticMembers.ologger.LogError("Source ID: " + key.ToString());
            }

            nTotalCopySize += item.FileSizeFlat;
            nTotalDownloadSize += item.FileSizeCompressed;
            if (IsFilesRestore == false)
                nTotalDBRestoreSize += item.FileSizeFlat;
            _nTotalFilesProcessed++;

            if ((DateTime.Now >= _lastSentProgressDate.Add(_progressSpan)))
            {
                _lastSentProgressDate = DateTime.Now;
                DBFileInfoProgressCbk(_nTotalFilesProcessed);
            }
        }

        /// <summary>
        /// Rebuilds a DeltaItem from both IDs. The file-info rows must already be loaded: if an ID
        /// is missing, GetItemInRestoreListByID returns an empty item, and FilterDeltaList later
        /// drops a pair whose source path is empty.
        /// </summary>
        private void DBDeltaInfoCallback(UInt64 sourceKey, UInt64 deltaKey , bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess)
        {
            if (bSuccess == true)
            {
                RestoreFileInfoItem sourceItem = GetItemInRestoreListByID(sourceKey);
                RestoreFileInfoItem deltaItem = GetItemInRestoreListByID(deltaKey);
                RestoreWorkers.DeltaItem DelItem = new RestoreWorkers.DeltaItem();
                DelItem.BlockSourceItem = sourceItem;
                DelItem.BLockItem = deltaItem;
                DelItem.HasBlockItem = bHasBlock;
                DelItem.bIsLinkedItemRestoredSuccessfully = isLinkedRestored;
                DelItem.IsAnyItemFinished = isAnyItemFinished;
                AddOrUpdateItemInDeltaList(sourceKey, DelItem, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from deltaitems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + sourceKey.ToString());
            }
        }

        /// <summary>
        /// Refills the finished list from the database without writing the row back.
        /// </summary>
        private void DBFinishedItemsCallback(RestoreWorkers.FinishedItems item, bool bSuccess)
        {
            if (bSuccess == true)
            {
                AddFileToFinishedList(item.ItemPathHash, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from finisheditems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + item.ItemPathHash.ToString());
            }
        }

        /// <summary>
        /// The key may be a chunk offset ID or a file ID: GetFileIdFromOffset maps a known offset
        /// to its file and returns 0 otherwise, in which case the key is used as the file ID. Chunk
        /// rows must therefore be read before this, or chunk keys are looked up as file IDs.
        /// </summary>
        private void DBLastReadyItemsCallback(UInt64 key, bool bSuccess)
        {
            UInt64 FileKey = GetFileIdFromOffset(key);
            if (FileKey == 0)
                FileKey = key;
            RestoreFileInfoItem item = GetItemInRestoreListByID(FileKey);
            if (bSuccess && (item != null) && String.IsNullOrEmpty(item.FilePath) == false)
            {
                // Queued as ready; PendingCSReadyIDs is filled here for later batch handling.
                PendingCSReadyIDs.Add(FileKey);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("No download url specified for file: " + item.FilePath);
                CoreStaticMembers.ologger.LogError("File will be added to failed list");

                // An item with no usable entry is recorded as failed with FileNoNeedToExtract, and
                // that record is also written to the database, because the default bWriteToDB is
                // true.
                RestoreWorkers.FinishedItems FinishedItem = new RestoreWorkers.FinishedItems();
                FinishedItem.ErrorCode = RestoreErrors.FileNoNeedToExtract;
                FinishedItem.IsSuccess = false;
                FinishedItem.ItemPath = item.RestoreLocation;
                FinishedItem.ItemPathHash = FileKey;
                AddFileToFinishedList(FinishedItem.ItemPathHash, FinishedItem);
            }
        }

        /// <summary>
        /// Called for each chunk row. The owning file must already be in the restore list, and
        /// offset ID 0 is rejected because 0 is what GetFileIdFromOffset returns for "not found".
        /// </summary>
        private void ChunksItemsCallback(UInt64 fileID, UInt64 offsetID, RestoreChunkInfo item)
        {
            RestoreFileInfoItem file = GetItemInRestoreListByID(fileID);
            if ((file == null) || string.IsNullOrEmpty(file.FilePath) || (offsetID == 0))
            {
                CoreStaticMembers.ologger.LogError("Invalid fileID for chunk item");
                CoreStaticMembers.ologger.LogError(string.Format("FileID: {0} ### OffsetID: {1}", fileID, offsetID));
                return;
            }

            // add a reference count to the list 
            AddChunkReference(offsetID, fileID);
            
            //add the chunk info item from the db
            file.AddOrUpdateChunkInfo(offsetID, item);
            AddOrUpdateItemInRestoreList(fileID, file, false);
        }

        //load cold storage restore information from the restoreinfo.xml
        public bool LoadCSReastoreInfoFromXml()
        {
            Settings settings = Settings.GetInstance();
            if (string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("Failed reading CSRestore folder path");
                return false;
            }
            if (Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath) == false)
            {
                CoreStaticMembers.ologger.LogError("CS Restore directory does not exist");
                return false;
            }
            string CSRestoreXmlPath = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
            if (File.Exists(CSRestoreXmlPath))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // With no resolver set, XmlDocument does not fetch external DTDs or entities named
                // in the file.
                doc.XmlResolver = null;
                try
                {
                    string xmlDoc = string.Empty;
                    lock (_csjobxmlLock)
                    {
                        Settings.LoadSecureFile(CSRestoreXmlPath, settings._MK, ref xmlDoc);
                    }

                    if (string.IsNullOrEmpty(xmlDoc))
                    {
                        throw new System.Exception("Failed to load temp credential file");
                    }

                    // Collected locally and handed to SetMachineInfo only after every required
                    // node has been read.
                    MachineInfo mInfo = new MachineInfo();
                    doc.LoadXml(xmlDoc);
                    System.Xml.XmlNode xNode = null;

                    xNode = doc.SelectSingleNode("JobInfo/Email");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        mInfo.AccountEmail = xNode.InnerText;
                    }
                    else throw new Exception("Failed reading email value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/Password");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        mInfo.AccountPassWord = xNode.InnerText;
                    }
                    else throw new Exception("Failed reading AccountPassWord value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/MachineGUID");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        mInfo.MachineGUID = xNode.InnerText;
                    }
                    else throw new Exception("Failed reading MachineGUID value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/CSJobID");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        try
                        {
                            // Format is machine|job pairs separated by ';': "A|1;B|2;" gives {A:1,
                            // B:2}, and the trailing ';' produces no entry because empty parts are
                            // removed. A part without exactly one '|', or a machine key already in
                            // sColdStorageJobIDs, fails the whole load, since entries are added
                            // rather than replaced.
                            string[] sMAchine = xNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string s in sMAchine)
                            {
                                string[] IDs = s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                if (IDs.Length != 2)
                                    throw new Exception("Failed reading CSJobID value from xml");
                                sColdStorageJobIDs.Add(IDs[0], IDs[1]);
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception("Failed reading CSJobID value from xml");
                        }
                    }
                    else
                        throw new Exception("Failed reading CSJobID value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/RestoreDeleted");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        // Only the exact text "1" counts as true; "true" or "yes" read as false.
                        bRestoreDeletedFiles = (xNode.InnerText == "1");
                    }
                    else
                    {
                        bRestoreDeletedFiles = false;
                        CoreStaticMembers.ologger.LogError("Failed reading RestoreDeleted value from xml, deleted files will be skipped if encountered");
                    }

                    xNode = doc.SelectSingleNode("JobInfo/VersionRestore");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                        IsVersionRestore = xNode.InnerText == "1";
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading version restore info from xml -- assuming normal restore");
                        IsVersionRestore = false;
                    }

                    // A VersionNumber that is missing or not an integer sets FileVersion to -1 and
                    // also turns IsVersionRestore off, even if VersionRestore was "1".
                    xNode = doc.SelectSingleNode("JobInfo/VersionNumber");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                        try
                        {
                            FileVersion = Convert.ToInt32(xNode.InnerText);
                        }
                        catch (System.Exception exc)
                        {
                            CoreStaticMembers.ologger.LogException("Exception parsing version info from CS XML, assuming normal restore", exc);
                            FileVersion = -1;
                            IsVersionRestore = false;
                        }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Error parsing version info from CS XML, assuming normal restore");
                        FileVersion = -1;
                        IsVersionRestore = false;
                    }

                    xNode = doc.SelectSingleNode("JobInfo/IsEncrypted");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        IsCustomEncrypted = (xNode.InnerText == "1" ? true : false);
                    }
                    else throw new Exception("Failed reading IsEncrypted value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/Server");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        TempServer = xNode.InnerText;
                    }
                    else TempServer = "";

                    xNode = doc.SelectSingleNode("JobInfo/MultiThread");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                        MultiThreadedDownload = xNode.InnerText == "1";
                    else
                        MultiThreadedDownload = false;

                    // EncPass is needed only for encrypted jobs: if present it must be non-empty
                    // when IsEncrypted is "1". If it is absent from an unencrypted job,
                    // EncryptionPassword keeps whatever value it had before.
                    xNode = doc.SelectSingleNode("JobInfo/EncPass");
                    if (xNode != null)
                    {
                        EncryptionPassword = xNode.InnerText;
                        if (IsCustomEncrypted && string.IsNullOrEmpty(EncryptionPassword))
                        {
                            throw new Exception("Empty encryption password specified in xml");
                        }
                    }
                    else if (IsCustomEncrypted == true)
                    {
                        throw new Exception("Failed reading EncPass value from xml");
                    }

                    // RL and RO are stored as integers and cast back to their enum types; a value
                    // that is not an integer throws and fails the load.
                    xNode = doc.SelectSingleNode("JobInfo/RL");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        Options.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(xNode.InnerText);
                    }
                    else throw new Exception("Failed reading Restore location options value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/RO");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        Options.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(xNode.InnerText);
                    }
                    else throw new Exception("Failed reading Restore options value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/CachePath");
                    if ((xNode != null) && string.IsNullOrEmpty(xNode.InnerText) == false)
                    {
                        Options.sDownloadCacheFolder = xNode.InnerText;
                    }
                    else throw new Exception("Failed reading CachePath value from xml");

                    // The node must exist, but it may be empty unless RL is RL_ALTERNATIVE.
                    xNode = doc.SelectSingleNode("JobInfo/AlternateRestorePath");
                    if (xNode != null)
                    {
                        Options.sAlternativeLocation = xNode.InnerText;
                        if ((Options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE) && string.IsNullOrEmpty(Options.sAlternativeLocation))
                            throw new Exception("Could not read alternative restore location from xml");
                    }
                    else throw new Exception("Failed reading AlternateRestorePath value from xml");

                    xNode = doc.SelectSingleNode("JobInfo/ViewPath");
                    if (xNode != null)
                    {
                        Options.sCurrentViewParentPath = xNode.InnerText;
                    }
                    else throw new Exception("Failed reading ViewPath value from xml");

                    // The old paths are cleared first, so only the nodes present in this file end
                    // up in RestoreMachinePaths.
                    Options.RestoreMachinePaths.Clear();
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathDesktop");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathDocuments");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathMusic");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathMusic] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathPictures");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathPictures] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgramData");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgramData] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles64");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles64] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles86");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles86] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathVideos");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathVideos] = xNode.InnerText;
                    xNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathWindows");
                    if (xNode != null)
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathWindows] = xNode.InnerText;

                    SetMachineInfo(mInfo);
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading restore info file");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", exc);
                    return false;
                }

                return true;
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Could not find restore info file");
                return false;
            }
        }

        /// <summary>
        /// Writes the current job state to RestoreInfo.xml in the layout LoadCSReastoreInfoFromXml
        /// reads, encrypted through Settings.SaveSecureFile with settings._MK, all under the shared
        /// XML lock. _machineInfo must be set; if it is null, or any write throws, the method logs
        /// and returns false. If sColdStorageJobIDs is empty, an empty CSJobID is written, and the
        /// loader rejects that.
        /// </summary>
        public bool CreateCSRestoreJobXml()
        {
            lock (_csjobxmlLock)
            {
                Settings settings = Settings.GetInstance();
                if (!string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
                {
                    System.IO.Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                }
                else
                {
                    return false;
                }
                string CSRestoreXmlPath = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    System.Xml.XmlNode mainNode = doc.CreateElement("JobInfo");

                    System.Xml.XmlElement eleEmail = doc.CreateElement("Email");
                    eleEmail.InnerText = _machineInfo.AccountEmail;
                    mainNode.AppendChild(eleEmail);

                    System.Xml.XmlElement elePassword = doc.CreateElement("Password");
                    elePassword.InnerText = _machineInfo.AccountPassWord;
                    mainNode.AppendChild(elePassword);

                    System.Xml.XmlElement eleMachineGUID = doc.CreateElement("MachineGUID");
                    eleMachineGUID.InnerText = _machineInfo.MachineGUID;
                    mainNode.AppendChild(eleMachineGUID);

                    System.Xml.XmlElement eleCSJobID = doc.CreateElement("CSJobID");
                    string CSIDS = string.Empty;
                    foreach (KeyValuePair<string, string> ID in sColdStorageJobIDs)
                    {
                        // Each pair is written as key|value followed by ';', e.g. {A:1, B:2}
                        // becomes "A|1;B|2;".
                        CSIDS += (ID.Key + "|" + ID.Value + ";");
                    }
                    eleCSJobID.InnerText = CSIDS;
                    mainNode.AppendChild(eleCSJobID);

                    System.Xml.XmlElement eleDeleted = doc.CreateElement("RestoreDeleted");
                    eleDeleted.InnerText = (bRestoreDeletedFiles == true) ? "1" : "0";
                    mainNode.AppendChild(eleDeleted);

                    System.Xml.XmlElement eleVersRstr = doc.CreateElement("VersionRestore");
                    eleVersRstr.InnerText = (IsVersionRestore == true) ? "1" : "0";
                    mainNode.AppendChild(eleVersRstr);

                    System.Xml.XmlElement eleVer = doc.CreateElement("VersionNumber");
                    // -1 is written when no version restore is active, matching the fallback the
                    // loader uses.
                    eleVer.InnerText = (IsVersionRestore == true) ? FileVersion.ToString() : "-1";
                    mainNode.AppendChild(eleVer);

                    System.Xml.XmlElement eleServer = doc.CreateElement("Server");
                    eleServer.InnerText = TempServer;
                    mainNode.AppendChild(eleServer);

                    System.Xml.XmlElement eleEncrypted = doc.CreateElement("IsEncrypted");
                    // The flag comes from whether a password is set, not from IsCustomEncrypted,
                    // so after a reload IsCustomEncrypted matches the password's presence.
                    eleEncrypted.InnerText = (string.IsNullOrEmpty(this.EncryptionPassword) ? "0" : "1");
                    mainNode.AppendChild(eleEncrypted);

                    System.Xml.XmlElement eleEncPass = doc.CreateElement("EncPass");
                    eleEncPass.InnerText = EncryptionPassword ?? "";
                    mainNode.AppendChild(eleEncPass);

                    System.Xml.XmlElement eleRL = doc.CreateElement("RL");
                    eleRL.InnerText = ((int)Options.RL).ToString();
                    mainNode.AppendChild(eleRL);

                    System.Xml.XmlElement eleRO = doc.CreateElement("RO");
                    eleRO.InnerText = ((int)Options.RO).ToString();
                    mainNode.AppendChild(eleRO);

                    System.Xml.XmlElement eleCachePath = doc.CreateElement("CachePath");
                    eleCachePath.InnerText = Options.sDownloadCacheFolder;
                    mainNode.AppendChild(eleCachePath);

                    System.Xml.XmlElement eleMultiThreaded = doc.CreateElement("MultiThread");
                    eleMultiThreaded.InnerText = (MultiThreadedDownload == true) ? "1" : "0";
                    mainNode.AppendChild(eleMultiThreaded);

                    System.Xml.XmlElement eleAlternatRstrPath = doc.CreateElement("AlternateRestorePath");
                    eleAlternatRstrPath.InnerText = Options.sAlternativeLocation;
                    mainNode.AppendChild(eleAlternatRstrPath);

                    System.Xml.XmlElement eleCurrentViewPath = doc.CreateElement("ViewPath");
                    eleCurrentViewPath.InnerText = Options.sCurrentViewParentPath;
                    mainNode.AppendChild(eleCurrentViewPath);

                    System.Xml.XmlNode eleMachinePaths = doc.CreateElement("MachinePaths");
                    // Only the nine known path kinds are written; any other key in the dictionary
                    // is skipped by the switch.
                    foreach (KeyValuePair<RestoreOptions.MachinePaths, string> path in Options.RestoreMachinePaths)
                    {
                        switch (path.Key)
                        {
                            case RestoreOptions.MachinePaths.PathDesktop:
                                System.Xml.XmlElement eleDesktop = doc.CreateElement("PathDesktop");
                                eleDesktop.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleDesktop);
                                break;

                            case RestoreOptions.MachinePaths.PathDocuments:
                                System.Xml.XmlElement eleDocuments = doc.CreateElement("PathDocuments");
                                eleDocuments.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleDocuments);
                                break;

                            case RestoreOptions.MachinePaths.PathMusic:
                                System.Xml.XmlElement eleMusic = doc.CreateElement("PathMusic");
                                eleMusic.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleMusic);
                                break;

                            case RestoreOptions.MachinePaths.PathPictures:
                                System.Xml.XmlElement elePictures = doc.CreateElement("PathPictures");
                                elePictures.InnerText = path.Value;
                                eleMachinePaths.AppendChild(elePictures);
                                break;

                            case RestoreOptions.MachinePaths.PathProgFiles64:
                                System.Xml.XmlElement eleProgFiles64 = doc.CreateElement("PathProgFiles64");
                                eleProgFiles64.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleProgFiles64);
                                break;

                            case RestoreOptions.MachinePaths.PathProgFiles86:
                                System.Xml.XmlElement eleProgFiles86 = doc.CreateElement("PathProgFiles86");
                                eleProgFiles86.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleProgFiles86);
                                break;

                            case RestoreOptions.MachinePaths.PathProgramData:
                                System.Xml.XmlElement eleProgData = doc.CreateElement("PathProgramData");
                                eleProgData.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleProgData);
                                break;

                            case RestoreOptions.MachinePaths.PathVideos:
                                System.Xml.XmlElement eleVideos = doc.CreateElement("PathVideos");
                                eleVideos.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleVideos);
                                break;

                            case RestoreOptions.MachinePaths.PathWindows:
                                System.Xml.XmlElement eleWindows = doc.CreateElement("PathWindows");
                                eleWindows.InnerText = path.Value;
                                eleMachinePaths.AppendChild(eleWindows);
                                break;
                        }
                    }
                    mainNode.AppendChild(eleMachinePaths);

                    doc.AppendChild(mainNode);

                    Settings.SaveSecureFile(CSRestoreXmlPath, settings._MK, doc.InnerXml);
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating Restoreinfo.xml, the job cannot be resumed");
                    CoreStaticMembers.ologger.LogException("Exception message: ", exc);
                    return false;
                }

                return true;
            }
        }

        // forceNewJob deletes the existing cs db before connecting
        public bool InitCSRestoreJob(bool forceNewJob = false)
        {
            Settings settings = Settings.GetInstance();
            if (!string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                System.IO.Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
            }
            else
            {
                return false;
            }
            bool bRet = false;
            try
            {
                //initialize the cs restore db manager
                this._csDBPath = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "CSRestore.db");
                // Holds whether the file already exists; when it is false, CreateDB runs below.
                // With forceNewJob the existing file is deleted first, so the job starts with an
                // empty database.
                bool bCreateDB = File.Exists(this._csDBPath);

                // force new job
                if (bCreateDB && forceNewJob)
                {
                    File.Delete(this._csDBPath);
                    bCreateDB = false;
                }

                this._csDBManager = new CSDBManager(this._csDBPath);

                //initialize callbacks -- these fire when any read is executed that succeeds
                _csDBManager.FInfoCallback += new CSDBManager.ReadFileInfoCallback(DBFileInfoCallback);
                _csDBManager.DeltaInfCbk += new CSDBManager.ReadDeltaItemCallback(DBDeltaInfoCallback);
                _csDBManager.FinishedInfoCbk += new CSDBManager.ReadFinishedItemCallback(DBFinishedItemsCallback);
                _csDBManager.LastReadyItemsCbk += new CSDBManager.ReadyLastReadyItemsCallback(DBLastReadyItemsCallback);
                _csDBManager.ChunksInfCbk += new CSDBManager.ReadChunksItemsCallback(ChunksItemsCallback);

                //create db if it doesn't exist
                if (bCreateDB == false)
                {
                    _csDBManager.CreateDB();
                }

                //connect to database
                this._csDBManager.ConnectDB();

                bRet = true;

                _bIsCSDBInitialized = true;
            }
            catch (System.Exception exc)
            {
                CoreStaticMembers.ologger.LogException("Failed connecting to restore DB");
                CoreStaticMembers.ologger.LogException("Exception: ", exc);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Opens the job database if that has not happened yet, then prepares its write
        /// transactions. Returns false when there is no manager or when either step fails.
        /// </summary>
        public bool InitCSRestoreDBForWriting() //used when doing regular restore
        {
            bool bRet = true;
            if (this._csDBManager == null || !_bIsCSDBInitialized)
            {
                bRet = this.InitCSRestoreJob();
            }
            if (this._csDBManager == null)
                return false;
            
            //init transactions for writing 
            if (bRet)
                bRet = this._csDBManager.InitWriters();

            return bRet;
        }

        /// <summary>
        /// Commits whatever the manager holds pending and, by default, starts a new transaction;
        /// returns false only when no manager exists.
        /// </summary>
        public bool ForceCommitAllPendingTransactions(bool bStartNew = true)
        {
            if (_csDBManager != null)
            {
                _csDBManager.ForceCommitTransactions(bStartNew);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The read methods need an initialized database and report each row through the callbacks
        /// set in InitCSRestoreJob. Read file info before chunk and delta items, and chunk items
        /// before last-ready items, because those callbacks look up entries loaded earlier.
        /// </summary>
        public bool ReadFileInfoFromDB()
        {
            _nTotalFilesProcessed = 0;
            if ((this._csDBManager == null) || !_bIsCSDBInitialized)
                return false;

            return this._csDBManager.ReadFileInfo();
        }

        public bool ReadDeltaItemsFromDB()
        {
            if ((this._csDBManager == null) || !_bIsCSDBInitialized)
                return false;
            return this._csDBManager.ReadDeltaItems();
        }

        public bool ReadChunksItemsFromDB()
        {
            if ((this._csDBManager == null) || !_bIsCSDBInitialized)
                return false;
            return this._csDBManager.ReadChunksItems();
        }

        public bool ReadFinishedItemsFromDB()
        {
            if ((this._csDBManager == null) || !_bIsCSDBInitialized)
                return false;
            return this._csDBManager.ReadFinishedItems();

        }

        public bool ReadLastReadyItems()
        {
            if ((this._csDBManager == null) || !_bIsCSDBInitialized)
                return false;
            return this._csDBManager.ReadLastReadyItems();
        }

        // insert
        public bool InsertFileInfoItemInDB(UInt64 key, RestoreFileInfoItem item)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.InsertFileInfo(key, item);
        }

        public bool InsertDeltaItemInDB(UInt64 key, RestoreWorkers.DeltaItem item)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.InsertDeltaInfo(key, item);
        }

        public bool InsertFinishedItemInDB(UInt64 key, RestoreWorkers.FinishedItems item)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.InsertFinishedItemInfo(key, item);
        }

        public bool InsertChunkItemInDB(UInt64 fileID, UInt64 offsetID, RestoreChunkInfo item)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.InsertChunkItem(fileID, offsetID, item);
        }

        public bool InsertCSReadyItemInDB(UInt64 key)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.InsertCSReadyItem(key);
        }

        public bool RemoveReadyCSItemFromDB(UInt64 key)
        {
            if (this._csDBManager == null)
                return false;
            return this._csDBManager.RemoveCSReadyItem(key);
        }

        #endregion

        #region lists

        /// <summary>
        /// The copy manager receives this instance, and its events and those of the SQL restore
        /// engine are routed through the private wrappers, so subscribers attach to this class's
        /// events instead.
        /// </summary>
        public RestoreWorkers()
        {
            this.Options = new RestoreOptions();
            this.SQLOptions = new SQLRestoreOptions();
            this.DicRestoreDBFiles = new Dictionary<string, List<TimelineSelection>>();
            this._RestoreList = new Dictionary<UInt64, RestoreFileInfoItem>();
            this._DeltaList = new Dictionary<UInt64, DeltaItem>();
            this._FinishedItems = new Dictionary<UInt64, FinishedItems>();
            this._ChunksReferenceList = new Dictionary<UInt64, UInt64>();
            this.sColdStorageJobIDs = new Dictionary<string, string>();
            this._StatusList = new List<string>();
            this._RestoreListLock = new object();
            this._BlockLvelListLock = new object();
            this._FinishedItemsLock = new object();
            this._ProgressStatusLock = new object();
            this._CopyQueueLock = new object();
            this._DeltaQueueLock = new object();
            this._DeltaListLock = new object();
            this._ChunkReferenceLock = new object();
            this._machineInfo = null;
            this._CopyQueue = new Queue<CopyItem>();
            this._DeltaQueue = new Queue<DeltaItem>();
            this._eventAbort = new ManualResetEvent(false);

            this._CopyManager = new RestoreCopyManager(this);
            this._CopyManager.eventCopyComplete += new RestoreCopyManager.CopyCompleteDelegate(WorkerCopyComplete);
            this._CopyManager.eventCopyProgress += new RestoreCopyManager.CopyProgressDelegate(WorkerCopyProgress);
            this._CopyManager.eventXDeltaComplete += new RestoreCopyManager.XDeltaCompleteDelegate(WorkerXDeltaComplete);
            this._CopyManager.eventCopyChunkComplete += new RestoreCopyManager.CopyChunkCompleteDelegate(WorkerCopyChunkComplete);

            this._SQLRestore = new DBBackup();
            this._SQLRestore.DBRestoreEventCompleted += new DBBackup.DBRestoreCompletedDelegate(WorkerDBRestoreComplete);
            this._SQLRestore.DBRestoreEventProgress += new DBBackup.DBRestoreProgressDelegate(WorkerDBRestoreProgress);
            this._SQLRestore.DBRestoreEventError += new DBBackup.DBRestoreErrorDelegate(WorkerDBRestoreError);
        }

        /// <summary>
        /// Disconnects the job database on finalization, but only for cold-storage restores.
        /// </summary>
        ~RestoreWorkers()
        {
            if (bIsColdStorageRestore == false)
                return;
            if (_csDBManager != null)
                _csDBManager.DisconnectDB();
        }

        /// <summary>
        /// The order matters: the abort event is set first so workers stop taking work, then the
        /// call blocks until the current copy ends, and only then are chunk temp files deleted, so
        /// a copy still writing one cannot recreate it.
        /// </summary>
        public void AbortWorker()
        {
            _eventAbort.Set();
            _CopyManager.WaitForCopyToFinish();
            RemoveChunkTempFiles();
        }

        public bool IsWorkerAborted()
        {
            // A zero timeout makes this a non-blocking poll of the abort event.
            return _eventAbort.WaitOne(0);
        }

        /// <summary>
        /// Empties all in-memory lists; the database file is left in place and only disconnected,
        /// and only for cold-storage restores.
        /// </summary>
        public void ClearWorker()
        {
            lock (_RestoreListLock)
            {
                _RestoreList.Clear();
            }
            lock (_DeltaListLock)
            {
                _DeltaList.Clear();
            }
            lock (_FinishedItemsLock)
            {
                _FinishedItems.Clear();
            }
            lock (_RestoreListLock)
            {
                _ChunksReferenceList.Clear();
            }

            if (bIsColdStorageRestore && _csDBManager != null)
                _csDBManager.DisconnectDB();
        }

        public ManualResetEvent GetAbortHandle()
        {
            return _eventAbort;
        }

        public bool IsProcessingFiles()
        {
            return (_CopyManager != null) && _CopyManager.IsProcessingFile;
        }

        public int GetCopyQueueCount()
        {
            lock (_CopyQueueLock)
            {
                return _CopyQueue.Count;
            }
        }

        public int GetDeltaQueueCount()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Count;
            }
        }

        /// <summary>
        /// Items whose RestoreItem has no FilePath are refused and the method returns false.
        /// </summary>
        public bool AddItemToCopyQueue(CopyItem item)
        {
            if (string.IsNullOrEmpty(item.RestoreItem.FilePath))
                return false;

            lock (_CopyQueueLock)
            {
                _CopyQueue.Enqueue(item);
            }
            return true;
        }

        public bool AddItemToDeltaQueue(DeltaItem item)
        {
            if (item == null)
                return false;

            lock (_DeltaQueueLock)
            {
                _DeltaQueue.Enqueue(item);
            }
            return true;
        }

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException on an empty queue, so callers check
        /// GetCopyQueueCount first; the same holds for the delta queue below.
        /// </summary>
        public CopyItem GetRestoreItemFromCopyQueue()
        {
            lock (_CopyQueueLock)
            {
                return _CopyQueue.Dequeue();
            }
        }

        public DeltaItem GetDeltaItemFromDeltaQueue()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Dequeue();
            }
        }

        /// <summary>
        /// Returns the first status name, or an empty string when the list is empty.
        /// </summary>
        public string GetProgressStatusName()
        {
            lock (_ProgressStatusLock)
            {
                if (_StatusList.Count > 0)
                    return _StatusList[0];
                return string.Empty;
            }
        }

        public int GetProgressStatusCount()
        {
            lock (_ProgressStatusLock)
            {
                return _StatusList.Count;
            }
        }

        /// <summary>
        /// Adds or overwrites the entry for key. Outside cold storage an item without a FilePath is
        /// refused; in cold storage it is accepted and, unless bAddToCSDB is false, also written to
        /// the job database. Once past that check it returns true even if the write throws, since
        /// the exception is only logged.
        /// </summary>
        public bool AddOrUpdateItemInRestoreList(UInt64 key, RestoreFileInfoItem item, bool bAddToCSDB = true)
        {
            if (string.IsNullOrEmpty(item.FilePath) && !bIsColdStorageRestore)
                return false;

            try
            {
                lock (_RestoreListLock)
                {
                    _RestoreList[key] = item;
                }

                if (bIsColdStorageRestore && bAddToCSDB)
                    InsertFileInfoItemInDB(key, item);
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogException(exc.Message, exc);
            }
            return true;
        }

        /// <summary>
        /// Adds or overwrites the pair for the source key and, for cold storage, writes it to the
        /// database unless bWriteToDB is false. Only a null item returns false.
        /// </summary>
        public bool AddOrUpdateItemInDeltaList(UInt64 Sourcekey, DeltaItem item, bool bWriteToDB = true)
        {
            if (item == null)
                return false;

            try
            {
                lock (_DeltaListLock)
                {
                    _DeltaList[Sourcekey] = item;
                }
            }
            catch
            {
            }

            if (bIsColdStorageRestore && bWriteToDB)
                InsertDeltaItemInDB(Sourcekey, item);

            return true;
        }

        public long GetDeltaListSize()
        {
            lock (_DeltaListLock)
            {
                return _DeltaList.Count;
            }
        }

        /// <summary>
        /// Returns null when the source ID has no pair, unlike GetItemInRestoreListByID.
        /// </summary>
        public DeltaItem GetItemFromDeltaListByID(UInt64 SourceId)
        {
            DeltaItem item = null;
            lock (_DeltaListLock)
            {
                try
                {
                    if (_DeltaList.ContainsKey(SourceId))
                        _DeltaList.TryGetValue(SourceId, out item);
                }
                catch
                {
                }
            }
            return item;
        }

        public Dictionary<UInt64, RestoreFileInfoItem> GetRestoreList()
        {
            // Hands out the dictionary itself, not a copy, so code using it works outside
            // _RestoreListLock.
            return _RestoreList;
        }

        /// <summary>
        /// Never returns null for a missing ID: it gives a new empty item, so callers test FilePath
        /// for emptiness to see whether the item exists.
        /// </summary>
        public RestoreFileInfoItem GetItemInRestoreListByID(UInt64 fileID)
        {
            RestoreFileInfoItem item = new RestoreFileInfoItem(false);
            lock (_RestoreListLock)
            {
                try
                {
                    if (_RestoreList.ContainsKey(fileID))
                        _RestoreList.TryGetValue(fileID, out item);
                }
                catch
                {
                }
            }
            return item;
        }

        public long GetRestoreListSize()
        {
            lock (_RestoreListLock)
            {
                return _RestoreList.Count;
            }
        }

        /// <summary>
        /// Returns a copy of the keys, so callers can loop over it while other threads add or
        /// remove entries.
        /// </summary>
        public List<UInt64> GetRestoreListKeys()
        {
            lock (_RestoreListLock)
            {
                return new List<UInt64>(_RestoreList.Keys);
            }
        }

        public List<UInt64> GetFinishedItemsKeys()
        {
            lock (_FinishedItemsLock)
            {
                return new List<UInt64>(_FinishedItems.Keys);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate offset ID and the exception is swallowed, so the
        /// first file mapped to an offset keeps it.
        /// </summary>
        public void AddChunkReference(UInt64 offsetId, UInt64 fileId)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    _ChunksReferenceList.Add(offsetId, fileId);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Like ClearChunkCache, but holds _ChunkReferenceLock for the whole loop, builds a
        /// destination only when RestoreLocation is empty, skips items whose destination cannot be
        /// built, and retries without pausing: the loop stops once the file is gone or after the
        /// sixth delete.
        /// </summary>
        public void RemoveChunkTempFiles()
        {
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files Begin");
            lock (_ChunkReferenceLock)
            {
                foreach (KeyValuePair<UInt64, UInt64> element in _ChunksReferenceList)
                {
                    try
                    {
                        RestoreFileInfoItem item = GetItemInRestoreListByID(element.Value);
                        if (item == null)
                            continue;

                        string ChunkLoc = item.RestoreLocation;
                        //build destination if not set
                        if (string.IsNullOrEmpty(ChunkLoc) && !VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, this.Options))
                            continue;

                        ChunkLoc = item.RestoreLocation + ".zlztmp";
                        int n = 0;
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("Deleting file: " + ChunkLoc);
                            File.Delete(ChunkLoc);
                            n++;
                        } while (File.Exists(ChunkLoc) && n <= 5);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files End");
        }

        /// <summary>
        /// Returns the owning file ID for a chunk offset, or 0 when the offset is unknown.
        /// </summary>
        public UInt64 GetFileIdFromOffset(UInt64 offSetID)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    if (_ChunksReferenceList.ContainsKey(offSetID))
                    {
                        UInt64 fileID = 0;
                        _ChunksReferenceList.TryGetValue(offSetID, out fileID);
                        return fileID;
                    }
                }
                catch
                {
                }
                return 0;
            }
        }

        /// <summary>
        /// Marks one chunk as finished in its owning file and saves both the chunk row and the file
        /// row, then commits so the state survives a restart. With bResetValues the chunk's
        /// download URL and cache path are cleared too. A chunk that is unknown, invalid, or whose
        /// file is missing is only logged.
        /// </summary>
        public void UpdateChunkInfo(UInt64 offsetId, bool bResetValues = false)
        {
            bool bFound = false;
            UInt64 fileID = GetFileIdFromOffset(offsetId);
            if (fileID > 0)
            {
                RestoreFileInfoItem item = GetItemInRestoreListByID(fileID);
                if (item != null && !string.IsNullOrEmpty(item.FilePath))
                {
                    RestoreChunkInfo chunk = item.GetChunkInfoFromId(offsetId);
                    if (chunk.IsValid)
                    {
                        chunk.IsFinished = true;
                        if (bResetValues)
                        {
                            chunk.DownloadURL = null;
                            chunk.TempCacheLocation = null;
                        }
                        item.AddOrUpdateChunkInfo(offsetId, chunk);
                        InsertChunkItemInDB(fileID, offsetId, chunk);
                        AddOrUpdateItemInRestoreList(fileID, item, true);
                        ForceCommitAllPendingTransactions(true);
                        bFound = true;
                    }
                }
            }

            if (!bFound)
                CoreStaticMembers.ologger.LogError(string.Format("Could not find offsetID {0} in array", offsetId));
        }

        /// <summary>
        /// The first entry for a key is kept and a duplicate is ignored in memory, yet for cold
        /// storage the database insert runs in both cases, because it follows the swallowed
        /// exception.
        /// </summary>
        public void AddFileToFinishedList(UInt64 key, FinishedItems item, bool bWriteToDB = true)
        {
            lock (_FinishedItemsLock)
            {
                try
                {
                    _FinishedItems.Add(key, item);
                }
                catch
                {
                }

                if (bIsColdStorageRestore && bWriteToDB)
                    InsertFinishedItemInDB(key, item);
            }
        }

        public bool IsItemRestoreFinished(UInt64 fileID)
        {
            lock (_FinishedItemsLock)
            {
                return _FinishedItems.ContainsKey(fileID);
            }
        }

        public FinishedItems GetFinishedItemById(UInt64 fileId)
        {
            FinishedItems item = null;
            lock (_FinishedItemsLock)
            {
                try
                {
                    if (_FinishedItems.ContainsKey(fileId))
                        _FinishedItems.TryGetValue(fileId, out item);
                }
                catch
                {
                }
            }
            return item;
        }

        /// <summary>
        /// Returns UnknownError both when the item has not finished and when its stored entry is
        /// null.
        /// </summary>
        public RestoreErrors GetRestoreError(UInt64 fileID)
        {
            lock (_FinishedItemsLock)
            {
                if (_FinishedItems.ContainsKey(fileID))
                {
                    FinishedItems item;
                    _FinishedItems.TryGetValue(fileID, out item);
                    if (item == null)
                        return RestoreErrors.UnknownError;
                    return item.ErrorCode;
                }
                return RestoreErrors.UnknownError;
            }
        }

        public long GetFinishedItemsCount()
        {
            lock (_FinishedItemsLock)
            {
                return _FinishedItems.Count;
            }
        }

        public void SetMachineInfo(MachineInfo info)
        {
            _machineInfo = info;
        }

        public MachineInfo GetMachineInfo()
        {
            return _machineInfo;
        }

        /// <summary>
        /// Maps an item to its copy under the hybrid folder. Colons and leading separators are
        /// removed so Path.Combine treats the path as relative: "C:\Users\a\f.txt" with hybrid root
        /// "D:\H\Sub" gives "D:\H\Sub\C\Users\a\f.txt". A block file that is not a block source
        /// gets ".zxd", and a compressed file gets ".zip" after that.
        /// </summary>
        public string GetHybridPath(RestoreFileInfoItem item)
        {
            string relativePath = item.FilePath.Replace(":", "");
            relativePath = relativePath.Replace("\\\\", "\\");
            relativePath = relativePath.Replace("//", "/");
            relativePath = relativePath.TrimStart(new char[] { '\\' });
            relativePath = relativePath.TrimStart(new char[] { '/' });

            string hybridRoot = Options.sHybridLocation;
            string hybridPath = Path.Combine(hybridRoot, relativePath);
            if (item.IsBlockFile && !item.IsBlockSource)
                hybridPath += ".zxd";
            if (item.IsFileCompressed)
                hybridPath += ".zip";

            //walk up the hybrid location until the file is found
            while (!File.Exists(hybridPath))
            {
                hybridRoot = hybridRoot.TrimEnd(new char[] { '\\', '/' });
                int nIndex = hybridRoot.LastIndexOf("\\");
                if (nIndex <= 2)
                    break;

                hybridRoot = hybridRoot.Remove(nIndex);
                hybridPath = Path.Combine(hybridRoot, relativePath);
                if (item.IsBlockFile && !item.IsBlockSource)
                    hybridPath += ".zxd";
                if (item.IsFileCompressed)
                    hybridPath += ".zip";

                if (File.Exists(hybridPath))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Hybrid+ location changed from \"{0}\" to \"{1}\"", Options.sHybridLocation, hybridRoot));
                    Options.sHybridLocation = hybridRoot;
                }
            }

            return hybridPath;
        }

        /// <summary>
        /// Adjusts the totals for each remaining pair. If the block file is in the restore list,
        /// its counted sizes are replaced by the absolute size difference from its source: flat
        /// sizes 100 and 120 subtract 120 and add 20. Every pair also adds 10% of the combined flat
        /// size to the copy total, here 22.
        /// </summary>
        private void UpdateRestoreSize()
        {
            foreach (UInt64 key in new List<UInt64>(_DeltaList.Keys))
            {
                DeltaItem delta = GetItemFromDeltaListByID(key);
                UInt64 flatDiff = (delta.BLockItem.FileSizeFlat > delta.BlockSourceItem.FileSizeFlat) ? delta.BLockItem.FileSizeFlat - delta.BlockSourceItem.FileSizeFlat : delta.BlockSourceItem.FileSizeFlat - delta.BLockItem.FileSizeFlat;
                UInt64 compressedDiff = (delta.BLockItem.FileSizeCompressed > delta.BlockSourceItem.FileSizeCompressed) ? delta.BLockItem.FileSizeCompressed - delta.BlockSourceItem.FileSizeCompressed : delta.BlockSourceItem.FileSizeCompressed - delta.BLockItem.FileSizeCompressed;

                UInt64 deltaKey = Platform.ComputeHash(key.ToString());
                RestoreFileInfoItem deltaFile = GetItemInRestoreListByID(deltaKey);
                if (deltaFile != null && !string.IsNullOrEmpty(deltaFile.FilePath))
                {
                    nTotalCopySize -= delta.BLockItem.FileSizeFlat;
                    nTotalCopySize += flatDiff;
                    nTotalDownloadSize -= delta.BLockItem.FileSizeCompressed;
                    nTotalDownloadSize += compressedDiff;
                    if (IsFilesRestore == false)
                    {
                        nTotalDBRestoreSize -= delta.BLockItem.FileSizeFlat;
                        nTotalDBRestoreSize += flatDiff;
                    }
                }

                UInt64 combinedSize = delta.BlockSourceItem.FileSizeFlat + delta.BLockItem.FileSizeFlat;
                nTotalCopySize += (UInt64)(combinedSize * 0.1);
            }
        }

        /// <summary>
        /// Decides the fate of each pair. A pair whose source has no path, or whose source and
        /// block disagree on the RSyncDelta flag, is dropped from both lists. A source without a
        /// block becomes a plain file. With RO set to RO_DONT_REPLACE or 0, a pair whose block
        /// needs no download is dropped. UpdateRestoreSize then runs on whatever remains.
        /// </summary>
        public void FilterDeltaList(bool bContinueCSRestore = false)
        {
            foreach (UInt64 key in new List<UInt64>(_DeltaList.Keys))
            {
                DeltaItem delta = GetItemFromDeltaListByID(key);
                bool bSameAlgorithm = true;
                if (delta.HasBlockItem)
                {
                    // A pair can only be applied when both files were made with the same delta
                    // method: if exactly one of the two items has RSyncDelta set, bSameAlgorithm
                    // becomes false and the pair is dropped.
                    bool bSourceIsDelta = (delta.BlockSourceItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta;
                    bool bBlockIsDelta = (delta.BLockItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta;
                    bSameAlgorithm = (bSourceIsDelta == bBlockIsDelta);
                }

                if (string.IsNullOrEmpty(delta.BlockSourceItem.FilePath) || !bSameAlgorithm)
                {
                    // Removes the source entry, the block file stored under the hashed key, and
                    // the pair, each removal in its own try.
                    try { _RestoreList.Remove(key); } catch { }
                    UInt64 deltaKey = Platform.ComputeHash(key.ToString());
                    try { _RestoreList.Remove(deltaKey); } catch { }
                    try { _DeltaList.Remove(key); } catch { }

                    // The block's sizes come off the totals only if a block file was there or the
                    // algorithms differed.
                    if (!string.IsNullOrEmpty(delta.BLockItem.FilePath) || !bSameAlgorithm)
                    {
                        nTotalCopySize -= delta.BLockItem.FileSizeFlat;
                        nTotalDownloadSize -= delta.BLockItem.FileSizeCompressed;
                        if (IsFilesRestore == false)
                            nTotalDBRestoreSize -= delta.BLockItem.FileSizeFlat;

                        if (!bSameAlgorithm)
                            CoreStaticMembers.ologger.LogToFile("Source and delta differ in Delta algorithm used: " + delta.BLockItem.FilePath, LogActionStatus.Success, LogActionType.TypeProcessing);
                        else
                            CoreStaticMembers.ologger.LogToFile("Server returned a block file without its source -- skipping file: " + delta.BLockItem.FilePath, LogActionStatus.Success, LogActionType.TypeProcessing);
                    }
                }
                else
                {
                    if (!delta.HasBlockItem)
                    {
                        _DeltaList.Remove(key);
                        RestoreFileInfoItem item = GetItemInRestoreListByID(key);
                        if (item != null && !string.IsNullOrEmpty(item.FilePath))
                        {
                            // Clearing both flags makes the item restore as an ordinary whole
                            // file.
                            item.Flags &= ~FileFlags.FlagsNumbers.RSyncDelta;
                            item.Flags &= ~FileFlags.FlagsNumbers.BlockSource;
                            AddOrUpdateItemInRestoreList(key, item, true);
                        }
                    }
                    else if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE || (int)Options.RO == 0)
                    {
                        bool bAccessDenied = false;
                        VerifyRestoreRequirements verify = new VerifyRestoreRequirements();
                        if (!verify.IsNeedDownloadItem(ref delta.BLockItem, Options, ref bAccessDenied, false))
                        {
                            try { _RestoreList.Remove(key); } catch { }
                            UInt64 deltaKey = Platform.ComputeHash(key.ToString());
                            try { _RestoreList.Remove(deltaKey); } catch { }
                            try { _DeltaList.Remove(key); } catch { }
                        }
                    }

                    // The source takes the block's destination, so the rebuilt file ends up where
                    // the block would have been written.
                    if (!string.IsNullOrEmpty(delta.BLockItem.FilePath) && !string.IsNullOrEmpty(delta.BLockItem.RestoreLocation))
                        delta.BlockSourceItem.RestoreLocation = delta.BLockItem.RestoreLocation;
                }
            }

            UpdateRestoreSize();
        }

        /// <summary>
        /// Returns ItemCorrupted for an item without a path or when the check throws. For a
        /// database restore (IsFilesRestore false) the on-disk check is skipped and Success is
        /// returned; otherwise a "no download needed" answer becomes AccessDenied or
        /// NoNeedToDownload, depending on the verifier's access flag.
        /// </summary>
        public DownloadVerificationError VerifyFileDownload(ref RestoreFileInfoItem item, bool bSkipCacheCheck = false)
        {
            DownloadVerificationError err = DownloadVerificationError.Success;
            try
            {
                if (string.IsNullOrEmpty(item.FilePath))
                {
                    CoreStaticMembers.ologger.LogToFile("Item is not assigned in restore list, skip");
                    err = DownloadVerificationError.ItemCorrupted;
                }
                else if (IsFilesRestore)
                {
                    bool bAccessDenied = false;
                    if (!_verify.IsNeedDownloadItem(ref item, Options, ref bAccessDenied, bSkipCacheCheck))
                        err = bAccessDenied ? DownloadVerificationError.AccessDenied : DownloadVerificationError.NoNeedToDownload;
                }
            }
            catch (Exception)
            {
                err = DownloadVerificationError.ItemCorrupted;
            }
            return err;
        }

        /// <summary>
        /// Returns NoNeedToDownload only when a hybrid copy is enabled and configured, this is not
        /// a version restore, the copy exists, and its last write time is within 60 seconds of the
        /// item's ModDate either way: 45 seconds apart skips the download, 61 seconds does not.
        /// GetHybridPath may also change Options.sHybridLocation as a side effect.
        /// </summary>
        public DownloadVerificationError VerifyHybridLocation(ref RestoreFileInfoItem item)
        {
            if (!Options.sRestoreHybrid || string.IsNullOrEmpty(Options.sHybridLocation) || IsVersionRestore)
                return DownloadVerificationError.Success;

            string hybridPath = GetHybridPath(item);
            if (!File.Exists(hybridPath))
                return DownloadVerificationError.Success;

            FileInfo hybridFile = new FileInfo(hybridPath);
            if (!(Math.Abs((hybridFile.LastWriteTime - item.ModDate).TotalSeconds) <= 60))
                return DownloadVerificationError.Success;

            return DownloadVerificationError.NoNeedToDownload;
        }

        #endregion

        #region management

        // cold storage restore job timer
        public void InitializeProgressTimer(string serverName)
        {
            this._serverName = serverName;
            this.Progresstimer.Interval = 300;
            this.Progresstimer.Elapsed += new ElapsedEventHandler(this.OnProgressTimer);
            this.Progresstimer.Start();
        }

        /// <summary>
        /// Static and shared by all instances: the byte count already reported for the current
        /// database file.
        /// </summary>
        public static double TotalPerFile=0; //total for each file....to be sent with every progress


        /// <summary>
        /// Stops the timer while it asks the engine for progress, so ticks do not overlap, and
        /// restarts it in finally on every tick. Example: FileSize 1000, progress 40% and
        /// TotalPerFile 250 give Diff 150, TotalPerFile 400 and TotalDB raised by 150. If progress
        /// goes down, Diff is negative and Convert.ToUInt64 throws OverflowException, which is
        /// logged.
        /// </summary>
        public void OnProgressTimer(System.Object sender, EventArgs e)
        {
            lock (this)
            {
                try
                {
                    if (bIsDBRstrOperationInProgress == true)
                    {
                        this.Progresstimer.Stop(); //If restore was not resumed dont touch progress
                        double Prog = _SQLRestore.GetRestorePercentComplete(this._serverName);
                        Diff = ((FileSize * (Prog / 100)) - TotalPerFile);
                        TotalPerFile = (FileSize * (Prog / 100));
                        TotalDB += Convert.ToUInt64((Diff));
                        TotalFilesSize += FileSize;
                        eventWorkerDBRestoreProgress(TotalDB, TotalFilesSize, FileID);
                    }
                }
                catch (System.Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting Backup progress percentage: ", exc);
                }
                finally
                {
                    this.Progresstimer.Start();
                }
            }
        }

        /// <summary>
        /// Static, so the timers of every instance read the same size and ID of the database file
        /// being restored.
        /// </summary>
        public static UInt64 FileSize;
        public static UInt64 FileID;
        /// <summary>
        /// Running totals sent with each progress event; Diff holds the last tick's increase in
        /// bytes.
        /// </summary>
        private UInt64 TotalDB;
        private UInt64 TotalFilesSize;
        private double Diff;

        #endregion
    }
}
