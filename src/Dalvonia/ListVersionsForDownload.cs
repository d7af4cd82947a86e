/*
 * Builds the list of file versions to restore from a remote service, working through a paged
 * request and response cycle. GetVersionsList runs on the caller's thread and groups the selected
 * items of each source machine into folder batches of five and file batches of up to 2000. For
 * each batch it sends a request and then polls _batchCompleteEvent until the response handlers set
 * it. oBririRo_MetaFunctionCompleteEvent parses each page into restore-list and delta-list entries
 * on the shared RestoreWorkers. It then either requests the next page through _delSendReq or
 * signals the batch as done. For cold-storage restores, a start request follows and carries the
 * job id and the ids of the files to skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Threading;

namespace Dalvonia
{
    /// <summary>
    /// Holds the per-run state shared between the blocking GetVersionsList loop and the
    /// asynchronous response handlers. That state is the current machine, batch, page index,
    /// marker, job id and the last result. A second GetVersionsList call overwrites all of it.
    /// </summary>
    public class ListVersionsForDownload:OnlineHandlerBase
    {
        /// <summary>
        /// Page number within the current batch, sent as Index. It is incremented while the server
        /// reports IsThereMore and reset to 0 before each new batch.
        /// </summary>
        private long _Index;
        /// <summary>
        /// Marker sent with every page request. In Intelli mode each response must supply the next
        /// value; it is reset to 0 per batch.
        /// </summary>
        private long _MarkerID;
        /// <summary>
        /// Maximum number of file entries per file batch, and the page Limit sent for ordinary
        /// restores.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Page Limit sent for cold-storage restores; it has the same value as _Limit.
        /// </summary>
        private const long _LimitCS = 2000;
        private Dalvonia.CommonTypes.MachineInfo _info;
        /// <summary>
        /// The batch currently being requested, mapping a selected path to true for a folder and
        /// false for a file. xDocCreateListFilesDownloadActionXML reads it each time a request is
        /// built, including retries and follow-up pages.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest;
        /// <summary>
        /// Signature shared by the two senders, so _delSendReq can point at the list request or the
        /// cold-storage start request.
        /// </summary>
        private delegate void SendRequestDel(Dalvonia.CommonTypes.MachineInfo info, bool isFolder);
        /// <summary>
        /// Count of response file nodes that reached the size accounting, reported through
        /// eventDownloadListFilesProgress.
        /// </summary>
        private long _nTotalFilesProcessed;
        private RestoreWorkers _RestoreWorker;
        /// <summary>
        /// Manual-reset event set by AbortPopulation and polled with WaitOne(0). Nothing in this
        /// class resets it, so once set it ends every later population of this instance too.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Set by the response and error handlers when a batch has finished, succeeded or failed.
        /// GetVersionsList resets it before sending each batch and polls it afterwards.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        private Settings thisSettings;
        public bool ForceResetCSJobs = false;
        /// <summary>
        /// Settings XML built once on the first request and reused as the first action document of
        /// every later request.
        /// </summary>
        private XmlDocument _settingsDoc;
        /// <summary>
        /// Documents handed to vPrepareActions; the settings document always comes first, followed
        /// by the action document.
        /// </summary>
        private XmlDocument[] _ActionsDocs;

        public void SetSettings(Settings settings)
        {
            // Must be called before any request is sent, because both senders throw when no
            // settings have been given.
            thisSettings = settings;
        }

        private List<string> _filesToAbort;

        public void SetAbortList(List<string> abortList)
        {
            // A null list is ignored, so any previously set abort list is kept.
            if (abortList == null)
                return;

            // The list is copied, so later changes to the caller's list do not affect what is sent
            // as Skip.
            _filesToAbort = new List<string>();
            _filesToAbort.AddRange(abortList);
        }
        
        public void AbortPopulation()
        {
            // Only signals the event. GetVersionsList notices it at its next check, which is at
            // most about 500 ms away while it waits for a batch.
            if(_abortEvent != null)
                _abortEvent.Set();
        }

        public ListVersionsForDownload()
        {
            // Both events start unsignalled.
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }


        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        
        /// <summary>
        /// Event triggered when an error is occured during the list download process.
        /// </summary>
        /// <param name="code">Defines the occured error code.</param>
        public delegate void ListDownloadFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;

        /// <summary>
        /// Event triggered when the list version processing is compled.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(LanreNor.DalvoniaErrorCodes code, RestoreWorkers worker);
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;

        /// <summary>
        /// Event triggered when the list vesrion is processed successfully.
        /// </summary>
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;

        /// <summary>
        /// Sends one page request for the current _ListfilesRequest batch. The subscribed handlers
        /// then consume the result, and retries and follow-up pages call this again through
        /// _delSendReq with the same isFolder value.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            // Without settings the shared settings document cannot be built.
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            
            _ActionsDocs = null;
            // The action document is rebuilt on every call, so it always carries the current
            // _Index, _MarkerID, job id and skip list.
            _ActionsDocs = new XmlDocument[] { _settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder) };

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Sends the cold-storage start request with the job id and skip list gathered during
        /// listing. After GetVersionsList swaps _delSendReq, the cold-storage handlers retry
        /// through this method.
        /// </summary>
        public void vSendStartHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings,false,false);

            _ActionsDocs = null;
            // The settings document is shared with the listing requests; only the second document
            // differs.
            _ActionsDocs = new XmlDocument[] { _settingsDoc, xDocCreateColdStorageStartXML(oMachineInfo, isFolder) };

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }



        /// <summary>
        /// Target for retries and follow-up pages from the handlers, which call it through
        /// BeginInvoke so the next request is sent after the handler returns. GetVersionsList
        /// subscribes the list sender and later replaces it with the start sender for cold storage.
        /// </summary>
        private event SendRequestDel _delSendReq;


        /// <summary>
        /// Does nothing; requests go through vSendOnlineHandlerRequestWithType and
        /// vSendStartHandlerRequest.
        /// </summary>
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            
        }


        /// <summary>
        /// Starts at MinValue so the first processed file raises a progress event at once.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        /// <summary>
        /// Minimum gap of 100 ms between throttled progress events.
        /// </summary>
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0,0,0,0,100);
        private Dalvonia.CommonTypes.MachineInfo.FlagsNumbers _sourceMachineFlags;
        /// <summary>
        /// Number of folders sent per folder batch.
        /// </summary>
        private int foldersLimit = 5;

        /// <summary>
        /// Get the list of files in download or restore operation.
        /// </summary>
        /// <param name="Info">The MachineInfo object for the client.</param>
        /// <param name="machinesList">A lsit of file identifications to be restored. Including files AND FOLDERS.</param>
        public void GetVersionsList(Dalvonia.CommonTypes.MachineInfo Info, Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker)
        {
            // An invalid call is reported through oBririRo_ErrorOccurred. That handler acts only
            // when _info was set by an earlier call, so nothing is waited for and no error event
            // is raised here.
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes.InvalidArgument, "Invalid argument specified to download");
                return;
            }

            //clear
            _Files.Clear();

            //info
            _info = Info;

            //data
            _Index = 0;
            // Both page counters start at zero so the first request asks for page 0 without a
            // marker.
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;

            //restore worker
            _RestoreWorker = worker;

            //select list
            _ListfilesRequest = new Dictionary<string, bool>();

            //function results
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Routes manager errors to oBririRo_ErrorOccurred, which records the code and releases
            // the batch wait.
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // Retries and next pages go to the list-request sender until the cold-storage step
            // swaps it out.
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequestWithType);

            //initialize skipped items list
            if (_RestoreWorker.bIsColdStorageRestore && _filesToAbort == null)
                _filesToAbort = new List<string>();

            Dictionary<string, bool> foldersList = new Dictionary<string, bool>(); ;
            Dictionary<string, bool> filesList = new Dictionary<string, bool>(); ;
            
            foreach(KeyValuePair<string, RestoreWorkers.RestoreMachineItemInfo> entry in machinesList)
            {
                // Starts each machine as failed; the folder phase or the empty-folder check below
                // must set it true before files are listed.
                _bLastResultSuccess = false;//assume bad result
                foldersList.Clear();
                filesList.Clear();

                // These per-machine values are read by the handlers and XML builders while this
                // machine's batches run.
                _sourceMachineGUID = entry.Key;
                _sourceMachineFlags = entry.Value.MachineFlags;
                // Seeds the job id sent as JobID; a cold-storage response can replace it later.
                _coldRestoreJob = entry.Value.ColdJobID;

                foreach (RestoreWorkers.RestoreItemInfo tvItemInfo in entry.Value.Items)
                {
                    // Folders are de-duplicated so that a selected folder replaces any
                    // already-listed folder lying beneath it.
                    if (tvItemInfo.Folder)
                    {
                        List<string> keys = foldersList.Keys.ToList();
                        // Walks backwards over a copy of the keys, because matching keys are
                        // removed from the dictionary during the loop.
                        for (int i = keys.Count - 1; i >= 0; i--)
                        {
                            // Trailing separators make the prefix tests match whole path
                            // components, so C:\ab is not treated as lying under C:\a.
                            string entryPathRootedWithBS = PathHelper.AddBS(tvItemInfo.Path);
                            string keysPathRootedWithBS = PathHelper.AddBS(keys[i]);

                            // A non-zero result means the new folder neither equals nor lies under
                            // the existing key. An existing ancestor is kept, and the new folder
                            // is still added below.
                            if (string.Compare(entryPathRootedWithBS, 0, keysPathRootedWithBS, 0, keysPathRootedWithBS.Length, true) != 0)//do not remove if they are  aimply the same or not related
                            {
                                // True when the existing key starts with the new folder, so it
                                // lies beneath it. For example, with C:\a\b listed, adding C:\a
                                // removes C:\a\b.
                                if (string.Compare(entryPathRootedWithBS, 0, keysPathRootedWithBS, 0, entryPathRootedWithBS.Length, true) == 0)//is completely contained =>remove
                                {
                                    foldersList.Remove(keys[i]);
                                }
                            }
                        }
                        // Duplicate paths overwrite rather than throw.
                        foldersList[tvItemInfo.Path] = tvItemInfo.Folder;
                    }
                    else
                    {
                        filesList[tvItemInfo.Path] = tvItemInfo.Folder;
                        // Alternative names are keyed by the hash of the selected path. The
                        // response handler looks them up by hashing the returned path and renames
                        // the restored file.
                        if (!String.IsNullOrEmpty(tvItemInfo.AlternativeName))
                            AlternativeNames[Platform.ComputeHash(tvItemInfo.Path)] = tvItemInfo.AlternativeName;
                    }
                }

                int count1 = 0;
                foreach (KeyValuePair<string, bool> entry0 in foldersList)
                {
                    // Abort is checked per folder as well as during the wait. Returning here
                    // raises neither the error event nor the complete event.
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }
                    count1++;
                    _ListfilesRequest[entry0.Key] = entry0.Value;

                    // Sends a batch every five folders and at the last one. For example, 12
                    // folders are sent as batches ending at folders 5, 10 and 12.
                    if ((count1 % foldersLimit == 0) || (count1 == foldersList.Keys.Count))
                    {
                        _isFolder = true;
                        // Must be reset before sending, otherwise a signal left from the previous
                        // batch would end the wait at once.
                        _batchCompleteEvent.Reset();
                        vSendOnlineHandlerRequestWithType(Info, true);
                        // Blocks the calling thread, polling every 500 ms, until a handler sets
                        // the event or an abort is requested.
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            Thread.Sleep(500);
                        }
                        // Any failed batch stops the whole run; the error event carries the code
                        // recorded by the handler.
                        if (!_bLastResultSuccess)
                        {
                            eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        // Clears the batch and resets paging so the next batch starts at page 0
                        // without a marker.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }

                // A machine with only files would otherwise keep the failure flag set at the start
                // of the loop and skip the file phase.
                if (foldersList.Count == 0)
                {
                    _bLastResultSuccess = true;
                }

                if (_bLastResultSuccess)
                {

                    // Drops any folder entries so the file batches contain only files.
                    _ListfilesRequest.Clear();
                    int count = 0;
                    foreach (KeyValuePair<string, bool> entry2 in filesList)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        count++;
                        // Add throws on a duplicate key, but filesList keys are already unique and
                        // the batch was just cleared.
                        _ListfilesRequest.Add(entry2.Key, entry2.Value);
                        // Sends when the batch reaches 2000 entries or at the last file. For
                        // example, 4500 files are sent as batches of 2000, 2000 and 500.
                        if (_ListfilesRequest.Count == _Limit || count == filesList.Keys.Count)
                        {
                            _isFolder = false;
                            _batchCompleteEvent.Reset();
                            vSendOnlineHandlerRequestWithType(Info, false);
                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }
                                Thread.Sleep(500);
                            }

                            if (!_bLastResultSuccess)
                            {
                                eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }

                            // Clears the batch and resets paging, as in the folder phase.
                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }
                    }
                }
            }

            //handle cold storage
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                // Uses a new manager instance so the start response reaches only the cold-storage
                // handlers and not the listing handler subscribed on the previous one.
                oBririRo = new BririRo.DalvoniaOnlineManager();

                oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
                oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_CSStrartError);
                
                // Swaps the retry target so that the cold-storage handlers resend the start
                // request rather than a list request.
                _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
                _delSendReq += new SendRequestDel(vSendStartHandlerRequest);

                _batchCompleteEvent.Reset();
                // The flag is true only when the last machine processed had no file items.
                vSendStartHandlerRequest(Info, filesList.Count == 0);
            }

            // Raised right after the cold-storage start request is sent, without waiting for its
            // response. It carries the code from the last completed batch.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Type of the batch in flight. Retries and follow-up pages pass it back so they request
        /// the same kind of entries.
        /// </summary>
        private bool _isFolder = false;

        /// <summary>
        /// Records the failure and releases the batch wait. Without a current run (_info null), it
        /// leaves state and events untouched.
        /// </summary>
        private void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_info != null)
            {
                _lastErrorCode = errorCode;
                _bLastResultSuccess = false;
                _batchCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Handles the cold-storage start response. It resends the start request through
        /// _delSendReq when the response carries a non-zero ErrorCode or cannot be parsed, and does
        /// nothing more on success.
        /// </summary>
        private void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument oXDoc = new XmlDocument();
                oXDoc.LoadXml(sMetaActionResult);

                XmlNode oXErrorNode = oXDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // A missing ErrorCode node counts as success; only an explicit non-NoError code
                // triggers a resend.
                if (oXErrorNode != null && Convert.ToInt32(oXErrorNode.InnerText) != (int)LanreNor.DalvoniaErrorCodes.NoError)
                {
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);

                // Malformed XML is treated like an error code and the start request is sent again.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        private void oBririRo_CSStrartError(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Manager errors during the cold-storage step are answered by resending the start
            // request, not by reporting the error.
            if(_info != null)
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
        }
        /// <summary>
        /// Last result code, set by the error handler or reset to NoError when the final page of a
        /// batch succeeds.
        /// </summary>
        LanreNor.DalvoniaErrorCodes _lastErrorCode = DalvoniaErrorCodes.NoError;

        private List<RestoreFileInfoItem> _Files = new List<Dalvonia.RestoreFileInfoItem>();

        /// <summary>
        /// Outcome of the last batch, read by GetVersionsList after the wait ends.
        /// </summary>
        bool _bLastResultSuccess = true;

        /// <summary>
        /// Source machine of the current entry, stored next to each cold-storage job id received.
        /// </summary>
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Job id sent as JobID; -1 is sent while it is empty.
        /// </summary>
        private string _coldRestoreJob = "";

        /// <summary>
        /// Maps the hash of a selected file path to the name it should be restored under.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();

        /// <summary>
        /// Collects server ids of files rejected during a cold-storage listing, without duplicates.
        /// For other restores nothing is recorded.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (_RestoreWorker.bIsColdStorageRestore && _filesToAbort != null)
            {
                if (_filesToAbort.Contains(id))
                    return;

                _filesToAbort.Add(id);
            }
        }

        /// <summary>
        /// Empties the skip list at the start of each parsed page, so the Skip sent with the next
        /// request holds only ids rejected from the page just processed.
        /// </summary>
        private void ClearAbortList()
        {
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                _filesToAbort.Clear();
            }
        }



        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }


        /// <summary>
        /// Processes one page of the listing. It validates the response, extracts the marker and
        /// the cold-storage job id, and turns each File node into restore-list and delta-list
        /// entries. It then either requests the next page or marks the batch complete. Every
        /// validation failure resends the same page through _delSendReq instead of reporting an
        /// error, so the batch wait continues.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument oXDoc = new XmlDocument();
                oXDoc.LoadXml(sMetaActionResult);

                XmlNode oXErrorNode = oXDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // A server error code causes the same page to be requested again with unchanged
                // _Index and _MarkerID.
                if (oXErrorNode != null && Convert.ToInt32(oXErrorNode.InnerText) != (int)LanreNor.DalvoniaErrorCodes.NoError)
                {
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }

                
                // In Intelli mode every response must carry a MarkerID; it is stored and sent with
                // the next page request.
                if (Settings.GetInstance().IsIntelli())
                {
                    XmlNode oXMarkerIDNode = oXDoc.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (oXMarkerIDNode != null && !string.IsNullOrEmpty(oXMarkerIDNode.InnerText))
                    {
                        try
                        {
                            // A value that does not parse is logged and the same page is requested
                            // again.
                            _MarkerID = Convert.ToInt32(oXMarkerIDNode.InnerText.Trim());
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", e);
                            if (_info != null)
                            {
                                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                                return;
                            }

                        }
                    }
                    else
                    {
                        // A missing or empty marker is treated as a failed page and the same page
                        // is requested again.
                        CoreStaticMembers.ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (_info != null)
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }
                }

                // Cold-storage responses must carry a JobID, which is recorded against the source
                // machine and used in later requests.
                if (_RestoreWorker.bIsColdStorageRestore)//handle cold storage response
                {
                    XmlNode oXJobIDNode = oXDoc.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (oXJobIDNode != null && !string.IsNullOrEmpty(oXJobIDNode.InnerText))
                    {

                        // Only the first occurrence of a job id is added, so repeated pages of the
                        // same job do not throw on a duplicate key.
                        if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(oXJobIDNode.InnerText))
                        {
                            _RestoreWorker.sColdStorageJobIDs.Add(oXJobIDNode.InnerText, _sourceMachineGUID);
                        }
                        _coldRestoreJob = oXJobIDNode.InnerText;

                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        if (_info != null)
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }
                }

                
                XmlNode oXFilesNode = oXDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                // Without the Files node or its attributes, the page cannot be read and is
                // requested again.
                if (oXFilesNode == null|| oXFilesNode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }
                

                bool bThereIsMore = false;

                // A missing IsThereMore attribute makes GetNamedItem return null. The resulting
                // exception reaches the outer catch, which resends the page.
                bThereIsMore = Convert.ToBoolean(oXFilesNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList oFilesNodeList = oXFilesNode.SelectNodes("File");
                if (oFilesNodeList == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }

                // Resets the skip list before the page's nodes may add new ids to it.
                ClearAbortList();
                foreach (XmlNode oXNode in oFilesNodeList)
                {
                    try
                    {
                        if (oXNode.Attributes != null)
                        {
                            string Id = "";
                            // Only cold-storage entries carry an ID; a missing ID leaves Id empty
                            // instead of failing the node.
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    Id = oXNode.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception)
                                { }
                            }

                            string filePath = "";
                            filePath = oXNode.Attributes.GetNamedItem("Path").Value;
                            // Entries without a path cannot be placed and are skipped without
                            // counting toward progress.
                            if (string.IsNullOrEmpty(filePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filePath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.Application);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.Application);
                                continue;
                            }

                            string DownloadURL = string.Empty;
                            // Ordinary restores need a download URL per file; cold-storage entries
                            // are listed without one.
                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                DownloadURL = oXNode.Attributes.GetNamedItem("URL").Value;
                                if (string.IsNullOrEmpty(DownloadURL))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filePath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.Application);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.Application);
                                    continue;
                                }
                            }

                            RestoreFileInfoItem oRestoreFileInfoItemTemp = new RestoreFileInfoItem(false);
                            // Collapses doubled separators, turning /a//b.txt into /a/b.txt,
                            // before the path is hashed and stored.
                            filePath = filePath.Replace("//", "/");
                            oRestoreFileInfoItemTemp.FilePath = filePath;

                            oRestoreFileInfoItemTemp.DownloadURL = DownloadURL;

                            
                            // The hash of the cleaned path is the key for alternative names, the
                            // restore list and the delta list.
                            ulong fileHash = Platform.ComputeHash(oRestoreFileInfoItemTemp.FilePath);
                            // Renames only outside cold storage. For example, /docs/a.txt with
                            // alternative name b.txt becomes /docs/b.txt; without any slash the
                            // whole path becomes the alternative name.
                            if (AlternativeNames.ContainsKey(fileHash) && _RestoreWorker.bIsColdStorageRestore == false)
                            {
                                int lastNameIndex = oRestoreFileInfoItemTemp.FilePath.LastIndexOf('/');
                                if (lastNameIndex > -1)
                                {
                                    oRestoreFileInfoItemTemp.FilePath = oRestoreFileInfoItemTemp.FilePath.Substring(0, lastNameIndex + 1) + AlternativeNames[fileHash];
                                }
                                else
                                {
                                    oRestoreFileInfoItemTemp.FilePath = AlternativeNames[fileHash];
                                }
                                oRestoreFileInfoItemTemp.FilePath = oRestoreFileInfoItemTemp.FilePath.Replace("//", "/");
                            }


                            // These attributes are required; a missing one throws and the per-node
                            // catch skips the node.
                            long modificationDateLong = Convert.ToInt64(oXNode.Attributes.GetNamedItem("M_date").Value);
                            long backupDateLong = Convert.ToInt64(oXNode.Attributes.GetNamedItem("B_date").Value);
                            // Date filtering and newer-version checks run only when both
                            // timestamps are positive FILETIME values; otherwise the file goes
                            // straight to flag handling.
                            if (modificationDateLong > 0 && backupDateLong > 0)
                            {
                                oRestoreFileInfoItemTemp.ModDate = DateTime.FromFileTime(modificationDateLong);
                                oRestoreFileInfoItemTemp.BackupDate = DateTime.FromFileTime(backupDateLong);

                                if (_RestoreWorker.EnableDateRange)
                                {
                                    RestoreWorkers.DateRangeOptions dateOption = _RestoreWorker.DateRangeOption;
                                    // The worker's option decides which date is compared with the
                                    // inclusive start and end of the range.
                                    if (dateOption == RestoreWorkers.DateRangeOptions.ModificationDate)
                                    {
                                        if (oRestoreFileInfoItemTemp.ModDate > _RestoreWorker.DateRangeEnd
                                            || oRestoreFileInfoItemTemp.ModDate < _RestoreWorker.DateRangeStart)
                                        {
                                            CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                            CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", oRestoreFileInfoItemTemp.ModDate.ToShortDateString()));
                                            // Files outside the range are added to the
                                            // cold-storage skip list so the server is told not to
                                            // restore them.
                                            AddToAbortList(Id);
                                            continue;//skip the file
                                        }
                                    }
                                    else if (dateOption == RestoreWorkers.DateRangeOptions.BackupDate)
                                    {
                                        if (oRestoreFileInfoItemTemp.BackupDate > _RestoreWorker.DateRangeEnd
                                            || oRestoreFileInfoItemTemp.BackupDate < _RestoreWorker.DateRangeStart)
                                        {
                                            CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                            CoreStaticMembers.ologger.LogToFile(string.Format("The file's backup date does not fall within the specified range: {0}", oRestoreFileInfoItemTemp.BackupDate.ToShortDateString()));
                                            AddToAbortList(Id);
                                            continue;//skip the file
                                        }

                                    }
                                }

                                // A version already in the restore list under the same hash is
                                // compared with this one on the selected date, and the newer one
                                // is kept.
                                RestoreFileInfoItem oRestoreFileInfoItem = _RestoreWorker.GetItemInRestoreListByID(fileHash);
                                if (oRestoreFileInfoItem != null)
                                {
                                    RestoreWorkers.DateRangeOptions dateOption = _RestoreWorker.DateRangeOption;
                                    if (dateOption == RestoreWorkers.DateRangeOptions.ModificationDate)
                                    {
                                        if (oRestoreFileInfoItem.ModDate > oRestoreFileInfoItemTemp.ModDate)
                                            continue;//skip the file, the one already there is more recent

                                    }
                                    else if (dateOption == RestoreWorkers.DateRangeOptions.BackupDate)
                                    {
                                        if (oRestoreFileInfoItem.BackupDate > oRestoreFileInfoItemTemp.BackupDate)
                                            continue;//skip the file, the one already there is closer to the date end date
                                    }

                                }
                            }
                            
                            oRestoreFileInfoItemTemp.Flags = (Dalvonia.BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(oXNode.Attributes.GetNamedItem("Flag").Value);
                            // Deleted files are kept only when the job restores deleted files or
                            // is a version restore; otherwise they are skipped and, for cold
                            // storage, added to the skip list.
                            if ((oRestoreFileInfoItemTemp.Flags & Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted) == Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted && !_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", filePath));
                                AddToAbortList(Id);
                                continue;
                            }

                            oRestoreFileInfoItemTemp.FileAttributes = Convert.ToInt32(oXNode.Attributes.GetNamedItem("Att").Value);
                            oRestoreFileInfoItemTemp.FileSizeCompressed = Convert.ToUInt64(oXNode.Attributes.GetNamedItem("C_Size").Value);
                            oRestoreFileInfoItemTemp.FileSizeFlat = Convert.ToUInt64(oXNode.Attributes.GetNamedItem("O_Size").Value);

                            // An empty file gets no compressed size, so it adds nothing to the
                            // total download size.
                            if (oRestoreFileInfoItemTemp.FileSizeFlat == 0)
                            {
                                oRestoreFileInfoItemTemp.FileSizeCompressed = 0;
                            }
                            
                            // Block-based files go through a separate path that also fills the
                            // delta list, pairing the source with its block item under the same
                            // file hash.
                            if (oRestoreFileInfoItemTemp.IsBlockFile || oRestoreFileInfoItemTemp.IsBlockSource)
                            {
                                try
                                {
                                    if (oRestoreFileInfoItemTemp.IsBlockSource)
                                    {
                                        // The source is keyed by the file hash; an entry whose
                                        // path is already set means this source was listed before,
                                        // so it is skipped.
                                        if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fileHash).FilePath))
                                            continue; //the file is already there, skip
                                        
                                        // The item stays in the restore list even when a
                                        // verification below fails; failures only add the id to
                                        // the skip list.
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(fileHash, oRestoreFileInfoItemTemp, true);
                                        RestoreWorkers.DownloadVerificationError downloadOptions = _RestoreWorker.VerifyFileDownload(ref oRestoreFileInfoItemTemp);
                                        if (downloadOptions != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(Id);
                                        }
                                        else
                                        {
                                            if(_RestoreWorker.VerifyHybridLocation(ref oRestoreFileInfoItemTemp) != RestoreWorkers.DownloadVerificationError.Success)
                                            {
                                                AddToAbortList(Id);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The chunk is stored under a second hash, computed from
                                        // the decimal text of the file hash, so it does not
                                        // overwrite the source entry. For example, file hash 42
                                        // gives ComputeHash("42").
                                        ulong chunckId = Platform.ComputeHash(fileHash.ToString()); //we hace chuncks of type /My Secrets /123456789 so compute a brand new id from the original file id
                                        if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(chunckId).FilePath))
                                            continue; //the file is already there, skip

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(chunckId, oRestoreFileInfoItemTemp, true);
                                        RestoreWorkers.DownloadVerificationError downloadOptions = _RestoreWorker.VerifyFileDownload(ref oRestoreFileInfoItemTemp);
                                        if (downloadOptions != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(Id);
                                        }
                                        else
                                        {
                                            if (_RestoreWorker.VerifyHybridLocation(ref oRestoreFileInfoItemTemp) != RestoreWorkers.DownloadVerificationError.Success)
                                            {
                                                AddToAbortList(Id);
                                            }
                                        }
                                    }

                                    // Both halves share the delta entry keyed by the original file
                                    // hash; whichever arrives first creates it and the other fills
                                    // its part.
                                    RestoreWorkers.DeltaItem deltaItem = _RestoreWorker.GetItemFromDeltaListByID(fileHash);
                                    if (deltaItem == null)
                                        deltaItem = new RestoreWorkers.DeltaItem();

                                    if (oRestoreFileInfoItemTemp.IsBlockSource)
                                    {
                                        deltaItem.BlockSourceItem = oRestoreFileInfoItemTemp;
                                    }
                                    else
                                    {
                                        deltaItem.BLockItem = oRestoreFileInfoItemTemp;
                                        deltaItem.HasBlockItem = true;
                                    }

                                    _RestoreWorker.AddOrUpdateItemInDeltaList(fileHash, deltaItem, true);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + oRestoreFileInfoItemTemp.FilePath, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                                }
                            }
                            else
                            {
                                // Outside cold storage a file already listed is skipped; in cold
                                // storage the entry is always added or updated.
                                if (!_RestoreWorker.bIsColdStorageRestore && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fileHash).FilePath))
                                    continue; //the file is already there, skip

                                _RestoreWorker.AddOrUpdateItemInRestoreList(fileHash, oRestoreFileInfoItemTemp, true);
                                RestoreWorkers.DownloadVerificationError downloadOptions = _RestoreWorker.VerifyFileDownload(ref oRestoreFileInfoItemTemp);
                                if (downloadOptions != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(Id);
                                }
                                else
                                {
                                    if (_RestoreWorker.VerifyHybridLocation(ref oRestoreFileInfoItemTemp) != RestoreWorkers.DownloadVerificationError.Success)
                                    {
                                        AddToAbortList(Id);
                                    }
                                }
                            }

                            // Sizes are added for every item that reaches this point, including
                            // ones whose verification failed.
                            _RestoreWorker.nTotalCopySize += oRestoreFileInfoItemTemp.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += oRestoreFileInfoItemTemp.FileSizeCompressed;
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }

                        _nTotalFilesProcessed++;
                        // Progress is throttled to one event per 100 ms; files processed in
                        // between only raise the counter.
                        if (DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
                        {
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress(_nTotalFilesProcessed);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A node that throws is logged and skipped, and the rest of the page is
                        // still processed.
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + oXNode.ToString(), JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    }
                }

                

                // Always reports the final count, so values held back by the throttle are not
                // lost.
                eventDownloadListFilesProgress(_nTotalFilesProcessed);


                // After an abort the wait is released and no further page is requested.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;                    
                }

                // Asks for the next page of the same batch with the page index raised by one. File
                // entries are sent only on page 0, while folders are sent on every page.
                if (bThereIsMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                }
                else
                {
                    // The batch ended without a server error, so the wait in GetVersionsList sees
                    // success.
                    _lastErrorCode = DalvoniaErrorCodes.NoError;
                    _bLastResultSuccess = true;
                    _batchCompleteEvent.Set();
                }
            }
            catch (Exception C_oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + C_oEx.Message);

                // An unexpected parse failure resends the same page.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Builds the StartRestoreCold action with the account, machine GUID, job id, skip list and
        /// date range. If building fails, the error is logged and whatever document exists so far
        /// is returned, or null when the header itself failed.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument oXmlDocXMLtoReturn = null;
            try
            {
                oXmlDocXMLtoReturn = xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement oElemActionNode = (XmlElement)oXmlDocXMLtoReturn.SelectSingleNode("OnlineApi/Action");

                // The rest of the method appends under OnlineApi/Action, so a header without it is
                // rejected.
                if (oElemActionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement oXElemClientXml = oXmlDocXMLtoReturn.CreateElement("ClientXml");
                StringBuilder oXClientXmlData = new StringBuilder();

                oXClientXmlData.Append("<Root><Settings>");

                oXClientXmlData.Append("<Action>StartRestoreCold</Action>");


                // Credentials go inside CDATA sections after sEscapeCData, so their characters are
                // not parsed as markup when InnerXml is set.
                oXClientXmlData.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oXClientXmlData.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                oXClientXmlData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    //jobids
                    string jobId = "-1";

                    // -1 is sent while no job id is known.
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        jobId = _coldRestoreJob;

                    oXClientXmlData.Append("<JobID><![CDATA[" + jobId + "]]></JobID>");

                    StringBuilder Id = new StringBuilder();

                    // Needs a non-null skip list, which GetVersionsList creates for cold-storage
                    // restores. Ids are joined with a pipe, so 11, 12, 13 becomes 11|12|13.
                    if (_filesToAbort.Count > 0)
                    {
                        string lastId = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string skipId in _filesToAbort)
                        {
                            Id.Append(skipId);

                            if (skipId != lastId)
                                Id.Append('|');
                        }
                    }

                    oXClientXmlData.Append("<Skip><![CDATA[" + Id.ToString() + "]]></Skip>");
                }

                oXClientXmlData.Append("<DATE_OPTION><![CDATA[" + (int)_RestoreWorker.DateRangeOption + "]]></DATE_OPTION>");
                // Unset bounds (MinValue) are sent as 0; others are sent as UTC FILETIME ticks.
                oXClientXmlData.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                oXClientXmlData.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                oXClientXmlData.Append("</Settings></Root>");
                // Setting InnerXml parses the built string, so malformed content throws into the
                // catch below.
                oXElemClientXml.InnerXml = oXClientXmlData.ToString();
                oElemActionNode.AppendChild(oXElemClientXml);
            }
            catch (Exception C_Exception)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + C_Exception.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
            }
            return oXmlDocXMLtoReturn;
        }

        /// <summary>
        /// Builds one page request for the current _ListfilesRequest batch. It sends paging values,
        /// the date range, machine identity and, for cold storage, the job id and skip list. Each
        /// selected path is sent as a hash rather than as text.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument oXmlDocXMLtoReturn = null;
            try
            {
                oXmlDocXMLtoReturn = xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement oElemActionNode = (XmlElement)oXmlDocXMLtoReturn.SelectSingleNode("OnlineApi/Action");

                if (oElemActionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement oXElemClientXml = oXmlDocXMLtoReturn.CreateElement("ClientXml");
                StringBuilder oXClientXmlData = new StringBuilder();

                oXClientXmlData.Append("<Root><Settings>");

                // Cold-storage restores use a different server action for the same request layout.
                oXClientXmlData.Append(_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleColdRange</Action>" : "<Action>DownloadRange</Action>");

                oXClientXmlData.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oXClientXmlData.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                
                // Index and MarkerID come from the current paging state, which the response
                // handler advances.
                oXClientXmlData.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                oXClientXmlData.Append("<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>");
                oXClientXmlData.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></Limit>");
                oXClientXmlData.Append("<IsRemoteRestore><![CDATA[" + _RestoreWorker.IsRemoteRestore.ToString() + "]]></IsRemoteRestore>");
                oXClientXmlData.Append("<DATE_OPTION><![CDATA[" + (int)_RestoreWorker.DateRangeOption + "]]></DATE_OPTION>");
                oXClientXmlData.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                oXClientXmlData.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                // System backups may list a different source machine. The destination GUID is sent
                // only when a restore token is present, and is empty otherwise.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!string.IsNullOrEmpty(_RestoreWorker.tvSourceMachineGUID))
                    {
                        oXClientXmlData.Append("<GUID><![CDATA[" + _RestoreWorker.tvSourceMachineGUID + "]]></GUID>");
                    }
                    else
                    {
                        oXClientXmlData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                    }

                    oXClientXmlData.Append("<TVDestMachinGUID><![CDATA[" + (!string.IsNullOrEmpty(_RestoreWorker.tvRestoreToken) ? oMachineInfo.MachineGUID : "") + "]]></TVDestMachinGUID>");
                    oXClientXmlData.Append("<TVRestoreToken><![CDATA[" + _RestoreWorker.tvRestoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    oXClientXmlData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }



                //only specific to cold storage
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    //jobids
                    string jobId = "-1";

                    // Same JobID and Skip handling as the cold-storage start request.
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        jobId = _coldRestoreJob;

                    oXClientXmlData.Append("<JobID><![CDATA[" + jobId + "]]></JobID>");

                    StringBuilder szTagId = new StringBuilder();

                    if (_filesToAbort.Count > 0)
                    {
                        string lastId = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string skipId in _filesToAbort)
                        {
                            szTagId.Append(skipId);

                            if (skipId != lastId)
                                szTagId.Append('|');
                        }
                    }

                    oXClientXmlData.Append("<Skip><![CDATA[" + szTagId.ToString() + "]]></Skip>");
                }


                oXClientXmlData.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");

                // Entries are sent as hashes of their cleaned paths, as the IsHash attribute
                // marks.
                oXClientXmlData.Append("<Files IsHash=\"1\">");
                foreach (KeyValuePair<string,bool> entry in _ListfilesRequest)
                {
                    // Empty paths cannot be hashed meaningfully and are skipped with a log entry.
                    if (string.IsNullOrEmpty(entry.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.Application);
                        continue;
                    }

                    // Storage-area entries are sent only in a cold-storage restore.
                    if ((entry.Key.StartsWith("Cold Storage") || entry.Key.StartsWith("Storage"))
                        && !_RestoreWorker.bIsColdStorageRestore)
                        continue;

                    string cleanPath = entry.Key;

                    // The source machine's IsMac flag selects which hash function is used, so the
                    // id matches how that machine's paths were hashed.
                    bool isMac = ((_RestoreWorker.GetMachineInfo().Flags & Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac) == Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac);

                    if (!entry.Value) //is file
                    {
                        // Files are sent only with page 0; later pages of the same batch send no
                        // file entries.
                        if (_Index == 0)
                        {
                            // Normalises Windows paths before hashing, so C:\Users\a.txt becomes
                            // C/Users/a.txt.
                            cleanPath = cleanPath.Replace('\\', '/');
                            cleanPath = cleanPath.Replace(":", "");

                            // In cold storage the Cold Storage/ prefix is removed so the hash
                            // covers the original path.
                            if (_RestoreWorker.bIsColdStorageRestore && cleanPath.StartsWith("Cold Storage/"))
                            {
                                cleanPath = cleanPath.Remove(0, "Cold Storage/".Length);
                            }

                            ulong fileId = isMac ? HashGenerator.sComputeHashForString(cleanPath, isMac) : Platform.ComputeHashEx(cleanPath);
                            oXClientXmlData.Append("<File><![CDATA[" + fileId + "]]></File>");
                        }


                    }
                    else //it's a folder
                    {
                        // Folders are sent on every page, with the same path cleaning as files.
                        bool isCS = false;
                        cleanPath = cleanPath.Replace('\\', '/');
                        cleanPath = cleanPath.Replace(":", "");
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (cleanPath.StartsWith("Cold Storage/"))
                            {
                                cleanPath = cleanPath.Remove(0, "Cold Storage/".Length);
                            }
                            else if (string.Compare("Cold Storage", cleanPath, true) == 0
                                || string.Compare("Storage", cleanPath, true) == 0)
                            {
                                isCS = true;//the C.S. root is selected
                            }
                        }

                        string fileId = isMac ? HashGenerator.sComputeHashForString(cleanPath, isMac).ToString() : Platform.ComputeHashEx(cleanPath).ToString();
                        oXClientXmlData.Append("<File><![CDATA["
                            + (isCS ? 0.ToString() : fileId)
                            + "]]></File>");

                    }
                }
                oXClientXmlData.Append("</Files>");

                oXClientXmlData.Append("</Settings></Root>");
                // Parsing the built string here means malformed content is logged by the catch,
                // and the document is returned without ClientXml.
                oXElemClientXml.InnerXml = oXClientXmlData.ToString();
                oElemActionNode.AppendChild(oXElemClientXml);
            }
            catch (Exception C_Exception)
            {
                CoreStaticMembers.ologger.LogToFile("ListVersionsForDownload --- sCreateListMachinesActionXML Exception ::: " + C_Exception.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.System);
            }
            return oXmlDocXMLtoReturn;
        }
    }
}
