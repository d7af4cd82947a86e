/*
 * Copies files into the hybrid backup folder and keeps that folder within the drive's free space
 * and a configured size limit. A file is copied either as raw bytes or as a zip with optional AES
 * encryption, and is read through a VSS snapshot when requested. AllowFileHybridBackup is the
 * gate: it reuses a cached answer (bLastCheckResult, lastCheckTime), compares the file size with
 * free space and the database's recorded total, and calls PurgeHybridBackup when room is short.
 * PurgeHybridBackup walks the database records, deletes the copies at the locations GetHybridPath
 * computes and removes their rows. CopyHybridFileEx writes the bytes and InsertHybridRecord adds a
 * row; the copy and the purge both stop early on the same backup or reindex abort flags. The
 * static _hybridDB is shared by all of them and created lazily, inserts run under DBLock while
 * space checks and purges run under PurgeLock, and CheckCommitHybridTransactions flushes pending
 * database writes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using Dalvonia.BackupManager;
using Dalvonia.HybridBackup;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        private static System.Timers.Timer oOnlineRenameTimer = null;
        private static Dictionary<ulong, RenameObject> _lstWatcherRenamedFiles = new Dictionary<ulong, RenameObject>();
        private static int nMaxEntriesSize = 2000;

        private static DateTime lastReIndexProgressSent = DateTime.MinValue;
        /// <summary>
        /// Shared hybrid database manager, created on first use with the path from Settings by
        /// InsertHybridRecord, AllowFileHybridBackup or PurgeHybridBackup, whichever runs first;
        /// while it is still null, CheckCommitHybridTransactions does nothing.
        /// </summary>
        private static HybridDBManager _hybridDB = null;

        public enum AccessMode
        {
            Read = 0,
            Write = 1,
            ReadWrite = 2
        }

        /// <summary>
        /// Result of EnableVSSForFile as CopyHybridFileEx uses it: SkipFile abandons the copy and
        /// returns false, ForceVSS reads through a snapshot volume path, and any other value reads
        /// the live file directly.
        /// </summary>
        public enum VSSError
        {
            DoNotUseVSS = 0,
            ForceVSS = 1,
            SkipFile = 2
        }

        /// <summary>
        /// Copy the file to the Hybrid/VSS path, file is copied as is, no compression or encryption is made
        /// </summary>
        /// <param name="source">Complete path to the source item</param>
        /// <param name="destination">Complete path to the destination item</param>
        /// <param name="originalPath">The original file path with drive letter</param>
        /// <param name="modificationDateInUTC">File last write time in UTC</param>
        /// <param name="encryptionPassword">Password with which this file may be encypred. Use it as null if unknown.</param>
        /// <returns></returns>
        private bool CopyHybridFileEx(string source, string destination, string originalPath, DateTime modificationDateInUTC, bool isCompressed, bool isEncrypted, string encryptionPassword)
        {
            // Copies one file into the hybrid folder and returns true only when the whole source
            // was written and passed the checks below; any failed or aborted copy removes the
            // destination. If no destination folder can be derived from the path or created,
            // nothing is attempted.
            string destinationPathOnly = Path.GetDirectoryName (destination);

            if (string.IsNullOrEmpty (destinationPathOnly))
            {
                return false;
            }

            // CreateDirectory does nothing for a folder that already exists, so this one call
            // covers both a new and an existing destination folder.
            if (!Directory.CreateDirectory (destinationPathOnly).Exists)
            {
                return false;
            }

            bool useVSS = true;
            string sourcePath = "";

            FileInfo fiSourceFile = null;

            try
            {
                fiSourceFile = new FileInfo (source);

                VSSError eErr = EnableVSSForFile (source);

                if (eErr == VSSError.SkipFile)
                {
                    CoreStaticMembers.ologger.LogToFile ("File is being written to by another process, skipping Hybrid backup: " + source);
                    return false;
                }
                else if (eErr == VSSError.ForceVSS)
                {
                    // The VSS manager is a shared instance created lazily under VssInstanceLock,
                    // so concurrent copies cannot both create it; the snapshot path lookup also
                    // runs under the lock.
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager == null)
                        {
                            _VSSManager = VSSManager.VSSSnapshotManager.GetInstance ();
                            _VSSManager.SetLog (CoreStaticMembers.ologger);
                        }

                        _VSSManager.GetVssVolumePath (source, out sourcePath);
                    }

                    // When no snapshot path comes back, the copy falls back to reading the live
                    // file instead of failing.
                    if (string.IsNullOrEmpty (sourcePath))
                    {
                        useVSS = false;
                        sourcePath = source;
                    }
                }
                else
                {
                    useVSS = false;
                    sourcePath = source;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException ("Failed initializing Hybrid+ for file: " + source, ex);
                return false;
            }

            if (string.IsNullOrEmpty (sourcePath))
            {
                CoreStaticMembers.ologger.LogError ("No source file specified to copy Hybrid+ from");
                return false;
            }

            // An older copy is removed first, with up to five delete attempts; if it survives,
            // only an error is logged, and FileMode.Create below truncates it anyway.
            if (File.Exists (destination))
            {
                CoreStaticMembers.ologger.LogToFile ("Deleting old version in hybrid repo");

                int delcounter = 0;

                do
                {
                    try
                    {
                        File.Delete (destination);
                    }
                    catch (Exception) { }
                    ++delcounter;
                }
                while (File.Exists (destination) && delcounter < 5);

                if (File.Exists(destination))
                {
                    CoreStaticMembers.ologger.LogError (String.Format ("Failed deleting \"{0}\"", destination));
                }
            }

            // abort collects failures from every later stage; it decides the final cleanup and the
            // return value.
            bool abort = false;

            byte[] buffer = new byte[CopyBufferSize];
            int count = 0;
            ulong totalRead = 0;
            // A separate FileInfo on the live source path, used as the denominator for progress
            // even when the bytes are read from the snapshot path.
            FileInfo srcFileInfo = new FileInfo(source);

            if (useVSS)
            {
                CoreStaticMembers.ologger.LogToFile ("Using VSS on Hybrid file: " + source);
                CoreStaticMembers.ologger.LogToFile ("VSS Path: " + sourcePath);
            }

            FileStream destinationStream = null;
            ComStreamWrapper comStreamWrapper = null;

            System.Runtime.InteropServices.ComTypes.IStream sourceStream = null;

            ZipWriter zipWriter = null;

            try
            {
                // STGM_SHARE_DENY_NONE opens the file for reading without blocking other processes
                // that hold it open for writing; the COM IStream is wrapped so the loop below can
                // read it like a .NET stream.
                SharedWin32.SHCreateStreamOnFile (sourcePath, (uint) (STGM.STGM_SHARE_DENY_NONE | STGM.STGM_READ), out sourceStream);
                comStreamWrapper = new ComStreamWrapper (sourceStream);
                destinationStream = new FileStream (destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);

                // Compressed output is a zip holding one entry, deflated at normal level and named
                // by a backslash plus the source file name, e.g. "\report.docx"; the local header
                // must be written before any WriteItemData call.
                if (isCompressed)
                {
                    ZipItemLocalHeader headerData = new ZipItemLocalHeader ();
                    headerData.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                    headerData.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                    headerData.FileName = String.Concat ("\\", fiSourceFile.Name);


                    // Encryption is set only inside the compressed branch, so isEncrypted has no
                    // effect on an uncompressed copy; the password text is encoded as UTF-8.
                    if (isEncrypted)
                    {
                        headerData.EncryptionMethod = EncryptionMethod.WinZipAes256;
                        headerData.EncryptionPassword = encryptionPassword;
                    }

                    zipWriter = new ZipWriter (destinationStream, true);

                    zipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8;

                    zipWriter.WriteItemLocalHeader (headerData);
                }
            }
            catch (Exception ex)
            {
                // A setup failure closes whichever streams were opened and marks the copy aborted,
                // which skips the read loop and deletes the destination at the end.
                CoreStaticMembers.ologger.LogException ("Exception while Copying Hybrid File: " + source, ex);

                if (destinationStream != null)
                {
                    destinationStream.Close ();
                    destinationStream.Dispose ();
                }

                if (comStreamWrapper != null)
                {
                    comStreamWrapper.Close ();
                    comStreamWrapper.Dispose ();
                }
                abort = true;
            }

            if (!abort)
            {

                try
                {
                    // Reads chunks of CopyBufferSize bytes until the stream is exhausted. Before
                    // each chunk is written, abort is checked against the reindex abort state
                    // while a reindex runs, and against the backup manager's abort and pause flags
                    // otherwise.
                    while ((count = comStreamWrapper.Read (buffer, 0, buffer.Length)) > 0)
                    {
                        if ((_bHybridReIndexStarted && IsHybridReindexingAborted ()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            abort = true;
                            break;
                        }

                        totalRead += (ulong) count;
                        if (isCompressed)
                        {
                            zipWriter.WriteItemData (buffer, 0, count);
                        }
                        else
                        {
                            destinationStream.Write (buffer, 0, count);
                        }

                        // Percentage of the live file's length copied so far, e.g. 3 MB read of a
                        // 12 MB file gives 25.
                        double precent = ((double) totalRead / srcFileInfo.Length) * 100;

                        // Outside a reindex, progress is reported per file; during a reindex, each
                        // chunk's size is added to the running reindex totals instead.
                        if (!_bHybridReIndexStarted)
                        {
                            HybridProgress (originalPath, precent, 100);
                        }
                        else
                        {
                            _totalReindexSizeProcessed += count;
                            ReindexProgress (_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, false);
                        }

                        buffer = new byte[CopyBufferSize];
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException ("Exception copying Hybrid+ file: " + source, ex);
                    abort = true;
                }

                try
                {
                    // The zip writer is closed before the destination stream, so the archive is
                    // finished while the stream it writes into is still open.
                    if(zipWriter != null)
                    {
                        zipWriter.CloseZipFile ();
                        zipWriter.Dispose ();
                    }
                    destinationStream.Close ();
                    destinationStream.Dispose ();

                    comStreamWrapper.Close ();
                    comStreamWrapper.Dispose ();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException ("Exception finishing Hybrid+ file: " + source, ex);
                    abort = true;
                }
            }

            // Only uncompressed copies go through StaticHelpers.VerifyNormalCopyResult, since a
            // zip's bytes differ from the source; a failed check marks the copy aborted.
            if (abort == false && isCompressed == false && !StaticHelpers.VerifyNormalCopyResult(source, destination))
                abort = true;

            if (!abort)
            {
                CoreStaticMembers.ologger.LogToFile ("Copy hybrid File done");

                // Sends a final 100 percent update or, during a reindex, the current running
                // totals.
                if (!_bHybridReIndexStarted)
                {
                    HybridProgress (originalPath, 100, 100);
                }
                else
                {
                    ReindexProgress (_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, false);
                }

                bool deletefile = true;
                try
                {
                    
                    int delcounter = 0;
                    // A mismatch between the bytes read and the source length fails the copy: the
                    // destination is deleted with up to five attempts, the method returns false,
                    // and no timestamp is set.
                    if (fiSourceFile.Length != (long) totalRead)
                    {
                        deletefile = false;
                        abort = true;
                        CoreStaticMembers.ologger.LogError ("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile ("deleting file: " + destination);
                            try
                            {
                                File.Delete (destination);
                            }
                            catch (Exception) { }

                            ++delcounter;
                        }
                        while (File.Exists (destination) && delcounter < 5);
                    }
                }
                catch (Exception) { }

                // Stamps the copy with the source's UTC modification time, with up to five
                // attempts 500 ms apart; if every attempt fails, the copy still counts as
                // successful.
                if (deletefile)
                {
                    int tryCount = 0;
                    bool done = false;

                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc (destination, modificationDateInUTC);
                            done = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException ("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException ("Exception: ", ex);

                            Thread.Sleep (500);
                            ++tryCount;
                        }
                        if (tryCount >= 5)
                        {
                            break;
                        }
                    }
                    while (!done);

                }
            }
            else
            {
                // Any abort, whether from setup, the read loop, closing or verification, ends here
                // with a single delete attempt on the partial destination.
                CoreStaticMembers.ologger.LogToFile ("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile ("deleting file: " + destination);
                try
                {
                    File.Delete (destination);
                }
                catch (Exception) { }
            }

            return !abort;
        }

        /// <summary>
        /// Insert a record of a Hybrid backup in the Database
        /// </summary>
        /// <param name="hash">The path hash</param>
        /// <param name="path">The file path: Backup engine representation (with drive letter minus : chracter)</param>
        /// <param name="Flags"></param>
        /// <param name="fileSize">The file size</param>
        private void InsertHybridRecord (ulong hash, string path, int Flags, ulong fileSize)
        {
            // Records a copied file under DBLock. The manager and the database file are created
            // the first time they are needed, and the connection and writers are checked before
            // every insert; an insert failure is only logged and never reaches the caller.
            lock(DBLock)
            { 
                Settings settings = Settings.GetInstance ();

                if(_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile ("Creating new DB Manager instance");
                    _hybridDB = new HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }


                if (!File.Exists (settings._DalvoniaPaths.HybridDBPath))
                {
                    _hybridDB.CreateDB ();
                }

                _hybridDB.ConnectDB ();
                _hybridDB.CheckInitWriters ();
                
                CoreStaticMembers.ologger.LogToFile (String.Format ("Inersting Hybrid file:{0} - Size: {1}", path, fileSize));
                if (!_hybridDB.InsertFile (hash, path, fileSize, Flags))
                {
                    CoreStaticMembers.ologger.LogError ("Failed inserting file in HybridDB: " + path);
                }
            }
        }


        public delegate void BackupManagerComplete ();
        public delegate void BackupManagerErrorOcurred (LanreNor.DalvoniaErrorCodes enumErroCode, string sErrorMessage);
        public delegate void BackupManagerProgress (LanreNor.BackupProgressInfo oProgreesInfo);
        public delegate void BackupManagerSendUIStatus (LanreNor.BackupStatus oBackupStatus);
        public delegate void BackupManagerUserFlagsUpdated (int nFlags);
        public delegate void CheckCacheDelegate ();

        public delegate void DeletedFilesFromWebRecieved (List<string> lstWebDeletedfiles);

        public delegate void HybridReindexProgressDelegate (int Precentage, long totalCount, long totalSize);
        public delegate void ScannerCompleted ();

        /// <summary>
        /// Checks free space and determines wheather we'll use UNC free space, or local drive free space
        /// then checks wheather we have enough space for the file. If not enough space, callse PurgeHybridBackup
        /// </summary>
        /// <param name="currentFileSize">the new file size</param>
        /// <param name="purgeWhenNecessary">specify weather or not to purge the files when the file size is larger than the whole hybrid backup size</param>
        /// <returns></returns>
        private bool AllowFileHybridBackup (ulong currentFileSize, bool purgeWhenNecessary = true)
        {
            // Decides whether a file of currentFileSize may go into the hybrid folder and purges
            // older copies when the drive or the size limit would be exceeded. PurgeHybridBackup
            // takes the same PurgeLock, and C# locks are reentrant on the owning thread, so the
            // nested call does not block.
            lock (PurgeLock)
            {
                TimeSpan span = DateTime.Now - lastCheckTime;

                Settings settings = Settings.GetInstance ();

                string minFileSizeStr = (string) settings.GetValue ("Hybrid:MinFileSizeCheck", Settings.SettingsType.Setting);
                ulong minFileSize = 0;
                // A minimum size that cannot be parsed falls back to 0, which turns off the
                // small-file shortcut below.
                if (!string.IsNullOrEmpty (minFileSizeStr))
                {
                    try
                    {
                        minFileSize = Convert.ToUInt64 (minFileSizeStr);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException ("Failed getting minimum file size to purge, will only check date rule", ex);
                        minFileSize = 0;
                    }

                }

                int secondsToCheckAgain = 0;

                string minCheckSeconds = (string) settings.GetValue ("Hybrid:MinSizeCheckSecs", Settings.SettingsType.Setting);

                if (!string.IsNullOrEmpty (minCheckSeconds))
                {
                    try
                    {
                        secondsToCheckAgain = Convert.ToInt32 (minCheckSeconds);
                    }
                    catch (Exception)
                    {
                        secondsToCheckAgain = 0;
                    }
                }

                // Returns the previous answer without rechecking when the last full check is
                // younger than Hybrid:MinSizeCheckSecs, or when the file is below a nonzero
                // Hybrid:MinFileSizeCheck. Because && binds tighter than ||, these are two
                // independent conditions; e.g. with 60 seconds configured and a check 30 seconds
                // ago, bLastCheckResult is returned directly.
                if (span.TotalSeconds < secondsToCheckAgain && lastCheckTime != DateTime.MinValue
                    || currentFileSize < minFileSize && minFileSize != 0)
                {

                    return bLastCheckResult;
                }

                // Without a configured hybrid folder no drive root can be resolved, so the file is
                // refused and the refusal is cached in bLastCheckResult.
                if (String.IsNullOrEmpty (settings._Configurations.HybridBackupFolder))
                {
                    CoreStaticMembers.ologger.LogError ("Could not determine hybrid drive path");
                    bLastCheckResult = false;
                    return false;
                }

                string root = Directory.GetDirectoryRoot (settings._Configurations.HybridBackupFolder);

                if (String.IsNullOrEmpty (root))
                {
                    CoreStaticMembers.ologger.LogError ("Could not determine hybrid drive root");
                    bLastCheckResult = false;
                    return false;
                }

                UInt64 totalFreeSpace = GetHybridDriveFreeSpace ();

                CoreStaticMembers.ologger.LogToFile ("Available free space on disk: " + totalFreeSpace.ToString () + " bytes");
                CoreStaticMembers.ologger.LogToFile ("File size: " + currentFileSize.ToString () + " bytes");

                // The value is unsigned, so this only catches zero, which is also what
                // GetHybridDriveFreeSpace returns when it cannot read the drive; this return does
                // not update bLastCheckResult itself.
                if (totalFreeSpace <= 0)
                {
                    CoreStaticMembers.ologger.LogError ("Drive seems to be full or no space is avaialable");
                    return false;
                }



                bool limitExceeded = false;
                if (settings._Configurations.LimitHybridBackupSize)
                {
                    // The limit in bytes is HybridSizeinGB × 2^30, e.g. 50 GB gives
                    // 53,687,091,200; a file larger than the whole limit can never fit and is
                    // rejected without purging.
                    ulong sizeLimitInBytes = (ulong) (settings._Configurations.HybridSizeinGB) * 1024 * 1024 * 1024;
                    
                    CoreStaticMembers.ologger.LogToFile (String.Format ("Hybrid Limit: {0} bytes", sizeLimitInBytes));

                    if (currentFileSize > sizeLimitInBytes)
                    {
                        CoreStaticMembers.ologger.LogError ("File size is larger than hybrid limit, file will be skipped");
                        bLastCheckResult = false;
                        return false;
                    }

                    // The manager may not exist yet if nothing has been inserted, and the recorded
                    // total is needed before any decision can be made.
                    if (_hybridDB == null)
                    {
                        CoreStaticMembers.ologger.LogToFile ("Creating new DB Manager instance");
                        _hybridDB = new HybridDBManager (settings._DalvoniaPaths.HybridDBPath);
                    }


                    if (!File.Exists (settings._DalvoniaPaths.HybridDBPath))
                    {
                        _hybridDB.CreateDB ();
                    }

                    ulong totalSize = 0;
                    // totalSize is the total the database has recorded for its files, not a scan
                    // of the folder.
                    _hybridDB.GetTotalSize (out totalSize);

                    CoreStaticMembers.ologger.LogToFile ("Current hybrid size: " + totalSize);

                    // Example: 49 GB recorded plus a 2 GB file exceeds a 50 GB limit, so a purge
                    // is needed even if the drive itself has room.
                    limitExceeded = (currentFileSize + totalSize) > sizeLimitInBytes;
                }

                // Only checks that reach this point refresh lastCheckTime, so the early refusals
                // above do not start a new reuse window.
                lastCheckTime = DateTime.Now;

                if (totalFreeSpace < currentFileSize | limitExceeded)
                {
                    // With purging disabled, the method returns true despite the lack of room and
                    // leaves bLastCheckResult unchanged.
                    if (purgeWhenNecessary)
                    {
                        bLastCheckResult = PurgeHybridBackup (currentFileSize);

                        CoreStaticMembers.ologger.LogToFile ("Hybrid Purge result: " + (bLastCheckResult ? "Success" : "Failed"));
                        return bLastCheckResult;
                    }

                    CoreStaticMembers.ologger.LogToFile ("Purge is disabled");
                    return true;
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile ("No Purge required, file will be copied to hybrid repo");
                    bLastCheckResult = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Get size of files in Hybrid backup folder
        /// </summary>
        /// <returns></returns>
        private ulong GetHybridFolderSize ()
        {
            // Sums the lengths of every file under the hybrid folder recursively; returns 0 when
            // hybrid backup is disabled, or when the folder is not configured or does not exist.
            Settings settings = Settings.GetInstance ();

            if (!settings._Configurations.EnbaleHybridBackup || string.IsNullOrEmpty (settings._Configurations.HybridBackupFolder))
            {
                return 0;
            }

            if (!Directory.Exists (settings._Configurations.HybridBackupFolder))
            {
                return 0;
            }

            DirectoryInfo dinfo = new DirectoryInfo (settings._Configurations.HybridBackupFolder);

            FileInfo[] Files = dinfo.GetFiles ("*.*", SearchOption.AllDirectories);

            long Size = 0;

            foreach (FileInfo file in Files)
            {
                Size += file.Length;
            }

            return (ulong) Size;
        }

        /// <summary>
        /// Gets the hybrid drive available free space, takes into account wheather the path is unc or local.
        /// </summary>
        /// <returns></returns>
        private ulong GetHybridDriveFreeSpace ()
        {
            // Free space on the hybrid folder's volume: UNC paths go through
            // Win32.GetFreeSpaceFromPath and local paths through DriveInfo.TotalFreeSpace, the
            // volume's total free space, whereas PurgeHybridBackup reads AvailableFreeSpace, which
            // disk quotas can lower. Any failure returns 0 and sets bLastCheckResult to false, so
            // callers treat the drive as full.
            Settings settings = Settings.GetInstance ();

            string root = Directory.GetDirectoryRoot (settings._Configurations.HybridBackupFolder);

            if (String.IsNullOrEmpty (root))
            {
                CoreStaticMembers.ologger.LogError ("Could not determine hybrid drive root");
                bLastCheckResult = false;
                return 0;
            }

            ulong totalFreeSpace = 0;

            if (SharedWin32.PathIsUNC (settings._Configurations.HybridBackupFolder))
            {
                try
                {
                    totalFreeSpace = Win32.GetFreeSpaceFromPath (settings._Configurations.HybridBackupFolder);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException ("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException (String.Format ("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                    bLastCheckResult = false;
                    return 0;
                }
            }
            else
            {

                try
                {
                    DriveInfo drive = new DriveInfo (root);
                    totalFreeSpace = (ulong) drive.TotalFreeSpace;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException ("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException (String.Format ("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                    bLastCheckResult = false;
                    return 0;
                }
            }
            return totalFreeSpace;
        }

        /// <summary>
        /// Commits any pending transactions in Hybrid DB
        /// </summary>
        private void CheckCommitHybridTransactions()
        {

            // Flushes pending hybrid database writes; does nothing when hybrid backup is disabled
            // or no database manager exists yet.
            Settings settings = Settings.GetInstance ();

            if (!settings._Configurations.EnbaleHybridBackup)
                return;

            if (_hybridDB == null)
                return;

            _hybridDB.ForceCommitTransactions(true);

        }

        /// <summary>
        /// Delete items from hybrid backup to ensure the new file will fit in the hybrid backup size, gets items based on LastAccessTime
        /// and continues deleting until it makes enough space for the new file size
        /// </summary>
        /// <param name="currentFileSize">the size of the new file</param>
        private bool PurgeHybridBackup (ulong currentFileSize)
        {
            // Deletes recorded hybrid copies one at a time until the new file fits, then saves the
            // purge time. Returns false when a purge ran within Hybrid:MinimumHoursBetweenPurges,
            // when the file cannot fit even after deleting everything, on a drive error, on abort,
            // or when the records cannot be read; a missing database, no records or a zero total
            // return true.
            lock (PurgeLock)
            {
                CoreStaticMembers.ologger.LogToFile ("Starting Purge Check (--Enter--)");
                Settings settings = Settings.GetInstance ();
                settings.LoadHybridConfig ();

                if (settings.hybridConfig.lastPurgeDate != DateTime.MinValue)
                {
                    string lastPurge = "Last Purge Time: " + settings.hybridConfig.lastPurgeDate.ToShortDateString() + " " + settings.hybridConfig.lastPurgeDate.ToShortTimeString();
                    CoreStaticMembers.ologger.LogToFile (lastPurge);

                    int hoursBetweenPurges = 0;

                    try
                    {
                        // A missing setting converts to 0 and a bad one is ignored, which leaves
                        // no waiting period. Example: a last purge at 10:00 with 6 hours set
                        // blocks purging, and so skips the file, until 16:00.
                        hoursBetweenPurges = Convert.ToInt32 (settings.GetValue ("Hybrid:MinimumHoursBetweenPurges", Settings.SettingsType.Setting));
                    }
                    catch (Exception) { }

                    DateTime nextPurgeTime = settings.hybridConfig.lastPurgeDate.AddHours (hoursBetweenPurges);

                    string nextPurgeTimeStr = "Next Time to Purge: " + nextPurgeTime.ToShortDateString() + " " + nextPurgeTime.ToShortTimeString();

                    CoreStaticMembers.ologger.LogToFile (nextPurgeTimeStr);

                    if (DateTime.Now < nextPurgeTime)
                    {
                        CoreStaticMembers.ologger.LogToFile ("Purge has already taken place within the time limit, no purge will be done and the file will be skipped");
                        return false;
                    }
                }

                CoreStaticMembers.ologger.LogToFile ("Loading Hybrid DB");
                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile ("Creating new DB Manager instance");
                    _hybridDB = new HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }

                if (!File.Exists (settings._DalvoniaPaths.HybridDBPath))
                {
                    CoreStaticMembers.ologger.LogError ("Could not find the hybrid backup DB at the specified path: " + settings._DalvoniaPaths.HybridDBPath);
                    // With no database file, no copies are recorded, so there is nothing to purge
                    // and the caller may proceed.
                    return true;
                }

                _hybridDB.ConnectDB ();
                _hybridDB.CheckInitWriters ();
                SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> lResult;
                ulong totalSize = 0;
                ulong purgedSize = 0;

                // Pending inserts are committed first so the read below includes every recorded
                // file.
                _hybridDB.ForceCommitTransactions (true);

                // Records come back in a SortedDictionary keyed by DateTime, so the loop visits
                // the earliest key first and holds only one record per key.
                if (_hybridDB.ReadFileInfo (out lResult, out totalSize))
                {
                    if (lResult == null  || lResult.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile ("No records were found in hybrid DB, NOTHING TO PURGE");
                        return true; //no records found, just continue without purge
                    }

                    if (totalSize == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile ("Total hybrid backup size = 0, NOTHING TO PURGE");
                        return true;
                    }

                    CoreStaticMembers.ologger.LogToFile ("Checking drive space");

                    ulong totalFreeSpace = 0;

                    // Free space is read again here with AvailableFreeSpace for local drives,
                    // instead of through GetHybridDriveFreeSpace.
                    string root = Directory.GetDirectoryRoot(settings._Configurations.HybridBackupFolder);

                    if (SharedWin32.PathIsUNC(settings._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is UNC");
                        try
                        {
                            totalFreeSpace = Win32.GetFreeSpaceFromPath(settings._Configurations.HybridBackupFolder);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                            return false;
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is not UNC");

                        if (String.IsNullOrEmpty(root))
                        {
                            CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                            return false;
                        }

                        CoreStaticMembers.ologger.LogToFile("Checking available space for drive: " + root);

                        try
                        {
                            DriveInfo drive = new DriveInfo(root);
                            totalFreeSpace = (ulong)drive.AvailableFreeSpace;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                            return false;
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile ("End Checking drive space");

                    // Even deleting every recorded copy would not make room: e.g. 10 GB recorded
                    // plus 5 GB free is less than a 20 GB file.
                    if (totalSize + totalFreeSpace < currentFileSize)
                    {
                        CoreStaticMembers.ologger.LogError ("The file will not fit the hybrid size even if we deleted all files");
                        return false;
                    }

                    // Backup Size Limit Scenario
                    ulong sizeLimit = 0;
                    if (settings._Configurations.LimitHybridBackupSize)
                    {
                        sizeLimit = (ulong) (settings._Configurations.HybridSizeinGB) * 1024 * 1024 * 1024;
                    }

                    string minPurgeSizeGb = (string) settings.GetValue ("Hybrid:MinimumSizeToPurgeGB", Settings.SettingsType.Setting);

                    ulong minPurgeSize = 0;

                    if (!string.IsNullOrEmpty (minPurgeSizeGb))
                    {
                        minPurgeSize = Convert.ToUInt64 (minPurgeSizeGb);
                    }

                    // The setting in GB is scaled by 2^30, e.g. "2" gives 2,147,483,648 bytes; an
                    // empty setting leaves 0, so any deletion that makes room is enough.
                    minPurgeSize *= 1024 * 1024 * 1024;

                    CoreStaticMembers.ologger.LogToFile ("Min purge size: " + minPurgeSizeGb + " GB");

                    bool purgeSucceeded = false;

                    CoreStaticMembers.ologger.LogToFile ("Begin Purging files");
                    // Each pass deletes one copy and its database row, then tests whether there is
                    // now enough room; the same abort rules as the copy loop end the purge early
                    // with a failed result.
                    foreach (KeyValuePair<DateTime, HybridDBManager.HybridFileInfo> item in lResult)
                    {
                        if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            purgeSucceeded = false;
                            break;
                        }

                        CoreStaticMembers.ologger.LogToFile ("Getting Hybrid path for: " + item.Value.Path);
                        ulong flags = (UInt64) item.Value.Flags;

                        HybridDBManager.HybridFileInfo hfi = item.Value;

                        // A record whose hybrid path comes back empty is left in place, both the
                        // file and its database row.
                        string hybridPath = GetHybridPath (hfi.Path, flags);

                        if (!string.IsNullOrEmpty (hybridPath))
                        {
                            CoreStaticMembers.ologger.LogToFile ("Hybrid Path: " + hybridPath);

                            bool deleteSucceeded = true;

                            int deleteTryCounter = 0;
                            CoreStaticMembers.ologger.LogToFile ("Deleting file: " + hybridPath);
                            bool sizeToAdd = false;
                            // A copy that is already missing still has its row removed, but its
                            // recorded size is not counted as purged.
                            if (File.Exists (hybridPath))
                            {
                                sizeToAdd = true;
                                do
                                {
                                    try
                                    {
                                        File.Delete (hybridPath);
                                    }
                                    catch (Exception) { }
                                    deleteSucceeded = !File.Exists(hybridPath);
                                    deleteTryCounter++;
                                }
                                while (!deleteSucceeded && deleteTryCounter < 5);
                            }

                            if (deleteSucceeded)
                            {
                                CoreStaticMembers.ologger.LogToFile ("removing entry from DB: " + item.Value.Path);

                                _hybridDB.DeleteFile(item.Value.FileID);

                                if (sizeToAdd)
                                {
                                    totalSize -= hfi.FileSize;
                                    purgedSize += hfi.FileSize;
                                }
                                

                                // Backup Size Limit Scenario
                                if (settings._Configurations.LimitHybridBackupSize)
                                {
                                    totalFreeSpace = GetHybridDriveFreeSpace ();
                                    // With a size limit, free space is read again and purging
                                    // continues while the recorded size is at or over the limit,
                                    // the remaining headroom is smaller than the file, the drive
                                    // has no more free space than the file needs, or the minimum
                                    // purge amount is not yet reached while records remain. The
                                    // first test short-circuits the unsigned subtraction so that
                                    // it cannot wrap. Example: a 50 GB limit, 47 GB left, a 2 GB
                                    // file, ample free space and a minimum of 0 leave 3 GB of
                                    // headroom, so the purge succeeds.
                                    if ((totalSize >= sizeLimit
                                        || sizeLimit - totalSize < currentFileSize
                                        || totalFreeSpace <= currentFileSize
                                        || (purgedSize < minPurgeSize && totalSize != 0)))
                                        continue;
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogToFile("We have enough space, file will be taken to backup");
                                        purgeSucceeded = true;
                                        break;
                                    }
                                }

                                // Both branches above leave the iteration, so this check runs only
                                // without a size limit: the purge stops once available space
                                // covers the file and either the minimum purge amount is reached
                                // or the recorded total is zero.
                                ulong availableFreeSpace = 0;

                                if (SharedWin32.PathIsUNC (settings._Configurations.HybridBackupFolder))
                                {
                                    try
                                    {
                                        availableFreeSpace = Win32.GetFreeSpaceFromPath (settings._Configurations.HybridBackupFolder);
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogException ("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                        CoreStaticMembers.ologger.LogException (String.Format ("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                                        return false;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        DriveInfo drive = new DriveInfo (root);
                                        availableFreeSpace = (ulong) drive.AvailableFreeSpace;
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogException ("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                        CoreStaticMembers.ologger.LogException (String.Format ("Drive Root: {0} | Exception: {1}", root, ex.Message), ex);
                                        return false;
                                    }
                                }

                                if (availableFreeSpace >= currentFileSize)
                                {
                                    if (purgedSize >= minPurgeSize || totalSize == 0)
                                    {
                                        purgeSucceeded = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile ("Purge Ended, Result: " + (purgeSucceeded ? "Success" : "Failed"));
                    // Commits the row deletions, then saves the purge time when the purge
                    // succeeded or the recorded total fell to zero, which starts the minimum-hours
                    // wait before the next purge.
                    _hybridDB.ForceCommitTransactions (true);

                    if (purgeSucceeded || totalSize == 0)
                    {
                        settings.hybridConfig.lastPurgeDate = DateTime.Now;
                        settings.SaveHybridConfig ();
                    }

                    return purgeSucceeded;
                }
                else
                {
                    CoreStaticMembers.ologger.LogError ("Failed while purging files, could not read Files records");
                    return false;
                }
            }
        }
        /// <summary>
        /// Get path to copy Hybrid backup file, for example from "C:\folder1\folder2\file1.txt" -> HybridDrive:\C\folder1\folder2\file1.txt
        /// </summary>
        /// <param name="filePath">filePath with drive letter: Backup engine representation (with drive letter minus : chracter)</param>
        /// <returns>New hybrid path for the file</returns>
        public string GetHybridPath (string filePath, ulong Flags)
        {
            // Maps a backup-engine path into the hybrid folder: colons are removed, doubled
            // backslashes collapse to one, and leading slashes are trimmed because Path.Combine
            // returns a rooted second argument on its own. Example: "\C:\data\a.txt" becomes
            // "C\data\a.txt" and, with a hybrid folder of "E:\Hybrid", "E:\Hybrid\C\data\a.txt".
            string temp = filePath.Replace(":", "");
            temp = temp.Replace(@"\\", "\\");
            temp = temp.TrimStart(new char[] {'\\', '/'});

            string hybridPath = Path.Combine (Settings.GetInstance()._Configurations.HybridBackupFolder, temp);

            // File nodes without the Read flag get ".zxd" appended, and nodes with the Upload flag
            // also get ".zip", so both can apply and give "a.txt.zxd.zip".
            if ((Flags & ((ulong) CommonConstants.NodeType.File)) == ((ulong) CommonConstants.NodeType.File)
                && (Flags & (ulong) CommonConstants.NodeFlags.Read) != ((ulong) CommonConstants.NodeFlags.Read))
            {
                hybridPath = String.Concat (hybridPath, @".zxd");
            }

            if (((ulong) CommonConstants.NodeFlags.Upload & Flags) == ((ulong) CommonConstants.NodeFlags.Upload))
            {
                hybridPath = String.Concat (hybridPath, @".zip");
            }

            return hybridPath;
        }
    }
}
