/*
 * Handles three jobs for the backup manager: files reported by the deduplication check, per-file
 * upload results, and rebuilding the local hybrid copy from the versioning database. For a file
 * the server lacks, the dedup handler compresses it through the backup plugin into the cache,
 * increments nBackupCacheFilesCount, and then waits while the cache is over its limit. The upload
 * handler decrements that count and sets eventCahcelimitReached once the cache drops below the
 * limit, which releases that wait. Re-indexing runs through StartHybridReIndex. It first prepares
 * the abort event and the counters, then pages through versioning records, picks the files to
 * copy, copies the newest first within the space and size limits, and reports weighted progress.
 */
namespace Dalvonia.BackupManager
{
    using static Dalvonia.BackupManager.FileFlags;
    using JalteTra;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Xml.Serialization;
    using Xceed.Zip;
    using Dalvonia.CommonTypes;
    using Dalvonia.DeltaManagers;
    using Dalvonia.xDeltaManager;
    using LanreNor;

    internal partial class BackupManager
    {
        /// <summary>
        /// Handles the per-file results of a deduplication check. The four arrays are read in
        /// parallel by index i, and paths and GUIDs arrive encoded, so they are passed through
        /// sDecodeFrom64. A CheckDedupFileNotFound result sends the file to the compressor, or to
        /// the thumbnail move; any other code puts the file on the skipped list. Every index ends
        /// in the finally block, which releases oDeDupTempLimitSemaphore once, whether the file
        /// succeeded, threw or caused an abort.
        /// </summary>
        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        {
            oSettings.GetForcedVSSExts();
            // Extensions are compared with FileInfo.Extension lowered, which keeps its leading
            // dot, so entries must look like ".ext" in lower case to match.
            List<string> exts = oSettings.GetForcedBlockLevelExts();

            // Set through the plugin's out parameter. It decides both whether the do-while repeats
            // and whether the cache bookkeeping below runs, and it is reset to false for each
            // file.
            bool isLast = false;
            // Declared outside the try so that the catch block can delete the temporary _GSxml
            // file belonging to the failing item.
            string sCurrentGSXMLFile = string.Empty;
            for (int i = 0; i < filesName.Length; i++)
            {
                try
                {
                    // The body runs once per file and repeats for the same index only while
                    // bBackupManagerResumed is set and the plugin has reported isLast.
                    do
                    {
                        // Blocks while the pause event is reset, so pausing the backup holds
                        // processing before each file is handled.
                        mrePauseEvent.WaitOne();
                        CoreStaticMembers.ologger.LogToFile("File Not Found Remotely :" + filesName[i] + "   ErrorCode : " + errorCode[i]);
                       
                        if (errorCode[i] == DalvoniaErrorCodes.CheckDedupFileNotFound)
                        {
                            string sFullPath = sDecodeFrom64(filesName[i]);
                            string sFileGUID = sDecodeFrom64(sArrFilesGUIDz[i]);

                            // Example: a decoded GUID of "abc.txt" gives "abc.txt._GSxml".
                            // GetFileNameWithoutExtension then strips "._GSxml" to "abc.txt", so
                            // the cache target becomes "abc.txt.gsxml".
                            sCurrentGSXMLFile = sDecodeFrom64(sArrFilesGUIDz[i]) + "._GSxml";
                            string sMoveToPath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sCurrentGSXMLFile) + ".gsxml");
                            isLast = false;
                            // The comparison is case-sensitive. A GUID ending exactly in
                            // ".sgsthumb" takes the thumbnail branch, and everything else is
                            // treated as a data file.
                            if (Path.GetExtension(sFileGUID) != ".sgsthumb")
                            {
                                // In recovery the decoded path itself is the cache name. Otherwise
                                // the name is ComputeHashEx of the path plus its extension plus
                                // ".gsxml". When that file already exists, compression is skipped
                                // and only the temporary _GSxml is deleted.
                                if (!File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, bIsRecovery ? sFullPath : Platform.ComputeHashEx(sFullPath) + Path.GetExtension(sFullPath) + ".gsxml")))
                                {
                                    bool bUseVss = false;
                                    FileInfo fiInfo = new FileInfo(sFullPath);
                                    string ext = fiInfo.Extension.ToLower();

                                    // VSS is used only when EnableVSSForFile returns ForceVSS and
                                    // the file is on a drive that LocalDrivesEnumHandler reports
                                    // as local. The drive list is loaded just before that check.
                                    bUseVss = (EnableVSSForFile(sFullPath) == VSSError.ForceVSS);
                                    LocalDrivesEnumHandler.LoadLocalDrivesList(false);
                                    if (bUseVss && !LocalDrivesEnumHandler.IsDriveLocal(fiInfo.FullName))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fiInfo.FullName);
                                        bUseVss = false;
                                    }

                                    bool bIsBlockLevelProcessing = false;
                                    // Block-level needs a listed extension and a size above
                                    // 5,242,880 bytes (5 × 1024 × 1024). For example, a 6 MB file
                                    // with a listed extension is true, while a 4 MB one is false.
                                    // The flag only changes behaviour when CES is enabled:
                                    // block-level files are then not handed to the plugin here at
                                    // all.
                                    if (!string.IsNullOrEmpty(ext) && exts.Contains(ext))
                                    {
                                        FileInfo finfo = new FileInfo(sFullPath);
                                        if (finfo == null || finfo.Length > 5242880L ) // 5MB minimum blocklevel size, otherwise file will be backed up as full file
                                        {
                                            bIsBlockLevelProcessing = true;
                                        }
                                        else
                                        {
                                            bIsBlockLevelProcessing = false;
                                        }
                                    }


                                    // Without CES, a snapshot path selects the overload that reads
                                    // from the snapshot, and the live file is used otherwise. With
                                    // CES, only non-block-level files are processed, and snapshot
                                    // reads go through sProcessVSSFileForCES.
                                    if (bUseVss)
                                    {
                                        try
                                        {
                                            if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                            {
                                                string strVssPath = null;
                                                // The lock covers both the lazy creation of the
                                                // shared _VSSManager instance and the snapshot path
                                                // lookup, so concurrent handlers neither create two
                                                // instances nor query a half-initialised one.
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager == null) { _VSSManager = VSSManager.VSSSnapshotManager.GetInstance(); _VSSManager.SetLog(CoreStaticMembers.ologger); }
                                                    _VSSManager.GetVssVolumePath(sFullPath, out strVssPath);
                                                }
                                                // An empty snapshot path means no snapshot is
                                                // available, so the file is compressed from its live
                                                // location instead.
                                                if (string.IsNullOrEmpty(strVssPath))
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(fiInfo, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                                }
                                                else
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(sFullPath, strVssPath, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, null);
                                                }
                                            }
                                            else
                                            {
                                                // With CES enabled, block-level files skip the
                                                // plugin call entirely. isLast therefore stays
                                                // false, and these files still reach the cache-count
                                                // and server-ID steps below.
                                                if (!bIsBlockLevelProcessing)
                                                {
                                                    string strVssPath = null;
                                                    lock (VssInstanceLock)
                                                    {
                                                        if (_VSSManager == null) { _VSSManager = VSSManager.VSSSnapshotManager.GetInstance(); _VSSManager.SetLog(CoreStaticMembers.ologger); }
                                                        _VSSManager.GetVssVolumePath(sFullPath, out strVssPath);
                                                    }
                                                    if (string.IsNullOrEmpty(strVssPath))
                                                    {
                                                        _ICompressorBackupPlugin.vProcessFile(fiInfo, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                                    }
                                                    else
                                                    {
                                                        _ICompressorBackupPlugin.sProcessVSSFileForCES(sFullPath, strVssPath, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, null);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Failed to copy/compress File from VSS path", LogActionStatus.Fail, LogActionType.Snapshot);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Snapshot);
                                        }
                                    }
                                    else
                                    {
                                        // The non-VSS path applies the same CES and block-level
                                        // rules, always compressing from the live file.
                                        if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                        {
                                            _ICompressorBackupPlugin.vProcessFile(fiInfo, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                        }
                                        else
                                        {
                                            if (!bIsBlockLevelProcessing)
                                            {
                                                _ICompressorBackupPlugin.vProcessFile(fiInfo, Path.GetFileNameWithoutExtension(sFileGUID), false, out isLast, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                     // Because isLast is false here, the cache count is still
                                     // incremented below even though nothing new was compressed.
                                     CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sCurrentGSXMLFile);
                                    try
                                    {
                                        File.Delete(sCurrentGSXMLFile);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else// Thumbnail logic
                            {
                                // A thumbnail is moved from the temp folder (".Sgsthumb") into the
                                // cache (".sgsthumb") only when the target is absent; otherwise
                                // the temp file is left where it is.
                                string sCurrentThumbFilePath = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileNameWithoutExtension(sFileGUID) + ".Sgsthumb");
                                string sMoveThumbFilePath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sFileGUID) + ".sgsthumb");

                                if (!File.Exists(sMoveThumbFilePath))
                                {
                                    File.Move(sCurrentThumbFilePath, sMoveThumbFilePath);
                                }
                            }
                            // here there is no GSXML for that file
                            if (!isLast)
                            {
                                // This bookkeeping runs only when the plugin did not report
                                // isLast, which includes the cache-hit and thumbnail paths.
                                try
                                {
                                    // Paired with the decrement in the upload-complete handler, so
                                    // this counter rises as items land in the cache and falls as
                                    // uploads succeed.
                                    Interlocked.Increment(ref nBackupCacheFilesCount);
                                }
                                catch
                                {
                                }
                                // With CES, the server-issued ID is recorded against the local
                                // path before the temporary files are removed. Any failure in this
                                // block, including the deletes, is ignored.
                                if (oSettings._DalvoniaCESConfig.CESEnabled)
                                {
                                    try
                                    {
                                       CoreStaticMembers.oCSHandler.vUpdateFileIDFromServer(sArrFilesIDzFromServer[i], sFullPath);
                                       File.Delete(sCurrentGSXMLFile); //delete the _GSXML file from the temp to free some space. we use the path of thsi file to get the size on the cache

                                       File.Delete(sCurrentGSXMLFile.Replace("._GSxml", ".gsxml")); // will not need this file again, since we have the xml data we need in the block file header, so no need to keep it
                                    }
                                    catch (Exception)
                                    {
                                            
                                    }
                                }
                                else
                                {
                                    // The move requires a cache file named after the GUID without
                                    // the "._GSxml" suffix, for example cache/abc.txt. If that
                                    // exists and cache/abc.txt.gsxml does not, the temporary file
                                    // is moved there; in every other case it is deleted.
                                    if (File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sCurrentGSXMLFile))))
                                    {
                                        if (!File.Exists(sMoveToPath))
                                        {
                                            File.Move(sCurrentGSXMLFile, sMoveToPath);
                                        }
                                        else
                                        {
                                            CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sCurrentGSXMLFile);
                                            try
                                            {
                                                File.Delete(sCurrentGSXMLFile);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sCurrentGSXMLFile);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                // Ensures the "limit reached" message is logged once per wait
                                // rather than on every five-second pass.
                                bool flag = true;
                                bool bNoFilesToUpload = false;
                                // Applies backpressure while the cache is over its limit. Each
                                // pass waits up to 0x1388 (5000) ms for the upload handler's
                                // signal. The loop also exits on abort or a null event, and treats
                                // a dead upload thread or more than 300 seconds without upload
                                // progress as a hang.
                                while (bBackupCachelimitReached(false))
                                {
                                    if (bBackupManagerAborted)
                                        break;
                                    if (flag)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", LogActionStatus.Fail, LogActionType.Snapshot);
                                        flag = false;
                                    }
                                    // A signal here means the upload handler saw the cache drop
                                    // below its limit, so compression can resume.
                                    if (this.eventCahcelimitReached == null || this.eventCahcelimitReached.WaitOne(0x1388, false))
                                    {
                                        break;
                                    }
                                    if (oUploadThread == null || !oUploadThread.IsAlive)
                                    {
                                        bNoFilesToUpload = true;
                                        break;
                                    }
                                    if (oUploadOnlineHandler != null)
                                    {
                                        DateTime dtStart = ((Upload)oUploadOnlineHandler).LastProgressUpdate;

                                        CoreStaticMembers.ologger.LogToFile("Upload last update: " + ((Upload)oUploadOnlineHandler).LastProgressUpdate);

                                        // Example: if the uploader last reported progress 301
                                        // seconds ago, 301 > 300 and the wait is treated as a
                                        // hang.
                                        if ((DateTime.Now - dtStart).TotalSeconds > 300)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Upload handler seems to be not running");
                                            bNoFilesToUpload = true;
                                            break;
                                        }
                                    }
                                    CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue check", LogActionStatus.Fail, LogActionType.Snapshot);
                                } // while

                                // On a hang the CheckCache callback runs before the throw. The
                                // throw is caught by this file's own catch, which deletes its
                                // temporary _GSxml; the finally releases the semaphore, and the
                                // loop moves on to the next index.
                                if (bNoFilesToUpload)
                                {
                                    if (this.CheckCache != null)
                                    {
                                        this.CheckCache();
                                    }
                                    throw new Exception("Backup Hang detected. Cache limit reached with no files to upload");
                                }
                            }
                        }
                        else
                        {
                            // Any other error code puts the file on the skipped list. The key is
                            // the lower-cased path, so a repeat overwrites the earlier entry. The
                            // file is also re-added to the backup list with reason FailedUpload.
                            string sFullPath = sDecodeFrom64(filesName[i]);
                            CoreStaticMembers.ologger.LogToFile($"Check dedup failed on file {sFullPath}. Error: {errorCode[i]}");
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFullPath);
                            var bItem = new BackupItem(new FileInfo(sFullPath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles[sFullPath.ToLower()] = new SkippedItems(bItem, PendingReason.FailedUpload);
                            m_backupList.AddEntry(bItem.fsiFile, false, PendingReason.FailedUpload);
                        }
                        // The pause is honoured again after each file. On abort the method
                        // returns, and the finally block still releases the semaphore for the
                        // current index.
                        mrePauseEvent.WaitOne();
                        if (bBackupManagerAborted)
                        {
                            return;
                        }
                    }
                    while (bBackupManagerResumed && isLast);
                }
                catch (Exception ex)
                {
                    // Per-file failures are logged and their temporary _GSxml removed, and
                    // processing continues with the next index.
                    if (sCurrentGSXMLFile != string.Empty)
                    {
                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping processing the _GSXML for the file : " + sCurrentGSXMLFile + "  Ex.message :"+ ex.Message);
                        try
                        {
                            File.Delete(sCurrentGSXMLFile);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // One release per index. SemaphoreFullException and
                        // ObjectDisposedException are swallowed, so a full or disposed semaphore
                        // cannot stop the loop.
                        oDeDupTempLimitSemaphore.Release(1);
                    }
                    catch(SemaphoreFullException)
                    {
                    }
                    catch(ObjectDisposedException)
                    {
                    }
                }
            } // end for
        }

        private void __IHashGeneratorPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            // Forwards plugin errors unchanged to the manager's own error event.
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        private void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
        }

        /// <summary>
        /// Processes the per-file results of an upload batch, with arrays read in parallel by
        /// index. On success, the entry leaves the backup list, is added to versioning, and
        /// progress and cache counters are updated; the hybrid copy and delta residue cleanup
        /// follow. On failure, the file is requeued as skipped, or dropped from the list if it no
        /// longer exists.
        /// </summary>
        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oUploadOnlineHandler_UploadFilesCompleteEvent :", LogActionStatus.Fail, LogActionType.Snapshot);
            for (int i = 0; i < filesName.Length; i++)
            {
                // Abort is checked before each file, so the rest of the batch is left unprocessed
                // once the manager stops.
                if (bBackupManagerAborted)
                {
                    return;
                }
                string fileName = sDecodeFrom64(filesName[i].sFileName);

                if (errorCode[i] == DalvoniaErrorCodes.NoError)
                {
                    // Waits until the backup list signals that bulk processing is finished before
                    // removing the entry.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(fileName));
                    // Entry Uploaded : Add it to versionsing manager
                    ulong flags = filesName[i].nFileFlags;
                    // Example: flags holding both the Delta and BlockLevel bits make isDeltaFile
                    // and isBlockLevelFile true, so no delta residue cleanup happens further down.
                    bool isDeltaFile = (flags & (ulong) FlagsNumbers.Delta) == (ulong) FlagsNumbers.Delta;
                    bool isBlockLevelFile = (flags & (ulong) FlagsNumbers.BlockLevel) == (ulong) FlagsNumbers.BlockLevel;
                    bool isRsyncDelta = (flags & (ulong) FlagsNumbers.RsyncDelta) == (ulong) FlagsNumbers.RsyncDelta;

                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // lModificationDate is a UTC file time. The re-index path builds the same
                        // field with ToFileTimeUtc, so the two conversions round-trip.
                        CoreStaticMembers.oVersioningManager.AddItem(fileName, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                        CoreStaticMembers.ologger.LogToFile(" Upload Succeded :" + fileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Fail, LogActionType.Snapshot);
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }

                    nUploadedCountPerBackupRun++;

                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        // Example: 25 uploaded out of 100 populated gives 25%. At exactly 100%
                        // both counters reset, so the next group of uploads measures from zero.
                        dTotalProgress = ((double)(nUploadedCountPerBackupRun)) / ((double)(oFilesPopulator.nPopulatedCount)) * 100;
                        if (dTotalProgress == 100)
                        {
                            // we will reset it here, because we may have more uploading after this groun
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }
                    try
                    {
                        // A negative cache size is clamped to zero before the file count is
                        // decremented, mirroring the increment made when the item entered the
                        // cache.
                        if (lBackupCacheSize < 0)
                        {
                            Interlocked.Exchange(ref lBackupCacheSize, 0);
                        }
                        Interlocked.Decrement(ref nBackupCacheFilesCount);
                    }
                    catch
                    {

                    }
                    _filesReportManager.AddFile(fileName, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    // Signals the dedup handler's wait loop once the cache is back under its
                    // limit.
                    if (!bBackupCachelimitReached(false))
                    {
                        eventCahcelimitReached.Set();
                    }
                    
                    // The hybrid copy is made before any delta residues are removed.
                    if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                        ApplyHybridBackup(filesName[i], fileName, isDeltaFile, false, true, "");
                    // Residues are cleaned only for delta files that are not block-level. The
                    // RsyncDelta bit decides which manager performs the cleanup.
                    if (isDeltaFile && !isBlockLevelFile)
                    {
                        if (isRsyncDelta)
                        {
                            RSyncManager m = new RSyncManager();
                            m.RemoveDeltaResidues(fileName, true);
                        }
                        else
                        {
                            xdeltaManager d = new xdeltaManager();
                            d.RemoveDeltaResidues(fileName, true);
                        }
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile(" Upload Failed :" + fileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Fail, LogActionType.Snapshot);
                    // Cache metadata names are ComputeHashEx(path) plus the file's extension plus
                    // a suffix. For a ".docx" file these are hash.docx.gsxml in the dedup temp and
                    // cache folders, and hash.docx._gsxml in the cache. All three are deleted
                    // before the file is requeued.
                    if (errorCode[i] == DalvoniaErrorCodes.UploadManagerUploadRequested)
                    {
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, Platform.ComputeHashEx(fileName) + Path.GetExtension(fileName) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(fileName) + Path.GetExtension(fileName) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(fileName) + Path.GetExtension(fileName) + "._gsxml"));
                        if (File.Exists(fileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + fileName);
                            var bItem = new BackupItem(new FileInfo(fileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles[fileName.ToLower()] = new SkippedItems(bItem, PendingReason.FailedUpload);
                            m_backupList.AddEntry(bItem.fsiFile, false, PendingReason.FailedUpload);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(fileName));
                        }
                    }
                    else if (!DicSkippedFiles.ContainsKey(fileName.ToLower()))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + fileName, LogActionStatus.Fail, LogActionType.Snapshot);
                        if (File.Exists(fileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + fileName);
                            var bItem = new BackupItem(new FileInfo(fileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(fileName.ToLower(), new SkippedItems(bItem, PendingReason.FailedUpload));
                            m_backupList.AddEntry(bItem.fsiFile, false, PendingReason.FailedUpload);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(fileName));
                        }
                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Fail, LogActionType.Snapshot);
        }
        /// <summary>
        /// Returns true only when the original file still exists and both its UTC last-write time
        /// and its length equal the versioned record. For example, a file edited since its backup,
        /// or one of a different size, returns false and is not copied from the live location.
        /// </summary>
        public bool ShouldFileBeReIndexedInHybrid(VersioningInfo backedUpInfo, string originalLocation)
        {
            if (File.Exists(originalLocation))
            {
                FileInfo originalFile = new FileInfo(originalLocation);
                if (originalFile.LastWriteTimeUtc == backedUpInfo.m_ModDate
                    && originalFile.Length == backedUpInfo.m_llSize)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Progress weights size at 80% and count at 20%, measured against the _totalReindexSize
        /// and _totalReIndexCount fields. totalFiles and totalSize are only passed through to the
        /// event. Example: 40% of bytes and 90% of files give 32 + 18 = 50. The int cast truncates,
        /// so 49.9 becomes 49.
        /// </summary>
        private void ReindexProgress(long CountSoFar, long SizeSoFar, long totalFiles, long totalSize, bool force = false)
        {
            if (HybridReindexProgressEvent != null)
            {
                double SizeProgress = (_totalReindexSize > 0) ? ((double)SizeSoFar / _totalReindexSize * 100) : 0;
                double CountProgress = (_totalReIndexCount > 0) ? ((double)CountSoFar / _totalReIndexCount * 100) : 0;
                int Progress = (int)(SizeProgress * 0.8f + CountProgress * 0.2f);
                // A non-zero amount of work that rounds down to 0 is reported as 1, and anything
                // above 100 is capped at 99.
                if (Progress == 0 && (SizeSoFar > 0 || CountSoFar > 0))
                {
                    Progress = 1; // So that the update is shown, since zero is a rare case where files were processed
                }
                if (Progress > 100)
                {
                    Progress = 99;
                }
                // Events are throttled to one per 500 ms. The first call after StartHybridReIndex
                // always fires, because that method resets the timestamp to MinValue.
                if (lastReIndexProgressSent + new TimeSpan(0, 0, 0, 0, 500) < DateTime.Now || lastReIndexProgressSent == DateTime.MinValue)
                {
                    // BeginInvoke raises the event asynchronously, so the re-index loop does not
                    // wait for the handlers.
                    HybridReindexProgressEvent.BeginInvoke(Progress, totalFiles, totalSize, null, null);
                    lastReIndexProgressSent = DateTime.Now;
                }
            }
        }
        private bool IsHybridReindexingAborted()
        {
            // A non-blocking poll that returns false when no re-index has created the event.
            return (AbortHybridReIndexEvent != null && AbortHybridReIndexEvent.WaitOne(0));
        }
        public void AbortHybridReIndexing()
        {
            // Has no effect when no re-index is running, because the event is null then.
            if (AbortHybridReIndexEvent != null)
                AbortHybridReIndexEvent.Set();
        }
        /// <summary>
        /// Runs the re-index synchronously on the caller's thread. The started flag, a fresh abort
        /// event, the progress throttle and all counters are set before the work. Because
        /// ReIndexHybridBackup catches exceptions from its body, the two cleanup lines after it
        /// still run.
        /// </summary>
        public void StartHybridReIndex()
        {
            CoreStaticMembers.ologger.LogToFile("Init Hybrid Re-Index");
            _bHybridReIndexStarted = true;
            AbortHybridReIndexEvent = new ManualResetEvent(false);
            lastReIndexProgressSent = DateTime.MinValue;

            _totalReIndexCount = 0;
            _totalReindexSize = 0;
            _totalReindexSizeProcessed = 0;
            _totalReindexCountProcessed = 0;

            ReIndexHybridBackup();
            AbortHybridReIndexEvent = null;
            _bHybridReIndexStarted = false;
        }
        /// <summary>
        /// Runs in two phases. First, versioning records are scanned page by page to build a list
        /// of files missing or outdated in the hybrid repository, totalling their sizes. Then that
        /// list is copied newest first, stopping on low disk space or the configured size limit.
        /// </summary>
        private void ReIndexHybridBackup()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Begin Hybrid Re-Index");

               
                InitializeHybridFiltersManager();

                ulong lHybridLimitSize = 0;
                
                // The limit is HybridSizeinGB × 2^30 bytes, so 2 gives 2,147,483,648. With
                // limiting disabled it stays 0, and both limit checks below are skipped.
                if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                {
                    ulong GB = 1024 * 1024 * 1024;
                    lHybridLimitSize = (ulong)Settings.GetInstance()._Configurations.HybridSizeinGB * GB;
                }

                CoreStaticMembers.ologger.LogToFile("Starting Cross-referencing backed up files with hybrid repo");
                Stop(); // Releveant to cloud hybrid backup only... Will kill S3/GZ downloads
                // start indexing....
                // This process starts by checking which files need to be copied,
                // then it starts copying, whether the copy completes or it gets interrupted,
                // if this method execute again, it will rebuild the whole index from scratch.

                ReindexProgress(0, 0, 0, 0);
                
                // Calculate
                List<VersioningInfoEx> filesToCopy = new List<VersioningInfoEx>();

                // Advances by the page size of 100000 on each pass, so the values passed to
                // PagedGet are 0, 100000, 200000 and so on. The loop ends when a page comes back
                // with fewer than 100000 records.
                int pageNo = 0;
                // We no longer need to read all the versioning database at one shot, this has
                // proven heavy in some memory consuming conditions...so we make it loop
                // in smaller pages
                Dictionary<ulong, VersioningInfoEx> ResultSetPage = new Dictionary<ulong,VersioningInfoEx>();
                do
                {
                    // A non-zero error aborts the whole re-index through the outer catch, and the
                    // finally block still sends final progress.
                    int err = CoreStaticMembers.oVersioningManager.PagedGet(pageNo, 100000, out ResultSetPage);
                    if (err != 0) // i.e, Failed to read from DB
                    {
                        throw new Exception("Failed reading from DB. Err: " + err);
                    }

                    // Display files with different mod date before copying them to the Hybrid folder

                    #region Logging files that will not be copied
                    foreach (var versioningRecord in ResultSetPage)
                    {
                        string originalFullPath = versioningRecord.Value.m_sItemFullPath;
                        ulong vDBflags = versioningRecord.Value.m_flags;
                        bool isBlockLevel = false;
                        // Delta records are treated as block-level: the BlockLevel bit is added so
                        // that GetHybridPath resolves the block-level location.
                        if ((vDBflags & (ulong)FlagsNumbers.Delta) == (ulong)FlagsNumbers.Delta)
                        {
                            //Re-Index for blockLevel files
                            vDBflags |= (ulong)FlagsNumbers.BlockLevel;
                            isBlockLevel = true;
                        }

                        string hybridFilePath = GetHybridPath(originalFullPath, vDBflags);
                        // With an existing hybrid copy, the record is skipped when that copy is
                        // not older than the record or when it is block-level; otherwise it is
                        // queued only if the original is unchanged. Without a copy, block-level
                        // records need their base file, and the rest need an unchanged original.
                        if (File.Exists(hybridFilePath))
                        {
                            bool shouldSkipFile = false;
                            if (File.GetLastWriteTimeUtc(hybridFilePath) >= versioningRecord.Value.m_ModDate)
                            {
                                CoreStaticMembers.ologger.LogToFile($"File: \"{versioningRecord.Value.m_sItemFullPath}\" already exists in Hybrid Repository in \"{hybridFilePath}\". And the hybrid version's modification date is either the same or newer than the one backed up... [Skipping File]");
                                shouldSkipFile = true;
                            }
                            if (isBlockLevel)
                            {
                                CoreStaticMembers.ologger.LogToFile($"File: \"{versioningRecord.Value.m_sItemFullPath}\" is a blockLevel file and the base file was found in the Hybrid repo at: \"{hybridFilePath}\"... [Skipping File]");
                                shouldSkipFile = true;
                            }

                            if (!shouldSkipFile)
                            {
                                if (ShouldFileBeReIndexedInHybrid(versioningRecord.Value, originalFullPath))
                                {
                                    filesToCopy.Add(versioningRecord.Value);
                                    _totalReindexSize += versioningRecord.Value.m_llSize;
                                }
                            }
                        }
                        else
                        {
                            // if it is blockLevel, then we need to check if the Delta file exists..otherwise there
                            // is no point in indexing. this way we need to read the filesize anyway.
                            if (isBlockLevel)
                            {
                                // Block-level records are queued only when the base file from
                                // xdeltaManager.GetBaseFilePath exists. The record's own size is
                                // still what gets added to the total.
                                FileInfo deltaFile = new FileInfo(xdeltaManager.GetBaseFilePath(originalFullPath));
                                if (deltaFile.Exists)
                                {
                                    filesToCopy.Add(versioningRecord.Value);
                                    _totalReindexSize += versioningRecord.Value.m_llSize;
                                }
                            }
                            else if (ShouldFileBeReIndexedInHybrid(versioningRecord.Value, originalFullPath))
                            {
                                filesToCopy.Add(versioningRecord.Value);
                                _totalReindexSize += versioningRecord.Value.m_llSize;
                            }
                        }
                    }
                    #endregion 
                    pageNo += 100000;
                } while (ResultSetPage.Count == 100000);

                // Copying newest first means that, if the size limit is reached partway through,
                // the most recent versions are the ones already in the repository.
                filesToCopy.Sort(new VersioningInfo.CompareFilesByModDateDescending()); //Sort the list so that newer versions get copied first

                // calculate hybrid folder size
                ulong nCurrentHybridFolderSize = GetHybridFolderSize();
                CoreStaticMembers.ologger.LogToFile("Current Hybrid Folder Size: " + nCurrentHybridFolderSize + " bytes");
                CoreStaticMembers.ologger.LogToFile("Hybrid Limit Size: " + lHybridLimitSize + " bytes"); 

                // The count is fixed only after filtering, whereas the size total was accumulated
                // during the scan.
                _totalReIndexCount = filesToCopy.Count;

                CoreStaticMembers.ologger.LogToFile("Cross-referencing backed up files with hybrid repo completed");
                CoreStaticMembers.ologger.LogToFile("Begin copying non-referenced files");

                // With nothing to copy, the totals are reported at once and the method returns;
                // the finally block reports them again.
                if (filesToCopy.Count == 0) {
                    CoreStaticMembers.ologger.LogToFile("Hybrid index is up to date, no files to move to repository --- Aborting");
                    ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
                    return;
                }

                foreach (VersioningInfoEx vDBItemCopy in filesToCopy)
                {
                    try
                    {
                        // Free space is re-read for every file. Once it is at or below 52,428,800
                        // bytes (50 MB), the remaining files are abandoned.
                        ulong nDriveFreeSpace = GetHybridDriveFreeSpace();
                        ulong lFiftyMB = 50 * 1024 * 1024;

                        if (nDriveFreeSpace <= lFiftyMB)
                        {
                            CoreStaticMembers.ologger.LogError("Not enough space to re-index hybrid files");
                            break;
                        }

                        //we need to check the cache size agian, since the thread might be already running and more files needs to be reindexed or moved from the cache
                        if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                        {
                            // Example: with a 10 GB limit, 9.5 GB already used and a 600 MB file,
                            // the projected 10.1 GB is at least the limit, so this file is
                            // skipped. A later 200 MB file can still be copied.
                            ulong nProjectedFolderSize = nCurrentHybridFolderSize + (ulong)vDBItemCopy.m_llSize;
                            if (nProjectedFolderSize >= lHybridLimitSize)
                            {
                                CoreStaticMembers.ologger.LogToFile(String.Format("File Size: " + vDBItemCopy.m_llSize));
                                CoreStaticMembers.ologger.LogToFile(String.Format("Current Size: " + nCurrentHybridFolderSize));
                                CoreStaticMembers.ologger.LogToFile(String.Format("New Size after file copy: " + nProjectedFolderSize));
                                CoreStaticMembers.ologger.LogToFile("File too big to move to hybrid: " + vDBItemCopy.m_sItemFullPath);
                                continue; //dont break here, since new versions of the file may fit
                            }
                        }
                        // The same Delta-to-BlockLevel promotion as in the scan phase, so the
                        // flags passed on match the path used when checking for an existing copy.
                        ulong flags = vDBItemCopy.m_flags;
                        bool isBlock = false;
                        if ((flags & (ulong)FlagsNumbers.Delta) == (ulong)FlagsNumbers.Delta)
                        {
                            flags = flags | (ulong)FlagsNumbers.BlockLevel;
                            isBlock = true;
                        }

                        // Builds the same structure the upload handler passes to
                        // ApplyHybridBackup. This is why the path is re-encoded with sEncodeTo64
                        // and the date converted back to a UTC file time.
                        UploadedFileInfo oFileinfo = new UploadedFileInfo()
                        {
                            lFileSize = vDBItemCopy.m_llSize,
                            lModificationDate = vDBItemCopy.m_ModDate.ToFileTimeUtc(),
                            nFileFlags = flags,
                            sCachePath = "",
                            sFileGUID = "",
                            sFileName = sEncodeTo64(vDBItemCopy.m_sItemFullPath)
                        };
                        // A block-level item must have its base file present. If it is missing,
                        // the item is logged and not copied, but it still counts as processed
                        // below.
                        bool bFileOK = true;
                        string deltaToUse = "";
                        if (isBlock)
                        {
                            string oldfullpath = xdeltaManager.GetBaseFilePath(vDBItemCopy.m_sItemFullPath);
                            if (File.Exists(oldfullpath))
                            {
                                deltaToUse = oldfullpath;
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Base file could not be found in cache");
                                CoreStaticMembers.ologger.LogError("Original Path: " + vDBItemCopy.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogError("Base Path: " + oldfullpath);
                                bFileOK = false;
                            }
                        }
                        if (bFileOK)
                        {
                            // With limiting on, the real size of the copied file is added, rather
                            // than the record's size. The whole loop stops as soon as the running
                            // total passes the limit.
                            string hybridFile = ApplyHybridBackup(oFileinfo, vDBItemCopy.m_sItemFullPath, false, isBlock, false, deltaToUse);

                            if (!String.IsNullOrEmpty(hybridFile) && File.Exists(hybridFile) && Settings.GetInstance()._Configurations.LimitHybridBackupSize) {
                                nCurrentHybridFolderSize += (ulong)new FileInfo(hybridFile).Length;
                                if (nCurrentHybridFolderSize > lHybridLimitSize) {
                                    CoreStaticMembers.ologger.LogToFile("Hybrid limit reached");
                                    break;
                                }
                            }
                        }
                        // The counter includes items skipped for a missing base file. Items
                        // skipped for size leave through continue and are never counted.
                        _totalReindexCountProcessed++;
                        // we don't have to do sizes here since it was added..in the previous thread
                        // this is to say that the sizes were done already from the union part
                        bool Forced = false;
                        ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, Forced);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged, and copying continues with the next.
                        CoreStaticMembers.ologger.LogException("Could not hybrid file: " + vDBItemCopy.m_sItemFullPath, ex);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Catches failures of the whole run, such as a database read error.
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            finally
            {
                // Reports the full totals: with non-zero totals this gives 80 + 20 = 100, and with
                // both totals zero it gives 0.
                ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
            }
           
        }
    }
}
