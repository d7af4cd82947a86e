/*
 * Dispatches action requests that arrive as XML documents and drives pause, resume, abort and
 * saved-state restore for the online storage manager. vPrepareActions reads each document's
 * OnlineApi/Action type, optional ResumeFlag and id, then fills the matching file lists; some
 * action types run at once and return, others let the loop go on so that vProcessActions runs once
 * after it. Pause and resume share ResumeSignal, the upload, download and delete semaphores, the
 * progress tables and the bandwidth monitor thread, and a resume only acts after a pause has set
 * bBackupPaused. Upload and download requests end in polling loops that rescan their sources every
 * two seconds until an abort request sets bOperationAborted. Notifications go back as XML over the
 * pipe, and saved state is read once from StatePath and then deleted.
 */
#region ========== Using ==========
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using System.Collections;
using System.EnterpriseServices;
using System.Runtime.Serialization.Formatters.Binary;
using Xceed.Zip;
using Xceed.Compression;
using LanreNor;
using JalteTra;
using Timeline.Online;
#endregion

using AsyncFunction = System.Func<int>;
using Action = System.Action;
using LambdaFunction = System.Func<int, int>;
using Timer = System.Timers.Timer;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /*
         * Functions Required by Online Storage
         */

        private void OnlineObject_RemoveItemEvent1(OnlineHandlerBase.GSFile file)
        {
            // Handler for the online object's item-removal notification; it passes the file's
            // callback path and source on to RemoveItemEvent unchanged.
            this.RemoveItemEvent(file.sCallBackPath, file.fileSource);
        }

        /// <summary>
        /// Reports changed user flags: builds a "UserFlagsUpdate" response for the current sGUID
        /// and nID, writes the integer as the text of a Flag element under OnlineApi/Response and
        /// sends it over the pipe; for example flags 5 gives &lt;Flag&gt;5&lt;/Flag&gt;.
        /// </summary>
        private void onlineObject_UserFlagsEvent(int flags)
        {
            // nID holds the id read from the last action document in vPrepareActions, so the
            // response carries the id of that request.
            XmlDocument xmlDoc = xmlDocBuildResponse((string)"UserFlagsUpdate", sGUID, nID);
            // SelectSingleNode returns null when the built document has no OnlineApi/Response
            // node, and AppendChild below would then throw a NullReferenceException.
            XmlElement oOnlineApi_Response = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            XmlElement oFileList = xmlDoc.CreateElement("Flag");
            oFileList.InnerXml = flags.ToString();
            oOnlineApi_Response.AppendChild(oFileList);
            this.vSendPipeMessage(xmlDoc.OuterXml, true);
        }


        /// <summary>
        /// Same response pattern as the flags update, but the payload is assigned to InnerXml, so
        /// sFilesAsXMLString is parsed as markup rather than escaped as text and must be a
        /// well-formed XML fragment or an XmlException is thrown.
        /// </summary>
        private void onlineObject_DeletedfilesFromWebEvent(string sFilesAsXMLString)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse((string)"WebDeletedFiles", sGUID, nID);
            XmlElement oOnlineApi_Response = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            XmlElement oFileList = xmlDoc.CreateElement("WebDeletedFiles");
            oFileList.InnerXml = sFilesAsXMLString;
            oOnlineApi_Response.AppendChild(oFileList);
            this.vSendPipeMessage(xmlDoc.OuterXml, true);
        }

        /// <summary>
        /// Undoes a pause: rebuilds the upload, download and (in the single-transfer case) delete
        /// semaphores, sets the completed-operation signals and ResumeSignal, and restarts the
        /// bandwidth monitor thread. Nothing past the two guards runs unless a pause is recorded
        /// and no timeline pause is active.
        /// </summary>
        public void vProcessResumeAction()
        {

            bSetSettingCalled = false;
            // The "resume" request clears IsTimeLinePause before calling here; while it is still
            // true the call only clears bSetSettingCalled and returns.
            if (IsTimeLinePause) // If time line pause action is make true 
            {
                return;
            }

            if (ologger != null)
                ologger.LogToFile("Enter vProcessResumeAction --- Do Resuming Begin ", LogActionStatus.Info, LogActionType.Debug, true);
            // bBackupPaused is set only by vProcessPuaseAction; a resume that arrives without a
            // pause only logs a warning and leaves every semaphore and signal as it is.
            if (!bBackupPaused)
            {
                if (ologger != null)
                    ologger.LogToFile("RESUME REQUEST WITHOUT PAUSE", LogActionStatus.Error, LogActionType.Warning, true);
                return;
            }
            bOperationPaused = true; //Now the backup is resumed. Previous operation must not abort while trying to release resume retrun signal
            this.bBackupPaused = false;
            try
            {
                // Both signals go back to the unset state before the semaphores are replaced
                // below.
                this.UploadSignal.Reset();
                this.DownloadSignal.Reset();


                // With more than one parallel transfer each semaphore is replaced by one holding
                // MaxTransfer - 1 free slots; for MaxTransfer 4, new Semaphore(0, 4) followed by
                // Release(3) leaves 3 of 4 slots free. With MaxTransfer 1 or less the else branch
                // runs instead.
                if (oSettings.MaxTransfer > 1)
                {
                    if (oUploadSemaphore != null)
                    {
                        // Releasing the old semaphore once lets one thread blocked on it continue;
                        // SemaphoreFullException, thrown when its count is already at the maximum,
                        // is ignored.
                        try
                        { oUploadSemaphore.Release(); }
                        catch (SemaphoreFullException)
                        { }
                        oUploadSemaphore = null;
                        oUploadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                        oUploadSemaphore.Release(oSettings.MaxTransfer - 1);
                        // A one-millisecond sleep gives up the time slice before
                        // UploadOperationCompletedSignal is set.
                        System.Threading.Thread.Sleep(1);
                        this.UploadOperationCompletedSignal.Set();
                    }
                    if (oDownLoadSemaphore != null)
                    {
                        try
                        { oDownLoadSemaphore.Release(); }
                        catch (SemaphoreFullException)
                        { }
                        oDownLoadSemaphore = null;
                        oDownLoadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                        oDownLoadSemaphore.Release(oSettings.MaxTransfer - 1);
                        System.Threading.Thread.Sleep(1);
                        this.DownloadOperationCompletedSignal.Set();
                    }

                }
                else
                {
                    // In the single-transfer case the semaphore is closed and replaced by one with
                    // no free slot (for MaxTransfer 1, Semaphore(0, 1)), but only while
                    // bSemaphoreWaiting is false; otherwise the existing instance is kept. The
                    // completed signal is set either way.
                    if (oUploadSemaphore != null)
                    {
                        if (bSemaphoreWaiting == false)
                        {
                            this.oUploadSemaphore.Close();
                            this.oUploadSemaphore = new Semaphore(0, this.oSettings.MaxTransfer);
                        }
                        this.UploadOperationCompletedSignal.Set();
                    }
                    if (oDownLoadSemaphore != null)
                    {
                        if (bSemaphoreWaiting == false)
                        {
                            this.oDownLoadSemaphore.Close();
                            this.oDownLoadSemaphore = new Semaphore(0, this.oSettings.MaxTransfer);
                        }
                        this.DownloadOperationCompletedSignal.Set();
                    }
                    // The delete semaphore is rebuilt only in this branch; when MaxTransfer is
                    // above 1 it is left untouched.
                    if (oDeleteSemaphore != null)
                    {
                        this.oDeleteSemaphore.Close();
                        this.oDeleteSemaphore = new Semaphore(0, this.oSettings.MaxTransfer);
                    }
                }
                // ResumeSignal was reset by vProcessPuaseAction; setting it here ends that pause
                // for anything waiting on it.
                this.ResumeSignal.Set();
                bUploadResumed = true;
                // Under the _AbortSpeedCalculation lock the running speed calculation is stopped,
                // its abort flag is reset and a new background monitor thread is started, so at
                // most one monitor started by this sequence runs at a time; the upload case in
                // vPrepareActions uses the same sequence. IsBackground keeps the thread from
                // holding the process open.
                lock (_AbortSpeedCalculation)
                {
                    this.AbortSpeed();
                    _AbortSpeedCalculation.Reset();
                    _UploadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                    _UploadBandWidthMonitorThread.IsBackground = true;
                    _UploadBandWidthMonitorThread.Start();
                }

                ologger.LogToFile("Realesing all Signals and semaphores ", LogActionStatus.Info, LogActionType.Debug, true);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error Occured While Processing Resume Action ........  Ex." + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
            }
            finally
            {
                if (ologger != null)
                    ologger.LogToFile("Exit vProcessResumeAction --- Do Resuming End ", LogActionStatus.Success, LogActionType.Debug, true);
            }
        }

        /// <summary>
        /// Pauses transfers: unsets ResumeSignal, marks the backup paused, frees one slot on each
        /// existing semaphore so blocked workers can continue, aborts the online object and, for a
        /// timeline pause outside a download, waits for then aborts the running action threads. It
        /// then zeroes all progress, timing and speed counters so that a later resume measures from
        /// scratch.
        /// </summary>
        public void vProcessPuaseAction()
        {
            // ResumeSignal is reset before the semaphores are released below, so a worker woken by
            // those releases finds it already unset if it checks it.
            this.ResumeSignal.Reset();
            this.bBackupPaused = true;
            // The pause clears bAbort, so a paused transfer is not treated as an aborted one.
            bAbort = false;
            if (ologger != null)
                ologger.LogToFile("Enter vProcessPuaseAction --- Do Puasing Begin ", LogActionStatus.Info, LogActionType.Debug, true);
            if (oUploadSemaphore != null)
            {
                try
                {
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                { }
            }
            if (oDownLoadSemaphore != null)
            {
                try
                {
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                { }
            }
            if (oDeleteSemaphore != null)
            {
                try
                {
                    oDeleteSemaphore.Release();
                }
                catch (SemaphoreFullException)
                { }
            }
            if (onlineObject != null)
                onlineObject.Abort(1);

            // Only a timeline pause outside a download waits for the action threads: each gets up
            // to 30000 ms to end through Join and is aborted otherwise, so three stuck threads can
            // hold this call for about 90 seconds. The loop walks a ToArray snapshot so changes to
            // the list while waiting do not break the foreach.
            if (IsTimeLinePause && (enumCurrentAction != OnlineAction.Download))  // --- if Timeline pause
            {
                foreach (Thread oThread in oCurrentlyRunnigActionThreads.ToArray())
                {
                    if (oThread.Join(30000) == false)
                    {
                        oThread.Abort();
                    }
                }
            }

            // Progress state is reset here: file paths emptied, progress tables cleared under
            // their own locks and byte counters zeroed, while _start is set to CurrentMilliseconds
            // so a rate computed after resuming counts from this moment.
            dtiDownloadStartTime = DateTime.Now;
            sUploadProgressedFilePath = string.Empty;
            sDownloadProgressedFilePath = string.Empty;
            if (_uploadProgressTable != null)
                lock (_uploadProgressTable)
                    _uploadProgressTable.Clear();
            if (_DownloadProgressTable != null)
                lock (_DownloadProgressTable)
                    _DownloadProgressTable.Clear();
            AbortSpeed();
            Interlocked.Exchange(ref actualTotalUpload, 0);
            actualDownloaded = 0;
            dLastBytesSent = 0;
            dLastBytesRecived = 0;
            // new DateTime() is DateTime.MinValue, so the last-update time reads as never updated.
            _lastUpdate = new DateTime();
            Interlocked.Exchange(ref this._byteCount, 0);
            Interlocked.Exchange(ref this._start, this.CurrentMilliseconds);
            if (qUploadTimes != null)
                lock (qUploadTimes)
                    qUploadTimes.Clear();
            Interlocked.Exchange(ref this.nSkipIfBusyMessagesCount, 0);
            // The running-thread list is cleared under its own lock, the same lock vPrepareActions
            // takes when clearing it.
            lock (oCurrentlyRunnigActionThreads)
            {
                oCurrentlyRunnigActionThreads.Clear();
                if (ologger != null)
                    ologger.LogToFile("Exit vProcessPuaseAction --- Do Puasing End ", LogActionStatus.Success, LogActionType.Debug, true);
            }

        }

        /// <summary>
        /// Runs a batch of action documents in order. settings, metafunction, list, unknown types
        /// and non-appending upload and download requests continue to the next document; delete,
        /// rename, removefiles, purge, remotesync, checkdeduplication, newfolder, downloadfromlink,
        /// pause, resume and skipfile act and return at once. Only when the loop finishes does
        /// vProcessActions run for the last action set, followed by the upload retry and the upload
        /// or download polling loops. bMainUploadThreadWiating false skips the monitor start for
        /// uploads and makes the upload polling loop return after one pass.
        /// </summary>
        public void vPrepareActions(XmlDocument[] xdocArrActionsXMLFiles, bool bMainUploadThreadWiating = true)
        {
            // Starts as settings, so a batch holding only a settings document passes settings to
            // vProcessActions.
            OnlineAction enumAction = OnlineAction.settings;
            foreach (XmlDocument oXmlDoc in xdocArrActionsXMLFiles)
            {
                string sAction = string.Empty;
                bool bResumeFlag = false;
                if (oXmlDoc != null)
                {
                    try
                    {
                        // A missing Action node or type or id attribute throws
                        // NullReferenceException, and a non-integer id or a ResumeFlag other than
                        // true or false throws FormatException; the catch logs it and returns, so
                        // the remaining documents and vProcessActions are skipped.
                        sAction = oXmlDoc.SelectSingleNode("OnlineApi/Action").Attributes["type"].Value.ToLower();
                        if (oXmlDoc.SelectSingleNode("OnlineApi/Action").Attributes["ResumeFlag"] != null)
                        {
                            bResumeFlag = Convert.ToBoolean(oXmlDoc.SelectSingleNode("OnlineApi/Action").Attributes["ResumeFlag"].Value.ToLower());
                        }
                        nID = Convert.ToInt32(oXmlDoc.SelectSingleNode("OnlineApi/Action").Attributes["id"].Value);
                        ologger.LogToFile("Get Action Type finish  ... Action Type :::" + sAction + "  Resume Flag :::" + bResumeFlag.ToString(), LogActionStatus.Error, LogActionType.MethodStart, true);
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile("Exception on Getting Action Type  Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
                        return;
                    }
                }
                else
                {
                    // A null entry stops the batch: the download start time is reset, both timing
                    // queues are cleared and the method returns without calling vProcessActions,
                    // keeping whatever earlier documents set.
                    this.dtiDownloadStartTime = DateTime.Now;
                    this.qUploadTimes.Clear();
                    this.qDownloadTimes.Clear();
                    //reset
                    return;
                }
                switch (sAction)
                {
                    #region  case "settings"
                    case "settings":
                        {
                            enumAction = OnlineAction.settings;
                            // Each settings document replaces oSettings with a fresh object;
                            // nLoadGloabalSettings returns -99 on failure, which sends an error
                            // and ends the batch, while any other value moves on to the next
                            // document.
                            oSettings = new OnlineGlobalSettings();
                            int nLoadResult = oSettings.nLoadGloabalSettings(oXmlDoc);
                            if (ologger != null)
                            {
                                ologger.LogToFile("Online settigs loaded");
                                ologger.LogToFile("Settings: " + oXmlDoc);
                            }
                            if (nLoadResult != -99)
                            {
                                continue;
                            }
                            ologger.LogToFile("Error on Reading Settings ....", LogActionStatus.Error, LogActionType.Exception, true);
                            this.vSendErrorMessage(DalvoniaErrorCodes.error_OnlineManagerException_OnReadGJXmlAction, "Error on Reading Settings ....");
                            return;
                        }
                    #endregion

                    #region  case "metafunction"
                    case "metafunction":
                        {
                            // The action is stored both in the local enumAction, which is passed
                            // to vProcessActions, and in the field enumCurrentAction, which the
                            // abort path and the polling loops read. A null client XML sends an
                            // error message but still moves on to the next document.
                            enumAction = this.enumCurrentAction = OnlineAction.metafunction;
                            sMetaFunctiontXML = this.sGetClientXML(oXmlDoc);
                            if (sMetaFunctiontXML == null)
                            {
                                ologger.LogToFile("Error Reading Meta Function settings  ", LogActionStatus.Error, LogActionType.Exception, true);
                                vSendErrorMessage(DalvoniaErrorCodes.error_OnlineManagerException_OnReadSets_Action, string.Empty);
                                continue;
                            }
                            else
                            {
                                ologger.LogToFile("Reading Reading Meta Action XML  ", LogActionStatus.Info, LogActionType.Debug, true);
                                continue;
                            }
                        }
                    #endregion

                    #region  case "upload"
                    case "upload":
                        {
                            // bFilesCollectionFinish is false while the upload list is filled and
                            // true afterwards; the polling loops below start an upload pass only
                            // while it is true.
                            enumAction = this.enumCurrentAction = OnlineAction.Upload;
                            VssChecker.Destroy();
                            bFilesCollectionFinish = false;
                            this.vFillUploadListFromResumeXML(oXmlDoc, bResumeFlag);                            
                            bFilesCollectionFinish = true;
                            // When an upload semaphore already exists or bIsCheckDeDupMainInstance
                            // is set, the new files are only appended to the lists:
                            // bUploadAppended is set under the UploadAppend lock and the method
                            // returns without starting another upload.
                            if (this.oUploadSemaphore != null || bIsCheckDeDupMainInstance)
                            {
                                lock (UploadAppend)
                                {
                                    bUploadAppended = true;
                                }
                                return;
                            }
                            else
                            {
                                // With bMainUploadThreadWiating false the bandwidth monitor is not
                                // restarted here and the loop goes on to the next document.
                                if (bMainUploadThreadWiating == false)
                                {
                                    continue;
                                }
                                lock (_AbortSpeedCalculation)
                                {
                                    this.AbortSpeed();
                                    _AbortSpeedCalculation.Reset();
                                    _UploadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                                    _UploadBandWidthMonitorThread.IsBackground = true;
                                    _UploadBandWidthMonitorThread.Start();
                                }
                            }
                            continue;
                        }
                    #endregion

                    #region  case "download"
                    case "download":
                        {
                            // bDownloadAbort is cleared so a new download is not treated as
                            // aborted by an earlier "abortdownload" request.
                            bDownloadAbort = false;
                            ologger.LogToFile("\n ---------------------------------------------- Download Request ::::::  ----------------------------------------------------------------------------- \n", LogActionStatus.Error, LogActionType.Debug, true);
                            enumAction = this.enumCurrentAction = OnlineAction.Download;
                            bFilesCollectionFinish = false;                            
                            this.vFillDownloadFromLinkFilesLists(oXmlDoc);                            
                            bFilesCollectionFinish = true;
                            bSetSettingCalled = false;

                            // As with uploads, an existing download semaphore means the files are
                            // only appended: bDownloadAppended is set and the method returns.
                            if (this.oDownLoadSemaphore != null)
                            {
                                this.bDownloadAppended = true;
                                ologger.LogToFile("\n ---------------------------------------------- Appending Thread Aborted ----------------------------------------------------------------------------- \n", LogActionStatus.Error, LogActionType.Debug, true);
                                return;
                            }
                            // ServerCertificateValidationCallback is static, so the added handler
                            // applies to every HTTPS request in the application domain, and each
                            // download request that reaches this line adds it once more.
                            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                            // The download monitor runs the same oBandWidthMonitor_Elapsed method
                            // but is started without the _AbortSpeedCalculation lock and is not
                            // kept in a field.
                            var thBandwidthMonitor = new Thread(oBandWidthMonitor_Elapsed);
                            thBandwidthMonitor.IsBackground = true;
                            thBandwidthMonitor.Start();
                            continue;
                        }
                    #endregion

                    #region  case "delete"
                    case "delete":
                        {
                            // Delete, rename and removefiles share one shape: clear bAbort, fill
                            // the list with the resume flag, run the action synchronously and
                            // return, so later documents in the batch are ignored.
                            bAbort = false;
                            this.vFillDeletedFilesLists(oXmlDoc, bResumeFlag);
                            this.vProcessDeleteAction();
                            return;
                        }
                    #endregion

                    #region  case "rename"
                    case "rename":
                        {
                            bAbort = false;
                            this.vFillRenamedFilesLists(oXmlDoc, bResumeFlag);
                            this.vProcessRenameAction();
                            return;
                        }
                    #endregion

                    #region  case "removefiles"
                    case "removefiles":
                        {
                            bAbort = false;
                            this.vFillRemovedFilesLists(oXmlDoc, bResumeFlag);
                            this.vProcessRemoveAction();
                            return;
                        }
                    #endregion

                    #region  case "purge"
                    case "purge":
                        {
                            string sPurgeFilesDirectory;
                            bAbort = false;
                            // A missing PurgeFilesDirectory node throws a NullReferenceException
                            // here that this method does not catch; a path that does not exist
                            // only logs a warning and returns.
                            sPurgeFilesDirectory = oXmlDoc.SelectSingleNode("OnlineApi/Action/PurgeFilesDirectory").InnerText;
                            if (!Directory.Exists(sPurgeFilesDirectory))
                            {
                                ologger.LogToFile("Cannot Find the Purge Temp Directory", LogActionStatus.Error, LogActionType.Warning, true);
                                return;
                            }
                            vProcessPurgeAction(sPurgeFilesDirectory);
                            return;
                        }
                    #endregion

                    #region     case "remotesync"
                    case "remotesync":
                        {
                            // Remote sync is handled entirely by vProcessRemoteSyncAction, and the
                            // method returns afterwards.
                            vProcessRemoteSyncAction(oXmlDoc);
                            return;
                        }
                    #endregion

                    #region case "checkdeduplication"
                    // Both action types read the temp directory list the same way and use its
                    // first entry; the case-insensitive compare then chooses the new-folder or
                    // de-duplication processing. A null list logs a warning and returns.
                    case "checkdeduplication":
                    case "newfolder":
                        {
                            bAbort = false;
                            string[] sArrTemp = sGetUploadedFilesTempDir(oXmlDoc, false);
                            if (sArrTemp == null)
                            {
                                ologger.LogToFile("No DeDuplication Path exists ", LogActionStatus.Error, LogActionType.Warning, true);
                                return;
                            }
                            sCheckDeDupTempDirPath = sArrTemp[0];
                            vFillCheckDeDuplicationFilesLists(sCheckDeDupTempDirPath, bResumeFlag);
                            if (string.Compare(sAction, "newfolder", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                vProcessnewfolderAction();
                            }
                            else
                            {
                                vProcessCheckDeDuplicationAction();
                            }
                            return;
                        }
                    #endregion

                    #region     case "downloadfromlink"
                    case "downloadfromlink":
                        {
                            // The download runs on a new foreground thread while the calling
                            // thread blocks on oDownloadFromLinkComplete until that signal is set.
                            vFillDownloadFromLinkFilesLists(oXmlDoc);
                            oDownloadFromLinkThread = new Thread(vProcessDownloadFromLink);
                            oDownloadFromLinkThread.Start();
                            this.oDownloadFromLinkComplete.WaitOne();
                            return;
                        }
                    #endregion

                    #region     case "list"
                    case "list":
                        {
                            // The list action only reads its settings here; a null result sends an
                            // error but the loop still goes on, and after the loop vProcessActions
                            // runs with ListFiles while the upload and download polling sections
                            // are skipped.
                            enumAction = this.enumCurrentAction = OnlineAction.ListFiles;
                            sArrDirectoryListSettings = sGetDirectoryListOperationSettings(oXmlDoc);
                            if (sArrDirectoryListSettings == null)
                            {                               
                                ologger.LogToFile("Action :: List ::: Error on Reading List Action Settings", LogActionStatus.Error, LogActionType.Exception, true);
                                vSendErrorMessage(DalvoniaErrorCodes.error_OnlineManagerException_OnReadSets_Action, "Action :: List ::: Error on Reading List Action Settings");
                            }
                            continue;
                        }
                    #endregion

                    #region     case "abort"
                    case "abort":
                        {
                            // Setting bOperationAborted ends the upload retry loop and the upload
                            // and download polling loops below, which check it on each pass; the
                            // online object is aborted first.
                            bAbort = true;
                            if (onlineObject != null)
                            {
                                ologger.LogToFile("aborting online object -- BEGIN");
                                onlineObject.Abort(1);
                                ologger.LogToFile("aborting online object -- END");
                            }
                            #region "Smart Abort for Upload"

                            bOperationAborted = true; // set watingflag to abort..
                            #endregion


                            bAbort = true;
                            if (onlineObjectDelete != null)
                            {
                                bOperationAborted = true;
                            }

                            // During an upload the speed calculation is stopped and the running
                            // threads are handled below; during a download the method returns
                            // here, leaving threads and lstActionFiles as they are, while a
                            // download polling loop still running in an earlier call ends at its
                            // next check of bOperationAborted.
                            if (enumCurrentAction == OnlineAction.Upload)
                            {
                                ologger.LogToFile("aborting speed calculation -- BEGIN");
                                this.AbortSpeed();
                                ologger.LogToFile("aborting speed calculation -- END");

                            }
                            else if (enumCurrentAction == OnlineAction.Download)
                            {
                                return;
                            }
                            // Each running action thread gets up to 5000 ms to end through Join
                            // and is aborted otherwise.
                            if (oCurrentlyRunnigActionThreads != null)
                            {
                                foreach (Thread oThread in oCurrentlyRunnigActionThreads.ToArray())
                                {
                                    if (oThread.Join(5000) == false)
                                    {
                                        oThread.Abort();
                                    }
                                }

                            }

                            // A non-empty action list is saved first: nSerializeActionFileList
                            // returning -99 moves on to the next document without disposing, while
                            // success disposes and returns; an empty or null list goes straight to
                            // vDispose.
                            if (lstActionFiles != null && lstActionFiles.Count > 0)
                            {
                                if (nSerializeActionFileList() == -99)
                                {
                                    continue;
                                }
                                else
                                {
                                    vDispose();
                                    return;
                                }
                            }

                            vDispose();

                            return;
                        }
                    #endregion

                    # region "Action : Pause"
                    case "pause":
                        {
                            // IsTimeLinePause is set before the call so vProcessPuaseAction takes
                            // its thread join and abort branch, unless the current action is a
                            // download.
                            IsTimeLinePause = true;
                            vProcessPuaseAction();
                            return;
                        }
                    #endregion

                    case "abortdownload":
                        // Download abort repeats the thread join and state-saving tail of "abort"
                        // but leaves onlineObject and bOperationAborted alone, signalling only
                        // through bDownloadAbort.
                        bDownloadAbort = true;
                        if (oCurrentlyRunnigActionThreads != null)
                        {
                            foreach (Thread oThread in oCurrentlyRunnigActionThreads.ToArray())
                            {
                                if (oThread.Join(5000) == false)
                                {
                                    oThread.Abort();
                                }
                            }
                        }
                        if (lstActionFiles != null && lstActionFiles.Count > 0)
                        {
                            if (nSerializeActionFileList() == -99)
                            {
                                continue;
                            }
                            else
                            {
                                vDispose();
                                return;
                            }
                        }
                        vDispose();
                        return;


                    # region "Action : Resume"
                    case "resume":
                        {
                            // IsTimeLinePause must be cleared first, or vProcessResumeAction
                            // returns at its first check.
                            IsTimeLinePause = false;
                            vProcessResumeAction();
                            return;
                        }
                    #endregion

                    // skipfile ends the batch without any action, and unknown types are skipped in
                    // favour of the next document.
                    case "skipfile":
                        return;
                    #region "default"
                    default:
                        continue;
                    #endregion
                }
            }
            // Reached only when every document was handled by a case that continues; enumAction is
            // the last action set in the batch.
            vProcessActions(enumAction);
            if (oCurrentlyRunnigActionThreads != null)
            {
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Clear();
                }
            }
            qUploadTimes.Clear();
            qDownloadTimes.Clear();
            // The total sizes are zeroed only when no file is left in the matching progress table.
            if (_uploadProgressTable.Count == 0)
            {
                TotalUploadedSize = 0;
            }
            if (_DownloadProgressTable.Count == 0)
            {
                TotalDownloadedSize = 0;
            }
            Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);

            if (enumCurrentAction != OnlineAction.ListFiles)
            {
                ologger.LogToFile("Returning from Process Action Method", LogActionStatus.Error, LogActionType.MethodStart, true);
            }
            /// This section For Uploaad File Retrying  
            #region "Upload"
            if (enumCurrentAction == OnlineAction.Upload)
            {
                // Upload retry: each temp path ending in .GSXML, in any case, is loaded with
                // vLoadGSXMLFilesForTDB and any other path is scanned as a cache folder; an abort
                // stops the method before a folder scan. Exceptions are swallowed per path so one
                // bad path does not stop the others.
                ologger.LogToFile("returning  from process action method ....  Resacan the Upload directory and upload again ", LogActionStatus.Error, LogActionType.Debug, true);
                foreach (string sTemp in lstUploadTempDirPaths.ToArray())
                {
                    try
                    {
                        if (sTemp != string.Empty)
                        {
                            if (sTemp.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase) == false)
                            {
                                if (bOperationAborted == true)// Exception Caught OR Operation abortted by Service
                                {
                                    return;
                                }
                                vLoadFilesFromBackupCacheFolder(sTemp);
                            }
                            else
                            {
                                vLoadGSXMLFilesForTDB(sTemp);
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // Passes repeat with a full rescan after each until the upload list is empty or an
                // abort is seen, with no delay between passes.
                if (lstFilesToBeUploaded != null)
                {
                    while (lstFilesToBeUploaded.Count > 0 && bOperationAborted == false)
                    {
                        try
                        {
                            vProcessActions(OnlineAction.Upload);
                            foreach (string sTemp in lstUploadTempDirPaths.ToArray())
                            {
                                try
                                {
                                    if (sTemp != string.Empty)
                                    {
                                        if (sTemp.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase) == false)
                                        {
                                            vLoadFilesFromBackupCacheFolder(sTemp);
                                        }
                                        else
                                        {
                                            vLoadGSXMLFilesForTDB(sTemp);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                        catch (Exception e)
                        {


                        }
                    }
                }
            }
            #endregion

            #region "Download"
            if (enumCurrentAction != OnlineAction.ListFiles)
            {

                if (enumCurrentAction == OnlineAction.Download)
                {
                    // Download polling: every 2000 ms, when files are queued and collection has
                    // finished, a download pass runs and bFilesCollectionFinish is cleared, so the
                    // next pass waits for a later "download" request to set it again. Only
                    // bOperationAborted ends the loop, and exceptions are swallowed.
                    while (bOperationAborted == false)
                    {
                        try
                        {

                            if (lstFilesToBeDownloiadedFromLink.Count > 0 && bFilesCollectionFinish == true)
                            {
                                vProcessActions(OnlineAction.Download);
                                Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
                                bFilesCollectionFinish = false;
                            }
                            Thread.Sleep(2000);
                        }
                        catch (Exception e)
                        {

                        }
                    }
                }
                // Upload polling, reached after the retry section: each round rescans every temp
                // path and oSettings.TempDirectoryPath, setting bFilesCollectionFinish after each
                // load, then runs an upload pass when files are queued, forces a garbage
                // collection and clears the flag.
                if (enumCurrentAction == OnlineAction.Upload)
                {
                    bool NoMoreFiles = false;
                    while (bOperationAborted == false)
                    {
                        foreach (string sTemp in lstUploadTempDirPaths.ToArray())
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(sTemp))
                                {
                                    if (sTemp.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase))
                                    {
                                        vLoadGSXMLFilesForTDB(sTemp);
                                        bFilesCollectionFinish = true;
                                    }
                                    else
                                    {
                                        vLoadFilesFromBackupCacheFolder(sTemp);
                                        bFilesCollectionFinish = true;
                                    }
                                }
                            }
                            catch (Exception e)
                            { }
                        }
                        if (!string.IsNullOrEmpty(oSettings.TempDirectoryPath))
                        {
                            try
                            {
                                vLoadFilesFromBackupCacheFolder(oSettings.TempDirectoryPath);
                                bFilesCollectionFinish = true;
                            }
                            catch (Exception e)
                            { }
                        }
                        if (lstFilesToBeUploaded != null && lstFilesToBeUploaded.Count > 0 && bFilesCollectionFinish == true)
                        {
                            try
                            {
                                NoMoreFiles = false;
                                vProcessActions(OnlineAction.Upload);
                                Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
                                System.GC.Collect();
                                bFilesCollectionFinish = false;
                            }
                            catch (Exception e)
                            { }
                        }
                        // The queue-complete message goes out at most once per idle stretch. Round
                        // 1 with an empty list sends it; round 2, still empty, sends nothing since
                        // NoMoreFiles is now true; a round that runs a pass resets NoMoreFiles, so
                        // the message is sent again if that pass empties the list.
                        if (NoMoreFiles == false)// this flag is to ensure that Queue Complete is shown only once..
                        {
                            if (lstFilesToBeUploaded == null || lstFilesToBeUploaded.Count == 0)
                            {
                                ologger.LogToFile("Sending Queue Complete Response to the Service :: ", LogActionStatus.Info, LogActionType.Debug, true);
                                string sQueueComplete = string.Format(XmlTemplates.QueueComplete, sGUID, nID);
                                vSendPipeMessage(sQueueComplete, true);
                            }
                        }
                        NoMoreFiles = true;

                        // With bMainUploadThreadWiating false the loop makes one round and
                        // returns; otherwise it waits 2000 ms before the next.
                        if (bMainUploadThreadWiating == false)
                        {
                            return;
                        }
                        Thread.Sleep(2000);
                    }
                }
            }
            #endregion
            return;
        }

        /// <summary>
        /// Restores saved state under oSerialzerLock: OnlineManager.dat in StatePath fills
        /// lstActionFiles and OnlineManager_RemoteSync.dat fills DicRemoteSyncRequests. Both files
        /// are deleted in the finally block whether or not reading worked, so saved state is read
        /// at most once, and an error on the first file skips reading the second but still deletes
        /// it. A null oSettings returns before anything is read.
        /// </summary>
        private void vDeserilzeData()
        {
            ologger.LogToFile("Enter  vDeserilzeData Method  ", LogActionStatus.Info, LogActionType.MethodStart, true);
            if (this.oSettings == null) { return; }
            string onlineManagerPath = this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat";
            string remoteSyncPath = this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat";
            FileStream fs = null;
            FileStream remoteSyncFS = null;
            try
            {
                System.Threading.Monitor.Enter(oSerialzerLock);
                if (File.Exists(onlineManagerPath))
                {
                    ologger.LogToFile(" Trying to Deserialize State From the Path :: " + onlineManagerPath, LogActionStatus.Error, LogActionType.Debug, true);
                    fs = new FileStream(onlineManagerPath, FileMode.Open);
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The cast must match the stored type; another type throws
                    // InvalidCastException, which the general catch logs before the finally block
                    // deletes the file.
                    this.lstActionFiles = (Dictionary<string, OnlineFile>)formatter.Deserialize(fs);
                    ologger.LogToFile(" Deserilze Action file list Performed Successfully :: list Action File Count :: " + this.lstActionFiles.Count, LogActionStatus.Error, LogActionType.Debug, true);
                }
                else
                {
                    ologger.LogToFile(" Cannot find State File :: Path ::  " + onlineManagerPath, LogActionStatus.Error, LogActionType.Debug, true);
                }
                if (File.Exists(remoteSyncPath))
                {
                    ologger.LogToFile(" Trying to Deserialize State From the Path :: " + remoteSyncPath, LogActionStatus.Error, LogActionType.Debug, true);
                    remoteSyncFS = new FileStream(remoteSyncPath, FileMode.Open);
                    BinaryFormatter formatter = new BinaryFormatter();
                    this.DicRemoteSyncRequests = (Dictionary<string, string>)formatter.Deserialize(remoteSyncFS);
                    ologger.LogToFile(" Deserilze Action file list Performed Successfully :: list Action File Count :: " + this.DicRemoteSyncRequests.Count, LogActionStatus.Error, LogActionType.Debug, true);
                }
                else
                {
                    ologger.LogToFile(" Cannot find State File :: Path ::  " + remoteSyncPath, LogActionStatus.Error, LogActionType.Debug, true);
                }
            }
            catch (FileNotFoundException ex)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
            }
            catch (IOException ex)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
            }
            finally
            {
                // Streams are closed before the deletes below, since File.Delete on a file that is
                // still open in this process fails.
                if (fs != null)
                {
                    try
                    {
                        fs.Close();
                    }
                    catch { }
                }
                if (remoteSyncFS != null)
                {
                    remoteSyncFS.Close();
                }
                // Each delete has its own try, so a failure to delete one file is logged and does
                // not stop the other delete or the lock release.
                if (File.Exists(onlineManagerPath))
                {
                    try
                    {
                        File.Delete(onlineManagerPath);
                        ologger.LogToFile(" After Deserilze Action file list :: Deleting state Path ", LogActionStatus.Error, LogActionType.Debug, true);
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile(" Error on Deleting State File Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
                    }
                }
                if (File.Exists(remoteSyncPath))
                {
                    try
                    {
                        File.Delete(remoteSyncPath);
                        ologger.LogToFile(" After Deserilze Action file list :: Deleting Remote Sync state Path ", LogActionStatus.Error, LogActionType.Debug, true);
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile(" Error on Deleting RemoteSync State File Ex :: " + ex.Message, LogActionStatus.Error, LogActionType.Exception, true);
                    }
                }
                // Exit runs in the finally block, so the lock is released whether deserializing
                // succeeds or throws.
                System.Threading.Monitor.Exit(oSerialzerLock);
            }
            ologger.LogToFile("Exit  vDeserilzeData Method  ", LogActionStatus.Success, LogActionType.MethodStart, true);
        }

        /// <summary>
        /// File.Exists gives false not only for a missing file but also for a null, empty or
        /// invalid path and for a path the caller may not read.
        /// </summary>
        private bool bCheckIfSettingsFileExists(string sSettingsPath)
        {
            if (File.Exists(sSettingsPath))
                return true;
            return false;
        }

    }


}
