/*
 * Runs the backup engine's worker loop for the life of the manager. It waits for the run signal,
 * clears the backup cache folder, and rebuilds the cold-storage and OCR validators, the extension
 * lists and the VSS manager. Then it pulls items from m_backupList one at a time. Each item is
 * either hashed whole or sent through a block-level path (an rsync signature or delta, or an
 * xdelta delta or new base) into the compressor plugin, reading from a VSS shadow path when
 * required. When the list yields nothing and the cache and de-dup temp folders hold no pending
 * gsxml files, it closes the run: it commits hybrid transactions, saves the list, schedules the
 * next run, resets VSS and blocks again on eventRunBackupNow. The loop stops only once
 * bBackupManagerAborted is set, and the state shared with other threads is guarded by
 * _coldStorageLock, _ocrLock, extensionsLock and VssInstanceLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Globalization;
using LanreNor;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Dalvonia.CommonTypes;
using System.Linq;
using Dalvonia.xDeltaManager;


using Dalvonia.Scheduler;
using Dalvonia.DeltaManagers;
using Dalvonia.HybridBackup;
using LanreNor.DataSelectionScaner;
using VSSManager;
using System.IO.Compression;
using System.Net.Sockets;
using Dalvonia.ThumbnailsManager;
using Microsoft.Win32;
using System.Collections.Concurrent;
namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region "DoBackup"

        /// <summary>
        /// Blocks the calling thread for a whole backup session and returns only on abort or on an
        /// exception that escapes the main loop. Each exit path tears down speed calculation and
        /// the VSS snapshot before returning, so callers can treat a return as the engine having
        /// stopped.
        /// </summary>
        private void DoBackup()
        {
            // An empty culture name gives the invariant culture, so number and date formatting in
            // log lines and in hash-based cache file names does not change with the user's
            // regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            // Returns before signalling the scheduler if an abort came in before this thread
            // started, so no cache cleanup or VSS setup happens for a run that will never execute.
            if (bBackupManagerAborted)
                return;

            // Reports the engine as Waiting before the first blocking wait, so the UI shows an
            // idle state until the scheduler triggers a run.
            vSendGenericUIProgress(BackupProgressState.Waiting);

            // bBackupManagerFinished is raised before eventBackupInitilaized is set, so any thread
            // released by that event already sees the manager as idle rather than mid-run.
            bBackupManagerFinished = true;
            BackupScheduler.eventBackupInitilaized.Set();

            // Blocks with no timeout until a run is requested; nothing below executes until
            // eventRunBackupNow is set.
            eventRunBackupNow.WaitOne();

            // Both idle flags are cleared as soon as the run starts, so status checks elsewhere
            // stop reporting the manager as finished or waiting.
            bBackupManagerFinished = false;
            bBackupManagerWaiting = false;

            // The abort flag is read again because it can change while the thread is blocked in
            // the wait above.
            if (bBackupManagerAborted)
                return;

            // Refreshes the local-drive list that IsDriveLocal consults later to decide whether a
            // VSS snapshot can be taken for a file.
            LocalDrivesEnumHandler.LoadLocalDrivesList(false);

            string[] arrIndexFiles;
            DalvoniaErrorCodes[] arrErrorFlags;
            // Asks the recovery object to check for pending de-dup gsxml work left by an earlier
            // run; the file list and error flags come back through the two out parameters.
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML(out arrIndexFiles, out arrErrorFlags);


            // Empties the backup cache before any new item is written there, so stale outputs from
            // an earlier run cannot be mistaken for pending work by the finish check further down.
            CoreStaticMembers.ologger.LogToFile("BEGIN DELETING ALL FILES FROM BACKUP CACHE");
            // Directory.GetFiles without a search option lists only top-level files, so subfolders
            // of the cache directory and their contents are left in place.
            foreach (string oFullPath in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory))
            {
                // Each deletion is tried on its own, so one locked or read-only file is logged and
                // the rest of the cache is still cleared.
                try
                {
                    File.Delete(oFullPath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DoBackup ... Unable to Delete the file : " + oFullPath + " ... Ex.Message ::: " + ex.Message);
                }
            }
            CoreStaticMembers.ologger.LogToFile("END DELETING ALL FILES FROM BACKUP CACHE");

            // Switches the UI to Scanning while the validators and managers are prepared and the
            // populator begins filling the list.
            vSendGenericUIProgress(BackupProgressState.Scanning);

            // Waits for the populator's start event before building the validators, so this setup
            // never runs ahead of the scan having begun.
            oFilesPopulator.MrePopulaterStart.WaitOne();
            // The validator is reset to null and rebuilt under _coldStorageLock on every run, so a
            // settings change between runs takes effect and no reader sees a half-built instance.
            lock (_coldStorageLock)
            {
                _ColdStorageVal = null;
                Settings settings = Settings.GetInstance();
                // A validator is created when cold storage is enabled or StorageType is above 1;
                // otherwise it stays null, and the per-file check below leaves bIsColdStorageFile
                // false.
                if (settings._Configurations.EnableColdStorage || settings._Configurations.StorageType > 1)
                {
                    _ColdStorageVal = new ColdStorageValidator(settings._DalvoniaPaths.DataXMLPath);
                }
            }

            // The OCR validator follows the same rebuild rule under its own lock and is null
            // unless the online settings report IntelligentAndOCR as enabled.
            lock (_ocrLock)
            {
                _ocrValidator = null;
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    _ocrValidator = new OCRValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
                }
            }

            //Load Extensions
            ReloadExtensionsList();

            InitializeHybridFiltersManager();


            // The VSS manager is created only once, through GetInstance, and gets the shared
            // logger; later runs reuse it unless the finish cleanup has replaced it.
            lock (VssInstanceLock)
            {
                if (_VSSManager == null)
                {
                    _VSSManager = VSSSnapshotManager.GetInstance();
                    _VSSManager.SetLog(CoreStaticMembers.ologger);
                }
                // The snapshot-creation handler is attached inside the same lock that guards every
                // other use of _VSSManager.
                _VSSManager.CreatingVssSnapshtEvent += new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
            }

            bHandleNetworkConnection(false);

            try
            {
                // Seeds oCurrentFile with the first list item before the loop; the first pass of
                // the loop overwrites it with its own fetch.
                BackupItem oFirstItem = m_backupList.FetchFirst();
                FileSystemInfo oCurrentFile = oFirstItem == null ? null : oFirstItem.fsiFile;
                // Counts items whose processing has started in this run; while paused it is used
                // as the index for GetAt, so a paused loop re-reads a position instead of
                // consuming the queue. For example, after three items have started, a pause makes
                // every pass read GetAt(3).
                int nPartiallyProcessed = 0;
                bool bSkipped = false;
                bool bItemSkipped = false;
                // Start of the five-minute window for periodically dumping the backup list to disk
                // while idle.
                DateTime _PauseCaptureTime = DateTime.Now;
                String strPauseStateFilePath = Settings.GetInstance()._DalvoniaPaths.PauseStateFile;

                // Each pass handles at most one item, or one idle check when the list is empty,
                // until the abort flag is set.
                while (!bBackupManagerAborted)
                {
                    // bSkipped is cleared at the top of every pass so a skip from the previous
                    // item cannot suppress caching of the current one.
                    bSkipped = false;
                    // The presence of the pause-state file pauses the engine once; removing the
                    // file does not resume it here.
                    if (File.Exists(strPauseStateFilePath))
                    {
                        if (bBackupManagerPaused == false)
                            this.Pause();
                    }

                    try
                    {
                        #region "Process file"

                        BackupItem oBackupItem;
                        PendingReason oReason;
                        // When not paused, the next item is taken from the list together with the
                        // reason it was pending, for example RetryVSS, which later forces a VSS
                        // read.
                        if (!bBackupManagerPaused)
                        {
                            oBackupItem = m_backupList.FetchNextWithReason(out oReason);

                            oCurrentFile = oBackupItem == null ? null : oBackupItem.fsiFile;
                        }
                        else
                        {
                            // When paused, the item at nPartiallyProcessed is read in place, so
                            // the same position is revisited until the pause ends.
                            int nRelativeIndex = nPartiallyProcessed;
                            oBackupItem = m_backupList.GetAt(nRelativeIndex, out oReason);

                            oCurrentFile = oBackupItem == null ? null : oBackupItem.fsiFile;
                        }

                        // bItemSkipped records only the outcome of the current item and feeds the
                        // finish condition when the list later returns nothing.
                        if (oBackupItem != null)
                        {
                            bItemSkipped = false;
                            try
                            {
                                // An item whose path no longer exists as either a directory or a
                                // file is dropped from the list and the pass restarts. If the
                                // existence check itself throws, the error is logged and
                                // processing carries on with the item.
                                if (!Directory.Exists(oBackupItem.fsiFile.FullName) &&
                                    !File.Exists(oBackupItem.fsiFile.FullName))
                                {
                                    m_backupList.RemoveEntry(oBackupItem.fsiFile);
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("Failed checking item existence: " + oBackupItem.fsiFile.FullName, ex);
                            }

                            // Items already marked Processed are not handled a second time.
                            if (oBackupItem.enumFileStatus == BackupItemStatus.Processed)
                                continue;
                        }

                        // When mrePauseEvent is not set, the thread stalls here after fetching,
                        // before any work on the item begins.
                        mrePauseEvent.WaitOne();

                        // A null oCurrentFile means the list gave nothing this pass, and control
                        // goes to the finish check in the else branch.
                        if (oCurrentFile != null)
                        {
                            //Empty directories 
                            if (((oCurrentFile.Attributes) & FileAttributes.Directory) > ((FileAttributes)0))
                            {
                                DirectoryInfo tmpDir = (DirectoryInfo)oCurrentFile;
                                if (tmpDir.GetDirectories().Length == 0 && tmpDir.GetFiles().Length == 0)
                                {
                                    nConsumedFilesCount++;
                                    _IHashGeneratorPlugin.vProcessFile(oCurrentFile, string.Empty, false, out bSkipped, _ColdStorageVal, _ocrValidator);
                                    oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                }
                                else
                                {
                                    m_backupList.RemoveEntry(oCurrentFile);
                                }
                                continue;
                            }

                            // Files that the versioning manager rejects are skipped without being
                            // removed. Setting bItemSkipped lets the finish check end a run whose
                            // list still holds only such files.
                            if (!Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)oCurrentFile))
                            {
                                bItemSkipped = true;
                                continue;
                            }

                            // These flags mark that real file work is under way and that the run
                            // is no longer complete, before any plugin is called.
                            bProcessingStarted = true;
                            bBackupManagerCompleted = false;
                            nPartiallyProcessed++;

                            // Thumbnails are made only for extensions in the thumbnail list, with
                            // streaming enabled and a size that NeedGenerateThumb accepts. The
                            // resulting hashes are handed to the hash plugin before it processes
                            // this file, so they go with this file's record.
                            if (oCurrentIncludeHandler.isGenerateThumbExtension(oCurrentFile.Extension.ToLower()) && Settings.NeedGenerateThumb(((FileInfo)oCurrentFile).Length)
                                && oSettings._Configurations.EnableStream && Settings.NeedGenerateThumb(((FileInfo)oCurrentFile).Length))
                            {
                                ThumbnailsManager.ThumbnailsManager oThumbnailMgr = new ThumbnailsManager.ThumbnailsManager(oCurrentFile.FullName);
                                oThumbnailMgr.vGenerateThumbs();
                                vUploadThumbs();
                                _IHashGeneratorPlugin.SmallThumbnailHash = oThumbnailMgr.sSmallThumbHash;
                                _IHashGeneratorPlugin.LargeThumbnailHash = oThumbnailMgr.sLargeThumbHash;
                            }

                            // Both routing flags start false for every file; the checks below can
                            // only turn them on.
                            bool bForceVSS = false;
                            bool bForceBlockLevel = false;
                            string strFileExtension = oCurrentFile.Extension.ToLower();
                            CoreStaticMembers.ologger.LogToFile("Checking VSS and BL rules for extension: " + (strFileExtension ?? string.Empty));
                            bool bIsColdStorageFile = false;
                            lock (_coldStorageLock)
                            {
                                if (_ColdStorageVal != null)
                                {
                                    // The second argument follows junctions unless
                                    // DontFollowJunctions is set, and ValidateColdStorageitem can
                                    // override the validator's verdict using the settings.
                                    bIsColdStorageFile = _ColdStorageVal.IsColdStorageFile(oCurrentFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                    bIsColdStorageFile = Settings.ValidateColdStorageitem(bIsColdStorageFile);
                                }
                            }
                            CoreStaticMembers.ologger.LogToFile("Is Cold Storage file: " + bIsColdStorageFile.ToString());
                            // The VSS and block-level checks run under extensionsLock. A continue
                            // inside the lock still releases it, because lock expands to
                            // try/finally.
                            lock (extensionsLock)
                            {
                                // EnableVSSForFile decides per file: SkipFile drops the file for
                                // this pass, ForceVSS requests a snapshot read, and any other
                                // result leaves the choice to the pending reason.
                                VSSError vssError = EnableVSSForFile(oCurrentFile.FullName);
                                if (vssError == VSSError.SkipFile)
                                {
                                    CoreStaticMembers.ologger.LogToFile("File is being modified, skip");
                                    bItemSkipped = true;
                                    continue;
                                }
                                else
                                {
                                    // A file queued again with PendingReason.RetryVSS is read
                                    // through VSS even when the extension rules alone would not
                                    // require it.
                                    bForceVSS = (vssError == VSSError.ForceVSS || oReason == PendingReason.RetryVSS);
                                }

                                CoreStaticMembers.ologger.LogToFile("Force VSS on file: " + bForceVSS.ToString());

                                // Block-level handling needs a non-empty extension that appears in
                                // aBLExtensions and a length strictly greater than MinBlSize. An
                                // entry that is not a FileInfo also counts as block-level.
                                if (!string.IsNullOrEmpty(strFileExtension)
                                    && this.aBLExtensions.Contains(strFileExtension))
                                {
                                    FileInfo tmpNFI = (oCurrentFile as FileInfo);
                                    if (tmpNFI == null || tmpNFI.Length > MinBlSize)
                                    {
                                        bForceBlockLevel = true;
                                    }
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File size is less than 5 MB, will not be taken as block level");
                                        bForceBlockLevel = false;
                                    }
                                }
                                CoreStaticMembers.ologger.LogToFile("Force xDelta on file: " + bForceBlockLevel.ToString());
                            }
                            // VSS is turned off for paths on drives not listed as local, so such
                            // files take the non-VSS branch and read the live file.
                            if (bForceVSS && !LocalDrivesEnumHandler.IsDriveLocal(oCurrentFile.FullName))
                            {
                                CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + oCurrentFile.FullName);
                                bForceVSS = false;
                            }
                            if (bForceVSS)
                            {
                                try
                                {
                                    // The shadow-copy path is looked up under VssInstanceLock. If
                                    // the lookup throws, or if the manager is null or returns
                                    // nothing, sVssFilePath falls back to the live path so the
                                    // work below still has a source.
                                    string sVssFilePath = null;
                                    try
                                    {
                                        lock (VssInstanceLock)
                                        {
                                            if (_VSSManager != null)
                                            {
                                                _VSSManager.GetVssVolumePath(oCurrentFile.FullName, out sVssFilePath);
                                            }
                                        }
                                    }
                                    catch (Exception exe)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to generate vss path, will try with normal path", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);
                                        CoreStaticMembers.ologger.LogToFile("Exception message: " + exe.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);

                                    }
                                    if (string.IsNullOrEmpty(sVssFilePath))
                                    {
                                        sVssFilePath = oCurrentFile.FullName;
                                    }

                                    if (bForceBlockLevel)
                                    {
                                        // When the file already has a cached versioning record, a
                                        // VersioningInfoEx copy of its path, modification date,
                                        // flags and size is built and checked by
                                        // VerifyBlockLevelSingleFileStorage under the cold-storage
                                        // lock before a delta is made.
                                        if (CoreStaticMembers.oVersioningManager != null)
                                        {
                                            ulong ulItemHash = Platform.ComputeHashEx(oCurrentFile.FullName);
                                            if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulItemHash))
                                            {
                                                VersioningInfo oInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulItemHash];
                                                VersioningInfoEx oItem = new VersioningInfoEx { m_sItemFullPath = oCurrentFile.FullName };
                                                ((VersioningInfo)oItem).m_ModDate = oInfo.m_ModDate;
                                                ((VersioningInfo)oItem).m_flags = oInfo.m_flags;
                                                ((VersioningInfo)oItem).m_llSize = oInfo.m_llSize;
                                                if (oInfo != null)
                                                {
                                                    lock (_coldStorageLock)
                                                    {
                                                        VerifyBlockLevelSingleFileStorage(oItem, _ColdStorageVal);
                                                    }
                                                }
                                            }
                                        }

                                        // The block-level engine is chosen per file: Rsync uses a
                                        // signature and then deltas, and anything else goes to the
                                        // xdelta branch.
                                        if (BlockLevelManager.GetBlockLevelType(oCurrentFile.FullName) == BlockLevelManager.BlockLevelType.Rsync)
                                        {
                                            vSendXDeltaOPorogress(oCurrentFile.FullName);
                                            // bExists starts as true only when the versioning
                                            // cache holds a record for the path hash.
                                            ulong ulHash = Platform.ComputeHashEx(oCurrentFile.FullName);
                                            bool bExists = false;
                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                bExists = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulHash);
                                                if (bExists)
                                                {
                                                    // A record not flagged StoredAsBlockLevel while a
                                                    // signature file exists is treated as absent. For
                                                    // example, a file last backed up whole that still
                                                    // has an old signature goes to the new-signature
                                                    // branch instead of producing a delta against that
                                                    // signature.
                                                    bool bExistBL = ((CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulHash].m_flags & (ulong)VersioningInfoFlags.eFlag_StoredAsBlockLevel) == (ulong)VersioningInfoFlags.eFlag_StoredAsBlockLevel);
                                                    if (!bExistBL && File.Exists(RSyncManager.GetSignatureFilePath(oCurrentFile.FullName)))
                                                        bExists = false;
                                                }
                                            }

                                            // RSYNC
                                            //if yes then this is a settings only change and we can perform delta
                                            if (File.Exists(RSyncManager.GetSignatureFilePath(oCurrentFile.FullName)) &
                                                bExists &&
                                                !RSyncManager.NeedNewSignature(oCurrentFile.FullName))
                                            {
                                                // The delta's cache name is the path hash plus
                                                // ".zxd"; for example, a hash of 1234 gives
                                                // "<cache>\1234.zxd".
                                                string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName).ToString());
                                                strCachedFilePath += ".zxd";
                                                // Leftovers from an earlier delta of this file are
                                                // cleared before DoRsync writes a new one.
                                                _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, true);
                                                string strOutputZxd = string.Empty;
                                                // DoRsync reads from the VSS path. The delta branch
                                                // accepts only Success together with an output file
                                                // that exists; any other result cleans up and
                                                // throws, which sends the item to the VSS catch
                                                // below.
                                                RSyncManager.ErrorCodes RSyncErrorCode = _rsManager.DoRsync(oCurrentFile.FullName, out strOutputZxd, sVssFilePath);
                                                if (RSyncErrorCode != RSyncManager.ErrorCodes.Success
                                                    || string.IsNullOrEmpty(strOutputZxd)
                                                    || !File.Exists(strOutputZxd))
                                                {
                                                    _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, true);
                                                    throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", oCurrentFile.FullName, RSyncErrorCode.ToString()));
                                                }


                                                // The compressor receives the delta file, not the
                                                // original, marked as an rsync block-level
                                                // non-source. Its cost is the delta's own length, so
                                                // accounting reflects the bytes actually stored.
                                                FileSystemInfo finDeltaFile = new FileInfo(strOutputZxd);
                                                CompressorFileInfo cfiDeltaInfo = new CompressorFileInfo();
                                                cfiDeltaInfo.SourceFileInfo = finDeltaFile;
                                                cfiDeltaInfo.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiDeltaInfo.bIsBlockLevel = true;
                                                cfiDeltaInfo.bIsBlockLevelRSync = true;
                                                cfiDeltaInfo.bIsBlockSource = false;
                                                cfiDeltaInfo.bUseThisFileCost = true;
                                                cfiDeltaInfo.nFileCost = ((System.IO.FileInfo)finDeltaFile).Length;

                                                _ICompressorBackupPlugin.vProcessFile(cfiDeltaInfo, strCachedFilePath
                                                                                        , true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                // When the compressor skips the delta, the residues
                                                // and the cached file are removed so nothing
                                                // half-made stays in the cache.
                                                if (bSkipped)
                                                {
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    File.Delete(strCachedFilePath);
                                                }
                                            }
                                            else
                                            {
                                                // The signature branch uses the path hash with no
                                                // extension as the cache name. It removes any
                                                // existing versioning record so the file starts a
                                                // new chain.
                                                string strBaseCachedPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName).ToString());
                                                _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                if (bExists)
                                                {
                                                    CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<string> { oCurrentFile.FullName });
                                                }
                                                string strOutputSig = string.Empty;
                                                // Here DoRsync must report SuccessSignatureCreated
                                                // and leave a signature file on disk, or residues
                                                // are removed and the item fails.
                                                RSyncManager.ErrorCodes RSyncErrorCode = _rsManager.DoRsync(oCurrentFile.FullName, out strOutputSig, sVssFilePath);
                                                if (RSyncErrorCode != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                    || string.IsNullOrEmpty(strOutputSig)
                                                    || !File.Exists(strOutputSig))
                                                {
                                                    _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", oCurrentFile.FullName, RSyncErrorCode.ToString()));
                                                }

                                                // The compressor stores the original file as the
                                                // block source, with sVolumeSource pointing at the
                                                // shadow path. The signature itself is not passed
                                                // here, and file cost is not overridden.
                                                FileSystemInfo finSigFile = new FileInfo(oCurrentFile.FullName);
                                                CompressorFileInfo cfiSigInfo = new CompressorFileInfo();
                                                cfiSigInfo.SourceFileInfo = finSigFile;
                                                cfiSigInfo.sVolumeSource = sVssFilePath;
                                                cfiSigInfo.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiSigInfo.bIsBlockLevel = true;
                                                cfiSigInfo.bIsBlockLevelRSync = true;
                                                cfiSigInfo.bIsBlockSource = true;
                                                cfiSigInfo.bUseThisFileCost = false;

                                                _ICompressorBackupPlugin.vProcessFile(cfiSigInfo, strBaseCachedPath, true,
                                                                                      out bSkipped, _ColdStorageVal, _ocrValidator);
                                                if (bSkipped)
                                                {
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    File.Delete(strBaseCachedPath);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The error code starts as a failure, so it holds a
                                            // defined value on every route before it is checked.
                                            string strOutputXdelta = string.Empty;
                                            xdeltaManager.ErrorCodes enumErrorCode = xdeltaManager.ErrorCodes.ErrFailedxDelta;
                                            // DoxDelta runs only when IsUseXdeltaOnFile returns 0;
                                            // any other value jumps straight to
                                            // ErrStartNewVersion, which forces a new base.
                                            if (_BlManager.IsUseXdeltaOnFile(oCurrentFile.FullName) == 0)
                                            {
                                                vSendXDeltaOPorogress(oCurrentFile.FullName);
                                                enumErrorCode = _BlManager.DoxDelta(oCurrentFile.FullName, out strOutputXdelta, sVssFilePath);
                                            }
                                            else
                                            {
                                                enumErrorCode = xdeltaManager.ErrorCodes.ErrStartNewVersion;
                                            }
                                            if (enumErrorCode == xdeltaManager.ErrorCodes.Success)
                                            {
                                                // The cached name of a successful xdelta is the hash
                                                // of the delta output path plus the original file's
                                                // extension, while the compressor is told to use
                                                // ".zxd" through sCustomExtension.
                                                string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(strOutputXdelta) + System.IO.Path.GetExtension(oCurrentFile.FullName));

                                                FileSystemInfo finXdelta = new FileInfo(strOutputXdelta);
                                                CompressorFileInfo cfiXdelta = new CompressorFileInfo();
                                                cfiXdelta.SourceFileInfo = finXdelta;
                                                cfiXdelta.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiXdelta.bIsBlockLevel = true;
                                                cfiXdelta.bIsBlockSource = false;
                                                cfiXdelta.sCustomExtension = ".zxd";
                                                cfiXdelta.bUseThisFileCost = true;
                                                cfiXdelta.nFileCost = ((System.IO.FileInfo)finXdelta).Length;

                                                _ICompressorBackupPlugin.vProcessFile(cfiXdelta, strCachedFilePath,
                                                                                        true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                if (bSkipped)
                                                    File.Delete(strCachedFilePath);
                                            }
                                            else
                                            {
                                                // Only a missing base or a request for a new version
                                                // leads to storing a new base; every other xdelta
                                                // error throws and the item fails.
                                                if (enumErrorCode == xdeltaManager.ErrorCodes.ErrFailFindBase
                                                    || enumErrorCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    //check the base files
                                                    string strOutputFilePath = string.Empty;
                                                    string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName).ToString());
                                                    // The base path loses its extension before use; for
                                                    // example "D:\b\abc.dat" becomes "D:\b\abc".
                                                    string strBaseCachedPath = xdeltaManager.GetBaseFilePath(oCurrentFile.FullName);
                                                    strBaseCachedPath = Path.Combine(Directory.GetParent(strBaseCachedPath).FullName, Path.GetFileNameWithoutExtension(strBaseCachedPath));   //without extension

                                                    // Delta residues are removed before the new base is
                                                    // written, so the base does not sit beside outputs
                                                    // of an older delta.
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    bool bEnoughCache = true;
                                                    try
                                                    {
                                                        // Free space on the drive holding the cache is
                                                        // compared with the full file length, because the
                                                        // base is a whole copy of the file.
                                                        String root = Path.GetPathRoot(oSettings._DalvoniaPaths.BackupCacheDirectory);
                                                        DriveInfo di = new DriveInfo(root);

                                                        long fillength = ((System.IO.FileInfo)oCurrentFile).Length;

                                                        CoreStaticMembers.ologger.LogToFile("Root Directory: " + root);
                                                        CoreStaticMembers.ologger.LogToFile("File Size: " + fillength);
                                                        CoreStaticMembers.ologger.LogToFile($"Free Space on Disk: {di.AvailableFreeSpace}");

                                                        // An equal amount also fails the check; for example,
                                                        // a 10 GB file with 8 GB or exactly 10 GB free leads
                                                        // to the throw below.
                                                        if (di.AvailableFreeSpace <= fillength)
                                                        {
                                                            bEnoughCache = false;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Failed to get free space for backup cache drive", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);
                                                        CoreStaticMembers.ologger.LogToFile("Current cache folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);
                                                        bSkipped = true;
                                                    }

                                                    if (!bEnoughCache)
                                                    {
                                                        throw new Exception("Not enough free space available in cache drive to store base file");
                                                    }

                                                    // The first compressor pass writes the base from the
                                                    // shadow path into the base location and returns its
                                                    // output path. The second pass wraps that output as
                                                    // the block source for the cache.
                                                    strOutputFilePath = _ICompressorBackupPlugin.vProcessFile(oCurrentFile.FullName, sVssFilePath, strBaseCachedPath,
                                                                                                                false, out bSkipped, _ColdStorageVal, _ocrValidator, true);

                                                    if (!bSkipped && !string.IsNullOrEmpty(strOutputFilePath))
                                                    {

                                                        FileSystemInfo finOut = new FileInfo(strOutputFilePath);
                                                        CompressorFileInfo cfiOut = new CompressorFileInfo();
                                                        cfiOut.SourceFileInfo = finOut;
                                                        cfiOut.sOriginalFilePath = oCurrentFile.FullName;
                                                        cfiOut.bIsBlockLevel = true;
                                                        cfiOut.bIsBlockSource = true;


                                                        _ICompressorBackupPlugin.vProcessFile(cfiOut, strCachedFilePath,
                                                                                                        true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                    }
                                                    // A skip at either pass removes the residues and the
                                                    // cached file.
                                                    if (bSkipped)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                        File.Delete(strCachedFilePath);
                                                    }

                                                }
                                                else throw new Exception("Differential backup failed for file: " + oCurrentFile.FullName);
                                            }

                                        }
                                        // In the VSS route, only block-level items are marked
                                        // Processed here; the whole-file hash route leaves marking
                                        // to the caching section below.
                                        if (!bSkipped)
                                        {
                                            oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                        }
                                    }
                                    else
                                    {
                                        // Files that do not need block-level handling are hashed
                                        // whole, with the shadow path as the read source and no
                                        // cache path.
                                        _IHashGeneratorPlugin.vProcessFile(oCurrentFile.FullName, sVssFilePath, string.Empty, false, out bSkipped, _ColdStorageVal, _ocrValidator);
                                    }


                                }
                                catch (Exception exvss)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash from VSS path", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);
                                    CoreStaticMembers.ologger.LogException("Exception: " + exvss.Message, exvss);
                                    _IHashGeneratorPlugin_FileProcessingCompletedEvent(oCurrentFile.FullName, DalvoniaErrorCodes.FileCouldNotBeDeletedInCacheFolder, true);
                                }
                            }
                            else
                            {
                                // The non-VSS route repeats the VSS logic but passes null as the
                                // volume source to DoRsync and DoxDelta, so the live file is read
                                // directly.
                                try
                                {
                                    if (bForceBlockLevel)
                                    {
                                        // The versioning record is checked the same way as on the
                                        // VSS route before block-level work begins.
                                        if (CoreStaticMembers.oVersioningManager != null)
                                        {
                                            ulong ulItemHash = Platform.ComputeHashEx(oCurrentFile.FullName);
                                            if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulItemHash))
                                            {
                                                VersioningInfo oInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulItemHash];
                                                VersioningInfoEx oItem = new VersioningInfoEx { m_sItemFullPath = oCurrentFile.FullName };
                                                ((VersioningInfo)oItem).m_ModDate = oInfo.m_ModDate;
                                                ((VersioningInfo)oItem).m_flags = oInfo.m_flags;
                                                ((VersioningInfo)oItem).m_llSize = oInfo.m_llSize;
                                                if (oInfo != null)
                                                {
                                                    lock (_coldStorageLock)
                                                    {
                                                        VerifyBlockLevelSingleFileStorage(oItem, _ColdStorageVal);
                                                    }
                                                }
                                            }
                                        }


                                        if (BlockLevelManager.GetBlockLevelType(oCurrentFile.FullName) == BlockLevelManager.BlockLevelType.Rsync)
                                        {
                                            vSendXDeltaOPorogress(oCurrentFile.FullName);
                                            // The rsync existence check matches the VSS route: a
                                            // record without the block-level flag next to an
                                            // existing signature counts as absent.
                                            ulong ulHash = Platform.ComputeHashEx(oCurrentFile.FullName);
                                            bool bExists = false;
                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                bExists = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulHash);
                                                if (bExists)
                                                {
                                                    bool bExistBL = ((CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulHash].m_flags & (ulong)VersioningInfoFlags.eFlag_StoredAsBlockLevel) == (ulong)VersioningInfoFlags.eFlag_StoredAsBlockLevel);
                                                    if (!bExistBL && File.Exists(RSyncManager.GetSignatureFilePath(oCurrentFile.FullName)))
                                                        bExists = false;
                                                }
                                            }

                                            // RSYNC
                                            //if yes then this is a settings only change and we can perform delta
                                            if (File.Exists(RSyncManager.GetSignatureFilePath(oCurrentFile.FullName)) &
                                                bExists &&
                                                !RSyncManager.NeedNewSignature(oCurrentFile.FullName))
                                            {
                                                // The rsync delta branch uses the same
                                                // hash-plus-".zxd" cache name as on the VSS route.
                                                string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName).ToString());
                                                strCachedFilePath += ".zxd";
                                                _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, true);
                                                string strOutputZxd = string.Empty;
                                                // A null volume source makes DoRsync read the live
                                                // file.
                                                RSyncManager.ErrorCodes RSyncErrorCode = _rsManager.DoRsync(oCurrentFile.FullName, out strOutputZxd, null);
                                                if (RSyncErrorCode != RSyncManager.ErrorCodes.Success
                                                    || string.IsNullOrEmpty(strOutputZxd)
                                                    || !File.Exists(strOutputZxd))
                                                {
                                                    _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, true);
                                                    throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", oCurrentFile.FullName, RSyncErrorCode.ToString()));
                                                }

                                                FileSystemInfo finDeltaFile = new FileInfo(strOutputZxd);
                                                CompressorFileInfo cfiDeltaInfo = new CompressorFileInfo();
                                                cfiDeltaInfo.SourceFileInfo = finDeltaFile;
                                                cfiDeltaInfo.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiDeltaInfo.bIsBlockLevel = true;
                                                cfiDeltaInfo.bIsBlockLevelRSync = true;
                                                cfiDeltaInfo.bIsBlockSource = false;
                                                cfiDeltaInfo.bUseThisFileCost = true;
                                                cfiDeltaInfo.nFileCost = ((System.IO.FileInfo)finDeltaFile).Length;

                                                _ICompressorBackupPlugin.vProcessFile(cfiDeltaInfo, strCachedFilePath,
                                                                                        true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                if (bSkipped)
                                                {
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    File.Delete(strCachedFilePath);
                                                }
                                            }
                                            else
                                            {
                                                // A fresh signature drops any versioning record for
                                                // the file, as on the VSS route.
                                                string strBaseCachedPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName).ToString());
                                                _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                if (bExists)
                                                {
                                                    CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<string> { oCurrentFile.FullName });
                                                }
                                                string strOutputSig = string.Empty;
                                                RSyncManager.ErrorCodes RSyncErrorCode = _rsManager.DoRsync(oCurrentFile.FullName, out strOutputSig, null);
                                                if (RSyncErrorCode != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                    || string.IsNullOrEmpty(strOutputSig)
                                                    || !File.Exists(strOutputSig))
                                                {
                                                    _rsManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", oCurrentFile.FullName, RSyncErrorCode.ToString()));
                                                }

                                                // Unlike the VSS route, sVolumeSource is left unset,
                                                // so the compressor reads the original path.
                                                FileSystemInfo finSigFile = new FileInfo(oCurrentFile.FullName);
                                                CompressorFileInfo cfiSigInfo = new CompressorFileInfo();
                                                cfiSigInfo.SourceFileInfo = finSigFile;
                                                cfiSigInfo.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiSigInfo.bIsBlockLevel = true;
                                                cfiSigInfo.bIsBlockLevelRSync = true;
                                                cfiSigInfo.bIsBlockSource = true;
                                                cfiSigInfo.bUseThisFileCost = false;

                                                _ICompressorBackupPlugin.vProcessFile(cfiSigInfo, strBaseCachedPath, true,
                                                                                      out bSkipped, _ColdStorageVal, _ocrValidator);
                                                if (bSkipped)
                                                {
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    File.Delete(strBaseCachedPath);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // On this route DoxDelta always runs, with no
                                            // IsUseXdeltaOnFile check, and reads the live file.
                                            string strOutputXdelta = string.Empty;
                                            vSendXDeltaOPorogress(oCurrentFile.FullName);
                                            xdeltaManager.ErrorCodes enumErrorCode = _BlManager.DoxDelta(oCurrentFile.FullName, out strOutputXdelta, null);
                                            if (enumErrorCode == xdeltaManager.ErrorCodes.Success)
                                            {
                                                string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(strOutputXdelta) + System.IO.Path.GetExtension(oCurrentFile.FullName));

                                                FileSystemInfo finXdelta = new FileInfo(strOutputXdelta);
                                                CompressorFileInfo cfiXdelta = new CompressorFileInfo();
                                                cfiXdelta.SourceFileInfo = finXdelta;
                                                cfiXdelta.sOriginalFilePath = oCurrentFile.FullName;
                                                cfiXdelta.bIsBlockLevel = true;
                                                cfiXdelta.bIsBlockSource = false;
                                                cfiXdelta.sCustomExtension = ".zxd";
                                                cfiXdelta.bUseThisFileCost = true;
                                                cfiXdelta.nFileCost = ((System.IO.FileInfo)finXdelta).Length;

                                                _ICompressorBackupPlugin.vProcessFile(cfiXdelta, strCachedFilePath,
                                                                                        true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                // A skipped xdelta clears residues with true here,
                                                // while the VSS route only deletes the cached file
                                                // in that case.
                                                if (bSkipped)
                                                {
                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, true);
                                                    File.Delete(strCachedFilePath);
                                                }
                                            }
                                            else
                                            {
                                                if (enumErrorCode == xdeltaManager.ErrorCodes.ErrFailFindBase
                                                    || enumErrorCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    //check the base files
                                                    string strOutputFilePath = string.Empty;
                                                    // The base's cache name here keeps the original
                                                    // extension, unlike the extensionless name on the
                                                    // VSS route.
                                                    string strCachedFilePath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, Platform.ComputeHashEx(oCurrentFile.FullName) + System.IO.Path.GetExtension(oCurrentFile.FullName));
                                                    string strBaseCachedPath = xdeltaManager.GetBaseFilePath(oCurrentFile.FullName);
                                                    strBaseCachedPath = Path.Combine(Directory.GetParent(strBaseCachedPath).FullName, Path.GetFileNameWithoutExtension(strBaseCachedPath));   //without extension

                                                    _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                    // Without CES the compressor gets the FileSystemInfo
                                                    // overload. With CES it gets the path overload, with
                                                    // the live path as both source and volume source.
                                                    if (!Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                                                    {
                                                        strOutputFilePath = _ICompressorBackupPlugin.vProcessFile(oCurrentFile, strBaseCachedPath, false, out bSkipped, _ColdStorageVal, _ocrValidator, true);
                                                    }
                                                    else
                                                    {
                                                        strOutputFilePath = _ICompressorBackupPlugin.vProcessFile(oCurrentFile.FullName, oCurrentFile.FullName, strBaseCachedPath,
                                                                                                                false, out bSkipped, _ColdStorageVal, _ocrValidator, true);
                                                    }
                                                    // The second pass runs only when the first produced
                                                    // a file and was not skipped.
                                                    if (!bSkipped && !string.IsNullOrEmpty(strOutputFilePath))
                                                    {
                                                        FileSystemInfo finOut = new FileInfo(strOutputFilePath);
                                                        CompressorFileInfo cfiOut = new CompressorFileInfo();
                                                        cfiOut.SourceFileInfo = finOut;
                                                        cfiOut.sOriginalFilePath = oCurrentFile.FullName;
                                                        cfiOut.bIsBlockLevel = true;
                                                        cfiOut.bIsBlockSource = true;


                                                        _ICompressorBackupPlugin.vProcessFile(cfiOut, strCachedFilePath,
                                                                                                        true, out bSkipped, _ColdStorageVal, _ocrValidator);
                                                    }
                                                    if (bSkipped)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(oCurrentFile.FullName, false);
                                                        File.Delete(strCachedFilePath);
                                                    }

                                                }
                                                else throw new Exception("Differential backup failed for file: " + oCurrentFile.FullName);
                                            }
                                        }
                                        // Block-level items on the non-VSS route are marked
                                        // Processed only when the compressor did not skip them.
                                        if (!bSkipped)
                                        {
                                            oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                        }
                                    }
                                    else
                                    {
                                        // Other files are hashed whole from the live file with no
                                        // cache path.
                                        _IHashGeneratorPlugin.vProcessFile(oCurrentFile, string.Empty, false, out bSkipped, _ColdStorageVal, _ocrValidator);
                                    }

                                }
                                catch (Exception oExt)
                                {
                                    // Failures on this route are reported the same way as on the
                                    // VSS route.
                                    CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Processing);
                                    CoreStaticMembers.ologger.LogException("Exception: " + oExt.Message, oExt);
                                    _IHashGeneratorPlugin_FileProcessingCompletedEvent(oCurrentFile.FullName, DalvoniaErrorCodes.FileCouldNotBeDeletedInCacheFolder, true);
                                }
                            }

                            #region File Cahcing

                            // Every item that was not skipped counts as consumed and reserves a
                            // slot on the de-dup temp semaphore. The slot is not released anywhere
                            // in this method.
                            if (!bSkipped)
                            {
                                nConsumedFilesCount++;
                                oDeDupTempLimitSemaphore.WaitOne();

                                // When the cache limit is reached, the worker blocks on
                                // eventCahcelimitReached until that event is set, so the cache
                                // cannot grow without bound.
                                if (bBackupCachelimitReached(true))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", JalteTra.LogActionStatus.Failure);
                                    eventCahcelimitReached.WaitOne();
                                    CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue Backup", JalteTra.LogActionStatus.Failure);
                                }
                                // The item is marked Processed only after any cache-limit wait, so
                                // a blocked item is not counted as done early.
                                oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                            }

                            #endregion

                        }
                        else
                        {
                            // With no item to process, the finish check counts pending gsxml files
                            // in the backup cache and both gsxml file kinds in the de-dup temp
                            // folder.
                            FileSystemInfo oBackupFile = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath);
                            int nCachCount = ((DirectoryInfo)oBackupFile).GetFiles("*.gsxml").Length;


                            FileSystemInfo oDeDupTemp = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath);
                            int nDeDupCount = ((DirectoryInfo)oDeDupTemp).GetFiles("*.gsxml").Length;

                            int nDeDupCount_gsml = ((DirectoryInfo)oDeDupTemp).GetFiles("*._gsxml").Length;

                            int nBackupCache_Files = ((DirectoryInfo)oBackupFile).GetFiles("*.*").Length;

                            // The run ends only when all three counts are zero, the list limit has
                            // not been reached, and one of these holds: the list is empty, there
                            // are skipped files, or the last item was skipped while the list still
                            // has entries. For example, an empty list with two .gsxml files still
                            // in the cache keeps the loop polling.
                            bool bCondition2 = (nCachCount == 0 && nDeDupCount == 0 && nDeDupCount_gsml == 0 &&
                                (m_backupList.GetCount() == 0 || DicSkippedFiles.Count > 0 || (bItemSkipped && m_backupList.GetCount() != 0)) &&
                                m_backupList.bBackupListLimitReached == false);

                            if (bCondition2)
                            {
                                // When hybrid backup uses password protection, the remote network
                                // location is disconnected once local work has drained.
                                if (Settings.GetInstance()._Configurations.EnbaleHybridBackup && Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection)
                                {
                                    HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation();
                                }
                                // If the scan is still running, the run is not closed. The loop
                                // reports Processing, sleeps one second and checks again on the
                                // next pass.
                                if (!bPopulationFinished)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes but still scanninng  ... bPopulationFinished  :" + bPopulationFinished.ToString(), JalteTra.LogActionStatus.Failure);

                                    bProcessingStarted = false;
                                    vSendGenericUIProgress(BackupProgressState.Processing);
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    #region "Cleanup (backup finished)"

                                    // The idle flags are set first, so other threads see the run
                                    // as finished while cleanup continues.
                                    bBackupManagerFinished = true;
                                    bProcessingStarted = false;
                                    bRunBackupNow = false;
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run ", JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nCachCount  :" + nCachCount, JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount :" + nDeDupCount, JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount_gsml :" + nDeDupCount_gsml, JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , BackupListCount  :" + m_backupList.GetCount(), JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , DicSkippedFiles.Count " + DicSkippedFiles.Count, JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , bPopulationFinished " + bPopulationFinished.ToString(), JalteTra.LogActionStatus.Failure);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , m_backupList.bBackupListLimitReached " + m_backupList.bBackupListLimitReached.ToString(), JalteTra.LogActionStatus.Failure);


                                    // Pending hybrid transactions are committed, and the list is
                                    // then written to disk so its state survives a restart.
                                    CheckCommitHybridTransactions();

                                    if (m_backupList != null)
                                    {
                                        m_backupList.DumpToDisk();
                                    }

                                    dtiBackupFinishTime = DateTime.Now;
                                    // In interval mode the next run is the finish time plus
                                    // dSettingsInterval milliseconds, or from now if that moment
                                    // has already passed. For example, an interval of 3,600,000 ms
                                    // after a 10:00 finish gives 11:00. Otherwise the time comes
                                    // from the Windows task scheduler.
                                    if (oSettings._Configurations.EnableBackupInterval)
                                    {
                                        dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                                        if (DateTime.Now > dtiNextBackupTime)
                                        {
                                            dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                                        }
                                    }
                                    else
                                    {
                                        dtiNextBackupTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                    }

                                    // The VSS manager is aborted, its snapshot disposed, its
                                    // handler removed, and a fresh instance obtained and
                                    // subscribed. Removing with a new delegate works because
                                    // delegates with the same target and method compare equal.
                                    AbortVSS();

                                    lock (VssInstanceLock)
                                    {
                                        if (_VSSManager != null)
                                        {
                                            _VSSManager.DisposeSnapshot();
                                            _VSSManager.CreatingVssSnapshtEvent -= new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                            _VSSManager = null;
                                            _VSSManager = VSSSnapshotManager.GetInstance();
                                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                                            _VSSManager.CreatingVssSnapshtEvent += new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                        }
                                    }

                                    // The last backup date and the icon overlay state are saved
                                    // before the manager reports itself Waiting.
                                    vSaveLastBackupDate();

                                    bScanningStarted = false;
                                    bBackupManagerWaiting = true;
                                    if (CoreStaticMembers.oIconOverlayhandler != null)
                                    {
                                        CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                                    }

                                    vSendGenericUIProgress(BackupProgressState.Waiting);

                                    // Skipped files are put back into the main list before the
                                    // wait, so the next run retries them.
                                    vAddSkippedFilesToMainBackupList();
                                    // The wait polls in one-second slices and stops speed
                                    // calculation on each timeout, so the speed display settles
                                    // while idle.
                                    while (!eventRunBackupNow.WaitOne(1000))
                                    {                                        
                                        AbortSpeedCalculation();
                                    }


                                    // When the next run is signalled, the UI returns to Scanning
                                    // and the waiting flag is cleared. The outer loop then resumes
                                    // fetching without repeating the start-up steps.
                                    vSendGenericUIProgress(BackupProgressState.Scanning);

                                    bBackupManagerWaiting = false;

                                    #endregion


                                }
                            }
                        }

                        // While paused, a skipped item gives back its slot in nPartiallyProcessed,
                        // so the same index is tried again. For example, 4 becomes 3 and GetAt(3)
                        // is read on the next pass.
                        if (bBackupManagerPaused && bSkipped)
                        {
                            nPartiallyProcessed--;
                            continue;
                        }
                        #endregion "Process file"
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in the pass drops the current entry from the list. If
                        // the path still exists, the item is kept in DicSkippedFiles with reason
                        // FailedCopy.
                        CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);
                        if (oCurrentFile != null && m_backupList != null)
                        {
                            m_backupList.RemoveEntry(oCurrentFile);
                            if (File.Exists(oCurrentFile.FullName))
                            {
                                FileSystemInfo oInfo;
                                if (!Directory.Exists(oCurrentFile.FullName))
                                {
                                    oInfo = new FileInfo(oCurrentFile.FullName);
                                }
                                else
                                {
                                    oInfo = new DirectoryInfo(oCurrentFile.FullName);
                                }
                                BackupItem oPItem = new BackupItem(oInfo, BackupItemStatus.NotProcessed);
                                // The key is the lower-cased full path, and assigning through the
                                // indexer replaces an existing entry, so each path appears once
                                // whatever its casing.
                                DicSkippedFiles[oCurrentFile.FullName.ToLower()] = new SkippedItems(oPItem, PendingReason.FailedCopy);
                            }
                        }
                    }

                    // After handling an item, the loop goes straight to the next one without the
                    // idle sleep or the periodic dump.
                    if (oCurrentFile != null && !bBackupManagerAborted)
                        continue;

                    #region "periodically write gsml to disk"
                    // When idle, the list is written to disk once at least five minutes have
                    // passed since the last dump, and the timer then restarts.
                    if ((DateTime.Now - _PauseCaptureTime).TotalMinutes >= 5 && m_backupList != null)
                    {
                        m_backupList.DumpToDisk();
                        _PauseCaptureTime = DateTime.Now;
                    }
                    #endregion
                    // Each idle pass commits pending hybrid transactions and then sleeps one
                    // second, which paces polling of an empty list.
                    CheckCommitHybridTransactions();
                    Thread.Sleep(1000);
                }
                // Hybrid transactions are committed once more after the abort ends the loop, so
                // work finished before the abort is not lost.
                CheckCommitHybridTransactions();
            }
            catch (Exception ex)
            {
                // An exception escaping the loop is logged and raised as BackupEngineError with
                // its message, and the method then falls through to the same teardown as a normal
                // exit.
                CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BackupEngineError, ex.Message);
            }
            // The teardown runs on every path out of the loop: it stops speed calculation, aborts
            // VSS and disposes any snapshot under VssInstanceLock.
            CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup END :: ", JalteTra.LogActionStatus.Failure);
            AbortSpeedCalculation();
            AbortVSS();
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    _VSSManager.DisposeSnapshot();
                }
            }
        }
        #endregion "DoBackup"
    }
}
