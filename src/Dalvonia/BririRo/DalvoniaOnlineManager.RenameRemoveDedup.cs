/*
 * Runs the manager's background work for renaming files, removing files, remote sync, duplicate
 * checks and new-folder checks. Each action uses its own plugin object, created on first use by
 * CreateOnlineInstance and cached in a field. Most actions follow one shape: clear
 * bOnlineErrorOccured, set an action flag, create the shared one-minute connection-resume timer if
 * it is missing, and block on ResumeSignal when no network is up. They then call the plugin, block
 * on ResumeSignal again, and loop while bOperationPaused. Plugin completion handlers remove
 * finished items from the shared queues under locks. Remote sync instead splits request XML into
 * chunks of up to 100 nodes in DicRemoteSyncRequests, sends them, retries failures once and
 * reports over the pipe.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using LanreNor;
using System.Globalization;
using Timeline.Online;
using System.Timers;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using JalteTra;
using System.Xml;
using System.Net.NetworkInformation;
namespace BririRo
{
   public partial class DalvoniaOnlineManager : SharedEvents
    {
    #region Rename Files

        /// <summary>
        /// Renames everything queued in lstFilesToBeRenamed. It returns early, without decrementing
        /// iActionPending, when the plugin object cannot be created, the operation is aborted, the
        /// queue is null or empty, an online error was flagged, or pausing repeats too often. Only
        /// the path that reaches the break decrements the count.
        /// </summary>
        private void vProcessRenameAction()
        {
            // Cleared at the start so that only errors reported through onlineObject_ErrorOccurred
            // during this run stop it after Rename.
            bOnlineErrorOccured = false;
            bIsRenameAction = true;
            // The resume timer is shared by all actions here and created only once. Its Elapsed
            // handler is attached, but this method does not start it.
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;//1 min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            // With no network interface up, an error is reported and the thread blocks on
            // ResumeSignal until it is set elsewhere. It then carries on without checking the
            // network again.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.OM_NoNetworkAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();

            }
            // Counts passes that ended paused. On the sixth pause iCounter becomes 6, which is
            // greater than 5, so the method gives up and returns.
            int iCounter = 0;
            do
            {
                // The instance is cached in onlineObjecRename, so the handlers below are attached
                // only when it is first created and are not attached again on retries.
                if (onlineObjecRename == null)
                {
                    onlineObjecRename = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjecRename != null)
                    {
                        onlineObjecRename.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                        onlineObjecRename.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObjecRename.RenameMultiFilesComplete += new OnlineHandlerBase.FilesOperationsCompleteDelegate(onlineObjecRename_RenameMultiFilesComplete);
                        onlineObjecRename.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                        onlineObjecRename.SetSettings(oSettings.PluginSettings);
                    }
                    if (onlineObjecRename == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Rename", LogActionStatus.Unsuccess, LogActionType.Debug);
                        return;
                    }
                }
                if (bOperationAborted) return;
               
                // A null or empty queue ends the method without the decrement below. The queue
                // shrinks as onlineObjecRename_RenameMultiFilesComplete removes finished names.
                if (lstFilesToBeRenamed != null && lstFilesToBeRenamed.Count > 0)
                {
                    // If the plugin throws NotImplementedException for Rename, it is swallowed and
                    // control falls through to the pause check as if the call had run.
                    try  
                    {   
                         
                            // The whole pending list is passed to the plugin. Completions come
                            // back through RenameMultiFilesComplete, which removes names from this
                            // same list under a lock.
                            onlineObjecRename.Rename(lstFilesToBeRenamed);

                            if (bOnlineErrorOccured)
                                return;
                       
                    }
                    catch (System.NotImplementedException) { /* Method is not Implemented*/ }

                    #region Pause and Connection Resume
                     
                        // Blocks until ResumeSignal is set, so a paused or disconnected session
                        // waits here before deciding to finish or retry.
                        ResumeSignal.WaitOne();
                        if (bAbort) return;
                        // A paused pass counts as not completed: the loop runs again and resends
                        // whatever is still left in lstFilesToBeRenamed.
                        if (bOperationPaused)
                        {
                            if (ologger != null) ologger.LogToFile("Not Completed 'Rename files encounterd ...'", LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                            iCounter++;
                            if (iCounter > 5)
                        return;
                            continue;
                            //if it was paused
                        }
                    #endregion

                }
                else
                    return;

                // Reached only after a pass that was neither aborted nor paused.
                break;
            } while (true);

            // Interlocked keeps the shared pending-action count consistent when several action
            // threads finish at the same time.
            System.Threading.Interlocked.Decrement(ref iActionPending);
        }

        /// <summary>
        /// Handles a batch completion from the plugin for renames. Every name in filesNames is
        /// logged and removed from lstFilesToBeRenamed. Each name is also stored in a
        /// name-to-success map, which is passed to any RenameFilesComplete subscribers.
        /// </summary>
        void onlineObjecRename_RenameMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            Dictionary<string, bool> dicFilesStates = new Dictionary<string, bool>();

            foreach (string sfileName in filesNames)
            {
                if (ologger != null)
                    ologger.LogToFile("Rename Complete for the file ::: " + sfileName +
                          "Error Code  ::: " + errorCode.ToString() +
                          "Eror Message ::: " + errorMessage,
                          LogActionStatus.Unsuccess, LogActionType.FileDeleted);
                // Locked because this handler can run while the action thread is using the same
                // list. Removing a name that is not in the list does nothing.
                lock (lstFilesToBeRenamed)
                {
                    lstFilesToBeRenamed.Remove(sfileName);
                }
                // One errorCode covers the whole batch, so every name gets the same value; for
                // example Success gives true for each. A repeated name simply overwrites its
                // entry.
                dicFilesStates[sfileName] = errorCode == DalvoniaErrorCodes.Success;
            }
            if (RenameFilesComplete != null) RenameFilesComplete(dicFilesStates);
        }
        #endregion

        #region Remove Files

        /// <summary>
        /// Follows the same flow as the rename action, but for lstFilesToBeRemoved and with no cap
        /// on paused retries. It keeps looping for as long as each pass ends paused.
        /// </summary>
        private void vProcessRemoveAction()
        {
            bOnlineErrorOccured = false;
            bIsRemoveAction = true;
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;//1 min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.OM_NoNetworkAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();

            }
            while (true)
            {
                // Cached like the rename instance, so its handlers are attached only on first
                // creation.
                if (onlineObjecRemove == null)
                {
                    onlineObjecRemove = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjecRemove != null)
                    {
                        onlineObjecRemove.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                        onlineObjecRemove.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObjecRemove.RemoveMultiFilesComplete += new OnlineHandlerBase.FilesOperationsCompleteDelegate(onlineObjecRemove_RemoveMultiFilesComplete);
                        onlineObjecRemove.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                        onlineObjecRemove.SetSettings(oSettings.PluginSettings);
                    }
                    if (onlineObjecRemove == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Remove", LogActionStatus.Unsuccess, LogActionType.Debug);
                        return;
                    }
                }
                if (bOperationAborted) return;

                if (lstFilesToBeRemoved != null && lstFilesToBeRemoved.Count > 0)
                {
                    
                    try
                    {
                        // Completions arrive through RemoveMultiFilesComplete, which trims
                        // lstFilesToBeRemoved before any retry pass resends the list.
                        onlineObjecRemove.Remove(lstFilesToBeRemoved);
                        if (bOnlineErrorOccured)
                            return;
                    }
                    catch (System.NotImplementedException) { /* Method is not Implemented*/ }
                    #region Pause and Connection Resume
                   
                        // After ResumeSignal is set, an abort ends the method and a pause sends
                        // the remaining entries again.
                        ResumeSignal.WaitOne();
                        if (bAbort) return;
                        if (bOperationPaused)
                        {
                            if (ologger != null) ologger.LogToFile("Not Completed 'Remove files encounterd ...'", LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                            continue;
                            //if it was paused
                        }
                    #endregion

                 
                }
                else
                    return;

                //Decrement the Completed Action Count

                break;
            }


            System.Threading.Interlocked.Decrement(ref iActionPending);

        }

        /// <summary>
        /// Logs each name and removes it from lstFilesToBeRemoved under a lock. Unlike the rename
        /// handler it raises no event and ignores errorCode, so failed removals also leave the
        /// queue.
        /// </summary>
        void onlineObjecRemove_RemoveMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {

            foreach (string sfileName in filesNames)
            {
                if (ologger != null) ologger.LogToFile("Remove Complete for the file ::: " + sfileName +
                          "Error Code  ::: " + errorCode.ToString() +
                          "Eror Message ::: " + errorMessage,
                          LogActionStatus.Unsuccess, LogActionType.FileDeleted);
                lock (lstFilesToBeRemoved)
                {
                    lstFilesToBeRemoved.Remove(sfileName);
                }

            }

        }

        #endregion

        #region Remote Sync Action

        /// <summary>
        /// Sometimes This method do not recieve the RemoteSync EVent due to queing problem (work from the next Remote sync ).
        ///    sloution: by sending the XML file a long with a uniqe Key  and  store it in a dictonar of requests untill you recieve
        ///    completion success for this spesifc uniqe key
        /// </summary>
        private void vSendRemoteSyncRequest(string sXMLPart, OnlineHandlerBase onlineObject, int nFilesCount, string sFromStartTag)
        {
            // Sends one request chunk to the plugin and removes it from DicRemoteSyncRequests only
            // when RemoteSyncRequest returns true. Failed chunks stay in the dictionary for the
            // retry pass in vProcessRemoteSyncAction. The caller passes its running chunk position
            // as nFilesCount, so the logged "FilesCount" is that position, not a file total.
            string sRemoteSyncResult = string.Empty;
            DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.NO_ERROR;

            // The splitting step has normally stored this chunk already. The guard adds it only
            // when it is missing, because Add with an existing key would throw.
            if (!DicRemoteSyncRequests.ContainsKey(sXMLPart))
                DicRemoteSyncRequests.Add(sXMLPart, sFromStartTag);
            
            bool bRemoteSyncOperation = onlineObject.RemoteSyncRequest(sXMLPart, out errorCode, out sRemoteSyncResult);

            // The result XML from the plugin is only logged. Success is decided by the returned
            // bool alone.
            ologger.LogToFile("Recieving Remote Sync Result from Component  Operation Result ::: " + bRemoteSyncOperation.ToString() +
                " FilesCount   " + nFilesCount+
                "  Error Code :::  " + errorCode +
                "  Result XML :::  " + sRemoteSyncResult, LogActionStatus.Unsuccess, LogActionType.CommandMessage);

            if (bRemoteSyncOperation)
            {
                ologger.LogToFile("Removing Success Request with Index  ::: " + bRemoteSyncOperation.ToString() +
               " FilesCount" + nFilesCount +
               "  Error Code :::  " + errorCode +
               "  Result XML :::  " + sRemoteSyncResult, LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                
                // Removing the key is the only thing that marks a chunk as done.
                DicRemoteSyncRequests.Remove(sXMLPart);
                sXMLPart = null;
            }



        }

        /// <summary>
        /// Handles one remote-sync request. The argument must be an XmlDocument; the cast happens
        /// before the try, so any other type throws out of this method.
        /// </summary>
        private void vProcessRemoteSyncAction(object xmlDocRemoteSyncAction)
        {
            // CultureInfo with an empty name is the invariant culture, so text formatted on this
            // thread does not change with the machine's locale.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // While bIsRemoteSyncRunnig is true, a second call skips the work. The flag is set
            // back to false after the run, including after a caught exception.
            if (!bIsRemoteSyncRunnig)
            {
                bIsRemoteSyncRunnig = true;
                string sFromStartTag = string.Empty;
                XmlDocument xmlDocRemoteSync = (XmlDocument)xmlDocRemoteSyncAction;
                try
                {
                    bIsRemoteSyncAction = true;
                    if (oConnectionResumeTimer == null)
                    {
                        oConnectionResumeTimer = new System.Timers.Timer();
                        oConnectionResumeTimer.Interval = 60000;//1 min
                        oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
                    }
                    // Unlike the other actions, no completion handlers are attached here, because
                    // success is read from RemoteSyncRequest's return value. SetSettings runs only
                    // after the null check.
                    if (onlineObjectRemotyeSync == null)
                    {
                        onlineObjectRemotyeSync = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                        if (onlineObjectRemotyeSync != null)
                        {
                            onlineObjectRemotyeSync.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                            onlineObjectRemotyeSync.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        }
                        if (onlineObjectRemotyeSync == null)
                        {
                            if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Remote Sync Action", LogActionStatus.Unsuccess, LogActionType.Debug);
                            bIsRemoteSyncRunnig = false;
                            return;
                        }
                        onlineObjectRemotyeSync.SetSettings(oSettings.PluginSettings);
                    }

                    // Builds "FromStart|UpdateRun", using empty text for a missing node. For
                    // example, values true and 3 give "true|3", and both nodes missing give "|".
                    // The separator is always present, so Split('|') later always yields two
                    // parts.
                    sFromStartTag = (xmlDocRemoteSync.SelectSingleNode("OnlineApi/Action/FromStart") == null ? string.Empty : xmlDocRemoteSync.SelectSingleNode("OnlineApi/Action/FromStart").InnerText) + "|" + (xmlDocRemoteSync.SelectSingleNode("OnlineApi/Action/UpdateRun") == null ? string.Empty : xmlDocRemoteSync.SelectSingleNode("OnlineApi/Action/UpdateRun").InnerText);
                    if (ologger != null)
                    {
                        ologger.LogToFile("Readinfg FromStart Tag from RemoteSync Request XM ::: value :::" + (sFromStartTag != string.Empty ? sFromStartTag.Split('|')[0] : "  "), LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                        ologger.LogToFile("Readinfg UpdateRun Tag from RemoteSync Request XM ::: value :::" + (sFromStartTag != string.Empty ? sFromStartTag.Split('|')[1] : "  "), LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                    }

                    // Each stored chunk holds at most this many Request nodes.
                    int nRecordsNummer = 100; //Number of records inside each Request
                    XmlNodeList nodesRemotyeSyncRequestList = xmlDocRemoteSync.SelectNodes("OnlineApi/Action/Requests/Request");
                    if (ologger != null)
                        ologger.LogToFile("DUMPING Remote Sync to DISK :::: " + nodesRemotyeSyncRequestList.Count, LogActionStatus.Seccuss, LogActionType.CommandMessage);

                    #region Requests XML Split 
                    // Up to 100 nodes, including none, become one chunk keyed by the OuterXml of
                    // the whole Requests element. Larger lists are rebuilt into bare
                    // "<Requests>...</Requests>" strings. If the Requests element is missing,
                    // SelectSingleNode returns null and the exception that follows is caught and
                    // logged below.
                    if (nodesRemotyeSyncRequestList.Count <= nRecordsNummer)// Request Number is 100 xml nodes each
                    {
                        string sRemoteSyncRequest = xmlDocRemoteSync.SelectSingleNode("OnlineApi/Action/Requests").OuterXml;
                        // The request XML is the key, so identical chunks are stored and sent
                        // once. The value carries the start tag.
                        if (!DicRemoteSyncRequests.ContainsKey(sRemoteSyncRequest))

                            DicRemoteSyncRequests.Add(sRemoteSyncRequest, sFromStartTag);

                    }
                    else
                    {
                        // With 250 nodes, the loop stores nodes 0-99 at i = 100 and 100-199 at i =
                        // 200, leaving nRangeCounter at 2. The tail block then stores 200-249.
                        // With exactly 200 nodes, the loop stores only 0-99 and the tail stores
                        // 100-199.
                        int nModulus = nodesRemotyeSyncRequestList.Count % nRecordsNummer;
                        StringBuilder sbRemoteSyncRequests = new StringBuilder();
                        int nRangeCounter = 0;

                        for (int i = 0; i < nodesRemotyeSyncRequestList.Count; i++)
                        {
                            // Splitting can be held at any node while ResumeSignal is unset.
                            ResumeSignal.WaitOne();


                            // A chunk is written when i reaches a multiple of 100 and covers the
                            // 100 nodes before i. i = 0 is excluded so that no empty chunk is
                            // made.
                            if (i % nRecordsNummer == 0 && i != 0)
                            {

                                int nLocalRecordCounter = 0;
                                for (int j = nRangeCounter * nRecordsNummer; j < i; j++)
                                {

                                    sbRemoteSyncRequests.Append(nodesRemotyeSyncRequestList[j].OuterXml);
                                    nLocalRecordCounter++;
                                }

                                if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sbRemoteSyncRequests.ToString() + "</Requests>"))
                                    DicRemoteSyncRequests.Add("<Requests>" + sbRemoteSyncRequests.ToString() + "</Requests>", sFromStartTag);

                                nRangeCounter++;

                               

                                // Each chunk starts with a fresh builder so it does not repeat the
                                // nodes of the one before.
                                sbRemoteSyncRequests = null;
                                sbRemoteSyncRequests = new StringBuilder();

                            }
                        }

                        // nModulus is never negative, so this block always runs and stores the
                        // range from nRangeCounter*100 to the end. That range always holds at
                        // least one node, because the loop's last flush happens at an index below
                        // Count.
                        if (nModulus >= 0)
                        {
                            int nLocalRecordCounterModulus = 0;
                            for (int k = nRangeCounter * nRecordsNummer; k < nodesRemotyeSyncRequestList.Count; k++)
                            {

                                sbRemoteSyncRequests.Append(nodesRemotyeSyncRequestList[k].OuterXml);
                                nLocalRecordCounterModulus++;
                            }

                            nRangeCounter++;

                            if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sbRemoteSyncRequests.ToString() + "</Requests>"))
                                DicRemoteSyncRequests.Add("<Requests>" + sbRemoteSyncRequests.ToString() + "</Requests>", sFromStartTag);

                            sbRemoteSyncRequests = null;
                            sbRemoteSyncRequests = new StringBuilder();
                        }
                    }
                    #endregion

                    #region Requesting Remote Sync from the Online Plugin
                    if (ologger != null)
                        ologger.LogToFile("END DUMPING Remote Sync to DISK :::: " + nodesRemotyeSyncRequestList.Count, LogActionStatus.Successful, LogActionType.CommandMessage);
                    
                    if(ologger!=null)
                        ologger.LogToFile("Total Number of Files for Remote Sync :::: " + nodesRemotyeSyncRequestList.Count, LogActionStatus.Unsuccess, LogActionType.CommandMessage);

                     // Waits once on ResumeSignal before any chunk is sent.
                     ResumeSignal.WaitOne();
                    int nIndex = 0;

                    // vSendRemoteSyncRequest removes successful keys while this loop runs.
                    // Enumerating a Dictionary's Keys directly while it changes would throw
                    // InvalidOperationException.
                    string[]  rskeys=new string[DicRemoteSyncRequests.Keys.Count];
                    // You should always make a copy, 
                    //because you may recieve other sognale that partial requset fail and re-add to the list
                    DicRemoteSyncRequests.Keys.CopyTo(rskeys, 0);
                    
                    foreach (string sKey in rskeys)
                    {
                        // Counts chunks from 1. The count is passed on only for logging.
                        nIndex ++;
                        vSendRemoteSyncRequest(sKey, onlineObjectRemotyeSync, nIndex, sFromStartTag);
                    }
                    if (ologger != null)
                        ologger.LogToFile("Checking the faild Request with  .... Count ::: " + DicRemoteSyncRequests.Count, LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                    // One retry pass for chunks that failed the first time. Any chunk still
                    // failing after it makes the reported result "False".
                    if (DicRemoteSyncRequests.Count > 0)
                    {
                        string[] rskeys2 = new string[DicRemoteSyncRequests.Keys.Count];
                        // You should always make a copy, 
                        //because you may recieve other sognale that partial requset fail and re-add to the list
                        DicRemoteSyncRequests.Keys.CopyTo(rskeys2, 0);

                        foreach (string sKey in rskeys2)
                        {
                            // Each retry waits on ResumeSignal, so a pause can hold the pass
                            // between chunks.
                            ResumeSignal.WaitOne();
                            string sRemoteSyncResult2 = string.Empty;
                            DalvoniaErrorCodes errorCode2 = DalvoniaErrorCodes.NO_ERROR;
                            // Calls the plugin directly instead of through vSendRemoteSyncRequest,
                            // and still removes the key only on success.
                            bool bRemoteSyncOperation2 = onlineObjectRemotyeSync.RemoteSyncRequest(sKey, out errorCode2, out sRemoteSyncResult2);

                            if (ologger != null) 
                                ologger.LogToFile("Recieving Remote Sync Result from Component (After Retry )  Operation Result ::: " + bRemoteSyncOperation2.ToString() +
                                "  Error Code :::  " + errorCode2 +
                                "  Result XML :::  " + sRemoteSyncResult2, LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                            if (bRemoteSyncOperation2)
                                DicRemoteSyncRequests.Remove(sKey);
                         
                        }
                        rskeys2 = null;
                    }
                    #endregion
                    #region Sending Remote Sync Complete to Service
                    string sPipeMessage = string.Empty;
                    // "True" only when every chunk succeeded in one of the two passes. The two
                    // halves of the start tag fill the last template arguments, FromStart first
                    // and then UpdateRun.
                    if (DicRemoteSyncRequests.Count == 0)
                    {
                        sPipeMessage = string.Format(XmlTemplates.RemoteSyncComplete, sGUID, nID, "True", sFromStartTag.Split('|')[0], sFromStartTag.Split('|')[1]);

                    }
                    else
                    {
                        sPipeMessage = string.Format(XmlTemplates.RemoteSyncComplete, sGUID, nID, "False", sFromStartTag.Split('|')[0], sFromStartTag.Split('|')[1]);

                    }
                    // Reports completion to the service through vSendPipeMessage, passing true as
                    // the other completion messages here do.
                    vSendPipeMessage(sPipeMessage, true);
                    if (ologger != null) ologger.LogToFile("Sending RemoteSync Complete Response to the Service ::::   " + sPipeMessage, LogActionStatus.Unsuccess, LogActionType.CommandMessage);

                    #endregion

                    rskeys = null;
                    // Decremented only when the whole run completes; an exception skips it.
                    System.Threading.Interlocked.Decrement(ref iActionPending);

                }
                catch (Exception ex)
                {
                    // Any exception during the run, such as a missing Requests element, is logged
                    // and swallowed. No completion message is sent for that run.
                    if (ologger != null) ologger.LogToFile("REMOTE SYNC ECXEPION " + ex.Message, LogActionStatus.Unsuccess, LogActionType.CommandMessage);
                }
                finally
                {   // Cleaning
                    xmlDocRemoteSyncAction = null;
                    xmlDocRemoteSync = null;
                    // The dictionary is emptied on every exit from the try, so chunks from a
                    // failed run are not carried into the next request. GC.Collect forces a
                    // collection after the large XML strings are released.
                    DicRemoteSyncRequests.Clear();
                    GC.Collect();
                }

            }

            // Lets the next remote-sync request start.
            bIsRemoteSyncRunnig = false;
        }

        #endregion

        #region Check File De-DuplicationAction

        /// <summary>
        /// Sends every queued OnlineFile in lstFilesToBeCheckedForDeDuplication to the plugin's
        /// DeDuplicationCheck in batches, then tells the service the dedup queue is done. Results
        /// come back through the handlers attached at creation.
        /// OnlineObjectCheckDup_RemoveDedupEntryEvent removes entries from the queue, so a paused
        /// pass resends only what is left.
        /// </summary>
        private void vProcessCheckDeDuplicationAction()
        {
            bOnlineErrorOccured = false;
            bIsDeDupAction = true;
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;//1 min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.OM_NoNetworkAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();

            }
            while (true)
            {
                // The dedup-specific handlers, including the one that shrinks the queue, are
                // attached once, when the instance is first created.
                if (onlineObjectCheckDup == null)
                {

                    onlineObjectCheckDup = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjectCheckDup != null)
                    {
                        onlineObjectCheckDup.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                        onlineObjectCheckDup.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlineObjectCheckDup.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);

                    }
                    if (onlineObjectCheckDup == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Check De-Debuplication Action", LogActionStatus.Unsuccess, LogActionType.Debug);
                        return;
                    }

                    onlineObjectCheckDup.FilesDeDuplicationCheck += new OnlineHandlerBase.DeDuplicationCheckDelegate(onlineObject_CheckDeDuplicationComplete);
                    onlineObjectCheckDup.RemoveDedupEntryEvent += new OnlineHandlerBase.RemoveDedupEntry(OnlineObjectCheckDup_RemoveDedupEntryEvent);
                    onlineObjectCheckDup.DeletedfilesFromWebEvent += new OnlineHandlerBase.DeletedFilesFromWebDelegate(onlineObject_DeletedfilesFromWebEvent);
                    onlineObjectCheckDup.RemoveItemEvent += new OnlineHandlerBase.RemoveItemDelegate(OnlineObjectCheckDup_RemoveItemEvent);
                    onlineObjectCheckDup.SetSettings(oSettings.PluginSettings);
                }

                // A null or empty queue goes straight to the completion message below. The service
                // is therefore told the queue is complete even when nothing was checked.
                if (lstFilesToBeCheckedForDeDuplication != null && lstFilesToBeCheckedForDeDuplication.Count > 0)
                {


                    // The loop walks a ToArray snapshot, so handlers that remove queue entries
                    // during the walk do not disturb it.
                    OnlineHandlerBase.GSFile[] gsAr = new OnlineHandlerBase.GSFile[lstFilesToBeCheckedForDeDuplication.Count];
                    int iCounter = 0;
                    foreach (OnlineFile of in lstFilesToBeCheckedForDeDuplication.ToArray())
                    {
                        OnlineHandlerBase.GSFile gs = new OnlineHandlerBase.GSFile();

                        // Queued sources carry a "|DeDup" marker, which is stripped so the plugin
                        // gets the plain source; for example "photo.jpg|DeDup" becomes
                        // "photo.jpg".
                        gs.fileSource = of.FileSource.Replace("|DeDup", "");
                        gs.fileDestination = of.FileDestination;

                        gs.fileSize = of.FileSize;
                        gs.fileUnCompressedSize = of.FileUnCompressedSize;
                        gs.fileCompressedSize = of.FileCompressedSize;
                        gs.fileCost = of.FileCost;

                        gs.sCallBackPath = of.CallBackPath;
                        gs.fileHash = of.FileHash;
                        gs.lModificationDate = of.FileModifcationDate;
                        gs.lCreationDate = of.FileCreationDate;
                        gs.IsThumbnail = of.IsThumbnailFile;
                        gs.IsSQLDBBackup = of.IsSQLDBBackup;

                        if (!gs.IsThumbnail) // Not a thumbnail file
                        {
                            // For non-thumbnails, ValidateColdStorageitem is given the current
                            // cold-storage bit, and its answer sets or clears csFlag on the queued
                            // OnlineFile itself. The change therefore stays on the queue entry as
                            // well as reaching gs. Thumbnail flags pass through unchanged.
                            if (Dalvonia.Settings.ValidateColdStorageitem((of.FileFlags & csFlag) == csFlag))
                                of.FileFlags = of.FileFlags | csFlag;
                            else
                                of.FileFlags = of.FileFlags & (~csFlag);
                        }

                        gs.nFileFlags = of.FileFlags;
                        gs.smallThumbHash = of.SmallThumbHash;
                        gs.exifDataAsXML = of.ExifInfostringsAsXML;
                        gs.nFilesAttributes = of.FilesAttributes;
                        gs.largeThumbHash = of.LargeThumbHash;
                        gs.OCRLanguage = of.OCRLanguage;
                        gs.OCRPageCount = of.OCRPageCount;
                        gs.DriveType = of.DriveType;

                        gsAr[iCounter] = gs;
                        iCounter++;

                    }


                    #region Sending BulkActions to the plugin in 50 files per bulk

                    // The batch size comes from SpeedSamplePopulationLimit rather than a fixed
                    // number.
                    int iBulkSize = SpeedSamplePopulationLimit; //BufferBulkSize


                    // Only arrays strictly smaller than the batch size go in a single call. An
                    // array exactly the batch size takes the split path and is sent as one full
                    // batch.
                    if (iBulkSize > gsAr.Length)
                    {
                        onlineObjectCheckDup.DeDuplicationCheck(gsAr);
                        if (bOnlineErrorOccured) return;
                    }
                    else
                    {
                        // With 120 files and batch size 50, modulus is 2, giving full batches 0-49
                        // and 50-99. The 20 left over go in a third call covering 100-119. index
                        // is 2 after the loop, which is why the tail starts at iBulkSize * index.
                        int modulus = gsAr.Length / iBulkSize;
                        bool modulusPartition = (gsAr.Length % iBulkSize == 0) ? false : true;
                        int index = 0;

                        for (index = 0; index < modulus; index++)
                        {
                            // Abort and ResumeSignal are checked before each batch, so a pause
                            // holds sending between batches. An abort returns without the
                            // completion message or the decrement.
                            if (bAbort) return;
                            ResumeSignal.WaitOne();
                            OnlineHandlerBase.GSFile[] gsBulk = new OnlineHandlerBase.GSFile[iBulkSize];

                            for (int i = 0; i < iBulkSize; i++)
                            {
                                gsBulk[i] = gsAr[i + (index * iBulkSize)];
                            }

                            onlineObjectCheckDup.DeDuplicationCheck(gsBulk);
                            // An error flagged during a batch stops the whole action. Later
                            // batches are not sent and iActionPending is left unchanged.
                            if (bOnlineErrorOccured) return;

                        }
                        if (modulusPartition)
                        {
                            if (bAbort) return;
                            ResumeSignal.WaitOne();


                            OnlineHandlerBase.GSFile[] gsBulkModulus = new OnlineHandlerBase.GSFile[(gsAr.Length % iBulkSize)];

                            for (int i = 0; i < (gsAr.Length % iBulkSize); i++)
                            {
                                gsBulkModulus[i] = gsAr[(iBulkSize * index) + i];
                            }

                            onlineObjectCheckDup.DeDuplicationCheck(gsBulkModulus);
                            if (bOnlineErrorOccured) return;

                        }
                    }

                    #region Pause and Connection Resume

                    // If the operation was paused, the loop rebuilds the array from whatever
                    // entries are still queued and sends them again.
                    ResumeSignal.WaitOne();
                    if (bAbort) return;
                    if (bOperationPaused)
                    {
                        if (ologger != null) ologger.LogToFile("Not Completed 'Check DeDup encounterd ...'", LogActionStatus.Unsuccess, LogActionType.CommandMessage);

                        continue;
                        //if it was paused
                    }
                    #endregion

                    #endregion



                }

                break;
            }

            // Every path that reaches here, including an empty queue, waits three seconds before
            // the completion message.
            System.Threading.Thread.Sleep(3000);
            //Chef for De-dup
            if (ologger != null)
                ologger.LogToFile("Sending Check DeDup Queue Complete Response to the Service :: ", LogActionStatus.Seccuss, LogActionType.PluginCommandResponse);

            // The completion XML carries sGUID and nID, the same identifiers used in the
            // remote-sync completion.
            string sPipeMessage = string.Format(XmlTemplates.CheckDeDupQueueComplete, sGUID, nID);
            vSendPipeMessage(sPipeMessage, true);

            System.Threading.Interlocked.Decrement(ref iActionPending);


        }

        /// <summary>
        /// Handles the plugin's notice to drop a dedup entry. It looks the file up in
        /// lstActionFiles under its name plus "|DeDup", removes it there and from the dedup queue,
        /// then deletes the ".GSxml" file beside FileName. Names that are not found are ignored.
        /// </summary>
        private void OnlineObjectCheckDup_RemoveDedupEntryEvent(string filesName, string sFilesIDz)
        {
            OnlineFile ofValue = null;
            // The lookup runs before the locks; each removal then takes the lock of the collection
            // it changes.
            if (lstActionFiles.TryGetValue(filesName + "|DeDup", out ofValue))//File is in the list so Status is Uploading
            {
                lock (lstActionFiles)
                {
                    lstActionFiles.Remove(filesName + "|DeDup");
                }

                lock (lstFilesToBeCheckedForDeDuplication)
                {
                    lstFilesToBeCheckedForDeDuplication.Remove(ofValue);
                }

                try
                {

                    // File.Delete does not throw when the file is absent. Other failures, such as
                    // access errors, are logged and swallowed.
                    File.Delete(ofValue.FileName + ".GSxml");


                }
                catch (Exception exOfDelete)
                {
                    ologger.LogToFile("Error while Deleting the file from HD ::: " + ofValue.FileName +
                        "Ex Message ::" + exOfDelete.Message, LogActionStatus.Unsuccess, LogActionType.FileDeleted);
                }

            }
        }

        private void OnlineObjectCheckDup_RemoveItemEvent(OnlineHandlerBase.GSFile file)
        {
            // Passes the file's callback path and source on to RemoveItemEvent.
            RemoveItemEvent(file.sCallBackPath, file.fileSource);
        }

        #endregion

        #region Check newfolders 

        /// <summary>
        /// Uses the same batching flow as the dedup check, but sends entries to the plugin's
        /// newfolder method and reports NewFolderQueueComplete. It reads the same
        /// lstFilesToBeCheckedForDeDuplication queue and sets bIsDeDupAction. It does not copy
        /// sCallBackPath into the GSFile entries.
        /// </summary>
        private void vProcessnewfolderAction()
        {
            bOnlineErrorOccured = false;
            bIsDeDupAction = true;
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;//1 min
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.OM_NoNetworkAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();

            }
            while (true)
            {
                // Besides the common handlers, only NewFolderCheck is attached, once, when the
                // instance is first created.
                if (onlinenewfolder == null)
                {

                    onlinenewfolder = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlinenewfolder != null)
                    {
                        onlinenewfolder.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                        onlinenewfolder.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        onlinenewfolder.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);

                    }
                    if (onlinenewfolder == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Folders Sync Action", LogActionStatus.Unsuccess, LogActionType.Debug);
                        return;
                    }

                    onlinenewfolder.NewFolderCheck += new OnlineHandlerBase.DeDuplicationCheckDelegate(onlinenewfolder_NewFolderCheck);
                    onlinenewfolder.SetSettings(oSettings.PluginSettings);
                }

                if (lstFilesToBeCheckedForDeDuplication != null && lstFilesToBeCheckedForDeDuplication.Count > 0)
                {


                    OnlineHandlerBase.GSFile[] gsAr = new OnlineHandlerBase.GSFile[lstFilesToBeCheckedForDeDuplication.Count];
                    int iCounter = 0;
                    foreach (OnlineFile of in lstFilesToBeCheckedForDeDuplication.ToArray())
                    {
                        OnlineHandlerBase.GSFile gs = new OnlineHandlerBase.GSFile();

                        gs.fileSource = of.FileSource.Replace("|DeDup", "");
                        gs.fileDestination = of.FileDestination;

                        gs.fileSize = of.FileSize;
                        gs.fileUnCompressedSize = of.FileUnCompressedSize;
                        gs.fileCompressedSize = of.FileCompressedSize;
                        gs.fileCost = of.FileCost;

                        gs.fileHash = of.FileHash;
                        gs.lModificationDate = of.FileModifcationDate;
                        gs.lCreationDate = of.FileCreationDate;
                        gs.IsThumbnail = of.IsThumbnailFile;
                        gs.IsSQLDBBackup = of.IsSQLDBBackup;

                        // The cold-storage bit is decided the same way as in the dedup check and
                        // is written back to the queued OnlineFile.
                        if (!gs.IsThumbnail) // Not a thumbnail file
                        {
                            if (Dalvonia.Settings.ValidateColdStorageitem((of.FileFlags & csFlag) == csFlag))
                                of.FileFlags = of.FileFlags | csFlag;
                            else
                                of.FileFlags = of.FileFlags & (~csFlag);
                        }

                        gs.nFileFlags = of.FileFlags;
                        gs.smallThumbHash = of.SmallThumbHash;
                        gs.exifDataAsXML = of.ExifInfostringsAsXML;
                        gs.nFilesAttributes = of.FilesAttributes;
                        gs.largeThumbHash = of.LargeThumbHash;
                        gs.OCRLanguage = of.OCRLanguage;
                        gs.OCRPageCount = of.OCRPageCount;
                        gs.DriveType = of.DriveType;

                        gsAr[iCounter] = gs;
                        iCounter++;

                    }


                    #region Sending BulkActions to the plugin in 50 files per bulk

                    // With 30 entries and batch size 50, all 30 go in a single newfolder call.
                    int iBulkSize = SpeedSamplePopulationLimit; // BufferBulkSize


                    if (iBulkSize > gsAr.Length)
                    {
                        onlinenewfolder.newfolder(gsAr);
                        if (bOnlineErrorOccured) return;
                    }
                    else
                    {
                        // With 100 entries and batch size 50, modulus is 2 with no remainder, so
                        // there are two calls and no tail batch.
                        int modulus = gsAr.Length / iBulkSize;
                        bool modulusPartition = (gsAr.Length % iBulkSize == 0) ? false : true;
                        int index = 0;

                        for (index = 0; index < modulus; index++)
                        {
                            // Checked before each batch. An abort returns without reporting
                            // completion or decrementing iActionPending.
                            if (bAbort) return;
                            ResumeSignal.WaitOne();
                            OnlineHandlerBase.GSFile[] gsBulk = new OnlineHandlerBase.GSFile[iBulkSize];

                            for (int i = 0; i < iBulkSize; i++)
                            {
                                gsBulk[i] = gsAr[i + (index * iBulkSize)];
                            }

                            onlinenewfolder.newfolder(gsBulk);
                            // A flagged online error ends the action after the current batch.
                            if (bOnlineErrorOccured) return;

                        }
                        if (modulusPartition)
                        {
                            if (bAbort) return;
                            ResumeSignal.WaitOne();


                            OnlineHandlerBase.GSFile[] gsBulkModulus = new OnlineHandlerBase.GSFile[(gsAr.Length % iBulkSize)];

                            for (int i = 0; i < (gsAr.Length % iBulkSize); i++)
                            {
                                gsBulkModulus[i] = gsAr[(iBulkSize * index) + i];
                            }

                            onlinenewfolder.newfolder(gsBulkModulus);
                            if (bOnlineErrorOccured) return;

                        }
                    }

                    #region Pause and Connection Resume

                    // If the operation was paused, the loop rebuilds the batches from the entries
                    // still in the queue.
                    ResumeSignal.WaitOne();
                    if (bAbort) return;
                    if (bOperationPaused)
                    {
                        if (ologger != null) ologger.LogToFile("Not Completed newfolder encounterd ...'", LogActionStatus.Unsuccess, LogActionType.CommandMessage);

                        continue;
                        //if it was paused
                    }
                    #endregion

                    #endregion



                }

                break;
            }

            // Waits three seconds before reporting completion, including when the queue was empty.
            System.Threading.Thread.Sleep(3000);
            if (ologger != null)
                ologger.LogToFile("Sending newfolder Queue Complete Response to the Service :: ", LogActionStatus.Seccuss, LogActionType.PluginCommandResponse);

            // The completion message uses the new-folder template with the same sGUID and nID.
            string sPipeMessage = string.Format(XmlTemplates.NewFolderQueueComplete, sGUID, nID);
            vSendPipeMessage(sPipeMessage, true);

            // Reached only on the normal completion path, as in the other actions.
            System.Threading.Interlocked.Decrement(ref iActionPending);


        }

        #endregion
    }
}
