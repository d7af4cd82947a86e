/*
 * Partial-class handlers that turn completion events from the online object (de-duplication
 * checks, downloads, listings, deletions, errors, aborts, machine status) into XML replies sent
 * through vSendPipeMessage, plus throttling, abort and speed-monitoring routines. The event
 * handlers share bookkeeping with the rest of the class: they look up the pending OnlineFile in
 * lstActionFiles under its lock, take it out of the matching work list, and then release the
 * matching semaphore or signal. The speed monitor runs as a loop until _AbortSpeedCalculation is
 * set, and AbortSpeed is the routine that sets that event and waits for the loop's thread to
 * finish.
 */
#region using and location
#region Includes
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

using Dalvonia;
using JalteTra;
using Timeline.Online;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using LanreNor;

#endregion
namespace BririRo
#endregion
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Sorts each reported file into a success or failure XML fragment by its error code, then
        /// sends the two groups in the finally block as separate pipe messages and clears the
        /// bookkeeping. errorCode and sArrFilesIDz are read at the same index as filesName, so they
        /// must be at least as long.
        /// </summary>
        private void onlineObject_CheckDeDuplicationComplete(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesIDz)
        {
            StringBuilder sbErrorFilesBuilder = new StringBuilder();
            StringBuilder sbSucceededFilesBuilder = new StringBuilder();
            OnlineFile oFile = null;
            try
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" Check DeDuplication Complete Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::    Files Count :::--->  " + filesName.Length, LogActionStatus.Info, LogActionType.Informational);
                }
                // A completion event resets this counter to zero.
                nInternalExceptionRetryCount = 0;
                for (int i = 0; i < filesName.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(filesName[i]))
                    {
                        bool bFoundFile;
                        lock (lstActionFiles)
                        {
                            // De-duplication actions are stored under the file name plus the
                            // "|DeDup" suffix, so the lookup must add it and the XML output strips
                            // it again.
                            bFoundFile = lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFile);
                        }

                        if (bFoundFile)
                        {
                            // NewDeduplication is reported to the caller as an upload success,
                            // built with the UploadFileComplete template and
                            // DalvoniaErrorCodes.Success.
                            if (errorCode[i] == DalvoniaErrorCodes.NewDeduplication)
                            {
                                //valid SQLs
                                string sSQLs = oFile.SQLQuery;
                                StringBuilder sbSQLs = null;
                                if (!string.IsNullOrEmpty(sSQLs))
                                {
                                    sbSQLs = new StringBuilder();
                                    // The stored SQLQuery holds several encoded queries joined by
                                    // sUploadQueriesSeperator, and empty pieces are dropped. Each
                                    // piece is decoded, has "$$RedirectPath$$" replaced with the
                                    // file's destination, is encoded again and is wrapped in
                                    // <SQL><![CDATA[...]]></SQL>. With no queries the payload is
                                    // an empty string.
                                    string[] sArrSQLs = sSQLs.Split(new string[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string s1 in sArrSQLs)
                                    {
                                        string s2 = sDecodeFrom64(s1);
                                        //redirect path
                                        s2 = s2.Replace("$$RedirectPath$$", oFile.FileDestination);
                                        sbSQLs.Append("<SQL><![CDATA[");
                                        sbSQLs.Append(sEncodeTo64(s2));
                                        sbSQLs.Append("]]></SQL>");
                                    }
                                }
                                string sSQLPayload = sbSQLs != null ? sbSQLs.ToString() : string.Empty;
                                // The callback path is used when it is set; otherwise the reported
                                // file name is used. Either one is encoded with sEncodeBase64.
                                sbSucceededFilesBuilder.Append(string.Format(XmlTemplates.UploadFileComplete, string.IsNullOrEmpty(oFile.CallBackPath) ? sEncodeBase64(filesName[i]) : sEncodeBase64(oFile.CallBackPath), oFile.FileSource.Replace("|DeDup", ""), sSQLPayload
                                    , (true), ((int)DalvoniaErrorCodes.Success), (oFile.FileFlags), (oFile.IsSystemFile), (oFile.FileSize), (oFile.FileModifcationDate), (filesName[i])));
                            }
                            else if (errorCode[i] == DalvoniaErrorCodes.RemovalCancelledByUser)
                            {
                                // When the user cancels, the .gsxml sidecar is renamed to ._GSxml
                                // instead of deleted. The rename is skipped when a ._GSxml already
                                // exists, so an earlier one is never overwritten.
                                sbErrorFilesBuilder.Append(string.Format(XmlTemplates.CheckDeDuplicationFailed, string.IsNullOrEmpty(oFile.CallBackPath) ? sEncodeBase64(filesName[i].Replace("|DeDup", "")) : sEncodeBase64(oFile.CallBackPath), sEncodeBase64(oFile.FileName.Replace("|DeDup", "")), sEncodeBase64(oFile.FileSource.Replace("|DeDup", "")), Convert.ToInt32(errorCode[i]), sArrFilesIDz[i]));
                                if (File.Exists(oFile.FileName + ".gsxml"))
                                {
                                    if (!File.Exists(oFile.FileName + "._GSxml"))
                                    {
                                        File.Move(oFile.FileName + ".gsxml", oFile.FileName + "._GSxml");
                                    }
                                }
                                else
                                {
                                    if (ologger != null)
                                        ologger.LogToFile("Cannot Find the file ::: " + oFile.FileName + ".GSxml", LogActionStatus.Info, LogActionType.FileOpened);
                                }
                            }
                            else
                            {
                                // Any other error code is reported as a de-duplication failure,
                                // and the .gsxml sidecar is deleted.
                                sbErrorFilesBuilder.Append(string.Format(XmlTemplates.CheckDeDuplicationFailed, string.IsNullOrEmpty(oFile.CallBackPath) ? sEncodeBase64(filesName[i].Replace("|DeDup", "")) : sEncodeBase64(oFile.CallBackPath), sEncodeBase64(oFile.FileName.Replace("|DeDup", "")), sEncodeBase64(oFile.FileSource.Replace("|DeDup", "")), Convert.ToInt32(errorCode[i]), sArrFilesIDz[i]));
                                File.Delete(oFile.FileName + ".gsxml");
                            }
                        }
                        else
                        {
                            // When no action entry matches, a stale entry with the same suffixed
                            // source may still sit in the de-duplication queue, and it is removed
                            // here so it is not checked again.
                            if (ologger != null)
                                ologger.LogToFile("OM CheKDeDup Complete ::: Cannot Find the File ------>" + filesName[i] + "  in the generic List ,,,, Delete it from the CheckDeDupList", LogActionStatus.Warning, LogActionType.Informational);
                            lock (lstFilesToBeCheckedForDeDuplication)
                            {
                                // The delegate captures i, and Find runs it at once inside the
                                // loop, so it sees the current index.
                                OnlineFile ofilz = lstFilesToBeCheckedForDeDuplication.Find(delegate(OnlineFile ofile)
                                {
                                    return ofile.FileSource == filesName[i] + "|DeDup";
                                });
                                if (ofilz != null)
                                {
                                    if (ologger != null)
                                        ologger.LogToFile(" Delete it from the CheckDeDupList since it is not existed on Generic list", LogActionStatus.Warning, LogActionType.Informational);
                                    lstFilesToBeCheckedForDeDuplication.Remove(ofilz);
                                }
                            }
                        }
                    }
                }
                if (ologger != null)
                {
                    ologger.LogToFile(" End Processing CheckDeDuplication (CheckDeDuplicationComplete)::: list files count :: " + lstFilesToBeCheckedForDeDuplication.Count, LogActionStatus.Success, LogActionType.Informational);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop for the remaining files, but the finally block
                // still sends whatever was built and still runs cleanup for every name.
                ologger.LogToFile("Error on CheckDeDuplicationComplete ! Continuing to next file." + "Ex Message :::" + ex.Message + "      Ex StackTrace :: " + ex.StackTrace, LogActionStatus.Warning, LogActionType.Error);
            }
            finally
            {
                // Each group is sent only if it has content, so a batch with only failures
                // produces a single failure message.
                if (sbSucceededFilesBuilder.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.Info, LogActionType.Informational);
                    // Both messages carry the session sGUID and nID in their header templates.
                    string msgSucess = string.Format(XmlTemplates.CompleteHeader, sGUID, nID, (sbSucceededFilesBuilder.Length == 0) ? string.Empty : sbSucceededFilesBuilder.ToString());
                    vSendPipeMessage(msgSucess, true);
                    ologger.LogToFile(" END SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.Success, LogActionType.Informational);
                }
                if (sbErrorFilesBuilder.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (DeDuplicated files ) USING PIPE", LogActionStatus.Info, LogActionType.Informational);
                    string msg = string.Format(XmlTemplates.CheckDeDuplicationFailedHeader, sGUID, nID, (sbErrorFilesBuilder.Length == 0) ? string.Empty : sbErrorFilesBuilder.ToString());
                    vSendPipeMessage(msg, true);
                    ologger.LogToFile(" END SENDING COMPLETE (DeDuplicated files ) USING PIPE", LogActionStatus.Success, LogActionType.Informational);
                }
                // Cleanup happens only after the messages are sent. A name counts as handled only
                // if its action entry was both found and removed, which keeps a name from being
                // cleaned up twice.
                for (int i = 0; i < filesName.Length; ++i)
                {
                    bool bRemoved;
                    lock (lstActionFiles)
                    {
                        bRemoved = lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFile) && lstActionFiles.Remove(filesName[i] + "|DeDup");
                    }
                    if (bRemoved)
                    {
                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            lstFilesToBeCheckedForDeDuplication.Remove(oFile);
                        }
                        // Only successful de-duplications drop the sidecar here; cancelled files
                        // keep their renamed ._GSxml, and failures already deleted theirs above.
                        if (errorCode[i] == DalvoniaErrorCodes.NewDeduplication)
                        {
                            try
                            {
                                File.Delete(oFile.FileName + ".GSxml");
                            }
                            catch (Exception ex)
                            {
                                ologger.LogToFile("Error while Deleting the file from HD ::: " + oFile.FileName + "Ex Message ::" + ex.Message, LogActionStatus.Warning, LogActionType.DataDomain);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one DownloadComplete response covering every file in the batch, removes each
        /// file's pending action and its entry in the link-download queue, and lowers
        /// TotalDownloadedSize. The finally block always frees a download slot and sends the
        /// response. If building fails, an empty string is sent.
        /// </summary>
        private void onlineObject_DownloadMultiFilesComplete(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] nServerFileSizes)
        {
            #region Build XML Result Response
            XmlDocument oXDoc = null;
            string sResultResponse = string.Empty;
            #endregion
            string sPath;

            try
            {
                if (ologger != null)
                {
                    ologger.LogToFile("BEGIN DownloadMultiFilesComplete Event ", LogActionStatus.Info, LogActionType.Other);
                }
                // Only the first file of the batch is cleared from the progress tracking. An empty
                // array throws here and goes straight to the catch.
                sPath = filesName[0];
                if (sDownloadProgressedFilePath == sPath)
                {
                    sDownloadProgressedFilePath = string.Empty;
                }
                lock (_DownloadProgressTable)
                {
                    _DownloadProgressTable.Remove(sPath);
                }
                #region Create Download Complete Messages
                // Create teh succeeded and the failed message :: this is done because there can de multiple request at a time
                oXDoc = xmlDocBuildResponse("DownloadComplete", sGUID, nID);
                // Each file adds <File><Path/><Success/><ErrorCode/></File> under
                // OnlineApi/Response. Success is written as "True" or "False", and the error code
                // is written as its integer value.
                XmlElement oXroot = (XmlElement)oXDoc.SelectSingleNode("OnlineApi/Response");
                for (int i = 0; i < filesName.Length; ++i)
                {
                    #region add xml nested complete file entries
                    XmlElement oXFileEntry = oXDoc.CreateElement("File");
                    oXroot.AppendChild(oXFileEntry);
                    XmlElement oXnSrc = oXDoc.CreateElement("Path");
                    oXnSrc.InnerText = filesName[i];
                    oXFileEntry.AppendChild(oXnSrc);
                    XmlElement oXnSuccess = oXDoc.CreateElement("Success");
                    oXnSuccess.InnerText = isSucceded[i].ToString();
                    oXFileEntry.AppendChild(oXnSuccess);
                    XmlElement oXnErrorNumber = oXDoc.CreateElement("ErrorCode");
                    oXnErrorNumber.InnerText = Convert.ToInt32(errorCode[i]).ToString();
                    oXFileEntry.AppendChild(oXnErrorNumber);
                    #endregion
                    //Remove the entry from the actions if any
                    OnlineFile foundFile = null;
                    bool bFoundAction;
                    // The action entry is removed only if it exists. The queue removal then
                    // happens under oLockObject and the list's own lock.
                    lock (lstActionFiles)
                    {
                        bFoundAction = lstActionFiles.TryGetValue(filesName[i], out foundFile) && lstActionFiles.Remove(filesName[i]);
                    }
                    if (bFoundAction)
                    {
                        lock (oLockObject)
                        {
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(foundFile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                {
                                    lstFilesToBeDownloiadedFromLink.Remove(foundFile);
                                }
                            }
                        }
                    }
                    // Interlocked.Add with the negative FileSize keeps the shared total correct
                    // when several completion threads finish at once. A file with no action entry
                    // skips this step.
                    if (foundFile != null)
                    {
                        //Calculating Downloaded Size
                        Interlocked.Add(ref TotalDownloadedSize, -foundFile.FileSize);

                        // if controller requested verification, then check the size of the file after download
                        if (File.Exists(filesName[i]))
                        {
                            FileInfo fInfo = new FileInfo(filesName[i]);
                            if ((foundFile.FileSize != -99) && fInfo.Length != nServerFileSizes[i])
                            {
                            }
                        }
                    }
                    else
                    {
                        // shouldn't happen
                        continue;
                    }
                }
                #endregion

                // get xml as string to send it to the pipe later
                sResultResponse = oXDoc.OuterXml;
            }

            catch (Exception ex)
            {
                if (ologger != null) { ologger.LogToFile("Error creating the Download complete message! Continuing to next file..... EX:::" + ex.Message, LogActionStatus.Warning, LogActionType.Error); }
                // ignore; log if neccesary
            }
            finally
            {
                // Order matters here: the semaphore is released first to free a download slot, and
                // a SemaphoreFullException from an extra release is ignored. Next the completion
                // signal is set when the link queue is empty or bDownloadAppended is true, then
                // the reply is sent, and last this thread is taken out of the running-thread list.
                try
                {
                    //stands for increament
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException SFEx)
                {
                }
                if (ologger != null)
                {
                    ologger.LogToFile("END DownloadMultiFilesComplete Event ", LogActionStatus.Success, LogActionType.Other);
                }
                // download performed for at least one file; Download completed signal is set
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended)
                    DownloadOperationCompletedSignal.Set();

                // Send download completed message
                vSendPipeMessage(sResultResponse, true);
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }
        }

        /// <summary>
        /// Replies with a ListComplete response holding one Entry, with Path (the file destination)
        /// and Size, for each listed file. An empty list gives a response with no entries.
        /// </summary>
        private void onlineObject_PassListofFiles(List<OnlineHandlerBase.GSFile> lstFiels)
        {
            XmlDocument oXDoc = xmlDocBuildResponse("ListComplete", sGUID, nID);
            XmlElement oXroot = (XmlElement)oXDoc.SelectSingleNode("OnlineApi/Response");
            foreach (OnlineHandlerBase.GSFile oGSFile in lstFiels)
            {
                XmlElement oXEntry = oXDoc.CreateElement("Entry");
                oXroot.AppendChild(oXEntry);

                XmlElement oXPath = oXDoc.CreateElement("Path");
                oXPath.InnerText = oGSFile.fileDestination;
                oXEntry.AppendChild(oXPath);

                XmlElement oXSize = oXDoc.CreateElement("Size");
                oXSize.InnerText = oGSFile.fileSize.ToString();
                oXEntry.AppendChild(oXSize);
            }
            vSendPipeMessage(oXDoc.OuterXml, true);
        }

        /// <summary>
        /// Writes a File/Path/Success element for each deleted destination and clears the matching
        /// pending action, queue entry and deleted-name record. The delete semaphore is released
        /// once for the whole batch before the reply is sent.
        /// </summary>
        private void onlineObject_DeleteCompleted(Dictionary<string, bool> lstDeltedFiels)
        {
            XmlDocument oXDoc = xmlDocBuildResponse("DeleteComplete", sGUID, nID);
            XmlElement oXroot = (XmlElement)oXDoc.SelectSingleNode("OnlineApi/Response");

            foreach (string sFileDest in lstDeltedFiels.Keys)
            {
                if (ologger != null) { ologger.LogToFile("Delete Complete for the file ::: " + sFileDest + "Succeded ::: " + lstDeltedFiels[sFileDest], LogActionStatus.Warning, LogActionType.DataDomain); }
                XmlElement oXFileEntry = oXDoc.CreateElement("File");
                oXroot.AppendChild(oXFileEntry);
                XmlElement oXnSrc = oXDoc.CreateElement("Path");
                oXnSrc.InnerText = sFileDest;
                oXFileEntry.AppendChild(oXnSrc);
                XmlElement oXnSuccess = oXDoc.CreateElement("Success");
                oXnSuccess.InnerText = lstDeltedFiels[sFileDest].ToString();
                oXFileEntry.AppendChild(oXnSuccess);
                OnlineFile oFile = null;
                bool bRemoved;
                lock (lstActionFiles)
                {
                    // Only entries that were actually removed from lstActionFiles are then removed
                    // from lstFilesToBeDeleted and lstDeletedFilesNames.
                    bRemoved = lstActionFiles.TryGetValue(sFileDest, out oFile) && lstActionFiles.Remove(sFileDest);
                }
                if (bRemoved)
                {
                    lock (lstFilesToBeDeleted)
                    {
                        lstFilesToBeDeleted.Remove(oFile);
                    }
                    lock (lstDeletedFilesNames)
                    {
                        lstDeletedFilesNames.Remove(oFile.FileSource);
                    }
                }
            }

            // A release that would exceed the semaphore's maximum throws SemaphoreFullException,
            // which is ignored.
            try
            {
                oDeleteSemaphore.Release();
            }
            catch (SemaphoreFullException e)
            {
            }

            vSendPipeMessage(oXDoc.OuterXml, true);
        }

        /// <summary>
        /// Passes the error code and message unchanged to vSendErrorMessage.
        /// </summary>
        private void onlineObject_ErrorOccurred(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            vSendErrorMessage(errorCode, sErrorMessage);
        }

        /// <summary>
        /// The partial download is deleted only when bAbort is set. A failed delete is logged and
        /// not thrown.
        /// </summary>
        private void onlineObject_DownloadAborted(string fileNames)
        {
            if (bAbort)
            {
                if (File.Exists(fileNames))
                {
                    try
                    {
                        File.Delete(fileNames);
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile("UnAble to Delete the Download File After Aborting ::" + ex.Message, LogActionStatus.Warning, LogActionType.DataDomain);
                    }
                }
            }
        }

        /// <summary>
        /// A reply is sent only when at least one of the paused, update or policy-update flags is
        /// true. Only the true flags get an element, so each element present reads "True".
        /// </summary>
        private void onlineObject_GetMachineInfoEvent(OnlineHandlerBase.MachineStatusInfo oMachineInfo)
        {
            if (oMachineInfo.IsMachinePaused || oMachineInfo.IsMachineUpdate || oMachineInfo.IspolicyUpdate)
            {
                XmlDocument oXDoc = xmlDocBuildResponse("GetMachineInfo", sGUID, nID);
                XmlElement oXroot = (XmlElement)oXDoc.SelectSingleNode("OnlineApi/Response");

                if (oMachineInfo.IsMachinePaused)
                {
                    XmlElement oXnPause = oXDoc.CreateElement("IsMachinePaused");
                    oXnPause.InnerText = oMachineInfo.IsMachinePaused.ToString();
                    oXroot.AppendChild(oXnPause);
                }
                if (oMachineInfo.IsMachineUpdate)
                {
                    XmlElement oXnPause = oXDoc.CreateElement("IsMachineUpdate");
                    oXnPause.InnerText = oMachineInfo.IsMachineUpdate.ToString();
                    oXroot.AppendChild(oXnPause);
                }
                if (oMachineInfo.IspolicyUpdate)
                {
                    XmlElement oXnPause = oXDoc.CreateElement("IspolicyUpdate");
                    oXnPause.InnerText = oMachineInfo.IspolicyUpdate.ToString();
                    oXroot.AppendChild(oXnPause);
                }
                vSendPipeMessage(oXDoc.OuterXml, true);
            }
        }

        /// <summary>
        /// Works out the throttle rate under ThrottleLock and passes it with the configured buffer
        /// size to ThMonitor. A forced cap applies even outside the throttle schedule.
        /// </summary>
        private void onlineObject_Throttle()
        {
            lock (ThrottleLock)
            {
                bool bShouldRunTrottle = false;
                Int32 nThRate = 0;
                if (bShouldRunTrottleNow())
                {
                    bShouldRunTrottle = true;
                    // Inside the schedule, a positive forced cap is lowered to the configured
                    // speed when that speed is smaller and not -1. For example, forced 500000 with
                    // configured 200000 gives 200000, and forced 500000 with configured -1 gives
                    // 500000.
                    Int32 nForcedSpeed = (Int32)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (nForcedSpeed > 0)
                    {
                        nThRate = nForcedSpeed > _Settings._Configurations.ThrottleSpeedBytes && _Settings._Configurations.ThrottleSpeedBytes != -1 ? _Settings._Configurations.ThrottleSpeedBytes : nForcedSpeed;
                    }
                    else
                    {
                        nThRate = _Settings._Configurations.ThrottleSpeedBytes;
                    }
                }
                else
                {
                    Int32 nForcedSpeed = (Int32)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (nForcedSpeed > 0)
                    {
                        bShouldRunTrottle = true;
                        nThRate = nForcedSpeed;
                    }
                }
                // A rate of -1 (configured speed -1 and no forced cap) switches throttling off,
                // even inside the schedule.
                if (nThRate == -1)
                {
                    bShouldRunTrottle = false;
                }
                if (bShouldRunTrottle)
                {
                    ThMonitor(Settings.GetInstance()._OnlineSettings.BufferSize, nThRate);
                }
            }
        }

        /// <summary>
        /// Returns true when throttling is enabled and either timed throttling is off or the
        /// current time falls in the start–end window. Start and end are compared as minutes since
        /// midnight.
        /// </summary>
        private bool bShouldRunTrottleNow()
        {
            Settings oSettings = Settings.GetInstance();
            bool bReturnValue = false;
            if (oSettings._Configurations.ThrottleEnabled)        //Checking the Throttle Settings
            {
                if (oSettings._Configurations.EnableTimedThrottling)
                {
                    Int32 nStartThrotlling = oSettings._Configurations.ThrottleStartTime;
                    Int32 nEndThrotlling = oSettings._Configurations.ThrottleEndTime;
                    // TotalMinutes includes fractions, so 10:30:30 is 630.5.
                    double dTimeNowMinutes = DateTime.Now.TimeOfDay.TotalMinutes;
                    // Hitting either bound exactly counts as inside. This matters for a window
                    // that crosses midnight, whose comparisons below are strict.
                    if (dTimeNowMinutes == nStartThrotlling || dTimeNowMinutes == nEndThrotlling)
                    {
                        return true;
                    }
                    else if (nStartThrotlling <= nEndThrotlling)
                    {
                        return (dTimeNowMinutes >= nStartThrotlling && dTimeNowMinutes <= nEndThrotlling);
                    }
                    else
                    {
                        // Start after end means the window wraps past midnight. For example, start
                        // 1320 (22:00) and end 360 (06:00): 23:00 is 1380 > 1320, so true; 12:00
                        // is 720, so false.
                        return (dTimeNowMinutes < nEndThrotlling || dTimeNowMinutes > nStartThrotlling);
                    }
                }
                else
                    bReturnValue = true;
            }
            return bReturnValue;
        }

        /// <summary>
        /// For each path, removes the first queued upload whose CallBackPath or VSSPath matches,
        /// ignoring case. So each path removes at most one entry.
        /// </summary>
        public void AbortFile(List<String> filePaths)
        {
            if (lstFilesToBeUploaded == null)
                return;

            foreach (String sPath in filePaths)
            {
                foreach (OnlineFile onlineFile in lstFilesToBeUploaded)
                {
                    // The break after Remove stops the enumeration at once; continuing to
                    // enumerate the list after changing it would throw.
                    if (string.Compare(onlineFile.CallBackPath, sPath, true) == 0)
                    {
                        lstFilesToBeUploaded.Remove(onlineFile);
                        break;
                    }
                    else if (string.Compare(onlineFile.VSSPath, sPath, true) == 0)
                    {
                        lstFilesToBeUploaded.Remove(onlineFile);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Single-path form: it removes the first queued upload whose CallBackPath or VSSPath
        /// matches, ignoring case, and returns at once so the changed list is not enumerated
        /// further.
        /// </summary>
        public void AbortFile(string filePath)
        {
            if (lstFilesToBeUploaded == null)
                return;

            foreach (OnlineFile onlineFile in lstFilesToBeUploaded)
            {
                if (string.Compare(onlineFile.CallBackPath, filePath, true) == 0)
                {
                    lstFilesToBeUploaded.Remove(onlineFile);
                    return;
                }
                else if (string.Compare(onlineFile.VSSPath, filePath, true) == 0)
                {
                    lstFilesToBeUploaded.Remove(onlineFile);
                    return;
                }
            }
        }

        /// <summary>
        /// Stops the speed-monitor thread. It sets the abort event, waits up to 5 s for the thread
        /// to finish, pauses 1 s, then checks once a second for up to 10 more seconds before
        /// calling Abort, so the worst case is about 16 s. Any exception is swallowed.
        /// </summary>
        public void AbortSpeed()
        {
            try
            {
                //Kill the Thread that is Calculating the Speed
                if (_AbortSpeedCalculation != null)
                    _AbortSpeedCalculation.Set();

                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                {
                    _UploadBandWidthMonitorThread.Join(5000);
                }
                System.Threading.Thread.Sleep(1000);
                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                {
                    int i = 0;
                    // wait for threads to exit
                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        i++;
                    } while (_UploadBandWidthMonitorThread.IsAlive && i < 10);

                    // if not terminated, abort them
                    if (_UploadBandWidthMonitorThread.IsAlive)
                        _UploadBandWidthMonitorThread.Abort();
                }

                // The field is cleared whether or not the thread ended by itself.
                _UploadBandWidthMonitorThread = null;
            }
            catch (Exception ex)
            {
                //Dont do anything .. Its a monitor.Ignore.
            }
        }

        /// <summary>
        /// Speed-monitor loop: every 500 ms it measures bytes moved since the last tick, queues
        /// rates for upload and download, and sends a SpeedInfo message. It runs until the abort
        /// event is set, a download is aborted or bOperationAborted is true.
        /// </summary>
        private void oBandWidthMonitor_Elapsed()
        {
            try
            {
                // An invariant culture keeps number formatting in the SpeedInfo message
                // independent of the machine's locale.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("");
                // Seeding the previous totals keeps the first tick from counting all bytes moved
                // before monitoring began.
                dLastBytesSent = actualTotalUpload;
                dLastBytesRecived = actualDownloaded;
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Failed to Create Performance Counter for the Process ", LogActionStatus.Warning, LogActionType.Error);
            }

            DateTime dtStartTime = new DateTime(0);
            int nInterval = 500;
            // The wait doubles as the tick timer: a set event ends the loop at once instead of
            // after the next sample.
            while (!_AbortSpeedCalculation.WaitOne(nInterval))
            {
                try
                {
                    if (_AbortSpeedCalculation.WaitOne(0)) break;
                    if (enumCurrentAction == OnlineAction.Download && bDownloadAbort) break;
                    double dBytesSent = 0;
                    double dBytesRecived = 0;
                    // Deltas over a 500 ms tick are doubled to get bytes per second. For example,
                    // 3000 bytes sent since the last tick gives 6000.
                    dBytesSent = actualTotalUpload - dLastBytesSent;
                    dBytesRecived = actualDownloaded - dLastBytesRecived;

                    dLastBytesSent = actualTotalUpload;
                    dLastBytesRecived = actualDownloaded;
                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {
                        // When throttling is off, only positive samples are recorded, so idle
                        // ticks do not pull the average down. When it is on, zero samples are
                        // recorded too.
                        if (dBytesSent * 2 > 0)
                        {
                            lock (qUploadTimes)
                            {
                                if (_AbortSpeedCalculation.WaitOne(0)) break;
                                // One old sample is dequeued before each new one is added, so this
                                // loop never makes the upload queue longer than one more than its
                                // length at the start.
                                if (qUploadTimes.Count > 0)
                                    qUploadTimes.Dequeue();
                                qUploadTimes.Enqueue((double)dBytesSent * 2);
                            }
                        }
                    }
                    else
                    {
                        lock (qUploadTimes)
                        {
                            if (_AbortSpeedCalculation.WaitOne(0)) break;
                            if (qUploadTimes.Count > 0)
                                qUploadTimes.Dequeue();
                            qUploadTimes.Enqueue((double)dBytesSent * 2);
                        }
                    }
                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {
                        if (dBytesRecived * 2 > 0)
                        {
                            lock (qDownloadTimes)
                            {
                                // The download queue grows to 11 samples and then alternates: at
                                // 11 a tick drops the oldest without adding, and at 10 the next
                                // tick adds again.
                                if (qDownloadTimes.Count <= 10)
                                {
                                    qDownloadTimes.Enqueue((double)dBytesRecived * 2);
                                }
                                else
                                {
                                    if (qDownloadTimes.Count > 0)
                                        qDownloadTimes.Dequeue();
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (qDownloadTimes)
                        {
                            if (qDownloadTimes.Count <= 10)
                            {
                                qDownloadTimes.Enqueue((double)dBytesRecived * 2);
                            }
                            else
                            {
                                if (qDownloadTimes.Count > 0)
                                    qDownloadTimes.Dequeue();
                            }
                        }
                    }
                    DateTime dTimeNow = DateTime.Now;
                    // The message is sent with false as the second argument, unlike the completion
                    // replies, which pass true.
                    vSendPipeMessage(string.Format(XmlTemplates.SpeedInfo, sGUID, nID, dCalculateDownloadSpeed(), dCalculateUploadSpeed()), false);

                    if (_AbortSpeedCalculation.WaitOne(0)) break;

                    // Ends monitoring when the whole operation has been aborted.
                    if (bOperationAborted)
                        break;
                }
                catch (Exception ex)
                {
                    ologger.LogException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Disposes the online object and clears the reference, so later calls see null.
        /// </summary>
        public void vDispose()
        {
            if (onlineObject != null) onlineObject.Dispose();
            onlineObject = null;
        }
    }
}
