/*
 * Keeps the list of items waiting for backup, split between a capped in-memory window and a
 * pending database file reached through PendingDBManager. Each entry sits in two dictionaries, one
 * keyed by an ascending integer index and one by lowercased path, and a list of path hashes counts
 * every known entry, including those kept only in the database. Adds, renames and removals update
 * the in-memory collections first and then the matching database row; a removal can start a
 * background reload from disk when the window runs low. Consumers walk entries in index order
 * through FetchFirst/FetchNext or GetAt. Where both locks are held, lock(this) is taken before the
 * static DBLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanreNor;
using System.Threading;
using JalteTra;
using System.Configuration;
using Dalvonia.CommonTypes;
using System.Security.Cryptography;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Instance members guard the three in-memory collections with lock(this) and database calls
    /// with the static DBLock. LoadFromDisk starts a separate loader thread that needs both locks,
    /// so a reload only begins after the thread that requested it releases lock(this).
    /// </summary>
    public class BackupList
    {
        /// <summary>
        /// Static, so it serializes pending-DB access across every BackupList instance, not just
        /// this one. Monitor locks are re-entrant, which lets RecreateDB and DeleteDumpData take it
        /// again from inside AddItemToDB or RemoveItemFromDB on the same thread.
        /// </summary>
        private static object DBLock = new object();
        /// <summary>
        /// File name only; the constructor joins it to the configured data folder to form
        /// _pendingDBPath.
        /// </summary>
        private const string pendingDBname = "pending.db";

        /// <summary>
        /// Maps an ascending integer index to a FileIndexInfo holding the lowercased path and its
        /// PendingReason. The sorted keys give the fetch order, gaps left by removals are skipped
        /// by FetchNext, and AddEntry gives new entries the largest key plus one.
        /// </summary>
        private Dictionary<int, FileIndexInfo> m_dicIndexToItemPath = null;
        /// <summary>
        /// Maps lowercased path to its BackupItem. A null value is a placeholder written by
        /// OnReadEvent; FetchFirst, FetchNext, GetAt and GetEntry replace it with a real BackupItem
        /// on first access. Keys must be lowercased by callers because the dictionary uses the
        /// default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, BackupItem> m_dicItemPathToInfo = null;
        /// <summary>
        /// One hash per known path, including paths held only in the database once the in-memory
        /// cap is reached, so GetCount reflects the whole pending set. Each add first calls
        /// List.Contains, a linear scan, to keep out duplicates.
        /// </summary>
        private List<ulong> m_quickReferenceSet = null;
        public static ViewMode SelectedMode = ViewMode.FilesOnly;

        /// <summary>
        /// Read only by the constructor to presize the collections; changing it after construction
        /// has no effect.
        /// </summary>
        public int InitialCapacity = 10000;
        private string _pendingDBPath = "";
        /// <summary>
        /// Hashes of paths added through AddLongPath or reported by ReadLongPathEvent; every add
        /// checks Contains first, so no hash appears twice.
        /// </summary>
        public List<ulong> LongPathFilesHashes = new List<ulong>();

        /// <summary>
        /// Upper bound on in-memory entries. Beyond it, AddEntry and OnReadEvent record only the
        /// hash and the database row. The MaxBackuplistEntriesSize app setting overrides the
        /// default.
        /// </summary>
        public int nMaxEntriesSize = 100000;
        /// <summary>
        /// CheckLoadFilesInMemory reloads from disk once the index map holds this many entries or
        /// fewer while more hashes than that are known.
        /// </summary>
        public int nMinSizeToLoad = 10000;

        /// <summary>
        /// Fetch cursor: the index key the next FetchNext call tries first. FetchFirst sets it to
        /// the smallest key, and FetchNext wraps it back there after the end of the list.
        /// </summary>
        private int m_nCurrentIndex = 0;
        public bool bBackupListLimitReached = false;

        /// <summary>
        /// Created lazily by whichever loader or DB helper runs first. Terminate and RecreateDB
        /// null or replace it, so the helpers below check it for null under DBLock before using it.
        /// </summary>
        private PendingDBManager _dbManager = null;

        /// <summary>
        /// Set by Terminate. While it is signaled, AddItemToDB, IsItemPendingInDB,
        /// RemoveItemFromDB, GetDirectoryReferences and SearchPendingEntries return at once without
        /// touching the database. Only RecreateDB resets it.
        /// </summary>
        ManualResetEvent _abortDBOperations = new ManualResetEvent(false);

        /// <summary>
        /// Starts signaled, so AddEntry and AddLongPath pass straight through. vBulkRemove resets
        /// it for the length of its loop, and those callers block in WaitOne until it is set again.
        /// </summary>
        public readonly ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);

        public BackupList()
        {
            // Reading configuration setting: MaxBackuplistEntriesSize
            if (ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"] != null)
            {
                // Convert.ToInt32 throws FormatException on a non-numeric value, and that
                // exception escapes the constructor. If the setting is absent, the 100000 default
                // stays.
                nMaxEntriesSize = Convert.ToInt32(ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"].ToString());
            }

            // Presized with InitialCapacity (10000 by default) to limit rehashing while the first
            // load fills them.
            m_dicIndexToItemPath = new Dictionary<int, FileIndexInfo>(InitialCapacity);
            m_dicItemPathToInfo = new Dictionary<string, BackupItem>(InitialCapacity);
            m_quickReferenceSet = new List<ulong>(InitialCapacity);
            m_nCurrentIndex = 0;

            LongPathFilesHashes = new List<ulong>();

            Settings currentSettings = Settings.GetInstance();
            // Only the path is computed here; the database is not opened until the first loader or
            // DB helper creates a PendingDBManager.
            _pendingDBPath = Path.Combine(currentSettings._DalvoniaPaths.DataFolderPath, pendingDBname);
        }

        /// <summary>
        /// Shuts down the pending DB connection and leaves _dbManager null. The abort event stays
        /// set afterwards, so the DB helpers refuse work until RecreateDB resets it; LoadListThread
        /// does not check the event and can still build a new manager.
        /// </summary>
        public void Terminate()
        {
            CoreStaticMembers.ologger.LogToFile("Terminating Pending DB connection");

            // Set before the null check so the abort takes effect even when no manager exists yet.
            // Terminate takes no lock itself; DeleteDumpData calls it while holding DBLock.
            _abortDBOperations.Set();

            if (_dbManager == null)
            {
                return;
            }

            // The manager is flagged and aborted before its connection is closed, and only then is
            // the reference dropped.
            _dbManager._bTerminated = true;
            _dbManager.Abort();
            _dbManager.DisconnectDB();
            _dbManager = null;

            CoreStaticMembers.ologger.LogToFile("Pending DB connection terminated");
        }

        /// <summary>
        /// This function is called to commit the pending DB transactions to disk
        /// </summary>
        /// <returns></returns>
        public bool DumpToDisk()
        {
            // Holding DBLock keeps the commit from interleaving with inserts, deletes or a
            // recreate. The method returns true whether or not a manager existed.
            lock (DBLock)
            {
                if (_dbManager != null)
                {
                    _dbManager.ForceCommitTransactions(false);
                }
            }
            return true;
        }

        public bool LoadFromDisk(int limit = -1)
        {
            // The load runs on a new thread, so this returns true at once and says nothing about
            // the load's outcome. limit is passed unchanged to PendingDBManager.ReadFileInfo.
            Thread thdLoader = new Thread(new ThreadStart(() => LoadListThread(limit)));
            thdLoader.Start();

            return true;
        }

        /// <summary>
        /// Event handler invoked by the pending DB manager when a long path is found in the DB
        /// Adding a long path to the long paths list
        /// </summary>
        /// <param name="longPath"></param>
        public void OnReadLongPathEvent(string longPath)
        {
            // Handler that LoadListThread subscribes to ReadLongPathEvent. A duplicate hash is
            // ignored, and exceptions are logged instead of propagating back to the raiser.
            lock (this)
            {
                try
                {
                    ulong ulFileLongPathHash = Platform.ComputeHashEx(longPath);
                    if (!LongPathFilesHashes.Contains(ulFileLongPathHash))
                    {
                        LongPathFilesHashes.Add(ulFileLongPathHash);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception at event \"OnReadLongPathEvent\": ", ex);
                }
            }
        }

        /// <summary>
        /// Event handler invoked by the pending DB manager when a file info is found in the DB
        /// Adding file info to the lists of the backup list
        /// </summary>
        /// <param name="path"></param>
        /// <param name="index"></param>
        /// <param name="reason"></param>
        public void OnReadEvent(string path, int index, PendingReason reason)
        {
            // Handler that LoadListThread subscribes to ReadEvent. The index and path are stored
            // only while the index map is below nMaxEntriesSize and the path is new. The hash is
            // recorded either way, so GetCount still counts entries past the cap. Exceptions are
            // swallowed.
            lock (this)
            {
                try
                {
                    string lowPath = path.ToLower();

                    // Check if dictionary has reached maximum size
                    if (m_dicIndexToItemPath.Count < this.nMaxEntriesSize)
                    {
                        FileIndexInfo fileInfo = new FileIndexInfo();
                        fileInfo.lowPath = lowPath;
                        fileInfo.reason = reason;

                        if (!m_dicItemPathToInfo.ContainsKey(lowPath))
                        {
                            // The index supplied by the reader becomes the key, so fetch order
                            // follows those indices rather than a local counter.
                            this.m_dicIndexToItemPath[index] = fileInfo;
                            // Null marks an entry not yet materialized; the fetch methods build
                            // its BackupItem from the file system on first access.
                            this.m_dicItemPathToInfo[lowPath] = null;
                        }
                    }

                    // Updating file count in the backup list
                    ulong fileHash = Platform.ComputeHashEx(path);
                    if (!m_quickReferenceSet.Contains(fileHash))
                    {
                        m_quickReferenceSet.Add(fileHash);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Method invoked by new thread at "LoadFromDisk" in order to load files list & long paths list from the DB
        /// </summary>
        private void LoadListThread(int limit = -1)
        {
            // Runs on the thread started by LoadFromDisk, clearing and refilling the maps from the
            // pending DB and recreating the database if verification or a read fails.
            // CultureInfo(string.Empty) is the invariant culture, so culture-dependent formatting
            // and parsing on this thread do not follow the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            // Taking this and then DBLock matches AddEntry and the removal paths, which hold
            // lock(this) when they reach DBLock. A loader started from CheckLoadFilesInMemory
            // waits here until the caller that started it releases lock(this).
            lock (this)
            {
                lock (DBLock)
                {
                    // The in-memory maps are emptied before reading, so a reload replaces the
                    // window rather than adding to it. The hash list and LongPathFilesHashes are
                    // not cleared here.
                    this.m_dicIndexToItemPath.Clear();
                    this.m_dicItemPathToInfo.Clear();

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // If verification fails, the manager is aborted and disconnected and the file
                    // deleted before a fresh manager is created on the same path.
                    if (!_dbManager.VerifyDB())
                    {
                        _dbManager.Abort();
                        _dbManager.DisconnectDB();
                        _dbManager = null;

                        int tryCount = 0;
                        // tryCount++ < 10 tests and then increments, so at most 10 delete attempts
                        // run back to back with no delay. The loop also stops as soon as the file
                        // is gone.
                        while (File.Exists(_pendingDBPath) && tryCount++ < 10)
                        {
                            try
                            {
                                File.Delete(_pendingDBPath);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("failed deleting pending DB", ex);
                            }
                        }

                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // Removing before adding leaves exactly one subscription when the same manager
                    // is reused across reloads; removing a handler that was never added is a
                    // no-op.
                    _dbManager.ReadEvent -= OnReadEvent;
                    _dbManager.ReadEvent += OnReadEvent;

                    _dbManager.ReadLongPathEvent -= OnReadLongPathEvent;
                    _dbManager.ReadLongPathEvent += OnReadLongPathEvent;

                    DateTime dtStart = DateTime.Now;

                    // Trying to read file info from the DB
                    if (!_dbManager.ReadFileInfo(limit, out m_dicIndexToItemPath, out m_dicItemPathToInfo, this))
                    {
                        // ReadFileInfo assigns both dictionary fields through its out parameters.
                        // On failure they are emptied and RecreateDB deletes and recreates the
                        // database file, dropping every pending row.
                        m_dicIndexToItemPath.Clear();
                        m_dicItemPathToInfo.Clear();

                        RecreateDB();
                    }

                    // Trying to read long path files from the DB
                    if (!_dbManager.ReadLongPathFileInfo(this))
                    {
                        // A long-path read failure also clears the long-path hashes and recreates
                        // the database file.
                        LongPathFilesHashes.Clear();

                        RecreateDB();
                    }

                    // The elapsed time covers both reads and any recreate triggered by them.
                    CoreStaticMembers.ologger.LogToFile("Time elapsed reading pending DB: " + (DateTime.Now - dtStart).TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Method called to recreate DB
        /// </summary>
        public void RecreateDB()
        {
            // Deletes the database file, terminating the current manager first, then clears the
            // abort flag and builds and creates a new database. Every exception is swallowed, so
            // callers cannot tell whether the recreate worked. DBLock is taken only inside
            // DeleteDumpData.
            try
            {
                DeleteDumpData();

                // Reset after the delete because the Terminate call inside DeleteDumpData sets the
                // event; while it stays set, every DB helper keeps refusing work.
                _abortDBOperations.Reset();

                _dbManager = null;
                _dbManager = new PendingDBManager(_pendingDBPath);
                _dbManager.CreateDB();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// delete backuplist dump from disk
        /// </summary>
        public void DeleteDumpData()
        {
            // Terminate runs under DBLock, so no DB helper can reopen the file between closing the
            // connection and deleting it.
            lock (DBLock)
            {
                if (_dbManager != null)
                {
                    Terminate();
                }

                // Trying to delete pending DB file
                // Retrying if file is busy
                int iTryCount = 0;
                // Allows up to 5 failed attempts, one second apart. The counter grows only when
                // File.Delete throws, and the loop ends once the file no longer exists.
                do
                {
                    try
                    {
                        File.Delete(_pendingDBPath);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("failed deleting pending DB", ex);

                        Thread.Sleep(1000);
                        iTryCount++;
                    }
                } while (File.Exists(_pendingDBPath) && iTryCount < 5);
            }
        }

        /// <summary>
        /// update the entry path while preserving file indexes
        /// </summary>
        /// <param name="sNewFilePath"></param>
        /// <param name="sOldFilePath"></param>
        /// <returns></returns>
        public bool UpateEntryPath(string sNewFilePath, string sOldFilePath, PendingReason reason, bool isRename = false)
        {
            // Renames an entry: each index whose path matches the old path keeps its key but gets
            // the new lowercased path and reason, and the database row is moved by a delete
            // followed by an insert. Returns false if any step throws, and updates made before the
            // throw are kept.
            lock (this)
            {
                try
                {
                    #region Dictionaries Update
                    // The keys are copied to an array first because the loop removes and re-adds
                    // dictionary entries, which would break a live enumeration of Keys.
                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                    Array.Sort(keys);

                    bool bUpdated = false;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // An exact comparison is enough because every lowPath written in this
                        // class is stored lowercased.
                        if (m_dicIndexToItemPath[keys[i]].lowPath == sOldFilePath.ToLower())
                        {
                            m_dicIndexToItemPath.Remove(keys[i]);
                            FileIndexInfo fileInfo = new FileIndexInfo();
                            fileInfo.lowPath = sNewFilePath.ToLower();
                            fileInfo.reason = reason;

                            m_dicIndexToItemPath.Add(keys[i], fileInfo);

                            // Updating DB
                            this.RemoveItemFromDB(sOldFilePath);
                            this.AddItemToDB(sNewFilePath, reason);

                            bUpdated = true;
                        }
                    }

                    // With no in-memory match, the database is still checked for the old path, but
                    // only when the index map is not empty.
                    if (!bUpdated)
                    {
                        if (m_dicIndexToItemPath.Count > 0 && this.IsItemPendingInDB(sOldFilePath))
                        {
                            // Updating DB
                            this.RemoveItemFromDB(sOldFilePath);
                            this.AddItemToDB(sNewFilePath, reason);
                        }
                    }

                    // Update refrence count
                    ulong oldFileHash = Platform.ComputeHashEx(sOldFilePath);
                    // The hash is swapped only when the old one was known, so renaming an
                    // untracked path adds nothing to GetCount.
                    if (m_quickReferenceSet.Contains(oldFileHash))
                    {
                        m_quickReferenceSet.Remove(oldFileHash);

                        ulong newFileHash = Platform.ComputeHashEx(sNewFilePath);
                        if (!m_quickReferenceSet.Contains(newFileHash))
                        {
                            m_quickReferenceSet.Add(newFileHash);
                        }
                    }

                    // Update robust dictionary
                    if (m_dicItemPathToInfo.ContainsKey(sOldFilePath.ToLower()))
                    {
                        // The path map entry is rebuilt from the file system at the new path with
                        // status NotProcessed, whether the old value was a placeholder or a real
                        // item, so any earlier status is lost.
                        m_dicItemPathToInfo.Remove(sOldFilePath.ToLower());

                        if (Directory.Exists(sNewFilePath))
                            m_dicItemPathToInfo.Add(sNewFilePath.ToLower(), new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)), BackupItemStatus.NotProcessed));
                        else
                            m_dicItemPathToInfo.Add(sNewFilePath.ToLower(), new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)), BackupItemStatus.NotProcessed));
                    }
                    #endregion

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// add path to the database
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool AddItemToDB(string path, PendingReason reason)
        {
            // Returns false only on abort or when an exception forces RecreateDB. If InsertFile
            // reports failure, the database is recreated and true is still returned. ConnectDB and
            // CheckInitWriters run on every call.
            try
            {
                lock (DBLock)
                {
                    // WaitOne(0) polls the abort event without blocking.
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // A file removed by DeleteDumpData or from outside is created again before
                    // connecting.
                    if (!File.Exists(_pendingDBPath))
                    {
                        // Creating new DB file
                        _dbManager.CreateDB();
                    }

                    // Open DB file
                    _dbManager.ConnectDB();

                    _dbManager.CheckInitWriters();

                    // Insert path into DB
                    if (!_dbManager.InsertFile(path, reason))
                    {
                        // Recreate DB
                        RecreateDB();
                    }
                }
            }
            catch (Exception)
            {
                // Recreate DB
                RecreateDB();

                return false;
            }

            return true;
        }

        /// <summary>
        /// check if path is already in the pending DB
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool IsItemPendingInDB(string path)
        {
            // Unlike AddItemToDB, this never creates the file: a missing file means nothing is
            // pending. An abort or any exception also reads as not pending.
            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    if (!File.Exists(_pendingDBPath))
                    {
                        return false;
                    }

                    // Open DB file
                    _dbManager.ConnectDB();

                    return _dbManager.IsFilePending(path);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove path from pending DB
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool RemoveItemFromDB(string path)
        {
            // A missing file counts as success because there is no row to remove. A DeleteFile
            // failure recreates the whole database but still returns true; an exception recreates
            // it and returns false.
            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    if (!File.Exists(_pendingDBPath))
                    {
                        return true;
                    }

                    // Open DB file
                    _dbManager.ConnectDB();

                    _dbManager.CheckInitWriters();

                    if (!_dbManager.DeleteFile(path))
                    {
                        // Recreate DB
                        RecreateDB();
                    }
                }
            }
            catch (Exception)
            {
                // Recreate DB
                RecreateDB();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Get all path for a specific directory
        /// </summary>
        /// <param name="path"></param>
        /// <param name="deletedFiles"></param>
        /// <returns></returns>
        private bool GetDirectoryReferences(string path, out List<string> deletedFiles)
        {
            // Assigned first, so every early return, including abort and exceptions, gives the
            // caller an empty list. A missing file returns true with that empty list.
            deletedFiles = new List<string>();

            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return false;
                    }

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    if (!File.Exists(_pendingDBPath))
                    {
                        return true;
                    }

                    // Open DB file
                    _dbManager.ConnectDB();

                    _dbManager.CheckInitWriters();

                    _dbManager.GetDirectoryReferences(path, out deletedFiles);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// add long path to the backup list and to the DB
        /// </summary>
        /// <param name="longPath"></param>
        /// <returns></returns>
        public bool AddLongPath(string longPath)
        {
            // Blocks while vBulkRemove runs, then records the hash and inserts a row with reason
            // LongPath. The result of AddItemToDB is not checked, so a refused or failed insert
            // still returns true.
            this.eventWaitForBulkProcessing.WaitOne();
            lock (this)
            {
                try
                {
                    ulong lfi = Platform.ComputeHashEx(longPath);

                    if (!this.LongPathFilesHashes.Contains(lfi))
                    {
                        this.LongPathFilesHashes.Add(lfi);
                    }

                    // Add longpath file to DB
                    this.AddItemToDB(longPath, PendingReason.LongPath);

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---AddLongPath Exc: " + ex.Message, ex);

                    // After an exception the row is removed again through RemoveLongPathFromDB,
                    // which may also start a reload via CheckLoadFilesInMemory.
                    this.RemoveLongPathFromDB(longPath);

                    return false;
                }
            }
        }

        /// <summary>
        /// Add file or folder info to the backup list and the pending DB
        /// </summary>
        /// <param name="fsi"></param>
        /// <returns></returns>
        public bool AddEntry(FileSystemInfo fsi, bool bForceNotProcessed = false, PendingReason reason = PendingReason.NotBackedUp)
        {
            // Returns true only for a path not yet in the path map. Such a path gets a database
            // row, and an in-memory entry as well while below nMaxEntriesSize. A known path writes
            // nothing to the database and returns false; with bForceNotProcessed, an unchanged
            // entry has its status reset and its reason replaced.
            bool newFile = false;
            // Waits before taking lock(this), so a blocked caller does not hold the lock that the
            // removals in vBulkRemove need.
            this.eventWaitForBulkProcessing.WaitOne();
            lock (this)
            {
                string lowPath = fsi.FullName.ToLower();

                try
                {
                    // Updating file count in the backup list
                    ulong fileHash = Platform.ComputeHashEx(fsi.FullName);
                    // The hash is recorded before the cap check, so entries that reach only the
                    // database are still counted by GetCount.
                    if (!this.m_quickReferenceSet.Contains(fileHash))
                    {
                        this.m_quickReferenceSet.Add(fileHash);
                    }

                    if (!m_dicItemPathToInfo.ContainsKey(lowPath))
                    {
                        // Checking if max lists size has been reached
                        if (m_dicItemPathToInfo.Count < this.nMaxEntriesSize)
                        {
                            // Backup list dictionary is not full
                            int nIndex = 0;
                            // The new index is one past the largest key: with keys {0, 3, 7} the
                            // entry gets 8, and an empty map starts at 0. Keys freed below the
                            // maximum are not reused.
                            if (m_dicIndexToItemPath.Keys.Count > 0)
                            {
                                int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                                m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                                Array.Sort(keys);
                                nIndex = keys[keys.GetUpperBound(0)] + 1;
                            }

                            FileIndexInfo fileInfo = new FileIndexInfo();
                            fileInfo.lowPath = lowPath;
                            fileInfo.reason = reason;

                            m_dicIndexToItemPath.Add(nIndex, fileInfo);
                            m_dicItemPathToInfo.Add(lowPath, new BackupItem(fsi, BackupItemStatus.NotProcessed));

                            newFile = true;
                        }
                        else
                        {
                            // Backup list dictionary is full -> the file is only added to the DB
                            newFile = true;
                        }
                    }
                    else
                    {
                        // For a known path, the stored item is compared with the incoming one by
                        // last write time and, for files, by length; directories compare as length
                        // 0. A placeholder is compared through a fresh FileInfo or DirectoryInfo
                        // built from the lowercased path.
                        Boolean isFiledDir = Directory.Exists(lowPath);
                        FileSystemInfo fi = null, currFi = null;
                        if (isFiledDir)
                        {
                            fi = m_dicItemPathToInfo[lowPath] == null ? new DirectoryInfo(lowPath) : m_dicItemPathToInfo[lowPath].fsiFile;
                        }
                        else
                        {
                            fi = m_dicItemPathToInfo[lowPath] == null ? new FileInfo(lowPath) : m_dicItemPathToInfo[lowPath].fsiFile;
                        }
                        currFi = fsi;

                        // The FileInfo casts expect fsi to match what Directory.Exists reports. A
                        // mismatch throws InvalidCastException, which the catch below handles by
                        // removing the entry and returning false.
                        Int64 length1 = isFiledDir ? 0 : ((FileInfo)currFi).Length;
                        Int64 length2 = isFiledDir ? 0 : ((FileInfo)fi).Length;
                        if ((currFi.LastWriteTime == fi.LastWriteTime) && (length1 == length2))
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupList---Skipping AddEntry : Try to Add Same File Added to BackUpList " + lowPath, LogActionStatus.Success, LogActionType.Optimization);

                            // Only an unchanged entry is reset. A placeholder is materialized with
                            // status NotProcessed, a real item just has its status set, and each
                            // index entry for the path gets the new reason and keeps its key.
                            if (bForceNotProcessed)
                            {
                                if (m_dicItemPathToInfo[lowPath] == null)
                                {
                                    if (isFiledDir)
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                }
                                else
                                    m_dicItemPathToInfo[lowPath].enumFileStatus = BackupItemStatus.NotProcessed;

                                // Looping over a sorted copy of the keys lets the loop assign
                                // through the indexer without touching a live enumeration.
                                int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                                m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                                Array.Sort(keys);

                                string lowpath = lowPath.ToLower();
                                for (int i = 0; i < keys.Length; i++)
                                {
                                    if (String.Compare(m_dicIndexToItemPath[keys[i]].lowPath, lowpath, true) == 0)
                                    {
                                        FileIndexInfo fileInfo = new FileIndexInfo();
                                        fileInfo.lowPath = lowPath;
                                        fileInfo.reason = reason;

                                        m_dicIndexToItemPath[keys[i]] = fileInfo;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A changed modification time or size is only logged; the stored item
                            // is not updated and false is returned.
                            CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry : Try to Add Same File with Different MDate or Size  to BackUpList " + lowPath, LogActionStatus.Success, LogActionType.Optimization);
                        }
                        newFile = false;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure removes the path from memory and the database via RemoveEntry,
                    // and a failure of that removal is ignored.
                    CoreStaticMembers.ologger.LogException("BackupList---AddEntry Exc: " + ex.Message, ex);

                    try
                    {
                        RemoveEntry(fsi);
                    }
                    catch
                    {

                    }

                    return false;
                }

                // The database insert runs after the try, still under lock(this), and its result
                // does not change the return value.
                if (newFile)
                {
                    AddItemToDB(fsi.FullName, reason);
                }
            }

            if (newFile)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// gets the references of the directory contents from the pending DB
        /// </summary>
        /// <param name="sDirectoryPath"></param>
        public void RemoveDirectoryListing(string sDirectoryPath, ref List<string> DeletedFiles)
        {
            // Only fetches the database's references for the directory into DeletedFiles; nothing
            // is removed from memory or disk here. Passing the ref argument as out replaces the
            // caller's list instead of adding to it, and an abort or a missing file yields an
            // empty list.
            lock (this)
            {
                try
                {
                    // Get directory references from DB
                    GetDirectoryReferences(sDirectoryPath, out DeletedFiles);
                }
                catch (Exception) { }
            }
        }

        public void RemoveLongPathFromDB(string longpath)
        {
            // Removes only the database row; LongPathFilesHashes and the in-memory maps keep the
            // path.
            lock (this)
            {
                this.RemoveFromDB(longpath);
            }
        }

        /// <summary>
        /// Remove entry from BL and Dictionary
        /// Uses a case insensitive path comparison to remove an entry
        /// </summary>
        /// <param name="fsi"></param>
        /// <returns></returns>
        public void RemoveEntry(FileSystemInfo fsi)
        {
            lock (this)
            {
                this.vRemoveFromList(fsi);
            }
        }

        /// <summary>
        /// Remove entry from BL and Dictionary
        /// Uses a case insensitive path comparison to remove an entry
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public void RemoveEntryEx(string path)
        {
            lock (this)
            {
                this.vRemoveFromListEx(path);
            }
        }

        public void vBulkRemove(List<string> lstFilesPaths)
        {
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove.... BEGIN REMOVE FILES ", LogActionStatus.Success, LogActionType.Optimization);
            // While the event is reset, AddEntry and AddLongPath callers block. Each removal takes
            // lock(this) on its own, so fetches can interleave between items, and each removal may
            // start a loader thread through CheckLoadFilesInMemory.
            eventWaitForBulkProcessing.Reset();
            foreach (string path in lstFilesPaths)
            {
                vRemoveFromList(path);
            }
            eventWaitForBulkProcessing.Set();
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove .... END REMOVE FILES ", LogActionStatus.Success, LogActionType.Optimization);
        }

        private void RemoveFromDB(string longPath)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN Remove for the file with long path from DB : " + longPath, LogActionStatus.Success, LogActionType.SecurityRelated);

                    this.RemoveItemFromDB(longPath);

                    // A removal can shrink the window enough to trigger a background reload.
                    this.CheckLoadFilesInMemory();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Removes every index entry whose path matches case-insensitively, the path map entry, the
        /// path's hash and its long-path hash. The finally block deletes the database row and
        /// checks for a reload even if the in-memory removal threw.
        /// </summary>
        private void vRemoveFromList(string fullName)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fullName, LogActionStatus.Success, LogActionType.SecurityRelated);

                    #region Prune the FileIndex dictionary as well and adjust the indexing

                    // The keys are copied first because the loop removes entries from the
                    // dictionary it would otherwise be enumerating.
                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                    Array.Sort(keys);

                    string lowpath = fullName.ToLower();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[keys[i]].lowPath, lowpath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(keys[i]);
                        }
                    }

                    #endregion

                    // fullName is lowercased to match the stored keys.
                    m_dicItemPathToInfo.Remove(fullName.ToLower());

                    // List.Remove drops only the first match, which is enough because every add
                    // checks Contains first; a hash not present is a no-op.
                    this.m_quickReferenceSet.Remove(Platform.ComputeHashEx(fullName));
                    this.LongPathFilesHashes.Remove(Platform.ComputeHashEx(fullName));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + ex.Message, ex);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fullName, LogActionStatus.Success, LogActionType.SecurityRelated);
                    try
                    {
                        //Remove the entries from DB as well
                        RemoveItemFromDB(fullName);

                        this.CheckLoadFilesInMemory();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Same steps as the string overload, using fsi.FullName as the path.
        /// </summary>
        private void vRemoveFromList(FileSystemInfo fsi)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fsi.FullName, LogActionStatus.Success, LogActionType.SecurityRelated);

                    #region Prune the FileIndex dictionary as well and adjust the indexing

                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                    Array.Sort(keys);

                    string lowpath = fsi.FullName.ToLower();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[keys[i]].lowPath, lowpath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(keys[i]);
                        }
                    }

                    #endregion

                    m_dicItemPathToInfo.Remove(fsi.FullName.ToLower());

                    this.m_quickReferenceSet.Remove(Platform.ComputeHashEx(fsi.FullName));
                    this.LongPathFilesHashes.Remove(Platform.ComputeHashEx(fsi.FullName));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + ex.Message, ex);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fsi.FullName, LogActionStatus.Success, LogActionType.SecurityRelated);
                    try
                    {
                        //Remove the entries from DB as well
                        RemoveItemFromDB(fsi.FullName);

                        this.CheckLoadFilesInMemory();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Same steps as vRemoveFromList(string) except that LongPathFilesHashes is left unchanged,
        /// so a long-path hash survives this removal.
        /// </summary>
        private void vRemoveFromListEx(string filePath)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + filePath, LogActionStatus.Success, LogActionType.SecurityRelated);

                    #region Prune the FileIndex dictionary as well and adjust the indexing

                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                    Array.Sort(keys);

                    string lowpath = filePath.ToLower();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[keys[i]].lowPath, lowpath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(keys[i]);
                        }
                    }

                    #endregion

                    m_dicItemPathToInfo.Remove(filePath.ToLower());

                    this.m_quickReferenceSet.Remove(Platform.ComputeHashEx(filePath));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + ex.Message, ex);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + filePath, LogActionStatus.Success, LogActionType.SecurityRelated);
                    try
                    {
                        //Remove the entries from DB as well
                        RemoveItemFromDB(filePath);

                        this.CheckLoadFilesInMemory();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Reloads when at most nMinSizeToLoad entries are in memory and more hashes are known than
        /// entries loaded. With the defaults, 8000 loaded and 50000 known gives a limit of 100000 -
        /// 8000 = 92000. Math.Abs keeps the limit positive when the cap is set below the loaded
        /// count: a cap of 5000 with 9000 loaded gives 4000.
        /// </summary>
        private void CheckLoadFilesInMemory()
        {
            lock (this)
            {
                // If backuplist size is less than nMinSizeToLoad and there are more files in file system load 'nMaxEntriesSize - m_dicIndexToItemPath.Count' entries
                if (m_dicIndexToItemPath.Count <= nMinSizeToLoad && m_quickReferenceSet.Count > m_dicIndexToItemPath.Count)
                {
                    int nLimit = Math.Abs(nMaxEntriesSize - m_dicIndexToItemPath.Count);
                    // LoadFromDisk returns at once. The loader thread blocks on the lock(this)
                    // held here, so the reload starts after the calling fetch or removal finishes,
                    // and it then clears and refills both maps. Each call that meets the condition
                    // starts another loader thread.
                    this.LoadFromDisk(nLimit);
                }
            }
        }

        public void vUpdateListToNotProcessedState()
        {
            // Resets each materialized item to NotProcessed. Null placeholders are skipped because
            // they become NotProcessed items when first fetched.
            lock (this)
            {
                try
                {
                    List<string> keys = new List<string>(this.m_dicItemPathToInfo.Keys);
                    foreach (string key in keys)
                    {
                        if (m_dicItemPathToInfo[key] != null) { m_dicItemPathToInfo[key].enumFileStatus = BackupItemStatus.NotProcessed; }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---vUpdateListToNotProcessedState Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                }
            }
        }

        /// <summary>
        /// return the count of the backup list
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            // Reads the hash list without lock(this), so the result counts every known path, in
            // memory or only in the database, at that moment.
            return this.m_quickReferenceSet.Count;
        }

        public BackupItem FetchFirstWithReason(out PendingReason reason)
        {
            // Puts the cursor on the smallest index and returns that item whatever its status,
            // along with its reason; reason stays NotBackedUp when null is returned. The cursor
            // stays on that key rather than moving past it, so a following FetchNextWithReason
            // returns the same item again.
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    this.CheckLoadFilesInMemory();

                    // The emptiness test is on the path map, which GetEntry can fill without index
                    // entries; with no index keys, null is still returned below.
                    if (m_dicItemPathToInfo.Count == 0)
                    {
                        return null;
                    }

                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    if (keys.Length > 0)
                    {
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);
                        // GetLowerBound(0) is 0 for a C# array, so after sorting this is the
                        // smallest key.
                        m_nCurrentIndex = keys[keys.GetLowerBound(0)];

                        string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                        reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;

                        // A placeholder is built from the file system: Directory.Exists picks
                        // DirectoryInfo or FileInfo on PathHelper.GetWindowsPhysicalPath of the
                        // lowercased key, and the new item is stored so later fetches reuse it.
                        if (m_dicItemPathToInfo[lowPath] == null)
                        {
                            if (Directory.Exists(lowPath))
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                        }

                        return m_dicItemPathToInfo[lowPath];
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public BackupItem FetchFirst()
        {
            // Positions the cursor exactly as FetchFirstWithReason does, but returns null when the
            // first item's status is anything other than NotProcessed, without looking at later
            // items.
            lock (this)
            {
                try
                {
                    this.CheckLoadFilesInMemory();

                    if (m_dicItemPathToInfo.Count == 0)
                    {
                        return null;
                    }

                    int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                    if (keys.Length > 0)
                    {
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);
                        m_nCurrentIndex = keys[keys.GetLowerBound(0)];

                        string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;

                        if (m_dicItemPathToInfo[lowPath] == null)
                        {
                            if (Directory.Exists(lowPath))
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                        }

                        return m_dicItemPathToInfo[lowPath].enumFileStatus == BackupItemStatus.NotProcessed ? m_dicItemPathToInfo[lowPath] : null;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public BackupItem FetchNextWithReason(out PendingReason reason)
        {
            // Returns the item at the cursor, or at the next larger key if the cursor falls in a
            // gap, and moves the cursor one past it. After the largest key has been returned, the
            // cursor wraps to the smallest key and null is returned once, which ends a FetchNext
            // loop and lets it start over.
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    this.CheckLoadFilesInMemory();

                    #region Check if at end of list
                    if (m_dicIndexToItemPath.Keys.Count > 0)
                    {
                        int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);
                        // Example with keys {2, 5, 9}: after 9 is returned the cursor is 10, and
                        // since 10 - 1 >= 9 the cursor resets to 2 and null ends the pass.
                        if (m_nCurrentIndex - 1 >= keys[keys.GetUpperBound(0)])
                        {
                            m_nCurrentIndex = keys[keys.GetLowerBound(0)];

                            return null;
                        }
                    }
                    #endregion

                    if (m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
                    {
                        string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;

                        if (m_dicItemPathToInfo[lowPath] == null)
                        {
                            if (Directory.Exists(lowPath))
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                        }

                        reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;

                        m_nCurrentIndex++;

                        return m_dicItemPathToInfo[lowPath];
                    }
                    else
                    {
                        // Gap case: with keys {2, 5, 9}, returning 5 leaves the cursor at 6, which
                        // is absent, so the first larger key, 9, is returned and the cursor
                        // becomes 10.
                        int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);

                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (m_nCurrentIndex < keys[i])
                            {
                                m_nCurrentIndex = keys[i];

                                string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;

                                if (m_dicItemPathToInfo[lowPath] == null)
                                {
                                    if (Directory.Exists(lowPath))
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                }

                                reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;

                                m_nCurrentIndex++;

                                return m_dicItemPathToInfo[lowPath];
                            }
                        }

                        // Also the result for an empty index map, where the end check above is
                        // skipped.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public BackupItem FetchNext()
        {
            // Same walk as FetchNextWithReason without reporting the reason; like that method, it
            // returns items of any status.
            lock (this)
            {
                try
                {
                    this.CheckLoadFilesInMemory();

                    #region Check if at end of list
                    if (m_dicIndexToItemPath.Keys.Count > 0)
                    {
                        int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);
                        if (m_nCurrentIndex - 1 >= keys[keys.GetUpperBound(0)])
                        {
                            m_nCurrentIndex = keys[keys.GetLowerBound(0)];

                            return null;
                        }
                    }
                    #endregion

                    if (m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
                    {
                        string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                        // Moving the cursor before materializing leaves it where
                        // FetchNextWithReason leaves it after its own later increment.
                        m_nCurrentIndex++;

                        if (m_dicItemPathToInfo[lowPath] == null)
                        {
                            if (Directory.Exists(lowPath))
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                        }

                        return m_dicItemPathToInfo[lowPath];
                    }
                    else
                    {
                        int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);

                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (m_nCurrentIndex < keys[i])
                            {
                                m_nCurrentIndex = keys[i];

                                string lowPath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;

                                if (m_dicItemPathToInfo[lowPath] == null)
                                {
                                    if (Directory.Exists(lowPath))
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                                }

                                m_nCurrentIndex++;

                                return m_dicItemPathToInfo[lowPath];
                            }
                        }

                        return null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public BackupItem GetAt(int n, out PendingReason reason)
        {
            // n is a position in ascending key order, not a key: with keys {2, 5, 9}, n = 1
            // selects key 5. The bound check uses the path map count while the lookup uses the
            // index keys, so an n valid for one but not the other ends in the catch and returns
            // null. Items in any status other than NotProcessed also give null.
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    if (n < 0 || n >= this.m_dicItemPathToInfo.Count)
                    {
                        return null;
                    }

                    CoreStaticMembers.ologger.LogToFile("Fetching item from BackupList at index: " + n);

                    CoreStaticMembers.ologger.LogToFile("m_dicItemPathToInfo count: " + this.m_dicItemPathToInfo.Count);
                    CoreStaticMembers.ologger.LogToFile("m_dicIndexToItemPath count: " + this.m_dicIndexToItemPath.Count);

                    // Re-entering a lock this thread already holds is allowed and adds no further
                    // exclusion.
                    lock (this)
                    {
                        int[] keys = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(keys, 0);
                        Array.Sort(keys);
                        int nKey = keys[n];

                        string lowPath = m_dicIndexToItemPath[nKey].lowPath;
                        if (m_dicItemPathToInfo[lowPath] == null)
                        {
                            if (Directory.Exists(lowPath))
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[lowPath] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lowPath)), BackupItemStatus.NotProcessed);
                        }

                        reason = m_dicIndexToItemPath[nKey].reason;

                        return m_dicItemPathToInfo[lowPath].enumFileStatus == BackupItemStatus.NotProcessed ? m_dicItemPathToInfo[lowPath] : null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetAt Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public List<PendingViewItem> SearchPendingEntries(string query, ViewMode viewMode, out long lastMark, out bool IsThereMore, int limit = 1000, long marker = 0)
        {
            // Pages through the database only, not the in-memory maps, holding just DBLock. The
            // manager returns the page and lastMark for the given marker and limit. IsThereMore is
            // true when the value from GetMaxHash exceeds lastMark and lastMark is neither 0 nor
            // Int64.MinValue: lastMark 500 with max 900 gives true, while lastMark 0 gives false.
            List<PendingViewItem> lResults = new List<PendingViewItem>();
            lastMark = 0;
            IsThereMore = false;

            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                    {
                        return lResults;
                    }

                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // Unlike IsItemPendingInDB, a missing file is created here before searching.
                    if (!File.Exists(_pendingDBPath))
                    {
                        // Creating new DB file
                        _dbManager.CreateDB();
                    }

                    // Open DB file
                    _dbManager.ConnectDB();

                    _dbManager.SearchPendingEntries(query, viewMode, out lResults, out lastMark, limit, marker);

                    long max = 0;
                    _dbManager.GetMaxHash(query, out max);

                    IsThereMore = max > lastMark && lastMark != 0 && lastMark != Int64.MinValue;
                }
            }
            catch (Exception)
            {
                // On an exception the caller gets whatever lResults holds at that point, and
                // IsThereMore stays false.
                return lResults;
            }

            return lResults;
        }

        public BackupItem GetEntry(string sFilePath, Boolean allowNoEntry = false)
        {
            // Returns the item for a path, building and storing one from the file system when it
            // is absent or a placeholder, and records the path's hash. With allowNoEntry, an
            // absent path and a placeholder both return null with no side effects. A path added
            // here gets no index entry, so the fetch methods never reach it, while GetCount and
            // lstGetCopyOfList include it.
            lock (this)
            {
                try
                {
                    BackupItem backupItem = null;
                    m_dicItemPathToInfo.TryGetValue(sFilePath.ToLower(), out backupItem);

                    if (allowNoEntry && backupItem == null)
                    {
                        return null;
                    }

                    if (backupItem == null)
                    {
                        if (Directory.Exists(sFilePath))
                            m_dicItemPathToInfo[sFilePath.ToLower()] = new BackupItem(new DirectoryInfo(PathHelper.GetWindowsPhysicalPath(sFilePath)), BackupItemStatus.NotProcessed);
                        else
                            m_dicItemPathToInfo[sFilePath.ToLower()] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sFilePath)), BackupItemStatus.NotProcessed);
                    }

                    ulong fileHash = Platform.ComputeHashEx(sFilePath);
                    if (!m_quickReferenceSet.Contains(fileHash))
                    {
                        m_quickReferenceSet.Add(fileHash);
                    }

                    return m_dicItemPathToInfo[sFilePath.ToLower()];
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetEntry Exc: " + ex.Message, LogActionStatus.Success, LogActionType.SecurityRelated);
                    return null;
                }
            }
        }

        public string[] lstGetCopyOfList()
        {
            string[] arrRet;
            // Takes a snapshot of the in-memory paths under lock(this), so the caller can walk the
            // array afterwards without the lock. Entries held only in the database are not
            // included, and the order follows dictionary enumeration, not index order.
            lock (this)
            {
                arrRet = new string[m_dicItemPathToInfo.Keys.Count];
                int nCount = 0;
                foreach (System.Collections.Generic.KeyValuePair<string, BackupItem> item in this.m_dicItemPathToInfo)
                {
                    // A placeholder is reported as the FullName of a FileInfo on the physical
                    // path, directories included; a real item reports its own FullName.
                    arrRet[nCount] = item.Value == null ? new FileInfo(PathHelper.GetWindowsPhysicalPath(item.Key)).FullName : item.Value.fsiFile.FullName;
                    nCount++;
                }
            }
            return arrRet;
        }
    }
}
