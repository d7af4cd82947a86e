/*
 * Moves the application's own settings and database files between this machine and an online
 * store, in both directions. For upload, it copies the files into a temp folder, zips them, writes
 * a .gsxml metadata file beside the zip and hands that folder to an Upload handler. For restore,
 * it downloads the zip on a worker thread and waits on three events (complete, retry, abort) that
 * the download callbacks and the public RetryDownload and AbortArchive methods set. It then
 * extracts the zip, checks that the required files came out, and writes the restored machine GUID
 * to the registry. The events, handler fields and success flags are shared between the calling
 * thread and the callbacks, so the events must exist before a download starts. Static helpers
 * derive a per-machine key, store it in the registry and write it into the metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Net;
using System.Threading;

using Microsoft.Win32;

using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;

using LanreNor;
using static Dalvonia.RestoreWorkers;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Holds the state for one restore or one archive run at a time: the events and the download
    /// and upload handlers are recreated on each RestoreData or upload, and the new ones replace
    /// whatever the fields held before.
    /// </summary>
    public class BackupDataArchiveManager
    {
        /// <summary>
        /// Guards ArchiveBackupData so that two calls on this instance cannot fill and zip the same
        /// temp folder at once.
        /// </summary>
        private readonly Object _archiveLock = new Object();
        
        /// <summary>
        /// Final result of the last RestoreData. Any failing stage, from the download through
        /// extraction to the registry update, sets it to false.
        /// </summary>
        bool _bOperationSuccess = false;
        /// <summary>
        /// Written by the download callbacks on the handler's thread and read by RestoreData after
        /// its wait ends. It is true only when a completion callback reported ErrorSucceed.
        /// </summary>
        bool _bDownloadSuccess = false;
        /// <summary>
        /// Byte size reported by the HEAD request, or 0 when the server gave none or the request
        /// failed. It is passed on to the download handler as the expected size.
        /// </summary>
        ulong _archiveSize = 0;
        
        /// <summary>
        /// Code from the most recent download completion or error callback.
        /// </summary>
        DalvoniaErrorCodes _lastErrorCode;

        /// <summary>
        /// Set by OnDownloadComplete and OnErrorEvent. It is index 0 in RestoreData's wait, so
        /// either callback ends the wait.
        /// </summary>
        private ManualResetEvent _downloadCompleteEvent;
        /// <summary>
        /// Set by RetryDownload. It is index 1 in the wait, and RestoreData resets it after each
        /// retry so the next pass waits again.
        /// </summary>
        private ManualResetEvent _retryDownloadEvent;
        /// <summary>
        /// Set by AbortArchive and never reset. OperationAborted therefore keeps reporting true
        /// until the next RestoreData creates a new event.
        /// </summary>
        private ManualResetEvent _abortEvent;

        /// <summary>
        /// Kept in a field so RestoreData can stop the current download once its wait returns,
        /// whatever the reason.
        /// </summary>
        private DownloadHandler _downloadHandler;
        /// <summary>
        /// Worker thread running DoDownload. A new one is started on each retry pass.
        /// </summary>
        private Thread _downloadThread;
        /// <summary>
        /// Kept in a field so AbortArchive can stop an upload that is in progress.
        /// </summary>
        private Upload _uploadHandler;

        /// <summary>
        /// Bits that ExtractBackupArchive sets as it meets each required file. Extraction passes
        /// only when all three are set, that is when the value is 0x07.
        /// </summary>
        [Flags]
        enum ArchiveIntegrity
        {
            None = 0x00,
            ConfigExist = 0x01,
            SnapshotsExist=0x02,
            MacInfExist = 0x04
        };

        /// <summary>
        /// Source of the restore archive. RestoreData refuses to start when it is null or empty,
        /// and GetArchiveSize sends its HEAD request here.
        /// </summary>
        public string BackupDataURL
        {
            get;
            set;
        }

        /// <summary>
        /// Passed unchanged to the download handler when the restore download starts.
        /// </summary>
        public MachineInfo MachineInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Chunk size used when streaming files into the zip: 1024 × 1024 bytes.
        /// </summary>
        const Int32 BUFFER_SIZE = 1048576;

        #region CallBack Events
        /// <summary>
        /// Receives a whole percentage of the restore download, from 0 to 100.
        /// </summary>
        public delegate void RestoreDataProgressDelegate(int percentageDone);
        public event RestoreDataProgressDelegate ProgressEvent;

        /// <summary>
        /// Download-error callback. It raises ErrorEvent, marks the download as failed and sets the
        /// complete event, so RestoreData's wait ends at index 0 and the run fails rather than
        /// blocking.
        /// </summary>
        public void OnErrorEvent(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Error downloading Archive: " + code.ToString());
            _lastErrorCode = code;
            // Subscribers are optional; with none attached, only the log line and the flags record
            // the error.
            if (ErrorEvent != null)
            {
                ErrorEvent(code);
            }
            _bDownloadSuccess = false;
            _lastErrorCode = code;
            // The event exists only after RestoreData has created it; before that, the callback
            // just records the failure.
            if(_downloadCompleteEvent != null)
                _downloadCompleteEvent.Set();
        }

        public delegate void RestoreDataErrorDelegate(DalvoniaErrorCodes code);
        public event RestoreDataErrorDelegate ErrorEvent;

        /// <summary>
        /// Turns the handler's byte counts into a percentage. For 250 of 1000 bytes, 0.25 × 100
        /// gives 25; the cast truncates, so 999 of 1000 gives 99. Nothing is reported when
        /// totalSize is 0 or less, which avoids a division by zero for downloads of unknown size.
        /// </summary>
        public void OnProgressEvent(String fileName, Int64 transferred, Int64 totalSize, Int32 fileCount, Int64 uploadedBuffer, UInt64 fileID)
        {
            if (ProgressEvent != null)
            {
                if (totalSize > 0)
                {
                    ProgressEvent((int)(((double)transferred / (double)totalSize) * 100d)); 
                }
            }
        }
        
        /// <summary>
        /// Completion callback. Success is judged only by the code being ErrorSucceed, and the
        /// other arguments are ignored. Setting the complete event releases RestoreData's wait at
        /// index 0.
        /// </summary>
        public void OnDownloadComplete(DalvoniaErrorCodes code, UInt64 fileID, RestoreErrors error, bool bNeedCopy)
        {
            CoreStaticMembers.ologger.LogToFile("Download Completed: " + code.ToString());
            _bDownloadSuccess = (code == DalvoniaErrorCodes.ErrorSucceed);
            _lastErrorCode = code;

            if (_downloadCompleteEvent != null)
                _downloadCompleteEvent.Set();
	    }

        /// <summary>
        /// Wakes RestoreData with index 1. RestoreData then stops the current download and starts a
        /// fresh one. The call does nothing before RestoreData has created the events.
        /// </summary>
        public void RetryDownload()
        {
            if(_retryDownloadEvent != null)
                _retryDownloadEvent.Set();
        }

        /// <summary>
        /// Stops both directions: the abort event ends a restore wait at index 2 and makes later
        /// OperationAborted checks true, and vAbrot is called on any upload handler from the last
        /// SendArchiveToServer.
        /// </summary>
        public void AbortArchive()
        {
            if (_abortEvent != null)
                _abortEvent.Set();

            if (_uploadHandler != null)
                _uploadHandler.vAbrot();
        }

        /// <summary>
        /// WaitOne(0) tests the event without blocking. Because it is a manual-reset event, the
        /// answer stays true once the event is set. The method returns false before the first
        /// RestoreData, since no event exists yet.
        /// </summary>
        public bool OperationAborted()
        {
            return (_abortEvent != null && _abortEvent.WaitOne(0));
        }
        #endregion

        #region Restore-Download

        /// <summary>
        /// Blocks the caller through the whole restore. It fetches the size, prepares the temp
        /// folder, runs the download in a retry loop, extracts the zip, and finally writes the
        /// restored machine GUID to the registry. It returns false at the first stage that fails.
        /// </summary>
        public bool RestoreData()
        {
            if (String.IsNullOrEmpty(this.BackupDataURL))
            {
                CoreStaticMembers.ologger.LogError("Invalid or no URL specified for backup data");
                return false;
            }
            
            // get archive size
            _archiveSize = GetArchiveSize();

            // get the temporary directory from settings
            string destination = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            // The temp folder is created when missing and then emptied, so ZArchive.zip is
            // downloaded into a clean folder. ExtractBackupArchive empties the same folder again
            // afterwards.
            if(!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            //  make sure it is empty
            PathHelper.EmptyDirectory(destination);

            // Local path the download writes to and the extraction later reads from.
            destination = System.IO.Path.Combine(destination, "ZArchive.zip");

            // The events are created before the worker starts, so callbacks from the first
            // download always find them. They are manual-reset events, so each stays signalled
            // until it is reset.
            _downloadCompleteEvent = new ManualResetEvent(false);
            _retryDownloadEvent = new ManualResetEvent(false);
            _abortEvent = new ManualResetEvent(false);

            bool retry = false;
            // Each pass starts a new thread, and DoDownload creates a new handler. The loop
            // repeats only when the wait ended on the retry event.
            do
            {
                // start the download
                _downloadThread = new Thread(() =>
                {
                    // Runs on the worker thread. The result comes back only through the callbacks,
                    // which set the events.
                    DoDownload(this.BackupDataURL, destination, _archiveSize);
                });
                _downloadThread.Start();
                
                // When several events are set, WaitAny returns the lowest index. A completion that
                // races with an abort therefore returns 0, but the abort is still caught by the
                // OperationAborted check after the loop.
                int waitResult = WaitHandle.WaitAny(new WaitHandle[] { _downloadCompleteEvent, _retryDownloadEvent, _abortEvent });
                switch (waitResult)
                {
                    // The download finished, either with success or with an error;
                    // _bDownloadSuccess tells which.
                    case 0:
                        retry = false;
                        break;
                    // The reset is needed because the event is manual-reset; without it, the next
                    // pass would return at once with index 1.
                    case 1:
                        retry = true;
                        _retryDownloadEvent.Reset();
                        break;
                    // Abort: the loop ends, and OperationAborted later keeps the result false.
                    case 2:
                        retry = false;
                        break;
                }

                // The handler is told to stop in every case, including after a completion, so that
                // no transfer from this pass keeps running into the next pass.
                if (_downloadHandler != null)
                {
                    _downloadHandler.vDownloadAbort(true);
                }
                // The worker is forcibly stopped and joined, so a stale thread cannot fire
                // callbacks that change the flags of the next pass or of the result.
                if (_downloadThread != null && _downloadThread.IsAlive)
                {
                    _downloadThread.Abort();
                    _downloadThread.Join();
                }
               
             
                
            } while (retry);
            
            // Short-circuit order matters: extraction runs only when the download succeeded and no
            // abort was signalled. Otherwise the downloaded zip is left in the temp folder.
            _bOperationSuccess = _bDownloadSuccess && 
                !OperationAborted() && 
                ExtractBackupArchive(destination);

            // After a good extraction, machine info is read back from disk, and its GUID is
            // written to the registry. A missing or empty GUID fails the restore.
            if (_bOperationSuccess)
            {
                MachineInfo machineInfo = new MachineInfo();
                // Reads machine info from disk after the extracted files have been put in place.
                if (machineInfo.bloadMachineInfoFromDisk())
                {
                    if (!String.IsNullOrEmpty(machineInfo.MachineGUID))
                    {
                        // The overall result now depends on the registry update succeeding.
                        _bOperationSuccess = MachineInfo.MachineGUIDManager.GetInstance().UpdateMachineGUIDInRegistry(machineInfo.MachineGUID);
                        CoreStaticMembers.ologger.LogError("Updated MGUID in registry: " + _bOperationSuccess.ToString());
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading machine GUID from restored data");
                        _bOperationSuccess = false;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Failed loading restored machine data");
                    _bOperationSuccess = false;
                }
            }

            return _bOperationSuccess;
        }

        /// <summary>
        /// Worker-thread body. It builds a single-item download list and wires the handler's
        /// callbacks to this instance, so that completion, progress and errors reach the waiting
        /// thread.
        /// </summary>
        private void DoDownload(string sourceURL, string destination, ulong size)
        {
            // An empty name gives the invariant culture, so any number or date formatting on this
            // thread does not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            _downloadHandler = new DownloadHandler();
            // The single archive is fetched on one connection.
            _downloadHandler.MultiThreadedDownload = false;
            _downloadHandler.SetSettings(Settings.GetInstance());
           
            // All three callbacks must be attached before DoDownload is called, or a quick
            // completion or error would never reach RestoreData's wait.
            _downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(OnDownloadComplete);
            _downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(OnProgressEvent);
            _downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(OnErrorEvent);
            
            List<DownloadFileInfo> restoreList = new List<DownloadFileInfo>();
            // The file ID is a hash of the URL, so the same URL always gives the same ID. The size
            // may be 0 when the HEAD request found none.
            DownloadFileInfo downInfoItem = new DownloadFileInfo { fileID = Platform.ComputeHash(sourceURL), sDownloadDestination = destination, size = size, sURL = sourceURL };
            restoreList.Add(downInfoItem);
            
            _downloadHandler.DoDownload(MachineInfo, restoreList);
        }

        /// <summary>
        /// Extracts every item of the downloaded zip, retrying the whole archive up to ten times.
        /// It then empties the temp folder, checks that the three required files were present, and
        /// deletes the extracted files when anything failed.
        /// </summary>
        private bool ExtractBackupArchive(string sourcePath)
        {
            if (String.IsNullOrEmpty(sourcePath))
            {
                return false;
            }
            
            List<string> archivedItems = new List<string>();
            bool success;
            // The counter grows only on failure, so the loop makes at most 10 attempts in all.
            int RetryCount = 0;
            ArchiveIntegrity integr = ArchiveIntegrity.None;
            
            do
            {
                try
                {
                    // The archive is reopened on every attempt, so each retry starts again from
                    // the first item.
                    DiskFile sourceFile = new DiskFile(sourcePath);
                    ZipArchive archive = new ZipArchive(sourceFile);

                    FileSystemItem[] items = archive.GetItems(false);
                    foreach (FileSystemItem fsItem in items)
                    {
                        // Items go to the job folder by default. The database files listed below
                        // go to the data folder instead, which is created when missing.
                        string tempDest = Settings.GetInstance()._DalvoniaPaths.JobFolder;
                        // Routes snapshots.db and hybrid.db, matched case-insensitively, and
                        // SQLBackup.db, matched by exact case, to the data folder.
                        if ((string.Compare(fsItem.Name, "snapshots.db", true) == 0) || (string.Compare(fsItem.Name, "hybrid.db", true) == 0) || (string.Compare(fsItem.Name, "SQLBackup.db") == 0))
                        {
                            tempDest = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
                            if (!System.IO.Directory.Exists(tempDest))
                            {
                                System.IO.Directory.CreateDirectory(tempDest);
                            }
                        }
                        


                        // These names must match those CopyAppData writes (Snapshots.db,
                        // Config.xml and MachineInfo.xml), or the integrity check below fails. The
                        // comparison ignores case.
                        if (String.Compare(fsItem.Name, "Snapshots.db", true) == 0)
                            integr |= ArchiveIntegrity.SnapshotsExist;
                        else if (String.Compare(fsItem.Name, "Config.xml", true) == 0)
                            integr |= ArchiveIntegrity.ConfigExist;
                        else if (String.Compare(fsItem.Name, "machineinfo.xml", true) == 0)
                            integr |= ArchiveIntegrity.MacInfExist;

                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Extracting: " + tempDest + "\\" + fsItem.Name);
                        // The path is recorded before the copy, so the cleanup can remove a file
                        // even when its verification fails afterwards.
                        string extractedFilePath = System.IO.Path.Combine(tempDest, fsItem.Name);
                        archivedItems.Add(extractedFilePath);
                        // Overwrite is on, so a retry replaces files left over from the previous
                        // attempt.
                        fsItem.CopyTo(new DiskFolder(tempDest),true);

                        // Each item is checked on disk after the copy. A missing directory or file
                        // throws, which sends the whole archive to another attempt.
                        if ((fsItem.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                        {
                            if (!System.IO.Directory.Exists(extractedFilePath))
                            {
                                throw new Exception("Failed extracting directory: " + extractedFilePath);
                            }
                        }
                        else
                        {
                            if (!System.IO.File.Exists(extractedFilePath))
                            {
                                throw new Exception("Failed extracting file: " + extractedFilePath);
                            }
                        }
                    }

                    // Reached only after every item was copied and verified.
                    success = true;
                }
                catch (Exception e)
                {
                    // Paths from the failed attempt stay in archivedItems and are added again on
                    // the next attempt. The deletion loop below copes with such duplicates.
                    success = false;
                    RetryCount++;
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed extracting data from Backup Archive");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Reason: ", e);
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Retry Count: " + RetryCount.ToString());
                }
            } while (!success && RetryCount < 10);

            //Cleaning up
            try
            {
                // Runs whatever the outcome, and removes the downloaded zip. Errors are ignored so
                // that a failed cleanup cannot change the result.
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            { }

            // A readable archive still fails when any of the config, machine info or snapshot
            // files was missing. For example, Config.xml plus Snapshots.db alone gives ConfigExist
            // and SnapshotsExist, which is not enough.
            if (success)
            {
                //Check the integrity
                if ((integr & ArchiveIntegrity.ConfigExist) != ArchiveIntegrity.ConfigExist ||
                    (integr & ArchiveIntegrity.MacInfExist) != ArchiveIntegrity.MacInfExist ||
                    (integr & ArchiveIntegrity.SnapshotsExist) != ArchiveIntegrity.SnapshotsExist)
                {
                    CoreStaticMembers.ologger.LogError("Data archive did not pass integrity check, current integrity level: " + integr.ToString());
                    success = false;
                }
            }
            
            // Rollback: removes what this run extracted, so a partial or incomplete restore does
            // not leave mixed files behind.
            if (!success)
            {
                // delete extracted items
                foreach (string path in archivedItems)
                {
                    // Each file gets up to 10 delete attempts while it still exists. Duplicate
                    // paths are skipped once the first copy has gone. File.Exists is false for
                    // directories, so extracted folders are left in place.
                    int retries = 0;
                    while (System.IO.File.Exists(path) && retries < 10)
                    {
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (Exception e)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete archived file: " + path, e);
                        }
                        retries++;
                    }
                }
            }

            return success;
        }
        #endregion

        #region Archive & Upload
        
        /// <summary>
        /// Builds the archive and starts its upload on the calling thread. The lock serializes
        /// calls on this instance, because they all share the temp folder.
        /// </summary>
        public void ArchiveBackupData()
        {
            lock (_archiveLock)
            {
                CreateDataArchive();
            }
        }

        /// <summary>
        /// Fills a fresh temp folder with the app data, zips it, and uploads the zip unless an
        /// abort has been signalled. Each failure is logged, and the method returns without
        /// uploading.
        /// </summary>
        private void CreateDataArchive()
        {
            string tempDataFolder = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            if(String.IsNullOrEmpty(tempDataFolder))
            {
                CoreStaticMembers.ologger.LogToFile("Failed getting temp path");
                return;
            }

            // append archive name
            string archiveName = Settings.GetInstance()._brandingVars.IsBranded ? Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            // The folder name is the branded product name, or Dalvonia when the build is not
            // branded, followed by Data; the unbranded case gives DalvoniaData.
            archiveName += "Data";

            tempDataFolder = System.IO.Path.Combine(tempDataFolder, archiveName);
            // make sure we contro our destination
            if(Directory.Exists(tempDataFolder))
            {
                // An existing folder is emptied and a missing one is created, so only the files
                // copied below end up in the archive.
                PathHelper.EmptyDirectory(tempDataFolder);
            }
            else
            {
                Directory.CreateDirectory(tempDataFolder);
            }
            // Re-checked because CreateDirectory does not report its result.
            if (!Directory.Exists(tempDataFolder))
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating temp directory");
                return;
            }
            
            // Any failure of a required file stops here, before a partial archive is built.
            if (!CopyAppData(tempDataFolder))
            {
                CoreStaticMembers.ologger.LogError("Failed copying backup files to temp directory");
                return;
            }

            string archivePath;
            // An empty path also counts as failure, so UploadArchive is never given an empty name.
            if (!CreateBackupArchive(tempDataFolder, out archivePath) || String.IsNullOrEmpty(archivePath))
            {
                CoreStaticMembers.ologger.LogError("Failed creating archive of app data");
                return;
            }

            // _abortEvent exists only after a RestoreData call; before that, this check is always
            // false.
            if (!OperationAborted())
            {
                UploadArchive(archivePath);
            }
        }

        
        /// <summary>
        /// Reads the stored machine key. Result is false when the value is missing, cannot be
        /// parsed, or is 0, so a stored 0 cannot be told apart from no key at all.
        /// </summary>
        public static UInt64 ReadMachineKeyFromRegistry(out bool Result)
        {
            string regValue = Policy.ReadRegistery(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MachineKey");
            UInt64 ret = 0;
            if (!String.IsNullOrEmpty(regValue))
            {
                try
                {
                    // Parses a decimal string. Text such as "abc" or "-5" throws and is treated as
                    // 0.
                    ret = Convert.ToUInt64(regValue);
                }
                catch (Exception)
                {
                    ret = 0;
                }
            }
            
            Result = ret != 0;
            return ret;
        }

        /// <summary>
        /// Writes the key only when the registry key could be created or already exists. The
        /// outcome is logged but not returned.
        /// </summary>
        public static void SaveMachineKeyInRegistry(UInt64 MachineKey)
        {
            if (Policy.CreateRegistryKey(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK"))
            {
                // Stored as a decimal string, the same form ReadMachineKeyFromRegistry parses
                // back.
                bool b = Policy.WriteToRegistry(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MachineKey", MachineKey.ToString());
                CoreStaticMembers.ologger.LogToFile("Machine Key written to registry: " + (b ? "Success" : "Failed"));
            }
        }

        /// <summary>
        /// Unique for each MachineGUID.
        /// Compiled from user name, Machine GUID, Install Date and Product ID
        /// </summary>
       
        public static UInt64 BuildMachineKey(string machineGUID)
        {
            // 0 is the failure value. It is returned for an empty GUID, and also when the install
            // date or the product ID cannot be read from the registry.
            if (String.IsNullOrEmpty(machineGUID))
            {
                return 0;
            }
            
            // Both values come from LocalMachine, so the key depends on this Windows installation
            // as well as on the GUID and the user.
            string installDate = Policy.ReadRegistery(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallDate");
            string productID = Policy.ReadRegistery(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductId");
            if (String.IsNullOrEmpty(installDate) || String.IsNullOrEmpty(productID))
            {
                return 0;
            }

            // The inputs are joined in a fixed order with no separator: user name, GUID, install
            // date, product ID. Changing any of them, including the user name, changes the key.
            return Platform.ComputeHash(Environment.UserName + machineGUID + installDate + productID);
        }

        /// <summary>
        /// Copies the app's data files into destinationDirectory under fixed names, overwriting.
        /// MachineInfo, Snapshots, Config, HyCred, Data and Policy are required. Some optional
        /// files fail the whole copy when their copy throws, and others are only logged and
        /// skipped. The method returns false at the first failure that is not skipped.
        /// </summary>
        private bool CopyAppData(string destinationDirectory)
        {
            Settings settings = Settings.GetInstance();
            try
            {
                // Required: a missing source makes File.Copy throw, and the method returns false.
                System.IO.File.Copy(settings._DalvoniaPaths.MachineInfoPath, System.IO.Path.Combine(destinationDirectory, "MachineInfo.xml"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying MachineInfo.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                System.IO.File.Copy(settings._DalvoniaPaths.DBPath, System.IO.Path.Combine(destinationDirectory, "Snapshots.db"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying snapshots.db");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                // Optional file, copied only when it exists. Once the file exists, a failed copy
                // fails the whole method.
                if (File.Exists(settings._DalvoniaPaths.SQLBackupDBPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.SQLBackupDBPath, System.IO.Path.Combine(destinationDirectory, "SQLBackup.db"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SQLBackup.db");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (Directory.Exists(settings._DalvoniaPaths.SQLJobSettingsPath))
                {
                    // Only the top-level files of the SQL settings folder are copied into a SQL
                    // subfolder. Nothing is created when that folder is empty.
                    string[] SQLFiles = Directory.GetFiles(settings._DalvoniaPaths.SQLJobSettingsPath);
                    if (SQLFiles.Length > 0)
                    {
                        string path=System.IO.Path.Combine(destinationDirectory, "SQL");
                        Directory.CreateDirectory(path);

                        foreach (string fileName in SQLFiles)
                        {
                            FileInfo file = new FileInfo(fileName);
                            string destFile = System.IO.Path.Combine(path, file.Name);
                            System.IO.File.Copy(fileName, destFile, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SQLBackup.db");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                // Optional file whose copy failure is only logged; the archive is built without
                // it.
                if (System.IO.File.Exists(settings._DalvoniaPaths.HybridDBPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.HybridDBPath, System.IO.Path.Combine(destinationDirectory, "Hybrid.db"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Hybrid.db");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                // Required: Config.xml must be present for the restore integrity check to pass.
                System.IO.File.Copy(settings._DalvoniaPaths.ConfigPath, System.IO.Path.Combine(destinationDirectory, "Config.xml"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Config.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                // Required: no existence check, so a missing file fails the archive.
                System.IO.File.Copy(settings._DalvoniaPaths.HybridPasswordProtectionFilePath, System.IO.Path.Combine(destinationDirectory, "HyCred.xml"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyCred.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                System.IO.File.Copy(settings._DalvoniaPaths.DataXMLPath, System.IO.Path.Combine(destinationDirectory, "Data.xml"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Data.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                System.IO.File.Copy(settings._DalvoniaPaths.PolicyXMLPath, System.IO.Path.Combine(destinationDirectory, "Policy.xml"), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Policy.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.DataSelectionPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.DataSelectionPath, System.IO.Path.Combine(destinationDirectory, "DataSelection.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.DataSelectionFreePath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.DataSelectionFreePath, System.IO.Path.Combine(destinationDirectory, "DataSelectionCSTree.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPath, System.IO.Path.Combine(destinationDirectory, "AutoExclude.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExclude.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPathEx, System.IO.Path.Combine(destinationDirectory, "AutoExcludeEx.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExcludeEx.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if(System.IO.File.Exists(settings._DalvoniaPaths.FiltersPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.FiltersPath, System.IO.Path.Combine(destinationDirectory, "Filters.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Filters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath, System.IO.Path.Combine(destinationDirectory, "SmartSelection.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SmartSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
               
                // Read from the job folder, where the restore extracts most files.
                string queueGui = Path.Combine(settings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                if (System.IO.File.Exists(queueGui))
                {
                    System.IO.File.Copy(queueGui, System.IO.Path.Combine(destinationDirectory, "QueueGUI.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying QueueGUI.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.CESConfigPath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.CESConfigPath, System.IO.Path.Combine(destinationDirectory, "CESConfig.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying CESConfig.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.OvelayStateXMLPath))
                {
                    // Optional state file stored as Overlay.dat; a copy failure is only logged.
                    System.IO.File.Copy(settings._DalvoniaPaths.OvelayStateXMLPath, System.IO.Path.Combine(destinationDirectory, "Overlay.dat"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                if (System.IO.File.Exists(settings._DalvoniaPaths.DrivesInfoFilePath))
                {
                    System.IO.File.Copy(settings._DalvoniaPaths.DrivesInfoFilePath, System.IO.Path.Combine(destinationDirectory, "DriveInfo.dat"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                
                string dataSelectionFile = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingDrives.xml");
                if (System.IO.File.Exists(dataSelectionFile))
                {
                    System.IO.File.Copy(dataSelectionFile, System.IO.Path.Combine(destinationDirectory, "DataSelection_MissingDrives.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {

                string dataSelectionFile = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingUNC.xml");
                if (System.IO.File.Exists(dataSelectionFile))
                {
                    System.IO.File.Copy(dataSelectionFile, System.IO.Path.Combine(destinationDirectory, "DataSelection_MissingUNC.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {

                string dataSelectionFile = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingUNC.xml");
                if (System.IO.File.Exists(dataSelectionFile))
                {
                    System.IO.File.Copy(dataSelectionFile, System.IO.Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingUNC.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {

                string dataSelectionFile = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingDrives.xml");
                if (System.IO.File.Exists(dataSelectionFile))
                {
                    System.IO.File.Copy(dataSelectionFile, System.IO.Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingDrives.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                string hyFiltersPath=settings._DalvoniaPaths.HybridFiltersPath;
                if (System.IO.File.Exists(hyFiltersPath))
                {
                    System.IO.File.Copy(hyFiltersPath, System.IO.Path.Combine(destinationDirectory, "HyFilters.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyFilters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }
            try
            {
                // Optional, but once the file exists, a failed copy fails the whole archive.
                string sqlPath = settings._DalvoniaPaths.SQLServerAuthenticationXmlPath;
                if (System.IO.File.Exists(sqlPath))
                {
                    System.IO.File.Copy(sqlPath, System.IO.Path.Combine(destinationDirectory, "SQLServerAuthentication.xml"), true);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SQLServerAuthentication.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            // Reached only when every required copy succeeded and no copy that fails the method
            // threw.
            return true;
        }
        /// <summary>
        /// Writes the .gsxml beside the zip, then uploads the folder holding both files. Any
        /// failure is logged and returns false.
        /// </summary>
        private bool UploadArchive(string archivePath)
        {
            // The metadata must exist before the upload, because the uploader is given the
            // directory rather than the single zip file.
            try
            {
                // generate gsxml
                if (!GenerateSystemMetaData(archivePath))
                {
                    throw new Exception("Failed Generating Meta File");
                }

                // upload
                SendArchiveToServer(System.IO.Path.GetDirectoryName(archivePath));
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an OnlineApi/GSXml document describing archivePath and saves it as archivePath
        /// plus ".gsxml". As a side effect, it also stores the computed machine key in the
        /// registry. Any exception, for example from reading a missing archive, is logged and
        /// returns false.
        /// </summary>
        public static bool GenerateSystemMetaData(string archivePath, UploadArchiveType archive = UploadArchiveType.SettingsSnapshot)
        {
            try
            {
                // Default flags; their value goes into the Flags element at the end.
                FileFlags Flags = new FileFlags();
           
                XmlDocument doc = new XmlDocument();
                XmlNode declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);

                doc.AppendChild(declaration);

                XmlElement onlineApi = doc.CreateElement("OnlineApi");
                doc.AppendChild(onlineApi);
                XmlElement GSXmlInfo = doc.CreateElement("GSXml");
                onlineApi.AppendChild(GSXmlInfo);


                XmlElement element = null;
                element = doc.CreateElement("SourcePath");
                string sourcePath = archivePath;
                element.InnerText = sourcePath;
                GSXmlInfo.AppendChild(element);

                XmlElement destinationElement = doc.CreateElement("DestinationPath");
                // The physical path has backslashes turned into slashes and colons removed. If the
                // physical path is C:\Temp\ZArchive.zip, the text becomes C/Temp/ZArchive.zip.
                string destinationPath = PathHelper.GetWindowsPhysicalPath(archivePath);
                destinationElement.InnerText = destinationPath.Replace("\\", "/").Replace(":", "");
                GSXmlInfo.AppendChild(destinationElement);

                XmlElement isSystemFile = doc.CreateElement("IsSystemFile");
                isSystemFile.InnerText = "True";
                GSXmlInfo.AppendChild(isSystemFile);

                XmlElement isThumbnail = doc.CreateElement("IsThumbnail");
                isThumbnail.InnerText = "False";
                GSXmlInfo.AppendChild(isThumbnail);

                // Length and the time stamps below are read from this file. FileInfo.Length throws
                // for a missing file, and the catch block turns that into false.
                FileInfo fileInfo = new FileInfo(archivePath);

                XmlElement uploadSize = doc.CreateElement("UploadSize");
                uploadSize.InnerText = fileInfo.Length.ToString();
                GSXmlInfo.AppendChild(uploadSize);

                XmlElement fileCost = doc.CreateElement("FileCost");
                fileCost.InnerText = "0";
                GSXmlInfo.AppendChild(fileCost);

                XmlElement uncompSize = doc.CreateElement("UncompressedSize");
                uncompSize.InnerText = "0";
                GSXmlInfo.AppendChild(uncompSize);


                XmlNode merge = doc.CreateElement("DisableMerge");
                merge.InnerText = "True";
                GSXmlInfo.AppendChild(merge);

                XmlElement fileHash = doc.CreateElement("FileHash");
                fileHash.InnerText = string.Empty;
                GSXmlInfo.AppendChild(fileHash);

                XmlElement fileTime = doc.CreateElement("FileModificationDate");
                // The time is written as a Windows file time: the count of 100-nanosecond
                // intervals since 1601 UTC, in decimal.
                fileTime.InnerText = fileInfo.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                GSXmlInfo.AppendChild(fileTime);

                XmlElement creationTime = doc.CreateElement("FileCreationDate");
                creationTime.InnerText = fileInfo.CreationTimeUtc.ToFileTimeUtc().ToString();
                GSXmlInfo.AppendChild(creationTime);

                XmlElement fileAttributes = doc.CreateElement("FileAttributes");
                // The attribute flags are written as their integer value.
                fileAttributes.InnerText = (Convert.ToInt32(fileInfo.Attributes)).ToString();
                GSXmlInfo.AppendChild(fileAttributes);

                XmlElement callbackPath = doc.CreateElement("CallbackPath");
                callbackPath.InnerText = archivePath;
                GSXmlInfo.AppendChild(callbackPath);

                //Append generic archive flags
                XmlElement isDalvoniaDataArchive = doc.CreateElement("IsDalvoniaDataArchive");
                isDalvoniaDataArchive.InnerText = true.ToString();
                GSXmlInfo.AppendChild(isDalvoniaDataArchive);

                XmlElement dataArchiveVersion = doc.CreateElement("DataArchiveType");
                // The archive type enum is written as its integer value; the default is
                // SettingsSnapshot.
                dataArchiveVersion.InnerText = ((int)archive).ToString();
                GSXmlInfo.AppendChild(dataArchiveVersion);

                //Machine Info
                MachineInfo MachInfo = new MachineInfo();
                // The load result is ignored. When loading fails, the GUID is presumably empty,
                // BuildMachineKey returns 0, and 0 is both saved and written.
                MachInfo.bloadMachineInfoFromDisk();
                UInt64 machineKey = BuildMachineKey(MachInfo.MachineGUID);
                //Store MachineKey in registry
                BackupDataArchiveManager.SaveMachineKeyInRegistry(machineKey);
                //Write MachineKey to GSXML
                XmlElement  MachineKey = doc.CreateElement("MachineKey");
                // The key is written as a signed value. A key above Int64.MaxValue appears
                // negative: 18446744073709551615 is written as -1.
                MachineKey.InnerText = ((Int64)machineKey).ToString();
                GSXmlInfo.AppendChild(MachineKey);

                XmlElement flags = doc.CreateElement("Flags");
                flags.InnerText = Flags.Flags.ToString();
                GSXmlInfo.AppendChild(flags);


                // For …\ZArchive\ZArchive.zip, the metadata is saved as
                // …\ZArchive\ZArchive.zip.gsxml, in the same folder that gets uploaded.
                Settings.SaveXml(doc, archivePath + ".gsxml");

                return true;
            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + archivePath + e.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
                return false;
            }
        }

        /// <summary>
        /// Creates a new upload handler for the archive folder, wires its callbacks and sends the
        /// request. The completion and error callbacks both empty the temp folder.
        /// </summary>
        private void SendArchiveToServer(string archiveDirectory)
        {
            // The new handler replaces the one held in the field, so AbortArchive always targets
            // the latest upload.
            _uploadHandler = new Upload(false, true, archiveDirectory);
            _uploadHandler.OnlineHandlerErrorEvent += OnUploadError;
            _uploadHandler.UploadFilesCompleteEvent += OnUploadComplete;
            _uploadHandler.UploadProgress += OnUploadProgress;
            _uploadHandler.SetCustomUploadDirectory(archiveDirectory);
            _uploadHandler.vSendOnlineHandlerRequest(new MachineInfo());            
        }

        /// <summary>
        /// Upload-error callback. It logs the code and empties the temp folder, ignoring cleanup
        /// errors, so the zip and its metadata do not linger.
        /// </summary>
        private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());
            //Cleaning up
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Progress for the upload is received but not reported.
        /// </summary>
        private void OnUploadProgress(String fileName, Int64 transferred, Int64 totalSize, Int32 fileCount, Int64 UploadedBuffer, UInt64 lFileID, bool isVerify)
        {  
        }

        /// <summary>
        /// Upload-completion callback. On success, it records the upload time in the archive
        /// config; on success or failure, it then empties the temp folder.
        /// </summary>
        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            // Only the first code is checked. An empty array counts as a failure, so no date is
            // stored.
            if (errorCode.Length > 0 && errorCode[0] == DalvoniaErrorCodes.ErrorSucceed)
            {
                // store last backup time
                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;
                // Persists the archive config, which now carries the local time just set as the
                // last upload date.
                Settings.GetInstance().SaveArchiveConfig();
            }

            //Cleaning up
            try
            {
                // Cleanup errors are swallowed, so a locked file cannot turn a completed upload
                // into an exception.
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Builds sourceFolder\ZArchive\ZArchive.zip from the top-level files of sourceFolder, then
        /// adds a SQL subfolder if one exists. The zip path is returned through destination even
        /// when building fails.
        /// </summary>
        private bool CreateBackupArchive(string sourceFolder, out string destination)
        {
            string destinationFolder = System.IO.Path.Combine(sourceFolder, "ZArchive");
            // make sure we control destination
            if (System.IO.Directory.Exists(destinationFolder))
            {
                PathHelper.EmptyDirectory(destinationFolder);
            }
            // The folder is emptied when it exists and then created, so the zip never sits on top
            // of an old one.
            System.IO.Directory.CreateDirectory(destinationFolder);

            destinationFolder = System.IO.Path.Combine(destinationFolder, "ZArchive.zip");
            destination = destinationFolder;

            // Only top-level files are listed, so neither the ZArchive subfolder nor the zip
            // inside it is added to itself.
            string[] fileSources = System.IO.Directory.GetFiles(sourceFolder);
            bool success = AddFilesToArchive(fileSources, destination);
            if (success)
            {
                // The folder step's result is ignored, so the method's result reflects only the
                // files.
                AddFoldersToArchive(System.IO.Directory.GetDirectories(sourceFolder, "SQL"), destination);
            }

            return success;
        }

        /// <summary>
        /// Tests a bare file name against seven names, case-insensitively, by lower-casing it
        /// first. For example, "Config.XML" gives true, while "Policy.xml" gives false.
        /// </summary>
        private static bool IsCriticalFile(string fileName)
        {
            string filename = fileName.ToLower();
            switch (filename)
            {
                case "snapshots.db":
                case "filters.xml":
                case "data.xml":
                case "config.xml":
                case "autoexclude.xml":
                case "autoexcludeex.xml":
                case "machineinfo.xml":
                    return true;
            }
         
            return false;
        }
        /// <summary>
        /// Writes every file in fileSource into a new zip at destinationFile, using Deflate at the
        /// highest level. It returns false for an empty list or an empty path, and for any
        /// exception while writing.
        /// </summary>
        private bool AddFilesToArchive(string[] fileSource, string destinationFile)
        {
            if (fileSource.Length == 0 || System.String.IsNullOrEmpty(destinationFile))
            {
                return false;
            }

            ZipWriter writer = null;
            try
            {
                // The old zip is deleted first, because FileMode.CreateNew throws when the file
                // already exists.
                if (File.Exists(destinationFile))
                {
                    File.Delete(destinationFile);
                }
                using (System.IO.FileStream archiveStream = new System.IO.FileStream(destinationFile, System.IO.FileMode.CreateNew))
                {
                    writer = new ZipWriter(archiveStream);
                    try
                    {
                        foreach (string source in fileSource)
                        {
                            using (System.IO.FileStream originalFileStream = new System.IO.FileStream(source, System.IO.FileMode.Open))
                            {                               
                                ZipItemLocalHeader header = new ZipItemLocalHeader();
                                header.CompressionLevel = Xceed.Compression.CompressionLevel.Highest;
                                header.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                                // Each entry is named by its bare file name after a leading
                                // backslash, so every file lands at the root of the zip.
                                header.FileName = "\\" + new FileInfo(source).Name;

                                writer.WriteItemLocalHeader(header);

                                Int32 bRead = 0;
                                // Each file is streamed in chunks of BUFFER_SIZE. A 2.5 MiB file
                                // is written in three pieces: 1 MiB, 1 MiB and 0.5 MiB.
                                byte[] zipBuffer = new byte[BUFFER_SIZE];
                                while ((bRead = originalFileStream.Read(zipBuffer, 0, zipBuffer.Length)) != 0)
                                {
                                    writer.WriteItemData(zipBuffer, 0, bRead);
                                }
                            }
                        }
                        // The zip is closed while its stream is still open, before the using block
                        // disposes that stream.
                        if (writer != null)
                        {
                            writer.CloseZipFile();
                        }

                    }
                    catch (Exception)
                    {
                        // The zip is closed on the error path too. The rethrow sends the exception
                        // to the outer handler, which logs it and returns false.
                        if (writer != null)
                        {
                            writer.CloseZipFile();
                        }
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed adding entry to backup archive: " + fileSource);
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies each non-empty folder into the existing zip at destinationFile. An empty folder
        /// list returns true. Failures while copying are logged but still return true; only a
        /// failure to open the archive returns false.
        /// </summary>
        private bool AddFoldersToArchive(string[] folders, string destinationFile)
        {
            if (folders.Length == 0)
            {
                return true;
            }

            try
            {
                DiskFile destFile = new DiskFile(destinationFile);
                ZipArchive toArchive = new ZipArchive(destFile);
                try
                {
                    foreach (string folder in folders)
                    {
                        // Folders with no top-level files are skipped, so no empty folder entry is
                        // added.
                        if (System.IO.Directory.GetFiles(folder).Length <= 0)
                        {
                            continue;
                        }
                        DiskFolder toCopy = new DiskFolder(folder);
                        // Overwrite is on, so an entry of the same name already in the zip is
                        // replaced.
                        toCopy.CopyTo(toArchive,true);
                    }
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Failed adding SQL job info to zip archive");
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed adding directories to backup archive");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Asks the server for the archive size with a HEAD request. It returns 0 when the header
        /// is missing, non-positive, too large for an int, or when the request throws.
        /// </summary>
        private UInt64 GetArchiveSize()
        {
            try
            {
                WebRequest req = WebRequest.Create(BackupDataURL);
                req.Method = "HEAD";
                using (WebResponse resp = req.GetResponse())
                {
                    // Since it returns "-1" when Content-Length is not found,
                    // we just have to ensure it contains proper value instead of "-1"
                    int ContentLength = 0;
                    // A header of "5242880" returns 5242880. A missing header or "-1" falls
                    // through to 0, and so does a size above Int32.MaxValue, because int.TryParse
                    // rejects it.
                    if (int.TryParse(resp.Headers.Get("Content-Length"), out ContentLength) && ContentLength > 0)
                    {
                        return (UInt64)ContentLength;
                    }
                    resp.Close();
                }
            }
            catch (Exception) { }
            // Also reached after any exception from the request, which is swallowed; 0 stands for
            // an unknown size.
            return 0;
        }
    }
}
