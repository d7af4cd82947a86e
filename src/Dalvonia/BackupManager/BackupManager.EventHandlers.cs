/*
 * Handles events from the online managers, the backup plugins and several timers, and moves each
 * backed-up file through the backup list, the versioning manager, the files report and the
 * skipped-files dictionary. When an upload batch finishes, each successful file is removed from
 * the pending backup list and recorded in versioning, and a shared upload counter drives
 * dTotalProgress. When hashing finishes, the handler reuses, renames or rebuilds the .gsxml
 * metadata file and starts the deduplication check and new-folder threads at set points. Failed
 * files go into DicSkippedFiles and are queued again. Timers drain the watcher's queues of deleted
 * and renamed paths, restart stalled deduplication and folder uploads, and start the periodic
 * archive upload.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using JalteTra;
using Xceed.FileSystem;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using Dalvonia.Versioning;
using LanreNor;

using FileInfo = System.IO.FileInfo;

#endregion

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region OnlineManagers Interaction

        /// <summary>
        /// Runs when the deduplication-check upload finishes a batch; filesName and errorCode are
        /// read by the same index i, so errorCode must have at least as many entries as filesName.
        /// </summary>
        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success,
                LogActionType.Verbose);
            for (int i = 0; i < filesName.Length; i++)
            {
                // An abort returns in the middle of the batch, so the later entries are not
                // recorded and the progress counters below are left unchanged.
                if (bBackupManagerAborted) return;
                else
                {
                    string filePath = this.sDecodeFrom64(filesName[i].sFileName);
                    // Blocks until the backup list signals that bulk processing allows access,
                    // before the list is changed.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    if (errorCode[i] == DalvoniaErrorCodes.Success)
                        m_backupList.RemoveEntry(new FileInfo(filePath));

                    // Thumbnail entries only have their temporary copy removed from the temp
                    // folder; they skip versioning and do not release the deduplication semaphore.
                    if (System.IO.Path.GetExtension(filesName[i].sFileGUID) == ".sgsthumb")
                    {
                        File.Delete(System.IO.Path.Combine(CoreStaticMembers.oSettings.TempFolderPath,
                            System.IO.Path.GetFileName(this.sDecodeFrom64(filesName[i].sFileGUID))));
                    }
                    else
                    {
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            if (errorCode[i] == DalvoniaErrorCodes.Success)
                                CoreStaticMembers.oVersioningManager.AddItem(filePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate),
                                    filesName[i].lFileSize, filesName[i].nFileFlags);
                            //Release semaphore of temp deduplicate
                            try
                            {
                                // Gives back one slot of the limit on deduplication temp files,
                                // whether or not the upload succeeded; a SemaphoreFullException
                                // from releasing past the maximum count is ignored. This release
                                // is skipped when the versioning manager is null.
                                this.oDeDupTempLimitSemaphore.Release();
                            }
                            catch (System.Threading.SemaphoreFullException)
                            {
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError(
                                "Versioning Manager is NULL ###############FATAL####################");
                        }
                    }

                    if (errorCode[i] == DalvoniaErrorCodes.Success)
                    {
                        // Only successful uploads reach the files report and the hybrid-backup
                        // step; any exception from the hybrid step is swallowed so the rest of the
                        // batch still gets processed.
                        _filesReportManager.AddFile(filePath, FilesReportHelper.FileState.Success,
                            (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                        try
                        {
                            if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                            {
                                ApplyHybridBackup(filesName[i], filePath, false, false, true, "");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // The whole batch length is added, failed entries included, so the counter tracks
            // completed attempts rather than successes.
            nUploadedCountPerBackupRun += filesName.Length;

            // The guard avoids dividing by zero before any files have been populated.
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                // For example, 150 uploaded out of 600 populated gives 150 / 600 * 100 = 25.
                dTotalProgress = (double)nUploadedCountPerBackupRun / oFilesPopulator.nPopulatedCount * 100;

                // When the ratio comes out exactly at 100, both counters go back to zero so the
                // next run starts its progress from nothing.
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }
            CoreStaticMembers.ologger.LogToFile("End  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success, LogActionType.Verbose);
        }

        /// <summary>
        /// Same per-file steps as the deduplication handler, but for the new-folder upload. There
        /// is no thumbnail branch and no semaphore release, and nUploadedCountPerBackupRun is not
        /// increased here, so the progress below uses the count built by the other handlers.
        /// </summary>
        void onewfolderOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success,
                LogActionType.Verbose);
            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted) return;
                else
                {
                    string filePath = this.sDecodeFrom64(filesName[i].sFileName);
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    if (errorCode[i] == DalvoniaErrorCodes.Success)
                        m_backupList.RemoveEntry(new FileInfo(filePath));
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        if (errorCode[i] == DalvoniaErrorCodes.Success)
                            CoreStaticMembers.oVersioningManager.AddItem(filePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate),
                                filesName[i].lFileSize, filesName[i].nFileFlags);
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }


                    if (errorCode[i] == DalvoniaErrorCodes.Success)
                    {
                        _filesReportManager.AddFile(filePath, FilesReportHelper.FileState.Success,
                            (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    }
                }
            }
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = (double)nUploadedCountPerBackupRun / oFilesPopulator.nPopulatedCount * 100;

                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }
            CoreStaticMembers.ologger.LogToFile("End  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Success, LogActionType.Verbose);
        }

        #endregion

        #region BackupPlugins Eventhandlers

        /// <summary>
        /// Keeps the latest compressor speed in dCurrentSpeed; nothing is raised.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            dCurrentSpeed = dSpeed;
        }

        /// <summary>
        /// Turns hybrid-backup progress into a one-file progress event; dWholePercentage is not
        /// used.
        /// </summary>
        void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo
            {
                sFullFileName = sFileName
            };
            oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
            oBackupProgressInfo.enumProgressState = BackupProgressState.ApplyingHybrideBackupPlugin;
            oBackupProgressInfo.dFileProgressPercentage = dPercentage;
            oBackupProgressInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oBackupProgressInfo);

        }

        /// <summary>
        /// Same shape as HybridProgress, with the state set to CompressingBackupPlugin.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
            oBackupProgressInfo.sFullFileName = sFileName;

            oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
            oBackupProgressInfo.enumProgressState = BackupProgressState.CompressingBackupPlugin;
            oBackupProgressInfo.dFileProgressPercentage = dPercentage;
            oBackupProgressInfo.nFilesCount = 1;

            BackupManagerProgressEvent(oBackupProgressInfo);
        }

        /// <summary>
        /// Runs when the compressor finishes one file. When CES is enabled and the result is a
        /// success, this handler does the backup-list removal, versioning and progress counting
        /// itself, one file at a time. In every successful case it may start the upload thread and
        /// clears the file from the skipped list.
        /// </summary>
        void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Success)
            {
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                {
                    if (bBackupManagerAborted) return;
                    else
                    {
                        // For block-level files, the deduplication check thread is started before
                        // the list entry is removed.
                        if (bIsBlocklevel)
                            vStartOnlineManagerCheckDeDupThread();
                        m_backupList.eventWaitForBulkProcessing.WaitOne();
                        m_backupList.RemoveEntry(new FileInfo(sFileName));
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            // Versioning records the original path and the online metadata from
                            // the CES handler, not sFileName; if no CSE info is found, nothing is
                            // added.
                            CSEFile oCSFile = CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sFileName);
                            if (oCSFile != null)
                            {
                                CoreStaticMembers.oVersioningManager.AddItem(oCSFile.sOriginalFilePath,
                                    DateTime.FromFileTimeUtc(oCSFile.OnlineFile.FileModifcationDate), oCSFile.OnlineFile.FileSize, oCSFile.OnlineFile.FileFlags);
                                CoreStaticMembers.ologger.LogToFile(" CES Succeded :" + oCSFile.sOriginalFilePath + "   ErrorCode : " + enumResultErrorCode.ToString(), LogActionStatus.Success, LogActionType.Verbose);
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError(
                                "Versioning Manager is NULL ###############FATAL####################");
                        }
                        // Counts a single file, unlike the batch handler, which adds a whole batch
                        // length.
                        nUploadedCountPerBackupRun++;
                        if (oFilesPopulator.nPopulatedCount > 0)
                        {
                            dTotalProgress = (double)nUploadedCountPerBackupRun / oFilesPopulator.nPopulatedCount * 100;

                            if (dTotalProgress == 100)
                            {
                                nUploadedCountPerBackupRun = 0;
                                oFilesPopulator.nPopulatedCount = 0;
                            }
                        }
                    }
                }

                // Runs for every successful file, whether CES is enabled or not.
                if (bShouldStartOMForUpload)
                {
                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... " + "_ICompressorBackupPlugin_FileProcessingCompletedEvent",
                        LogActionStatus.Success, LogActionType.ApplicationLoggingStarted);
                    vStartOnlineManagerUploadThread();
                }

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, LogActionStatus.Success, LogActionType.Verbose);

                // Skipped-list keys are lower-cased paths, so the same file under different casing
                // maps to one entry.
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                // On failure a file still on disk is added to the skipped list with FailedCopy and
                // queued again in the backup list; a file that no longer exists is only removed
                // from the list. A file that is already in the skipped list is left as is.
                lock (DicSkippedFiles)
                {
                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        if (System.IO.File.Exists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);
                            BackupItem oBackupItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(oBackupItem, PendingReason.FailedCopy));
                            if (System.IO.File.Exists(oBackupItem.fsiFile.FullName))
                            {
                                m_backupList.AddEntry(oBackupItem.fsiFile, false, PendingReason.FailedCopy);
                            }
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes plugin errors straight on to BackupManagerErrorOcurredEvent.
        /// </summary>
        void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        #endregion

        #region HashGeneratorPlugin Eventhandlers

        /// <summary>
        /// Hash-generation speed is ignored; only the compressor speed reaches dCurrentSpeed.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {
        }

        /// <summary>
        /// Same as the compressor progress handler, with the state set to
        /// CreateMetadataFileBackupPlugin.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
            oBackupProgressInfo.sFullFileName = sFileName;

            oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
            oBackupProgressInfo.enumProgressState = BackupProgressState.CreateMetadataFileBackupPlugin;
            oBackupProgressInfo.dFileProgressPercentage = dPercentage;
            oBackupProgressInfo.nFilesCount = 1;

            BackupManagerProgressEvent(oBackupProgressInfo);
        }

        /// <summary>
        /// Runs after the hash plugin has hashed a file. The handler decides whether a .gsxml
        /// metadata file must be built, then may start the online check threads. On failure it
        /// frees a deduplication slot and moves the file to the skipped list.
        /// </summary>
        void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode,bool bisBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Success)
            {
                // All three candidate names share one stem, the ComputeHashEx value of the path
                // plus the original extension. They differ only in folder (dedup temp or backup
                // cache) and suffix (.gsxml or ._gsxml).
                string sHashFilePath = System.IO.Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath,
                           Platform.ComputeHashEx(sFileName) + System.IO.Path.GetExtension(sFileName) + ".gsxml");

                string sHashFilePathInBackUpCach = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                           Platform.ComputeHashEx(sFileName) + System.IO.Path.GetExtension(sFileName) + ".gsxml");

                string sHashFilePathInBackUpCach2 = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                           Platform.ComputeHashEx(sFileName) + System.IO.Path.GetExtension(sFileName) + "._gsxml");

                // Directories keep their metadata in the folders temp path instead of the dedup
                // temp path.
                if (Directory.Exists(sFileName))
                {
                    sHashFilePath = System.IO.Path.Combine(CoreStaticMembers.oSettings.FoldersTempFolderPath, Platform.ComputeHashEx(
                       sFileName) + System.IO.Path.GetExtension(sFileName) + ".gsxml");
                }
                bool generatehash = false;
                if (!System.IO.File.Exists(sHashFilePath) && !System.IO.File.Exists(sHashFilePathInBackUpCach) && !System.IO.File.Exists(sHashFilePathInBackUpCach2))
                {
                    generatehash = true;
                }
                else
                {
                    // The candidates are checked in order: dedup temp, then backup-cache .gsxml,
                    // then backup-cache ._gsxml. Only the first one found decides the outcome.
                    if (System.IO.File.Exists(sHashFilePath))
                    {
                        // A dedup temp file is reused as long as its stored hash matches the
                        // plugin's current Hash; a mismatch forces a rebuild.
                        if (!bCompareFilesHashes(sHashFilePath, _IHashGeneratorPlugin.Hash))//Origianl file has been changed
                        {
                            generatehash = true;
                        }
                    }
                    else if (System.IO.File.Exists(sHashFilePathInBackUpCach))
                    {
                        // A backup-cache .gsxml file is always dropped, together with the file of
                        // the same name without the suffix, and the metadata is rebuilt. A failed
                        // delete is only logged.
                        try
                        {
                            File.Delete(sHashFilePathInBackUpCach);
                            File.Delete(sHashFilePathInBackUpCach.Replace(".gsxml", ""));
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", LogActionStatus.Success);
                        }

                        generatehash = true;

                    }
                    else if (System.IO.File.Exists(sHashFilePathInBackUpCach2))
                    {
                        // A ._gsxml file with a matching hash is kept and renamed to the .gsxml
                        // suffix in the backup cache, and no rebuild happens; a mismatch deletes
                        // it and rebuilds.
                        if (!bCompareFilesHashes(sHashFilePathInBackUpCach2, _IHashGeneratorPlugin.Hash))
                        {
                            try
                            {
                                File.Delete(sHashFilePathInBackUpCach2);
                                File.Delete(sHashFilePathInBackUpCach2.Replace("._gsxml", ""));
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its _gsxml", LogActionStatus.Success);
                            }
                            generatehash = true;
                        }
                        else
                        {
                            File.Move(sHashFilePathInBackUpCach2, sHashFilePathInBackUpCach2.Replace("._gsxml", "") + ".gsxml");
                        }
                    }
                }

                if (generatehash)
                {
                    bool bColdStorageFile = false;
                    // The cold-storage check runs under _coldStorageLock, and the file counts as
                    // not cold storage when no validator is set.
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            bColdStorageFile = _ColdStorageVal.IsColdStorageFile(sFileName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                            bColdStorageFile = Settings.ValidateColdStorageitem(bColdStorageFile);
                        }
                    }
                    // The new metadata is always written to sHashFilePath, the temp location, even
                    // when the old copy was in the backup cache.
                    _IHashGeneratorPlugin.bGenerateMetaDataFile(sHashFilePath, false, "", bColdStorageFile, null, _ocrValidator);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", LogActionStatus.Success, LogActionType.Verbose);
                    // Reports a progress event so listeners still see this file when hashing was
                    // skipped.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);
                }

                // nFirstTime rises on every success, so it equals 1 only for the first hashed
                // file.
                Interlocked.Increment(ref nFirstTime);
                // The check and new-folder threads start on the first success, when
                // bRunCheckDeDupNow is set, or when nConsumedFilesCount is a positive multiple of
                // 2000 (for example 4000, but not 0 or 4001). nConsumedFilesCount is not changed
                // in this handler.
                if ((nConsumedFilesCount % 2000 == 0 && nConsumedFilesCount > 0) || nFirstTime == 1 || bRunCheckDeDupNow)
                {
                    vStartOnlineManagerCheckDeDupThread();
                    vStartOnlineManagernewfolderThread();
                    bRunCheckDeDupNow = false;
                }
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                lock (DicSkippedFiles)
                {
                    try
                    {
                        // The deduplication slot is given back because no metadata file will be
                        // produced for this file.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (System.Threading.SemaphoreFullException)
                    {
                    }

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, LogActionStatus.Success, LogActionType.Verbose);
                        if (System.IO.File.Exists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);
                            BackupItem oBackupItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(oBackupItem, PendingReason.FailedCopy));
                            m_backupList.AddEntry(oBackupItem.fsiFile, false, PendingReason.FailedCopy);
                               
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a failure whenever any entry remains in DicSkippedFiles; the count is read
        /// without taking the lock.
        /// </summary>
        public Boolean IsAnyItemFailed()
        {
            if (DicSkippedFiles.Count > 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region OnlineManager Starting

        /// <summary>
        /// Timer callback that hands the deleted paths gathered by the watcher to a purge.
        /// </summary>
        private void oDeleteTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Sets the culture of the thread running this timer callback, as each timer handler in
            // this class does.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            List<DeletedFile> tempDeletedFileList;
            lock (this.lstWatcherDeletedFiles)
            {
                if (!bShouldStartOMForPurge)
                    return; // a purge is running: the files deleted since go with the next one
                // The list is copied and cleared inside the lock, so paths the watcher adds during
                // the purge wait for the next tick.
                tempDeletedFileList = new List<DeletedFile>(this.lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();
            }
            if (tempDeletedFileList.Count > 0)
            {
                // The flag is read again outside the lock before the purge thread starts.
                if (bShouldStartOMForPurge)
                {
                    vStartOnlineManagerPurgeThread(tempDeletedFileList);
                }
            }
        }

        #region Rename

        /// <summary>
        /// Decides which watcher renames are ready to send and removes those it sends or discards
        /// from _lstWatcherRenamedFiles. Entries that fail the checks stay in the dictionary and
        /// are tried again on a later tick. The caller already holds the same lock, which the
        /// Monitor lock allows again on the same thread.
        /// </summary>
        private List<RenamedPath> GetRenamedPaths()
        {
            List<RenamedPath> retList = new List<RenamedPath>();
            List<ulong> olDel = new List<ulong>();
            lock (_lstWatcherRenamedFiles)
            {
                foreach (RenameObject renameItem in _lstWatcherRenamedFiles.Values)
                {
                    bool bExcluded = false;
                    foreach (String s in _renameAutoExclude)
                    {
                        // A rename counts as auto-excluded when its new path starts with any entry
                        // of _renameAutoExclude, ignoring case.
                        if (String.Compare(s, 0, renameItem.renamedPath.sNewFilePath, 0, s.Length, true/* ignore case */) == 0)
                        {
                            bExcluded = true;
                            break;
                        }
                    }
                    // Excluded renames are held back without being removed until 600 seconds have
                    // passed since the first rename; after that they are handled like any other
                    // rename.
                    if (bExcluded && renameItem.SecondsSinceFirstRename < 600)
                    {
                        //This means that this file should be ignored
                        continue;
                    }
                    // A new path that is a folder already in the backup list is left for later.
                    if ((!Directory.Exists(renameItem.renamedPath.sNewFilePath)) || (m_backupList.GetEntry(renameItem.renamedPath.sNewFilePath, true) == null))
                    {
                        bool bIsFolder = Directory.Exists(renameItem.renamedPath.sNewFilePath);
                        // A rename only goes online for a folder, or for a file whose old or new
                        // path is already in versioning.
                        bool bBackedup = CoreStaticMembers.oVersioningManager.IsBackedup(renameItem.renamedPath.sOldFilePath) || CoreStaticMembers.oVersioningManager.IsBackedup(renameItem.renamedPath.sNewFilePath);
                        if (bIsFolder || bBackedup)
                        {

                            //Handling of Files that are not backedup but they have attributes to be deleted online
                            // if its not folder we should check those attributes
                            if (!bIsFolder)
                            {
                                // The extension is taken from the old path after its last dot,
                                // trimmed and lower-cased; for example "report.TMP" gives "tmp".
                                int nIndex = renameItem.renamedPath.sOldFilePath.LastIndexOf('.');
                                if (nIndex != -1)
                                {
                                    string sExtension = renameItem.renamedPath.sOldFilePath.Substring(nIndex + 1);

                                    if (_rename_delete_excludedExtensions.Contains(sExtension.ToLower().Trim()))
                                    {
                                        // A rename from an excluded extension is dropped from the
                                        // dictionary without a versioning update or an online
                                        // rename.
                                        olDel.Add(Platform.ComputeHashEx(renameItem.renamedPath.sNewFilePath));
                                        continue;
                                    }
                                }

                            }
                            // Versioning is updated before the rename is returned to the caller.
                            CoreStaticMembers.oVersioningManager.HandleRenamedItems(renameItem.renamedPath.sOldFilePath, renameItem.renamedPath.sNewFilePath, bIsFolder);
                            retList.Add(renameItem.renamedPath);
                            // Dictionary keys are the ComputeHashEx value of the new path. Removal
                            // waits until after the loop because changing the dictionary during
                            // the foreach would throw.
                            olDel.Add(Platform.ComputeHashEx(renameItem.renamedPath.sNewFilePath));
                        }
                    }

                }
                foreach (ulong i in olDel)
                {
                    _lstWatcherRenamedFiles.Remove(i);
                }
            }
            return retList;


        }

        /// <summary>
        /// The timer is disabled while it works so ticks cannot overlap, and it is enabled again at
        /// the end. An exception before that point would leave it disabled.
        /// </summary>
        private void oRenameTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            oOnlineRenameTimer.Enabled = false;
            List<RenamedPath> renames;
            lock (_lstWatcherRenamedFiles)
            {
                renames = GetRenamedPaths();
                // Renames are sorted with RenamedFilesDetector.AscendTimeCompare before they are
                // sent.
                renames.Sort(new RenamedFilesDetector.AscendTimeCompare());
            }
            if (renames.Count > 0)
            {
                if (bShouldStartOMForRename)
                {
                    CoreStaticMembers.ologger.LogToFile("Sending rename request");
                    vCallOnlineRename(renames);
                }
            }
            oOnlineRenameTimer.Enabled = true;
        }

        #endregion

        #endregion

        #region timer handlers

        /// <summary>
        /// Restarts the deduplication check when metadata files are still waiting in the dedup temp
        /// folder and either the last check reported completion or the backup manager has
        /// completed.
        /// </summary>
        private void oGlobalDeDupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // On abort the handler returns before disabling the timer, so the timer keeps ticking
            // without doing anything.
            if (bBackupManagerAborted) return;

            oGlobalDeDupTimer.Enabled = false;
            int i = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length;

            if (bDedupQueCompleteRecieved || bBackupManagerCompleted)
            {
                if (i > 0)
                {
                    // Clearing both flags means the next restart waits for a new completion
                    // signal. bBackupManagerCompleted is shared with the new-folder timer, so
                    // whichever timer fires first uses it up.
                    bDedupQueCompleteRecieved = false;
                    bBackupManagerCompleted = false;
                    vStartOnlineManagerCheckDeDupThread();
                }
            }
            oGlobalDeDupTimer.Enabled = true;
        }


        /// <summary>
        /// Same pattern as the dedup timer, applied to the folders temp path and the new-folder
        /// upload.
        /// </summary>
        private void onewfolderTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            if (bBackupManagerAborted) return;

            onewfolderTimer.Enabled = false;
            int i = new DirectoryInfo(CoreStaticMembers.oSettings.FoldersTempFolderPath).GetFiles("*.gsxml").Length;

            if (bnewfolderCompleteRecieved || bBackupManagerCompleted)
            {
                if (i > 0)
                {
                    bnewfolderCompleteRecieved = false;
                    bBackupManagerCompleted = false;
                    vStartOnlineManagernewfolderThread();
                }
            }
            onewfolderTimer.Enabled = true;
        }

        #endregion

        #region Upload Archive for statistics monitoring

        /// <summary>
        /// Each tick reloads the archive config and starts an archive upload once the number of
        /// days since the last successful upload reaches the configured span.
        /// </summary>
        private void OnCheckUploadArchive(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            Settings settings = Settings.GetInstance();
            settings.LoadArchiveConfig();

            TimeSpan lastUploadSpan = System.DateTime.Now - settings.archiveConfig.lastArchiveUploadDate;
            int nArchiveSpanInDays = 7; //default is 7 days

            try
            {
                // Any error while reading or converting AppConfig:ArchiveSpanInDays falls back to
                // 7 days.
                nArchiveSpanInDays = Convert.ToInt32(settings.GetValue("AppConfig:ArchiveSpanInDays", Settings.SettingsType.SETTINGS_APP));
            }
            catch (System.Exception) { nArchiveSpanInDays = 7; } //In case of any error

            // For example, with the last upload 8.5 days ago and a span of 7, TotalDays 8.5 >= 7
            // starts the upload.
            if (lastUploadSpan.TotalDays >= nArchiveSpanInDays)
            {
                // A new thread starts only when no earlier archive thread is still alive.
                if (_uploadArchiveThread == null || (!_uploadArchiveThread.IsAlive))
                {
                    CoreStaticMembers.ologger.LogToFile("Days since last backup archive successfully uploaded: " + lastUploadSpan.TotalDays);
                    _uploadArchiveThread = new Thread(UploadArchive);
                    _uploadArchiveThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread; each run builds a fresh BackupDataArchiveManager into
        /// _backupArchiveManager and archives the backup data.
        /// </summary>
        private void UploadArchive()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            CoreStaticMembers.ologger.LogToFile("Start archiving backup settings and upload");
            _backupArchiveManager = new BackupDataArchiveManager();
            _backupArchiveManager.ArchiveBackupData();
        }
        #endregion

        #region new member

        /// <summary>
        /// Has an empty body, so a deduplication failure reported by the new-folder handler leads
        /// to no action here.
        /// </summary>
        void onewfolderOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        {
        }

        #endregion
    }
}
