/*
 * Restores backed-up files from a local download cache to their restore locations, using two
 * background threads that poll a worker's queues. The copy thread handles whole downloads by
 * copying them, or unzipping and decrypting them, into place. It handles ranged downloads chunk by
 * chunk: each chunk goes into a cache file until the counted bytes reach the compressed size, and
 * the assembled file is then extracted beside the destination and moved over it. Block files go to
 * a temporary delta repository, where the delta thread rebuilds the final file from a base and a
 * delta with an rsync or xdelta patcher. Both threads share the worker object, report through
 * events and set busy flags that IsProcessingFile reads. The worker constructor starts both
 * threads and WaitForCopyToFinish aborts them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using LanreNor;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.xDeltaManager;
using Dalvonia.DeltaManagers;
using Dalvonia.InvisibleConfig;
using JalteTra;

namespace Dalvonia
{
    /// <summary>
    /// Owns the two feeder threads and the copy routines they call. Every result goes out through
    /// the four events below, raised on the thread running the copy, which is normally a feeder
    /// thread.
    /// </summary>
    internal class RestoreCopyManager
    {

        /// <summary>
        /// Suffix for the two work files of a ranged restore. One is the cache file that chunks are
        /// assembled into, named after the file id and kept next to the chunks. The other is the
        /// extraction target placed beside the final destination before it is moved into place.
        /// </summary>
        private const string _sTempExtension = ".zlztmp";

        /// <summary>
        /// Guards the directory existence check and creation in InsureDirectoryExistence; only the
        /// worker constructor sets it.
        /// </summary>
        private object _FolderCreationLock;

        /// <summary>
        /// Carries everything CopyFile needs for one copy: paths, compression and encryption state,
        /// sizes and, for ranged files, the chunk's offsets and the running fill count. CopyFile
        /// and CopyChunk write back into it (FileSource and FillSize), and the copy thread reads
        /// those values afterwards.
        /// </summary>
        public class CopyFileInfo
        {
            private String _FileSource;
            private String _FileDestination;
            private String _EncryptionPassword;
            private ulong _FileId;
            private ulong _offsetId;
            private ulong _TotalSize;
            private ulong _StartRange;
            private ulong _EndRange;
            private ulong _CompSize;
            /// <summary>
            /// Bytes of a ranged file already written into its assembled cache file. CopyChunk adds
            /// each chunk's length, and the file counts as complete once this equals
            /// CompressedSize.
            /// </summary>
            private ulong _FillSize=0;
            private bool _IsCompressed;
            private bool _isEncrypted;
            private bool _isRangedFile;
            private int _FileAttributes;
            private DateTime _ModificationDate;

            /// <summary>
            /// The defaults describe a plain, unencrypted, non-ranged file with no sizes.
            /// ModificationDate starts as the local current time until the caller overwrites it.
            /// </summary>
            public CopyFileInfo()
            {
                this.FileSource = String.Empty;
                this.FileDestination = String.Empty;
                this.EncryptionPassword = String.Empty;
                this.IsCompressed = false;
                this.IsEncrypted = false;
                this.IsRangedFile = false;
                this.FileAttributes = 0;
                this.ModificationDate = DateTime.Now;
                this.FileId = 0;
                this.TotalSize = 0;
                this.StartRange = 0;
                this.EndRange = 0;
                this.CompressedSize = 0;
                this._offsetId = 0;
                this._FillSize = 0;
            }

            public String FileSource
            {
                get { return _FileSource; }
                set { _FileSource = value; }
            }
            public String FileDestination
            {
                get { return _FileDestination; }
                set { _FileDestination = value; }
            }
            public String EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }
            public Boolean IsCompressed
            {
                get { return _IsCompressed; }
                set { _IsCompressed = value; }
            }
            public Boolean IsEncrypted
            {
                get { return _isEncrypted; }
                set { _isEncrypted = value; }
            }
            public Int32 FileAttributes
            {
                get { return _FileAttributes; }
                set { _FileAttributes = value; }
            }
            public DateTime ModificationDate
            {
                get { return _ModificationDate; }
                set { _ModificationDate = value; }
            }
            public ulong FileId
            {
                get { return _FileId; }
                set { _FileId = value; }
            }
            /// <summary>
            /// Identifies the chunk in eventCopyChunkComplete; it stays 0 for non-ranged files.
            /// </summary>
            public ulong OffsetID
            {
                get { return _offsetId; }
                set { _offsetId = value; }
            }
            /// <summary>
            /// Length reserved for the destination temp file of a ranged restore, and the total
            /// passed with every progress event.
            /// </summary>
            public ulong TotalSize
            {
                get { return _TotalSize; }
                set { _TotalSize = value; }
            }
            /// <summary>
            /// For ranged files, this is the length of the assembled cache file and the fill target
            /// that IsRangeFileCompleted checks.
            /// </summary>
            public ulong CompressedSize
            {
                get { return _CompSize; }
                set { _CompSize = value; }
            }
            /// <summary>
            /// Byte offset in the assembled cache file where this chunk's data is written. EndRange
            /// is only logged.
            /// </summary>
            public ulong StartRange
            {
                get { return _StartRange; }
                set { _StartRange = value; }
            }
            public ulong EndRange
            {
                get { return _EndRange; }
                set { _EndRange = value; }
            }
            public ulong FillSize
            {
                get { return _FillSize; }
                set { _FillSize = value; }
            }
            public Boolean IsRangedFile
            {
                get { return _isRangedFile; }
                set { _isRangedFile = value; }
            }
        }

        /// <summary>
        /// Progress reports carry the file id, the file's TotalSize and the bytes counted so far,
        /// which may be scaled as described in CopyChunk and CopyFile.
        /// </summary>
        public delegate void CopyProgressDelegate(ulong fileId, ulong totalSize, ulong TransferredSize);
        public delegate void CopyCompleteDelegate(ulong fileId, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// CopyFile raises this for each ranged chunk with the chunk's OffsetID, whether or not the
        /// whole file is finished.
        /// </summary>
        public delegate void CopyChunkCompleteDelegate(ulong offsetID, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// The delta thread raises this with the id hashed from the block source's path.
        /// </summary>
        public delegate void XDeltaCompleteDelegate(ulong SourcefileId, bool bSuccess, RestoreErrors error);
        public event CopyProgressDelegate eventCopyProgress;
        public event CopyCompleteDelegate eventCopyComplete;
        public event CopyChunkCompleteDelegate eventCopyChunkComplete;
        public event XDeltaCompleteDelegate eventXDeltaComplete;

        /// <summary>
        /// Supplies the queues, abort state, options, password and restore list. Both feeder
        /// threads read it without any locking in this class.
        /// </summary>
        private RestoreWorkers _restoreWorker;
        private Thread _threadCopyFeeder;
        private Thread _threadDeltaFeeder;
        /// <summary>
        /// Set while the copy thread holds an item, and cleared when its queue is empty or the
        /// thread exits; read through IsProcessingFile.
        /// </summary>
        private Boolean _bIsCopyProcessingFile;
        private Boolean _bIsXDeltaProcessingFile;

        /// <summary>
        /// Creates the parent folder of FilePath when it is missing. A failure is only logged, so a
        /// missing folder turns into an error only when the destination stream is opened later.
        /// </summary>
        private void InsureDirectoryExistence(string FilePath)
        {
            lock (_FolderCreationLock)
            {
                string sPath = Path.GetDirectoryName(FilePath);
                try
                {
                    // Path.GetDirectoryName returns null for a root path, and in that case no
                    // folder is created.
                    if (!Directory.Exists(sPath) && sPath != null)
                    {
                        Directory.CreateDirectory(sPath);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to Create Folder: " + sPath, LogActionStatus.Failed, LogActionType.Restore);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                }
            }
        }

        /// <summary>
        /// Size of the buffer handed to every FileStream here and of each read block in the copy
        /// loops.
        /// </summary>
        private Int32 _nCopyBufferSize = 1048576; //1MB
        /// <summary>
        /// Starts both feeder threads at once, so the worker must be ready to answer queue and
        /// abort queries before this constructor returns.
        /// </summary>
        public RestoreCopyManager(RestoreWorkers worker)
        {
            if (worker == null)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid restore worker object set in copy manager");
                // Throws before any thread starts, so no thread can run against a null worker.
                throw new Exception("Invalid restore worker set");
            }
            _restoreWorker = worker;
            _FolderCreationLock = new object();
            _threadCopyFeeder = new Thread(CopyFeederThread);
            _threadCopyFeeder.Start();
            _threadDeltaFeeder = new Thread(DeltaFeederThread);
            _threadDeltaFeeder.Start();
        }
        /// <summary>
        /// Starts no feeder threads. WaitForCopyToFinish then returns at once because both thread
        /// fields are null.
        /// </summary>
        public RestoreCopyManager()
        {
        }

        /// <summary>
        /// Aborts each live feeder thread first and then joins it, so an item in progress is cut
        /// off rather than finished. The copy thread logs a ThreadAbortException but does not
        /// report it as a failed copy.
        /// </summary>
        public void WaitForCopyToFinish()
        {
            if (_threadCopyFeeder != null && _threadCopyFeeder.IsAlive)
            {
                _threadCopyFeeder.Abort();
                _threadCopyFeeder.Join();
            }
            if (_threadDeltaFeeder != null && _threadDeltaFeeder.IsAlive)
            {
                _threadDeltaFeeder.Abort();
                _threadDeltaFeeder.Join();
            }
        }

        /// <summary>
        /// True while either feeder thread is between taking an item and going back to polling an
        /// empty queue.
        /// </summary>
        public Boolean IsProcessingFile
        {
            get { return _bIsCopyProcessingFile || _bIsXDeltaProcessingFile; }
        }

        /// <summary>
        /// Polls the copy queue every 100 ms until the worker reports an abort. For each item it
        /// picks an id and a destination, builds a CopyFileInfo and runs CopyFile. It then handles
        /// ranged bookkeeping, the date and attributes, cache cleanup and the completion event. Any
        /// exception for an item is logged and reported, and the loop moves on to the next item.
        /// </summary>
        private void CopyFeederThread()
        {
            //Do not change this line, it is required to allow cross-culture file names copy
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            while (!_restoreWorker.IsWorkerAborted())
            {
                if (_restoreWorker.GetCopyQueueCount() == 0)
                {
                    _bIsCopyProcessingFile = false;
                    Thread.Sleep(100);
                    // Rechecks the abort state after the sleep, so shutdown does not wait for
                    // another pass of the loop condition.
                    if (_restoreWorker.IsWorkerAborted())
                    {
                        break;
                    }
                    continue;
                }
                _bIsCopyProcessingFile = true;
                RestoreWorkers.CopyItem cpyItem = _restoreWorker.GetRestoreItemFromCopyQueue();
                // An item without file info is skipped with no completion event, since there is no
                // path to derive an id from.
                if (cpyItem.RestoreItem == null)
                {
                    CoreStaticMembers.ologger.LogError("File info is corrupted...");
                    continue;
                }
                RestoreFileInfoItem item = cpyItem.RestoreItem;
                bool bSuccess = false;
                RestoreErrors error = RestoreErrors.Unknown;
                string sDestination = item.RestoreLocation;
                ulong FileId = 0;
                // Records that eventCopyComplete has already been raised in the try block, so the
                // catch below does not raise it a second time.
                bool bReported = false;
                try
                {
                    // The id is a hash of the original path; the same hash is used when the item
                    // is written back to the restore list.
                    FileId = Platform.ComputeHash(item.FilePath);
                    // Block files and block sources are not written to their final place; they go
                    // to the temporary delta repository for the delta thread. A block file that is
                    // not a block source gets a second hash over the decimal text of the first, so
                    // its id differs from the id its path alone would give.
                    if ((item.IsBlockFile || item.IsBlockSource))
                    {
                        if (!item.IsBlockSource)
                        {
                            FileId = Platform.ComputeHash(FileId.ToString());
                        }
                        sDestination = item.TempDeltaRepository;
                    }
                    else if (item.UseLongPathAsDest)
                    {
                        int FileCount = 0;
                        bool bFileNameChanged = false;
                        string sLongNameFile = item.RestoreLocation;
                        // Each candidate is built from the original RestoreLocation, not from the
                        // last candidate. If "a.txt" exists, the tries are "a(0).txt", then
                        // "a(1).txt", and so on until one does not exist.
                        while (File.Exists(sLongNameFile))
                        {
                            string sFileName = Path.GetFileNameWithoutExtension(item.RestoreLocation);
                            string sExtension = Path.GetExtension(item.RestoreLocation);
                            string sDirectory = Path.GetDirectoryName(item.RestoreLocation);
                            sLongNameFile = PathHelper.AddBS(sDirectory) + sFileName + "(" + FileCount + ")" + sExtension;

                            // A candidate at or above MAX_PATH ends the item with PathTooLong.
                            // Clearing sDestination means the finally block finds no file to
                            // delete.
                            if (sLongNameFile.Length >= CoreStaticMembers.MAX_PATH)
                            {
                                CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + sLongNameFile, LogActionStatus.Failed, LogActionType.Copy);
                                error = RestoreErrors.PathTooLong;
                                sDestination = String.Empty;
                                throw new Exception("File path is larger than windows max path: " + sLongNameFile);
                            }
                            FileCount++;
                            bFileNameChanged = true;
                        }
                        // The chosen name is stored back into the restore list, so later steps and
                        // reports use the renamed path.
                        if (bFileNameChanged && !String.IsNullOrEmpty(sLongNameFile))
                        {
                            item.RestoreLocation = sLongNameFile;
                            sDestination = sLongNameFile;
                            ulong id = Platform.ComputeHash(item.FilePath);
                            _restoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
                        }
                    }

                    // A ranged item copies from its downloaded chunk; otherwise the source is the
                    // whole file in the temp cache. Range fields stay 0 for non-ranged items.
                    // FillSize starts from the value saved in the restore list after the previous
                    // chunk.
                    CopyFileInfo fileInfo = new CopyFileInfo
                    {
                        FileSource = cpyItem.IsRanged ? cpyItem.ChunkLocation : item.TempCacheLocation,
                        FileDestination = sDestination,
                        IsCompressed = item.IsFileCompressed,
                        IsEncrypted = item.IsFileEncrypted,
                        TotalSize = item.FileSizeFlat,
                        CompressedSize = item.FileSizeCompressed,
                        FileId = FileId,
                        StartRange = (cpyItem.IsRanged ? cpyItem.RangeStart : 0),
                        EndRange = (cpyItem.IsRanged ? cpyItem.RangeEnd : 0),
                        IsRangedFile = cpyItem.IsRanged,
                        OffsetID = (cpyItem.IsRanged ? cpyItem.RangeOffsetId : 0),
                        FillSize = (cpyItem.IsRanged ? item.FillSize : 0)
                    };


                    // Only whole, uncompressed downloads are size-checked, and the cache file must
                    // match either the flat or the compressed size. With flat 1000 and compressed
                    // 800, a 900-byte file fails with a Download error before any copy starts.
                    if (!cpyItem.IsRanged)
                    {
                        FileInfo fi = new FileInfo(fileInfo.FileSource);
                        if (!item.IsFileCompressed && (((long)item.FileSizeFlat != fi.Length) && ((long)item.FileSizeCompressed != fi.Length)))
                        {
                            CoreStaticMembers.ologger.LogError("Expected File Size (Flat): " + item.FileSizeFlat);
                            CoreStaticMembers.ologger.LogError("Expected File Size (Compressed): " + item.FileSizeCompressed);
                            CoreStaticMembers.ologger.LogError("Downloaded File Size: " + fi.Length);
                            error = RestoreErrors.Download;
                            throw new Exception("Downloaded file differs in size from original");
                        }
                    }
                    if (fileInfo.IsEncrypted)
                    {
                        // The password comes from the worker and is filled in only for encrypted
                        // items; otherwise it stays empty.
                        fileInfo.EncryptionPassword = _restoreWorker.EncryptionPassword;
                    }
                    fileInfo.FileAttributes = item.FileAttributes;
                    fileInfo.ModificationDate = item.ModDate;
                    CoreStaticMembers.ologger.LogToFile(String.Format("File will be copied from: {0} to {1}", fileInfo.FileSource, fileInfo.FileDestination));
                    // fileInfo is the same object CopyFile works on. After a ranged file
                    // completes, its FileSource points at the assembled cache file and its
                    // FillSize holds the new total.
                    bSuccess = CopyFile(ref fileInfo, ref error);

                    // On a failed ranged copy, the chunk, the assembled cache file and the
                    // destination temp file are all removed, leaving no partial data for that
                    // ranged file.
                    if (!bSuccess && item.IsRangedFile)
                    {
                        try
                        {
                            CoreStaticMembers.ologger.LogError("Failed to copy ranged file or one of its chunks: " + item.FilePath);
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + cpyItem.ChunkLocation);
                            File.Delete(cpyItem.ChunkLocation);
                            string chunkPath = Path.GetDirectoryName(cpyItem.ChunkLocation);
                            if (!String.IsNullOrEmpty(chunkPath))
                            {
                                // Rebuilds the assembled cache file path the same way CopyChunk
                                // does: the chunk's folder, then the file id, then the temp
                                // suffix.
                                chunkPath = Path.Combine(chunkPath, FileId + "");
                                chunkPath += _sTempExtension;
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + chunkPath);
                                File.Delete(chunkPath);
                            }

                            if (!String.IsNullOrEmpty(fileInfo.FileDestination))
                            {
                                string fillDestination = fileInfo.FileDestination + _sTempExtension;
                                CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + fillDestination);
                                File.Delete(fillDestination);
                            }

                            this.eventCopyComplete(FileId, false, RestoreErrors.Copy);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed delete Chunk or filldestination");
                            CoreStaticMembers.ologger.LogException("Chunk location: " + cpyItem.ChunkLocation);
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }

                    // After a good chunk, the new fill count is saved to the restore list and
                    // committed at once. The next chunk of this file, taken later from the queue,
                    // therefore starts from the right count.
                    if (bSuccess && item.IsRangedFile)
                    {
                        CoreStaticMembers.ologger.LogToFile("Copy Range Success");
                        CoreStaticMembers.ologger.LogToFile("Old Filled Size= " + item.FillSize);
                        item.FillSize = fileInfo.FillSize;
                        CoreStaticMembers.ologger.LogToFile("New Filled Size= " + item.FillSize);
                        CoreStaticMembers.ologger.LogToFile(String.Format("Ranged File: {0}, FillSize: {1} bytes", item.FilePath, item.FillSize));
                        _restoreWorker.AddOrUpdateItemInRestoreList(FileId, item, true);
                        _restoreWorker.ForceCommitAllPendingTransactions(true);

                        // While the fill count is short of the compressed size, only the chunk is
                        // deleted and the loop moves to the next item. The continue skips the
                        // date, the attributes and the completion event. The finally block still
                        // runs but deletes nothing, because bSuccess is true.
                        if (!(IsRangeFileCompleted(fileInfo)))
                        {
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile(String.Format("Range File: {0} did not complete restore, waiting for more chunks from server", item.FilePath));
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + cpyItem.ChunkLocation);
                                File.Delete(cpyItem.ChunkLocation);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + cpyItem.ChunkLocation, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                            }
                            continue;
                        }
                        else
                        {
                            // Once the file is complete, CopyFile has already extracted and moved
                            // it, so the chunk and the assembled cache file are no longer needed.
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("All Chunks for file: {0} were downloaded, time to restore it to its final destination", item.FilePath));
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + cpyItem.ChunkLocation);
                                File.Delete(cpyItem.ChunkLocation);
                                String chunkPath = Path.GetDirectoryName(cpyItem.ChunkLocation);
                                if (!String.IsNullOrEmpty(chunkPath))
                                {
                                    chunkPath = Path.Combine(chunkPath, FileId + "");
                                    chunkPath += _sTempExtension;
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + chunkPath);
                                    File.Delete(chunkPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                            }
                        }
                    }
                    
                    // The date and attributes are applied only to files written to their final
                    // place, not to delta inputs in the delta repository.
                    if (bSuccess && !item.IsBlockFile && !item.IsBlockSource)
                    {
                        // Up to five attempts with a one-second pause between them. A file that
                        // still refuses is logged, but the copy still counts as a success.
                        int nRetries = 0;
                        bool bModifyDate = false;
                        do
                        {
                            try
                            {
                                File.SetLastWriteTimeUtc(fileInfo.FileDestination, fileInfo.ModificationDate);
                                bModifyDate = true;
                            }
                            catch (Exception ex)
                            {
                                bModifyDate = false;
                                nRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + fileInfo.FileDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                                if (nRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date: " + nRetries);
                                }
                            }
                        }
                        while (nRetries < 5 && !bModifyDate);

                        // The same five-attempt loop is reused for the attributes; the flag keeps
                        // its date name but here records whether the attributes were set.
                        nRetries = 0;
                        bModifyDate = false;
                        do
                        {
                            try
                            {
                                File.SetAttributes(fileInfo.FileDestination, (FileAttributes)fileInfo.FileAttributes);
                                bModifyDate = true;
                            }
                            catch (Exception ex)
                            {
                                bModifyDate = false;
                                nRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + fileInfo.FileDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                                if (nRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + nRetries);
                                }
                            }
                        }
                        while (nRetries < 5 && !bModifyDate);
                    }

                    try
                    {
                        // For a completed ranged file, FileSource now names the assembled cache
                        // file, which was already deleted above. A failed delete is only logged.
                        if (item.DeleteAfterCopy)
                        {
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + fileInfo.FileSource);
                            File.Delete(fileInfo.FileSource);
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + fileInfo.FileSource, LogActionStatus.Failed, LogActionType.Restore);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                    }

                    bReported = true;
                    // Reports with fileInfo.FileId, the same id computed above; error holds
                    // whatever CopyFile set.
                    this.eventCopyComplete(fileInfo.FileId, bSuccess, error);
                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (item != null ? sDestination : string.Empty), LogActionStatus.Failed, LogActionType.Restore);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                    // A thread abort is not reported, and an error still at None is reported as
                    // Copy, so the caller never sees a failure without an error.
                    if (!bReported && !(ex is ThreadAbortException))
                        this.eventCopyComplete(FileId, false, error == RestoreErrors.None ? RestoreErrors.Copy : error);
                }
                finally
                {
                    // A failed item leaves no partial file at sDestination. For block items this
                    // is the delta repository path; after a too-long path it is empty and nothing
                    // is deleted.
                    if(!String.IsNullOrEmpty(item.FilePath) && !bSuccess)
                    {
                        if (File.Exists(sDestination))
                        {
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sDestination);
                                File.Delete(sDestination);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + sDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                            }
                        }
                    }
                }
            }
            // Clears the flag when the thread leaves its loop, including after an abort request.
            _bIsCopyProcessingFile = false;
        }

        /// <summary>
        /// Polls the delta queue every 100 ms. Each item pairs a block source (the base file) with
        /// a block item (the delta). The thread rebuilds the file at the source's restore location,
        /// applies the delta item's date and attributes, removes both inputs and raises
        /// eventXDeltaComplete.
        /// </summary>
        private void DeltaFeederThread()
        {
            //Do not change this line, it is required to allow cross-culture file names copy
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            while (!_restoreWorker.IsWorkerAborted())
            {
                if (_restoreWorker.GetDeltaQueueCount() == 0)
                {
                    _bIsXDeltaProcessingFile = false;
                    Thread.Sleep(100);
                    if (_restoreWorker.IsWorkerAborted())
                    {
                        break;
                    }
                    continue;
                }
                _bIsXDeltaProcessingFile = true;
                RestoreWorkers.DeltaItem item = _restoreWorker.GetDeltaItemFromDeltaQueue();
                RestoreFileInfoItem blockSource = item.BlockSourceItem;
                RestoreFileInfoItem blockItem = item.BLockItem;
                String sDestination = blockSource.RestoreLocation;
                String sSource = blockSource.TempDeltaRepository;
                String sDelta = blockItem.TempDeltaRepository;
                // The reported id is the hash of the base file's path, matching the id the copy
                // thread uses for a block source.
                ulong fileId = Platform.ComputeHash(blockSource.FilePath);

                // When no repository path is recorded, the inputs are looked for in a DeltaCache
                // folder under the download cache. The base is named after the id, and the delta
                // after ComputeHashEx of the id's decimal text.
                if (String.IsNullOrEmpty(sSource))
                {
                    sSource = _restoreWorker.Options.sDownloadCacheFolder;
                    sSource = LanreNor.PathHelper.AddBS(sSource);
                    sSource += "DeltaCache";
                    sSource = LanreNor.PathHelper.AddBS(sSource);
                    sSource += fileId;
                }
                if (String.IsNullOrEmpty(sDelta))
                {
                    sDelta = _restoreWorker.Options.sDownloadCacheFolder;
                    sDelta = LanreNor.PathHelper.AddBS(sDelta);
                    sDelta += "DeltaCache";
                    sDelta = LanreNor.PathHelper.AddBS(sDelta);
                    sDelta += Platform.ComputeHashEx(fileId.ToString());
                }

                bool bSuccess = false;
                RestoreErrors error = RestoreErrors.None;
                
                try
                {
                    // Uses the same free-name search as the copy thread: counters are appended to
                    // the original name until no file exists, failing with PathTooLong at
                    // MAX_PATH.
                    if (blockSource.UseLongPathAsDest)
                    {
                        int FileCount = 0;
                        bool bFileNameChanged = false;
                        string sLongNameFile = sDestination;
                        while (File.Exists(sLongNameFile))
                        {
                            string sFileName = Path.GetFileNameWithoutExtension(sDestination);
                            string sExtension = Path.GetExtension(sDestination);
                            string sDirectory = Path.GetDirectoryName(sDestination);
                            sLongNameFile = PathHelper.AddBS(sDirectory) + sFileName + "(" + FileCount + ")" + sExtension;

                            if (sLongNameFile.Length >= CoreStaticMembers.MAX_PATH)
                            {
                                CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + sLongNameFile, LogActionStatus.Failed, LogActionType.Copy);
                                error = RestoreErrors.PathTooLong;
                                sDestination = String.Empty;
                                throw new Exception("File path is larger than windows max path: " + sLongNameFile);
                            }
                            FileCount++;
                            bFileNameChanged = true;
                        }
                        if (bFileNameChanged && !String.IsNullOrEmpty(sLongNameFile))
                        {
                            blockSource.RestoreLocation = sLongNameFile;
                            sDestination = sLongNameFile;
                            ulong id = Platform.ComputeHash(blockSource.FilePath);
                            _restoreWorker.AddOrUpdateItemInRestoreList(id, blockSource, true);
                        }
                    }
                    // The rebuilt file is written straight to its final path, so its folder is
                    // created here rather than through InsureDirectoryExistence.
                    string sDir = Path.GetDirectoryName(sDestination);
                    if (!Directory.Exists(sDir))
                    {
                        Directory.CreateDirectory(sDir);
                    }

                    bool ret = false;
                    // The RSyncDelta flag on the base selects the rsync patcher; any other base is
                    // merged with xdelta. Both patchers receive the worker's abort handle.
                    if ((blockSource.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta)
                    {
                        RSyncManager rsm = new RSyncManager();
                        ret = (rsm.PatchRSync(sSource, sDelta, sDestination, _restoreWorker.GetAbortHandle()) == RSyncManager.ErrorCodes.Success);
                    }
                    else
                    {
                        xdeltaManager mgr = new xdeltaManager();
                        ret = (mgr.MergeDeltaFiles(sSource, sDelta, sDestination, _restoreWorker.GetAbortHandle()) == Dalvonia.xDeltaManager.xdeltaManager.ErrorCodes.ErrSuccess);
                    }
                    // Success needs both a success code and an output file on disk; anything else
                    // is an Extract error.
                    if (ret && File.Exists(sDestination))
                    {
                        bSuccess = true;
                        bool bModifyDate = false;
                        int nRetries = 0;
                        do
                        {
                            try
                            {
                                // The date and attributes come from the delta item, which
                                // describes the newest version of the file, not from the base.
                                File.SetLastWriteTimeUtc(sDestination, blockItem.ModDate);
                                bModifyDate = true;
                            }
                            catch (Exception ex)
                            {
                                bModifyDate = false;
                                nRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + sDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                                if (nRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date " + nRetries);
                                }
                            }
                        }
                        while (nRetries < 5 && !bModifyDate);
                        
                        nRetries = 0;
                        bModifyDate = false;
                        do
                        {
                            try
                            {
                                File.SetAttributes(sDestination, (FileAttributes)blockItem.FileAttributes);
                                bModifyDate = true;
                            }
                            catch (Exception ex)
                            {
                                bModifyDate = false;
                                nRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + sDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                                if (nRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + nRetries);
                                }
                            }
                            // Leaves after the fifth failed try. As in the copy thread, a failure
                            // here does not clear bSuccess.
                            if (nRetries >= 5)
                            {
                                break;
                            }
                        }
                        while (!bModifyDate);
                    }
                    else
                    {
                        bSuccess = false;
                        error = RestoreErrors.Extract;
                    }

                    // Both inputs are removed whether or not the rebuild worked.
                    try
                    {
                        CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sSource);
                        File.Delete(sSource);
                        CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sDelta);
                        File.Delete(sDelta);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile(String.Format("Failed to delete file in cache: {0} OR {1}", sSource ?? "", sDelta ?? ""), LogActionStatus.Failed, LogActionType.Restore);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                    }

                    this.eventXDeltaComplete(fileId, bSuccess, error);
                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (item != null ? blockSource.RestoreLocation : string.Empty), LogActionStatus.Failed, LogActionType.Restore);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                    // The catch also reports, replacing a None error with Extract; a PathTooLong
                    // set during the name search is passed through unchanged.
                    this.eventXDeltaComplete(fileId, bSuccess, error == RestoreErrors.None ? RestoreErrors.Extract : error);
                }
                finally
                {
                    // A failed rebuild must not leave a partial file at the destination.
                    if ((item != null) && (!bSuccess))
                    {
                        if (File.Exists(sDestination))
                        {
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sDestination);
                                File.Delete(sDestination);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + sDestination, LogActionStatus.Failed, LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                            }
                        }
                    }
                }
            }
            _bIsXDeltaProcessingFile = false;
        }

        #region Range File Methods
        /// <summary>
        /// Writes one downloaded chunk into the assembled cache file at StartRange and adds its
        /// length to FillSize. It sets bCopyToFinalDestination and FinalSource when the file is
        /// complete. It makes up to five attempts with a 500 ms pause, stopping early on abort, and
        /// a failed attempt resets both out values.
        /// </summary>
        private bool CopyChunk(ref CopyFileInfo fileInfo, ref bool bCopyToFinalDestination, ref string FinalSource)
        {
            CoreStaticMembers.ologger.LogToFile("Copy Range File:: ENTER ::");
            FileStream chunkStream = null;
            FileStream fillStream = null;
            bool wasCopySuccesful = false;
            int maxRetries = 0;
            do
            {
                try
                {
                    // The assembled cache file lives beside the chunk and is named after the file
                    // id, so every chunk of one file lands in the same cache file.
                    string rangeDestination = Path.GetDirectoryName(fileInfo.FileSource);
                    if (!String.IsNullOrEmpty(rangeDestination))
                    {
                        rangeDestination = Path.Combine(rangeDestination, fileInfo.FileId + "");
                        rangeDestination += _sTempExtension;
                    }
                    else
                    {
                        throw new Exception("Failed to determine the range destination for file: " + fileInfo.FileSource);
                    }


                    // The first chunk (fill count 0) reserves space: the cache file at
                    // CompressedSize and the destination temp file at TotalSize. A failure to
                    // reserve at the destination is only logged, and CopyFile later opens that
                    // file with OpenOrCreate.
                    if (fileInfo.FillSize == 0)
                    {
                        if (!File.Exists(rangeDestination))
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in cache)", rangeDestination));
                            FileStream cacheStream = new FileStream(rangeDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                            cacheStream.Seek(0, SeekOrigin.Begin);
                            cacheStream.SetLength((long)fileInfo.CompressedSize);
                            cacheStream.Close();
                        }

                        try
                        {
                            string myDest = fileInfo.FileDestination + _sTempExtension;
                            if (!File.Exists(myDest))
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in final destination)", myDest));
                                FileStream destStream = new FileStream(myDest, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                                destStream.Seek(0, SeekOrigin.Begin);
                                destStream.SetLength((long)fileInfo.TotalSize);
                                destStream.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to reserve space on destination drive for file: " + fileInfo.FileDestination);
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                    else
                    {
                        // Later chunks need the cache file made by earlier chunks; if it is gone,
                        // the restore of this file cannot go on.
                        if (!File.Exists(rangeDestination))
                        {
                            throw new Exception("The temp file has been deleted. Unable to continue restore of file: " + fileInfo.FileDestination);
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Starting the copy process");
                    CoreStaticMembers.ologger.LogToFile("Range Start: " + fileInfo.StartRange);
                    CoreStaticMembers.ologger.LogToFile("Range End: " + fileInfo.EndRange);
                    CoreStaticMembers.ologger.LogToFile(String.Format("Copying from: \"{0}\" to \"{1}\"", fileInfo.FileSource, rangeDestination));
                    chunkStream = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize, FileOptions.SequentialScan);
                    fillStream = new FileStream(rangeDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                    // Each chunk is written at its own offset, so chunks can arrive in any order;
                    // FillSize counts bytes, not positions.
                    fillStream.Seek((long)fileInfo.StartRange, SeekOrigin.Begin);
                    byte[] buffer = new byte[_nCopyBufferSize];
                    int nread;
                    ulong curOffset = 0;
                    while ((nread = chunkStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fillStream.Write(buffer, 0, nread);
                        curOffset += (ulong)nread;
                        // Progress for a chunk is half the bytes written, so after 3 MB of chunk
                        // data, 1.5 MB is reported. The other half comes from the extraction step
                        // in CopyFile, which also halves its count.
                        this.eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, (ulong)Math.Ceiling(curOffset * 0.50));
                        buffer = new byte[_nCopyBufferSize];
                        if (_restoreWorker.IsWorkerAborted())
                        {
                            // The abort state is checked after each 1 MB block. The exception goes
                            // to the catch, which counts it as a failed attempt, and the loop
                            // condition then stops retrying.
                            throw new Exception("Copy aborted by user");
                        }
                    }
                    if (chunkStream != null)
                    {
                        chunkStream.Close();
                    }
                    if (fillStream != null)
                    {
                        fillStream.Close();
                    }

                    // FillSize grows only after the whole chunk is written, so a retried attempt
                    // rewrites the chunk from StartRange without counting it twice.
                    fileInfo.FillSize += curOffset;

                    // With CompressedSize at 3 MB and three 1 MB chunks, FillSize goes to 1, 2 and
                    // then 3 MB, and only the third chunk sets the flag.
                    if (IsRangeFileCompleted(fileInfo))
                    {
                        CoreStaticMembers.ologger.LogToFile("Ranegd file has completed, time to move to the final destination");
                        bCopyToFinalDestination = true;
                    }

                    FinalSource = rangeDestination;
                    CoreStaticMembers.ologger.LogToFile("Copy range operation was successful");
                    CoreStaticMembers.ologger.LogToFile("Chunk Source: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogToFile("Chunk Size: " + curOffset);
                    CoreStaticMembers.ologger.LogToFile("Original File: " + fileInfo.FileDestination);
                    CoreStaticMembers.ologger.LogToFile("Final Source: " + FinalSource);
                    wasCopySuccesful = true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while copying range file: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    if (chunkStream != null)
                    {
                        chunkStream.Close();
                    }
                    if (fillStream != null)
                    {
                        fillStream.Close();
                    }
                    wasCopySuccesful = false;
                    bCopyToFinalDestination = false;
                    FinalSource = "";
                    maxRetries++;
                    Thread.Sleep(500);
                }
            }
            while (maxRetries < 5 && !_restoreWorker.IsWorkerAborted() && !wasCopySuccesful);
            return wasCopySuccesful;
        }

        /// <summary>
        /// The file is complete when exactly CompressedSize bytes have been counted; a count below
        /// or above that is not complete.
        /// </summary>
        private bool IsRangeFileCompleted(CopyFileInfo fileInfo)
        {
            return fileInfo.FillSize == fileInfo.CompressedSize;
        }
        #endregion

        /// <summary>
        /// Copies or extracts one file to its destination and returns whether it worked, setting
        /// error to None, Copy or Unknown. For a ranged file it first places the chunk, and only
        /// the chunk that completes the file goes on to extraction into the destination temp file
        /// and the final move.
        /// </summary>
        public bool CopyFile(ref CopyFileInfo fileInfo, ref RestoreErrors error)
        {            
            FileStream fsIn = null;
            FileStream fsOut = null;            
            try
            {
                String sDestination = fileInfo.FileDestination;
                // For system backups the write path is converted from a mapped drive to UNC form;
                // the folder check and the old-file delete still use the original path.
                if (Settings.GetInstance().IsSystemBackup())
                    sDestination = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(sDestination);
                InsureDirectoryExistence(fileInfo.FileDestination);
                bool bIsRangeEx = false;
                string sFinalSourceLocation = string.Empty;
                if (fileInfo.IsRangedFile)
                {
                    bool bChunkCopied = CopyChunk(ref fileInfo, ref bIsRangeEx, ref sFinalSourceLocation);
                    // Each chunk is reported with its OffsetID even when the file is not yet
                    // complete.
                    this.eventCopyChunkComplete(fileInfo.OffsetID, bChunkCopied, bChunkCopied == true ? RestoreErrors.None : RestoreErrors.Copy);
                    // A good chunk that leaves the file incomplete ends here as a success, with
                    // nothing yet written to the destination.
                    if (bChunkCopied && !bIsRangeEx)
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Range: {0} to {1} was restored successfully", fileInfo.StartRange, fileInfo.EndRange));
                        error = RestoreErrors.None;
                        return true;
                    }
                    else if (!bChunkCopied)
                    {
                        CoreStaticMembers.ologger.LogError("Failed to copy ranged file");
                        error = RestoreErrors.Copy;
                        return false;
                    }
                    // From here the assembled cache file is the source, and the output goes to the
                    // temp file reserved beside the destination. The final name is reached only by
                    // the move at the end.
                    fileInfo.FileSource = sFinalSourceLocation;
                    sDestination = fileInfo.FileDestination + _sTempExtension;
                    CoreStaticMembers.ologger.LogToFile(String.Format("Ranged File: \"{0}\" was completed.... Time to move it to the file destination", sDestination));
                    CoreStaticMembers.ologger.LogToFile("Copy Source: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogToFile("Copy Destination: " + sDestination);
                }

                // Any existing file at the destination is deleted first, with up to five tries and
                // no pause; if it remains, the copy fails with Unknown. The existence check after
                // Delete catches a delete that returned without removing the file.
                if (File.Exists(fileInfo.FileDestination))
                {
                    int nOldFileDeleteErrors = 0;
                    bool bDeletedOldFile = false;
                    do
                    {
                        try
                        {
                            File.Delete(fileInfo.FileDestination);
                            if (File.Exists(fileInfo.FileDestination))
                            {
                                throw new Exception("Failed deleting file: " + fileInfo.FileDestination);
                            }
                            bDeletedOldFile = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed deleting old file in destination", ex);
                            nOldFileDeleteErrors++;
                        }
                    }
                    while (nOldFileDeleteErrors < 5 && !bDeletedOldFile);

                    if (!bDeletedOldFile)
                    {
                        CoreStaticMembers.ologger.LogError("Failed to copy file: " + fileInfo.FileDestination + "Failed deleting file in destination");
                        error = RestoreErrors.Unknown;
                        return false;
                    }
                }

                // Compressed sources are zip archives. The reader opens them with the password
                // when encrypted, reads the first item's local header and streams that item's data
                // out.
                if (fileInfo.IsCompressed)
                {
                    CoreStaticMembers.ologger.LogToFile("File is compressed");
                    bool bSuccess = false;
                    int retries = 0;
                    string strLastException = String.Empty;
                    do
                    {
                        try
                        {
                            FileStream sourceStream = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                            string myPass = fileInfo.EncryptionPassword;
                            using (Xceed.Zip.ReaderWriter.ZipReader bmp = new Xceed.Zip.ReaderWriter.ZipReader(sourceStream, fileInfo.IsEncrypted ? myPass : ""))
                            {
                                bmp.ReadItemLocalHeader();
                                bmp.DefaultPasswordTextEncoding = Encoding.UTF8;
                                byte[] buffer = new byte[_nCopyBufferSize];
                                int nread = 0;
                                ulong curOffset = 0;
                                // OpenOrCreate does not truncate, so a ranged temp file keeps its
                                // reserved TotalSize length. A non-ranged destination was deleted
                                // above and starts empty.
                                fsOut = new FileStream(sDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                                while ((nread = bmp.ReadItemData(buffer, 0, buffer.Length)) > 0)
                                {
                                    fsOut.Write(buffer, 0, nread);
                                    curOffset += (ulong)nread;
                                    ulong offset = curOffset;
                                    if (fileInfo.IsRangedFile)
                                    {
                                        // Ranged extraction reports half the bytes, the second
                                        // half of the chunk copy's progress.
                                        offset = (ulong)Math.Ceiling(offset * 0.50);
                                    }
                                    this.eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, offset);
                                    buffer = new byte[_nCopyBufferSize];
                                    if (_restoreWorker.IsWorkerAborted())
                                    {
                                        throw new Exception("Copy aborted by user");
                                    }
                                }
                                if (fsOut != null)
                                {
                                    fsOut.Close();
                                }
                                // A final report with TotalSize marks the file as fully done,
                                // whatever count the loop reached.
                                this.eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);
                                bSuccess = true;
                            }

                            if (sourceStream != null)
                            {
                                sourceStream.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while unzipping file");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            bSuccess = false;
                            retries++;
                            CoreStaticMembers.ologger.LogToFile("Unzip Retries: " + retries);
                            strLastException = ex.Message;
                            Thread.Sleep(500);                            
                        }
                    }
                    while (!_restoreWorker.IsWorkerAborted() && !bSuccess && retries < 5);
                    // After up to five attempts with a 500 ms pause, a final failure throws, and
                    // the outer catch turns it into Unknown.
                    if (!bSuccess && !_restoreWorker.IsWorkerAborted())
                    {
                        CoreStaticMembers.ologger.LogToFile(strLastException, LogActionStatus.Failed, LogActionType.Restore);
                        throw new Exception("Failed to restore file: " + fileInfo.FileDestination + " Last exception message: " + strLastException);
                    }                    
                }
                else
                {
                    // Uncompressed sources are copied byte for byte in 1 MB blocks, and progress
                    // counts the full bytes.
                    fsIn = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize, FileOptions.SequentialScan);                    
                    fsOut = new FileStream(sDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);                                                
                    byte[] buffer = new byte[_nCopyBufferSize];
                    int nread = 0;
                    ulong curOffset = 0;
                    while ((nread = fsIn.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fsOut.Write(buffer, 0, nread);
                        curOffset += (ulong)nread;
                        this.eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, curOffset);
                        buffer = new byte[_nCopyBufferSize];
                        if (_restoreWorker.IsWorkerAborted())
                        {
                            throw new Exception("Copy aborted by user");
                        }
                    }                    
                    this.eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);                    
                    try
                    {
                        if (fsIn != null)
                        {
                            fsIn.Close();
                            fsIn.Dispose();
                            fsIn = null;
                        }

                        if (fsOut != null)
                        {
                            fsOut.Close();
                            fsOut.Dispose();
                            fsOut = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // For a completed ranged file, the temp file is moved onto the final name. Each
                // pass deletes any file at the final name and then moves, and a failure waits two
                // seconds. It makes up to ten passes, ending once the final name exists.
                if (fileInfo.IsRangedFile & bIsRangeEx)
                {
                    int retries = 0;
                    do
                    {
                        try
                        {
                            File.Delete(fileInfo.FileDestination);
                            CoreStaticMembers.ologger.LogToFile(string.Format("File {0} >>>>> {1}", sDestination, File.Exists(sDestination) ? "true" : "false"));
                            CoreStaticMembers.ologger.LogToFile(string.Format("Moving File: {0} to {1}", sDestination, fileInfo.FileDestination));
                            File.Move(sDestination, fileInfo.FileDestination);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException(string.Format("Failed to finalize file rename file from: {0} to {1}", sDestination, fileInfo.FileDestination));
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            Thread.Sleep(2000);
                        }
                        retries++;
                    }
                    while (retries < 10 && !File.Exists(fileInfo.FileDestination));
                    // If the final name still does not exist after the passes, the copy fails with
                    // Copy.
                    if (!File.Exists(fileInfo.FileDestination))
                    {
                        CoreStaticMembers.ologger.LogError("Failed renaming file from: " + sFinalSourceLocation +
                                                           "to: " + fileInfo.FileDestination);
                        error = RestoreErrors.Copy;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the abort exceptions thrown above, closes the open
                // streams and returns false with Unknown.
                CoreStaticMembers.ologger.LogToFile("Exception during copy/extract: " + fileInfo.FileDestination, LogActionStatus.Failed, LogActionType.Restore);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.Restore);
                if (fsIn != null)
                {
                    fsIn.Close();
                }
                if (fsOut != null)
                {
                    fsOut.Close();
                }
                error = RestoreErrors.Unknown;
                return false;
            }
            error = RestoreErrors.None;
            return true;
        }
    }
}
