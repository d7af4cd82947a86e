/*
 * Runs one online action against a plugin handler that is created on first use, and handles
 * upload, download, resume, file listing, user creation and meta-function requests. Uploads and
 * downloads walk a snapshot of their pending lists. Large or special files each get their own
 * worker thread. Small files are collected into the shared DicFilesLessThanMaxSize dictionary and
 * handed to a multi-file worker, with a semaphore sized from MaxTransfer limiting how far the main
 * thread runs ahead. When a pass is paused, when new files are counted, or when files are left
 * over, the main thread joins its workers and calls the method again; some of these paths count
 * against a 300-call cap and others do not. Non-transfer actions call the handler synchronously,
 * wrap the result in an XML response and send it over the pipe.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;

using System.Threading;
using System.IO;

using System.Net;

using Timeline.Online;
using System.Security.Cryptography;


using LanreNor;
using System.Net.NetworkInformation;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {

        /// <summary>
        /// Entry point for one action pass. The order matters: the handler is created, settings are
        /// pushed, then each section whose list or field is populated and whose action type matches
        /// runs in turn, so a Resume action can enter both the upload and the download section. Any
        /// exception lands in the catch at the end and is only logged, which also skips the
        /// iActionPending decrement at the bottom.
        /// </summary>
        private void vProcessActions(OnlineAction enumActionType)
        {
            try
            {
                // Logging is optional throughout the setup code, so each use here checks ologger
                // for null first.
                if (ologger != null)
                    ologger.LogToFile(@"Entering Process Action Method for Action :: " + enumActionType, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                if (onlineObject == null)
                {
                    // The handler is built from the plugin and class names in oSettings.
                    // bSetSettingCalled is cleared so that this new instance receives
                    // PluginSettings below before any transfer starts.
                    onlineObject = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);
                    bSetSettingCalled = false;
                    // A null instance skips every subscription; after the network check the method
                    // then returns at the null test further down.
                    if (onlineObject != null)
                        onlineObject.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                    if (oConnectionResumeTimer == null)
                    {
                        // The timer is created only once, with an interval of 60,000 ms (one
                        // minute) and an Elapsed handler attached. It is not started here.
                        oConnectionResumeTimer = new System.Timers.Timer();
                        oConnectionResumeTimer.Interval = 60000;
                        oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
                    }
                    //Check if Operation is Upload or Download
                    if (enumActionType == OnlineAction.Upload || enumActionType == OnlineAction.Download || enumActionType == OnlineAction.Delete)
                    {
                        //Check if Network is Available On Client Machine
                        if (!NetworkInterface.GetIsNetworkAvailable())
                        {
                            // Remove client mutex, so we can receive an action in same session second time
                            if (!_actionsReleased && ActionsLoaded != null)
                            {
                                // ReleaseMutex throws if the calling thread does not own the
                                // mutex. That exception is ignored and _actionsReleased is still
                                // set, so a release is attempted at most once while the flag stays
                                // true.
                                try
                                {
                                    ActionsLoaded.ReleaseMutex();
                                }
                                catch (Exception) { }

                                _actionsReleased = true;
                            }
                            // The error is reported but execution continues. This network check
                            // runs only on a call that has just created the handler, and only for
                            // Upload, Download and Delete.
                            vSendErrorMessage(DalvoniaErrorCodes.NoNetWorkConnection, "No Network Connection Availiable on Client Machine !!! ");
                            
                        }
                    }
                }
                
                // Creating the handler may have failed. None of the sections below can run without
                // it, so the pass ends here without decrementing iActionPending.
                if (onlineObject == null)
                    return;

                // Blocks until ResumeSignal is set, so a paused session stops before settings are
                // pushed or any transfer begins.
                ResumeSignal.WaitOne();
                // Settings are pushed once per handler instance; the flag is reset only when a new
                // instance is created above.
                if (!bSetSettingCalled)
                {
                    onlineObject.SetSettings(this.oSettings.PluginSettings);
                    bSetSettingCalled = true;
                }
                   
                    // Upload Action
                if (lstFilesToBeUploaded != null && lstFilesToBeUploaded.Count > 0 && (enumActionType == OnlineAction.Upload || enumActionType == OnlineAction.Resume))
                {
                    // Resume passes skip the sort and keep the list in its current order. Other
                    // passes sort in place using whatever ordering OnlineFile defines.
                    if (enumActionType != OnlineAction.Resume)
                    {
                        #region Sorting Algo.

                        if (ologger != null)
                            ologger.LogToFile("BGIN UPLOAD FILES LIST SORT ASCENDING ", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.OTHER);
                        
                        lstFilesToBeUploaded.Sort();

                        if (ologger != null)
                            ologger.LogToFile("END UPLOAD FILES LIST SORT ASCENDING ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.OTHER);

                        #endregion

                    }
                   
                    // The semaphore starts at 0 and is then raised to MaxTransfer - 1. For
                    // example, with MaxTransfer 4 the count is 3, so the main thread can start
                    // four workers before its WaitOne blocks. With MaxTransfer 1 the count stays 0
                    // and the main thread blocks right after the first start.
                    if (oUploadSemaphore == null)
                    {
                        oUploadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                        if (oSettings.MaxTransfer > 1)
                            oUploadSemaphore.Release(oSettings.MaxTransfer - 1);
                        // Upload event handlers are attached only in the same block that creates
                        // the semaphore, so later passes on the same handler do not add them
                        // again.
                        if (onlineObject != null)
                        {
                            onlineObject.UploadProgress += new OnlineHandlerBase.FileProgressDelegate(onlineObject_UploadProgress);
                            onlineObject.UploadComplete += new OnlineHandlerBase.ProgressCompleteDelegate(onlineObject_UploadComplete);
                            onlineObject.UploadMultiFilesComplete += new OnlineHandlerBase.MultiFilesCompleteDelegate(onlineObject_UploadMultiFilesComplete);
                            onlineObject.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                            onlineObject.Throttle += new OnlineHandlerBase.ThrottleDelegate(onlineObject_Throttle);
                            onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                            onlineObject.DeletedfilesFromWebEvent += new OnlineHandlerBase.DeletedFilesFromWebDelegate(onlineObject_DeletedfilesFromWebEvent);
                            onlineObject.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                            onlineObject.RemoveItemEvent += OnlineObject_RemoveItemEvent1;

                            
                        }
                    }
                    
                    // Remove client mutex, so we can receive an action in same session second time
                    if (!_actionsReleased && ActionsLoaded != null)
                    {
                        try
                        {
                            ActionsLoaded.ReleaseMutex();
                        }
                        catch (Exception) { }

                        _actionsReleased = true;
                    }

                    // Snapshot of the shared upload counter. If nOriginalUploadedCount later grows
                    // above this value, the pass treats that as new files added to the list and
                    // restarts.
                    int ncurrentCount = nOriginalUploadedCount;
                    long nFilesSizeAggregate = 0;
                    long nThumbnailCount = 0;
                    // nIndex advances only at the end of the Pending branch, while nLastIndex is
                    // fixed from the whole list's count at this point. The grouping test compares
                    // the two.
                    int nIndex = 0;
                    int nLastIndex = lstFilesToBeUploaded.Count - 1;

                    // A new group dictionary, keyed by FileSource, is created for each pass.
                    // Adding a second file with the same FileSource to one group makes Add throw,
                    // which ends the pass in the outer catch.
                    DicFilesLessThanMaxSize = new Dictionary<string, OnlineFile>(oSettings.MaxUploadedFilesPerGroup);
                    List<Thread> lstUploadThreads = new List<Thread>();

                    // The loop walks an array copy, so the Remove calls on lstFilesToBeUploaded
                    // inside the loop do not disturb the enumeration.
                    OnlineFile[] onlineFiles = lstFilesToBeUploaded.ToArray();

                    foreach (OnlineFile onlineFile in onlineFiles)
                    {
                        // Cleared while files are being walked and set back to true only after
                        // every worker of this pass has been joined.
                        bWorkingListCompleted = false;
                        ResumeSignal.WaitOne();
                        // Pause handling, repeated after each blocking wait below: join every
                        // worker started in this pass, clear the flag, then re-enter as Resume.
                        // After 300 counted re-entries the counter is reset to 0 and the pass
                        // simply returns.
                        if (bOperationPaused)
                        {
                            foreach (Thread thRunning in lstUploadThreads)
                                thRunning.Join();
                            lstUploadThreads.Clear();
                            bOperationPaused = false;
                            nMaxRecursiveCall++;
                            if (nMaxRecursiveCall <= 300)
                            {
                                vProcessActions(OnlineAction.Resume);
                                return;
                            }
                            nMaxRecursiveCall = 0;
                            return;
                        }

                        if (onlineFile.FileStatus == OnlineFileStatus.Pending)
                        {
                            // Files at or above MaxUploadFileSize, SQL backups and files with
                            // DisableMerge set are uploaded on their own. Thumbnails never take
                            // this path, whatever their size.
                            if ((onlineFile.FileSize >= oSettings.MaxUploadFileSize || onlineFile.IsSQLDBBackup || onlineFile.DisableMerge) && !onlineFile.IsThumbnailFile)
                            {
                                // Both the work file (FileName) and the original (FileSource) must
                                // exist for the worker to be started.
                                if (File.Exists(onlineFile.FileName))
                                {
                                    if (File.Exists(onlineFile.FileSource))
                                    {
                                        // The thread is named after the file and tracked in two
                                        // places. lstUploadThreads is used for this pass's joins;
                                        // oCurrentlyRunnigActionThreads is shared with the rest of
                                        // the class and changed only under its lock.
                                        Thread th = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                        th.Name = onlineFile.FileName;
                                        th.Start(onlineFile);
                                        lstUploadThreads.Add(th);
                                        lock (oCurrentlyRunnigActionThreads)
                                        {
                                            oCurrentlyRunnigActionThreads.Add(th);
                                        }
                                        bSemaphoreWaiting = true;
                                        // Throttles the main thread. It continues only once the
                                        // semaphore count allows, as traced where the semaphore is
                                        // created.
                                        oUploadSemaphore.WaitOne();
                                        if (bOperationPaused)
                                        {
                                            bOperationPaused = false;
                                            foreach (Thread thRunning in lstUploadThreads)
                                                thRunning.Join();
                                            lstUploadThreads.Clear();
                                            nMaxRecursiveCall++;
                                            if (nMaxRecursiveCall <= 300)
                                            {
                                                vProcessActions(OnlineAction.Resume);
                                                return;
                                            }
                                            nMaxRecursiveCall = 0;
                                            return;
                                        }
                                        // New files were counted while this worker was being
                                        // dispatched. The pass decrements iActionPending, waits
                                        // for its workers and restarts with the same action type.
                                        // This re-entry does not use the 300-call counter.
                                        if (ncurrentCount < nOriginalUploadedCount)
                                        {
                                            if (ologger != null)
                                                ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                            bUploadAppended = false;
                                            Interlocked.Decrement(ref iActionPending);
                                            foreach (Thread thRunning in lstUploadThreads)
                                                thRunning.Join();
                                            lstUploadThreads.Clear();
                                            vProcessActions(enumActionType);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // The work file exists but its source is gone, so FileName
                                        // itself is deleted. If the delete fails, the failure is
                                        // only logged and the entry stays in both lists.
                                        try
                                        {
                                            File.Delete(onlineFile.FileName);
                                            if (ologger != null)
                                                ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ologger != null)
                                                ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                        }
                                    }
                                }
                                else
                                {
                                    // The work file is missing, so the entry is dropped from both
                                    // shared lists under their locks and its ".gsxml" companion is
                                    // deleted. File.Delete does not throw when that file is
                                    // already absent.
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles.Remove(onlineFile.FileSource);
                                    }
                                    lock (lstFilesToBeUploaded)
                                    {
                                        lstFilesToBeUploaded.Remove(onlineFile);
                                    }

                                    try
                                    {
                                        File.Delete(onlineFile.FileName + ".gsxml");
                                        if (ologger != null)
                                            ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ologger != null)
                                            ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                    }
                                }
                            }
                            else
                            {
                                // Starts a fresh group if the dictionary already holds the
                                // per-group maximum, resetting the size and thumbnail tallies with
                                // it.
                                if (DicFilesLessThanMaxSize.Count == oSettings.MaxUploadedFilesPerGroup)
                                {
                                    DicFilesLessThanMaxSize.Clear();
                                    nFilesSizeAggregate = 0;
                                    nThumbnailCount = 0;
                                }

                                if (File.Exists(onlineFile.FileName))
                                {
                                    // Only entries whose work file exists join the group. Their
                                    // sizes add up toward MaxUploadFileSize, and thumbnails are
                                    // counted separately.
                                    DicFilesLessThanMaxSize.Add(onlineFile.FileSource, onlineFile);
                                    nFilesSizeAggregate += onlineFile.FileSize;
                                    if (onlineFile.IsThumbnailFile)
                                        nThumbnailCount++;
                                }
                                else
                                {
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles.Remove(onlineFile.FileSource);
                                    }
                                    lock (lstFilesToBeUploaded)
                                    {
                                        lstFilesToBeUploaded.Remove(onlineFile);
                                    }

                                    try
                                    {
                                        File.Delete(onlineFile.FileName + ".gsxml");
                                        if (ologger != null)
                                            ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ologger != null)
                                            ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                    }
                                }

                                if (DicFilesLessThanMaxSize.Count > 0)
                                {
                                    // A group is sent when any of these holds: its total size
                                    // reaches MaxUploadFileSize while an even number of thumbnails
                                    // is in it; it is full; this is the last Pending index; or the
                                    // next entry in the live list is large and this file is not a
                                    // thumbnail. Example with limit 100 and no thumbnails: sizes
                                    // 40, 30 and 50 total 40, 70 and then 120, so all three are
                                    // sent together. With one thumbnail in the group the size rule
                                    // waits for a second thumbnail or another rule.
                                    if ((nFilesSizeAggregate >= oSettings.MaxUploadFileSize && nThumbnailCount % 2 == 0)
                                        || DicFilesLessThanMaxSize.Count == oSettings.MaxUploadedFilesPerGroup
                                        || (nIndex == nLastIndex)
                                        || ((lstFilesToBeUploaded.IndexOf(onlineFile) < lstFilesToBeUploaded.Count - 1) &&
                                        (lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(onlineFile) + 1].FileSize >= oSettings.MaxUploadFileSize) &&
                                        !onlineFile.IsThumbnailFile)
                                        )
                                    {
                                        // A group of one non-thumbnail file is uploaded as a
                                        // single file. A lone thumbnail goes through the
                                        // multi-file path instead.
                                        if (DicFilesLessThanMaxSize.Count == 1 && !onlineFile.IsThumbnailFile)
                                        {
                                            if (File.Exists(onlineFile.FileName))
                                            {
                                                // Same dispatch as the large-file case, except that
                                                // this thread is not given a name.
                                                Thread th = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                                th.Start(onlineFile);
                                                lstUploadThreads.Add(th);
                                                lock (oCurrentlyRunnigActionThreads)
                                                {
                                                    oCurrentlyRunnigActionThreads.Add(th);
                                                }
                                                bSemaphoreWaiting = true;
                                                oUploadSemaphore.WaitOne();
                                                if (bOperationPaused)
                                                {
                                                    bOperationPaused = false;
                                                    foreach (Thread thRunning in lstUploadThreads)
                                                        thRunning.Join();
                                                    lstUploadThreads.Clear();
                                                    nMaxRecursiveCall++;
                                                    if (nMaxRecursiveCall <= 300)
                                                    {
                                                        vProcessActions(OnlineAction.Resume);
                                                        return;
                                                    }
                                                    nMaxRecursiveCall = 0;
                                                    return;
                                                }
                                                if (ncurrentCount < nOriginalUploadedCount)
                                                {
                                                    if (ologger != null)
                                                        ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                                    bUploadAppended = false;
                                                    Interlocked.Decrement(ref iActionPending);
                                                    foreach (Thread thRunning in lstUploadThreads)
                                                        thRunning.Join();
                                                    lstUploadThreads.Clear();
                                                    vProcessActions(enumActionType);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                // The work file vanished between grouping and
                                                // dispatch. The entry is removed from both lists; no
                                                // ".gsxml" delete is attempted on this path.
                                                lock (lstActionFiles)
                                                {
                                                    lstActionFiles.Remove(onlineFile.FileSource);
                                                }
                                                lock (lstFilesToBeUploaded)
                                                {
                                                    lstFilesToBeUploaded.Remove(onlineFile);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Counts how many group members still need uploading
                                            // once entries with a missing callback file are set
                                            // aside.
                                            int nDicCount = DicFilesLessThanMaxSize.Count;

                                            foreach (var varKeyValPair in DicFilesLessThanMaxSize)
                                            {
                                                // An entry with a CallBackPath set, no file at that
                                                // path, and not a thumbnail gets ComputeHashEx
                                                // called on that path and RemoveItemEvent raised. It
                                                // is then counted out but stays in the dictionary
                                                // handed to the worker.
                                                if (!String.IsNullOrEmpty(varKeyValPair.Value.CallBackPath) &&
                                                    !File.Exists(varKeyValPair.Value.CallBackPath) &&
                                                    !varKeyValPair.Value.IsThumbnailFile)
                                                {
                                                    Dalvonia.Platform.ComputeHashEx(varKeyValPair.Value.CallBackPath);
                                                    RemoveItemEvent(varKeyValPair.Value.CallBackPath, varKeyValPair.Value.FileSource);
                                                    nDicCount--;
                                                }
                                            }

                                            // If every member was counted out, no worker starts.
                                            // For example, three entries that all have missing
                                            // callback paths give a count of 0, so the code goes
                                            // straight to the pause check and the Clear below.
                                            if (nDicCount > 0)
                                            {
                                                Thread th = new Thread(new ParameterizedThreadStart(vUploadMultipleFiles));
                                                // The worker receives the shared dictionary instance
                                                // itself. Because of the two waits that follow, the
                                                // main thread does not reach the Clear below until
                                                // UploadSignal has been set and the semaphore has
                                                // been taken.
                                                th.Start(DicFilesLessThanMaxSize);
                                                lstUploadThreads.Add(th);
                                                lock (oCurrentlyRunnigActionThreads)
                                                {
                                                    oCurrentlyRunnigActionThreads.Add(th);
                                                }
                                                UploadSignal.WaitOne();
                                                bSemaphoreWaiting = true;
                                                oUploadSemaphore.WaitOne();
                                            }

                                            if (bOperationPaused)
                                            {
                                                bOperationPaused = false;
                                                foreach (Thread thRunning in lstUploadThreads)
                                                    thRunning.Join();
                                                lstUploadThreads.Clear();
                                                nMaxRecursiveCall++;
                                                if (nMaxRecursiveCall <= 300)
                                                {
                                                    vProcessActions(OnlineAction.Resume);
                                                    return;
                                                }
                                                nMaxRecursiveCall = 0;
                                                return;
                                            }
                                            if (ncurrentCount < nOriginalUploadedCount)
                                            {
                                                if (ologger != null)
                                                    ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                                bUploadAppended = false;
                                                Interlocked.Decrement(ref iActionPending);
                                                foreach (Thread thRunning in lstUploadThreads)
                                                    thRunning.Join();
                                                lstUploadThreads.Clear();
                                                vProcessActions(enumActionType);
                                                return;
                                            }
                                        }

                                        // Resets the group after dispatch so the next small file
                                        // starts a new one.
                                        DicFilesLessThanMaxSize.Clear();
                                        nFilesSizeAggregate = 0;
                                        nThumbnailCount = 0;
                                    }
                                }
                            }
                            // Only Pending entries advance nIndex, which the last-index test above
                            // relies on.
                            nIndex++;
                        }
                        else
                        {
                            if (ologger != null)
                                ologger.LogToFile("onlineFile.FileStatus ELSE :::::   ::: " + onlineFile.FileStatus.ToString(), JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                            // Files that are not Pending are uploaded again only in a resumed
                            // session that has not had files appended. Entries whose SubFilesNames
                            // trims to "Compressed" are skipped and stay in the lists.
                            if (bUploadResumed)
                            {
                                if (!bUploadAppended)
                                {
                                    if (ologger != null)
                                        ologger.LogToFile(" Entering Pending Case  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                                    if (onlineFile.SubFilesNames.Trim() != "Compressed")
                                    {
                                        if (File.Exists(onlineFile.FileName))
                                        {
                                            Thread th = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                            th.Name = onlineFile.FileName;
                                            th.Start(onlineFile);
                                            lstUploadThreads.Add(th);
                                            lock (oCurrentlyRunnigActionThreads)
                                            {
                                                oCurrentlyRunnigActionThreads.Add(th);
                                            }

                                            // A non-blank SubFilesNames also makes the main thread
                                            // wait on UploadSignal before taking the semaphore.
                                            if (!string.IsNullOrEmpty(onlineFile.SubFilesNames.Trim()))
                                            {
                                                UploadSignal.WaitOne();
                                            }
                                            bSemaphoreWaiting = true;
                                            oUploadSemaphore.WaitOne();
                                            if (bOperationPaused)
                                            {
                                                bOperationPaused = false;
                                                foreach (Thread thRunning in lstUploadThreads)
                                                    thRunning.Join();
                                                lstUploadThreads.Clear();
                                                nMaxRecursiveCall++;
                                                if (nMaxRecursiveCall <= 300)
                                                {
                                                    vProcessActions(OnlineAction.Resume);
                                                    return;
                                                }
                                                nMaxRecursiveCall = 0;
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            // The work file is gone, so the entry is dropped from
                                            // both lists and will not count as a leftover later.
                                            lock (lstActionFiles)
                                            {
                                                lstActionFiles.Remove(onlineFile.FileSource);
                                            }
                                            lock (lstFilesToBeUploaded)
                                            {
                                                lstFilesToBeUploaded.Remove(onlineFile);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Outside a resumed session, files that are not Pending are
                                // removed from both lists, so the leftover check after the loop
                                // does not retry them.
                                lock (lstActionFiles)
                                {
                                    lstActionFiles.Remove(onlineFile.FileSource);
                                }
                                lock (lstFilesToBeUploaded)
                                {
                                    lstFilesToBeUploaded.Remove(onlineFile);
                                }
                                if (ologger != null)
                                    ologger.LogToFile("Removing the file ::: " + onlineFile.FileName + "From the Lists becouse it will not be uploaded ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                            }
                        }
                    }

                    // wait for uploaded
                    ResumeSignal.WaitOne();

                    // Reached once every entry has been walked. ResumeSignal above blocks here if
                    // a pause was requested after the last dispatch.
                    if (ologger != null)
                        ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeUploaded.Count, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                    // Waits for every worker of this pass before the completion flag and the
                    // leftover checks.
                    foreach (Thread thRunning in lstUploadThreads)
                        thRunning.Join();
                    lstUploadThreads.Clear();

                    if (ologger != null)
                        ologger.LogToFile("Waiting in the main Thread Removed  :: List files Count :: " + lstFilesToBeUploaded.Count, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                    bWorkingListCompleted = true;

                    // Same new-file restart as inside the loop, but made after all workers have
                    // finished, so there is nothing left to join.
                    if (ncurrentCount < nOriginalUploadedCount)
                    {
                        if (ologger != null)
                            ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                        bUploadAppended = false;
                        Interlocked.Decrement(ref iActionPending);
                        vProcessActions(enumActionType);
                        return;
                    }

                    // Entries still in the list after all workers finished trigger another pass
                    // with the same action type. This retry counts toward the 300-call cap; once
                    // the cap is passed, the counter resets and the pass ends without serializing.
                    if (lstFilesToBeUploaded.Count > 0)
                    {
                        bUploadAppended = false;
                        nMaxRecursiveCall++;
                        if (nMaxRecursiveCall <= 300)
                        {
                            vProcessActions(enumActionType);
                            return;
                        }
                        else
                        {
                            nMaxRecursiveCall = 0;
                            return;
                        }
                    }

                    if (ologger != null)
                        ologger.LogToFile("Exiting the CONDITION AND PREPAR TO SERIALIZE  List Action Files Count :::" + lstActionFiles.Count, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                    // Reached only when nothing new was counted and the upload list is empty.
                    nSerializeActionFileList();
                }

                // Download Action
                if (lstFilesToBeDownloiadedFromLink != null && lstFilesToBeDownloiadedFromLink.Count > 0 && (enumActionType == OnlineAction.Download || enumActionType == OnlineAction.Resume))
                {
                    // A fresh Download pass sorts unless a download resume is in progress. Resume
                    // passes keep the current order and leave the connection limit as it is.
                    if (enumActionType != OnlineAction.Resume)
                    {
                        // sorting
                        if (!bDownloadResumed)
                            lstFilesToBeDownloiadedFromLink.Sort();
                        // ServicePointManager.DefaultConnectionLimit applies to the whole process,
                        // allowing up to 100 concurrent connections per host for HTTP traffic that
                        // goes through ServicePoint.
                        ServicePointManager.DefaultConnectionLimit = 100;
                    }

                    // A new download group dictionary keyed by FileSource; as with uploads, a
                    // duplicate FileSource in one group makes Add throw.
                    DicFilesLessThanMaxSize = new Dictionary<string, OnlineFile>(oSettings.MaxDownloadedFilesPerGroup);
                    
                    long nFilesSize = 0;
                    // Same counting semaphore setup as for uploads. Download handlers are attached
                    // only here, when the semaphore is first created.
                    if (oDownLoadSemaphore == null)
                    {
                        oDownLoadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                        if (oSettings.MaxTransfer > 1)
                            oDownLoadSemaphore.Release(oSettings.MaxTransfer - 1);
                        if (onlineObject != null)
                        {
                            onlineObject.DownloadProgress += new OnlineHandlerBase.FileProgressDelegate(onlineObject_DownloadProgress);
                            onlineObject.ProgressDownloadSingleComplete += new OnlineHandlerBase.ProgressDownloadSingleCompleteDelegate(onlineObject_DownloadComplete);
                            onlineObject.DownloadAborted += new OnlineHandlerBase.DownloadAbortedDelegate(onlineObject_DownloadAborted);
                            onlineObject.DownloadMultiFilesComplete += new OnlineHandlerBase.MultiFilesCompleteDelegate(onlineObject_DownloadMultiFilesComplete);
                            onlineObject.Throttle += new OnlineHandlerBase.ThrottleDelegate(onlineObject_Throttle);
                            onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        }
                    }

                    // Remove client mutex, so we can receive an action in same session second time
                    if (!_actionsReleased && ActionsLoaded != null)
                    {
                        try
                        {
                            ActionsLoaded.ReleaseMutex();
                        }
                        catch (Exception) { }

                        _actionsReleased = true;
                    }

                    // Unlike the upload loop, the for-loop index here advances for every entry, so
                    // the last-index test always matches the final array element.
                    int nLastIndex = lstFilesToBeDownloiadedFromLink.Count - 1;

                    int ncurrentCount = nOriginalDownloadCount;

                    List<Thread> lstDownloadThreads = new List<Thread>();

                    // The loop walks an array copy, while the look-ahead test below indexes the
                    // live list.
                    OnlineFile[] onlineFiles = lstFilesToBeDownloiadedFromLink.ToArray();

                    for (int nIndex = 0; nIndex < onlineFiles.Length; nIndex++)
                    {
                        OnlineFile onlineFile = onlineFiles[nIndex];
                        ResumeSignal.WaitOne();
                        if (bOperationPaused)
                        {
                            foreach (Thread thRunning in lstDownloadThreads)
                                thRunning.Join();
                            lstDownloadThreads.Clear();
                            bOperationPaused = false;
                            nMaxRecursiveCall++;
                            if (nMaxRecursiveCall <= 300)
                            {
                                vProcessActions(OnlineAction.Resume);
                                return;
                            }
                            nMaxRecursiveCall = 0;
                            return;
                        }

                        // An entry with FileSize exactly -99 is sent to single-file download
                        // before any size comparison, with merging disabled.
                        if (onlineFile.FileSize == -99)
                        {
                            onlineFile.DisableMerge = false;
                            Thread th = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                            th.Name = onlineFile.FileDestination;
                            lstDownloadThreads.Add(th);
                            th.Start(onlineFile);
                            lock (oCurrentlyRunnigActionThreads)
                            {
                                oCurrentlyRunnigActionThreads.Add(th);
                            }
                            bSemaphoreWaiting = true;
                            oDownLoadSemaphore.WaitOne();

                            if (bOperationPaused)
                            {
                                foreach (Thread thRunning in lstDownloadThreads)
                                    thRunning.Join();
                                lstDownloadThreads.Clear();
                                bOperationPaused = false;
                                nMaxRecursiveCall++;
                                if (nMaxRecursiveCall <= 300)
                                {
                                    vProcessActions(OnlineAction.Resume);
                                    return;
                                }
                                nMaxRecursiveCall = 0;
                                return;
                            }
                        }
                        else if (onlineFile.FileSize >= oSettings.MaxDownloadFileSize || onlineFile.IsSQLDBBackup)
                        {
                            ologger.LogToFile("Adding File to the Download Dictionary(Large Files) ::: " + onlineFile.FileSource + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                            onlineFile.DisableMerge = false;

                            Thread th = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                            th.Name = onlineFile.FileDestination;

                            // For restores, everything from the last '&' onward is cut from
                            // FileSource before the worker starts. For example, "a.bak&x" becomes
                            // "a.bak", and a source without '&' is left unchanged. This changes
                            // the shared OnlineFile object itself.
                            if (onlineFile.IsRestore)
                            {
                                int nFile_destIndex = onlineFile.FileSource.LastIndexOf('&');
                                if (nFile_destIndex != -1)
                                {
                                    onlineFile.FileSource = onlineFile.FileSource.Substring(0, nFile_destIndex);
                                }
                            }

                            lstDownloadThreads.Add(th);
                            th.Start(onlineFile);
                            lock (oCurrentlyRunnigActionThreads)
                            {
                                oCurrentlyRunnigActionThreads.Add(th);
                            }
                            
                            bSemaphoreWaiting = true;
                            oDownLoadSemaphore.WaitOne();
                            if (bOperationPaused)
                            {
                                foreach (Thread thRunning in lstDownloadThreads)
                                    thRunning.Join();
                                lstDownloadThreads.Clear();
                                bOperationPaused = false;
                                nMaxRecursiveCall++;
                                if (nMaxRecursiveCall <= 300)
                                {
                                    vProcessActions(OnlineAction.Resume);
                                    return;
                                }
                                nMaxRecursiveCall = 0;
                                return;
                            }
                        }
                        else
                        {
                            // Starts a fresh group if the dictionary is already at
                            // MaxDownloadedFilesPerGroup.
                            if (DicFilesLessThanMaxSize.Count == oSettings.MaxDownloadedFilesPerGroup)
                            {
                                DicFilesLessThanMaxSize.Clear();
                                nFilesSize = 0;
                                  
                            }

                            ologger.LogToFile("Adding File to the Download Dictionary(Small Files) ::: " + onlineFile.FileSource + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                            // Grouped files are marked with DisableMerge set to true; this is
                            // reset to false if the group turns out to hold only this one file.
                            onlineFile.DisableMerge = true;
                            DicFilesLessThanMaxSize.Add(onlineFile.FileSource, onlineFile);
                            nFilesSize += onlineFile.FileSize;

                            // The same send rules as uploads, but without any thumbnail condition.
                            // Example with limit 100 and a group cap of 3: sizes 20 and 30
                            // followed by a list entry of 150 send the first two together, because
                            // the next entry is large.
                            if (nFilesSize >= oSettings.MaxDownloadFileSize || DicFilesLessThanMaxSize.Count == oSettings.MaxDownloadedFilesPerGroup || nLastIndex == nIndex ||
                                ((lstFilesToBeDownloiadedFromLink.IndexOf(onlineFile) < lstFilesToBeDownloiadedFromLink.Count - 1) &&
                                (lstFilesToBeDownloiadedFromLink[lstFilesToBeDownloiadedFromLink.IndexOf(onlineFile) + 1].FileSize >= oSettings.MaxDownloadFileSize))
                                )
                            {
                                // A one-file group is downloaded as a single file, with the same
                                // restore trimming of FileSource as large files.
                                if (DicFilesLessThanMaxSize.Count == 1)
                                {
                                    ologger.LogToFile("Adding File to the Download Dictionary(Small Files(Single)) ::: " + onlineFile.FileSource + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                                    onlineFile.DisableMerge = false;

                                    Thread th = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                                    th.Name = onlineFile.FileDestination;

                                    if (onlineFile.IsRestore)
                                    {
                                        int nFile_destIndex = onlineFile.FileSource.LastIndexOf('&');
                                        if (nFile_destIndex != -1)
                                        {
                                            onlineFile.FileSource = onlineFile.FileSource.Substring(0, nFile_destIndex);
                                        }
                                    }

                                    lstDownloadThreads.Add(th);
                                    th.Start(onlineFile);
                                    lock (oCurrentlyRunnigActionThreads)
                                    {
                                        oCurrentlyRunnigActionThreads.Add(th);
                                    }
                                    bSemaphoreWaiting = true;
                                    oDownLoadSemaphore.WaitOne();

                                    if (bOperationPaused)
                                    {
                                        foreach (Thread thRunning in lstDownloadThreads)
                                            thRunning.Join();
                                        lstDownloadThreads.Clear();
                                        bOperationPaused = false;
                                        nMaxRecursiveCall++;
                                        if (nMaxRecursiveCall <= 300)
                                        {
                                            vProcessActions(OnlineAction.Resume);
                                            return;
                                        }
                                        nMaxRecursiveCall = 0;
                                        return;
                                    }

                                }
                                else
                                {
                                    // The multi-file download blocks on DownloadSignal rather than
                                    // on the download semaphore. bSemaphoreWaiting is still set
                                    // before the wait.
                                    Thread th = new Thread(new ParameterizedThreadStart(vDownLoadMultipleFiles));
                                    lstDownloadThreads.Add(th);
                                    th.Start(DicFilesLessThanMaxSize);
                                    lock (oCurrentlyRunnigActionThreads)
                                    {
                                        oCurrentlyRunnigActionThreads.Add(th);
                                    }
                                    bSemaphoreWaiting = true;
                                    DownloadSignal.WaitOne();

                                    if (bOperationPaused)
                                    {
                                        foreach (Thread thRunning in lstDownloadThreads)
                                            thRunning.Join();
                                        lstDownloadThreads.Clear();
                                        bOperationPaused = false;
                                        nMaxRecursiveCall++;
                                        if (nMaxRecursiveCall <= 300)
                                        {
                                            vProcessActions(OnlineAction.Resume);
                                            return;
                                        }
                                        nMaxRecursiveCall = 0;
                                        return;
                                    }

                                }
                                // Clears the shared group once the main thread has passed its
                                // wait, ready for the next batch.
                                DicFilesLessThanMaxSize.Clear();
                                nFilesSize = 0;
                                
                                
                            }
                        }
                    }

                    ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeDownloiadedFromLink.Count, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                    // Waits for every download worker of this pass.
                    foreach (Thread thRunning in lstDownloadThreads)
                        thRunning.Join();
                    lstDownloadThreads.Clear();

                    ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeDownloiadedFromLink.Count, JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);

                    // New files are checked twice, once before and once after the wait on
                    // DownloadOperationCompletedSignal. Growth seen at either point decrements
                    // iActionPending and restarts the pass.
                    if (ncurrentCount < nOriginalDownloadCount)
                    {
                        ologger.LogToFile("New files Detected to Download List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                        bDownloadAppended = false;
                        Interlocked.Decrement(ref iActionPending);
                        vProcessActions(enumActionType);
                        return;
                    }

                    // Blocks until the download completion signal is set, after the worker threads
                    // themselves have ended.
                    DownloadOperationCompletedSignal.WaitOne();

                    if (ncurrentCount < nOriginalDownloadCount)
                    {
                        ologger.LogToFile("New files Detected to Download List  ::: ", JalteTra.LogActionStatus.OTHER, JalteTra.LogActionType.OTHER);
                        bDownloadAppended = false;
                        Interlocked.Decrement(ref iActionPending);
                        vProcessActions(enumActionType);
                        return;
                    }

                    // Remaining entries cause another pass. Unlike the upload leftover path, this
                    // re-entry does not touch nMaxRecursiveCall.
                    if (lstFilesToBeDownloiadedFromLink.Count > 0)
                    {
                        bDownloadAppended = false;
                        vProcessActions(enumActionType);
                        return;
                    }
                }

                // Element 1 must be exactly "true" (case-sensitive) to pass true; "True" or any
                // other value passes false. An array of length one throws on that index, and the
                // exception reaches the outer catch.
                if (sArrDirectoryListSettings != null && sArrDirectoryListSettings.Length > 0)
                {
                    if (enumActionType == OnlineAction.ListFiles)
                    {
                        // Removing the handler before adding it keeps exactly one subscription,
                        // however many ListFiles actions run on the same handler.
                        onlineObject.ListFilesComplete -= new OnlineHandlerBase.ListFilesCompleteDelegate(onlineObject_PassListofFiles);
                        onlineObject.ListFilesComplete +=new OnlineHandlerBase.ListFilesCompleteDelegate(onlineObject_PassListofFiles);
                        onlineObject.GetMachineInfoEvent -= new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObject.ListFiles(sArrDirectoryListSettings[0], (sArrDirectoryListSettings[1] == "true") ? true : false);
                        
                    }
                }

                #region Create User/Client XMl

                if (sCreateUserClientXML != null)
                {
                    if (enumActionType == OnlineAction.CreateUser)
                    {
                        // The same remove-then-add pattern keeps a single GetMachineInfoEvent
                        // subscription before the synchronous CreateUser call.
                        onlineObject.GetMachineInfoEvent -= new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        ologger.LogToFile("BEGIN Recieving Create User Result from XSPHandler", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);
                        string sMessage = string.Empty;
                        DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.NoError;
                        // The error code and message come back through out parameters and go
                        // straight into the response document.
                        onlineObject.CreateUser(sCreateUserClientXML, out enumErrorCode, out sMessage);

                        //Create the Response Object
                        XmlDocument doc = xmlDocBuildResponse("CreateUserResult", sGUID, nID);
                        // AppendChild below relies on xmlDocBuildResponse producing an
                        // OnlineApi/Response node; if that node is not found, the cast yields null
                        // and the call throws into the outer catch.
                        XmlElement docRoot = (XmlElement)doc.SelectSingleNode("OnlineApi/Response");
                        //Error  object
                        XmlElement eError = doc.CreateElement("ErrorCode");
                        // The enum is written as its integer value, and InnerText escapes it as
                        // plain text.
                        eError.InnerText = Convert.ToInt32(enumErrorCode).ToString();
                        docRoot.AppendChild(eError);
                        //Message  object
                        XmlElement eMessage = doc.CreateElement("Message");
                        // InnerText escapes any markup characters in the message, so the text is
                        // sent literally.
                        eMessage.InnerText = sMessage;
                        docRoot.AppendChild(eMessage);

                        ologger.LogToFile("BEGIN Sending Create User to Service using PipeClient MessaGE ::: " + doc.OuterXml, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);
                        // The finished response is sent over the pipe as one serialized string.
                        vSendPipeMessage(doc.OuterXml, true);
                        ologger.LogToFile("END Sending Create User to Service using PipeClient ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);


                        ologger.LogToFile("END Recieving Create User Result from XSPHandler", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);
                    }
                }
                #endregion

                #region Activation
                if (sMetaFunctiontXML != null)
                {
                    if (enumActionType == OnlineAction.MetaFunction)
                    {
                        onlineObject.GetMachineInfoEvent -= new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                        ologger.LogToFile("BEGIN Recieving Meta Function Result from XSPHandler", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);

                        string sMessage = string.Empty;
                        DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.NoError;
                        string sMeta = string.Empty;
                        // The meta call fills three out values: an error code, a message and a
                        // metadata payload.
                        onlineObject.GeneralSOAPFunction(sMetaFunctiontXML, out enumErrorCode, out sMessage, out sMeta);

                        //Create the Response Object
                        XmlDocument doc = xmlDocBuildResponse("MetaResult", sGUID, nID);
                        // Same response framing as CreateUser, but with the result name
                        // MetaResult.
                        XmlElement docRoot = (XmlElement)doc.SelectSingleNode("OnlineApi/Response");
                        //Error  object
                        XmlElement eError = doc.CreateElement("ErrorCode");
                        // Unlike CreateUser, these elements are filled through InnerXml, so
                        // sMessage and sMeta are parsed as markup. Text that is not well-formed
                        // throws XmlException, which ends in the outer catch before anything is
                        // sent.
                        eError.InnerXml = Convert.ToInt32(enumErrorCode).ToString();
                        docRoot.AppendChild(eError);
                        //Message  object
                        XmlElement eMessage = doc.CreateElement("Message");
                        eMessage.InnerXml = sMessage;
                        docRoot.AppendChild(eMessage);
                        //MetaData  object
                        XmlElement eMetaData = doc.CreateElement("Action");
                        // The metadata payload is embedded as child XML under an element named
                        // Action.
                        eMetaData.InnerXml = sMeta;
                        docRoot.AppendChild(eMetaData);

                        vSendPipeMessage(doc.OuterXml, true);
                        ologger.LogToFile("END Sending Activation to Service using PipeClient ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);


                        ologger.LogToFile("END Recieving Activation Result from XSPHandler", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);
                    }
                }
                #endregion Activation

                // Every other action type, including Resume, ListFiles, CreateUser and
                // MetaFunction, decrements the pending counter here. Upload, Download and Delete
                // decrement it elsewhere, for example in the new-file restarts above.
                if (enumActionType != OnlineAction.Upload
                    && enumActionType != OnlineAction.Download
                    && enumActionType != OnlineAction.Delete)
                    Interlocked.Decrement(ref iActionPending);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The pass ends without resetting flags, signals or
                // iActionPending.
                if (ologger != null)
                    ologger.LogException(ex.Message, ex);
            }
        }
    }
}
