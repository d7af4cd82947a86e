/*
 * Builds the list of database backup files to download for a restore. For each source machine it
 * sends the stored path hashes to the online service in batches and parses the paged replies into
 * restore-list, delta-list and SQL item entries on the RestoreWorkers object. It reports progress,
 * errors and completion through its own events. GetDBBackupForDownload drives the run on the
 * calling thread: it sends each batch through oBririRo and polls _batchCompleteEvent until the
 * response handler or the error handler signals it. The response handler asks for further pages
 * itself, and it repeats the request when a reply carries a nonzero error code or can't be parsed.
 * For cold storage restores it also collects IDs of rejected files into a skip list, keeps the
 * returned job IDs, and at the end sends one start request per job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.BackupManager;
using JalteTra;
using System.Threading;

namespace Dalvonia
{
    public class ListDBForDownload : OnlineHandlerBase
    {
        #region Defs

        /// <summary>
        /// Raised once after every machine has been handled, carrying _lastErrorCode and the worker
        /// whose restore, delta and size totals were filled.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);
        /// <summary>
        /// Carries the running count of processed file nodes across every page, batch and machine
        /// of the current run, not a per-page count.
        /// </summary>
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);
        /// <summary>
        /// Shared signature of vSendOnlineHandlerRequestWithType and vSendStartHandlerRequest, so
        /// _delSendReq can point at either one and the response handlers can repeat whichever
        /// request is current.
        /// </summary>
        delegate void SendRequestDel(MachineInfo oMachineInfo, bool isFolder);

        #endregion

        #region Properties

        /// <summary>
        /// Page number inside the current batch. It is 0 on the first request, which is the only
        /// request that lists the hashes. It goes up by one for each reply with IsThereMore set and
        /// goes back to 0 when a batch finishes.
        /// </summary>
        private long _Index;
        /// <summary>
        /// Always sent as MarkerID in the request, and reset to 0 with _Index after each batch.
        /// </summary>
        private long _MarkerID;
        /// <summary>
        /// Number of hashes packed into one batch by GetDBBackupForDownload, and the Limit sent on
        /// normal restores; _LimitCS is sent as Limit instead for cold storage restores.
        /// </summary>
        private const long _Limit = 2000;
        private const long _LimitCS = 2000;
        /// <summary>
        /// Null until the first run. Every resend and next-page request checks it first and does
        /// nothing while it is null.
        /// </summary>
        private MachineInfo _info;     // used for operation repeat
        /// <summary>
        /// Keys are the hash strings of the batch being sent. Values are all false here, and only
        /// false entries are written into the request.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest;      // used for operation repeat
        private long _nTotalFilesProcessed = 0;
        /// <summary>
        /// Starts at MinValue so the first processed node always triggers a progress report.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        /// <summary>
        /// 100 milliseconds: progress events inside a page are spaced at least this far apart.
        /// </summary>
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);
        private RestoreWorkers _RestoreWorker;
        /// <summary>
        /// Set only by AbortPopulation. A ManualResetEvent stays signaled once set, so every later
        /// WaitOne(0) check sees the abort.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Reset before each batch is sent and set by the response or error handler when the batch
        /// ends, whether it succeeded or failed.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        Settings thisSettings;
        public bool ForceResetCSJobs = false;
        /// <summary>
        /// Created only for cold storage restores. Holds the IDs of files rejected on the current
        /// page, with no duplicates, and is sent as the pipe-joined Skip value of the next request.
        /// </summary>
        private List<String> _filesToAbort;
        private bool _isFolder;
        private MachineInfo.FlagsNumbers _sourceMachineFlags;
        private bool _VersionRestore;
        /// <summary>
        /// Static, so it is shared by every instance. Each run replaces it. It is keyed by the hash
        /// of a file's path and reordered by backup date after every page.
        /// </summary>
        public static Dictionary<ulong, RestoreWorkers.RestoreSQLItemInfo> _ListSQLBackupFiles;
        /// <summary>
        /// The machines dictionary of the current run. Response parsing reads it to copy each
        /// file's RestoreType from the matching requested item.
        /// </summary>
        private Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> DicMachinesList;
        private XmlDocument _settingsDoc;
        private XmlDocument[] _ActionsDocs;
        private DalvoniaErrorCodes _lastErrorCode;
        /// <summary>
        /// The machine whose hashes are being sent. It is written into SourceMachinGUID and
        /// recorded against any cold storage job ID returned for it.
        /// </summary>
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Job ID sent with cold storage requests, with "-1" when it is empty. A reply's JobID
        /// replaces it, and it is copied back to the machine entry after that machine's batches.
        /// </summary>
        private string _coldRestoreJob = "";
        private int _VersionNumber = -1;
        private int foldersLimit = 5;
        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();
        /// <summary>
        /// Written by the handlers on whatever thread raises them and read by the polling loop in
        /// GetDBBackupForDownload once _batchCompleteEvent is signaled.
        /// </summary>
        private bool _bLastResultSuccess = true;
        #endregion

        #region Ctor

        /// <summary>
        /// Both events start unsignaled: no abort requested and no batch finished.
        /// </summary>
        public ListDBForDownload()
        {
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        #endregion

        #region Methods

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Only signals. The batch loop, its wait loop and the end of each response page check the
        /// event and stop there without raising any completion or error event.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
            {
                _abortEvent.Set();
            }
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
        }



        /// <summary>
        /// Returns the field itself, not a copy, so the caller sees later additions and the
        /// per-page clearing; it is null for non-cold-storage runs.
        /// </summary>
        public List<string> GetAbortList()
        {
            return _filesToAbort;
        }
        /// <summary>
        /// Builds a fresh two-document action array on every call, so each request reflects the
        /// current _Index, batch contents and skip list. The settings document is built once and
        /// reused.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {

            if (thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }

            // Settings XML is created on the first request and then kept for every later request
            // of this instance.
            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[]  {
                                               _settingsDoc,
                                               xDocCreateListFilesDownloadActionXML(oMachineInfo)};


            // The reply arrives through the MetaFunctionCompleteEvent and ErrorOccurred handlers
            // subscribed in GetDBBackupForDownload.
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }





        /// <summary>
        /// Same shape as vSendOnlineHandlerRequestWithType but with the StartRestoreCold action;
        /// _delSendReq is switched to this method before cold storage start requests, so their
        /// retries resend the start request.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {

            if (thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }

            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[]  {
                                               _settingsDoc,
                                               xDocCreateColdStorageStartXML(oMachineInfo, isFolder)};

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Runs the whole listing synchronously: for each machine it dedupes the item hashes, sends
        /// them in batches of _Limit, and waits by polling until each batch's pages are all parsed.
        /// Then it may send cold storage start requests and finally raises
        /// eventDownloadListFilesComplete. It returns early on abort, without any event, and on a
        /// failed batch, after raising eventDownloadListFilesError.
        /// </summary>
        public void GetDBBackupForDownload(MachineInfo Info,ref  Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> machinesList, RestoreWorkers worker, bool startCS = false)
        {




            // Calls the error handler directly, which records InvalidArgument in _lastErrorCode
            // and signals the batch event, then leaves without raising any of this class's events.
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidArgument, "Invalid argument specified to download");
                return;
            }

            _Files.Clear();

            // Resets the per-run paging and progress state so that a second call on the same
            // instance starts from page 0.
            _info = Info;
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _RestoreWorker = worker;
            _ListfilesRequest = new Dictionary<string, bool>();
            // Replaces the shared static dictionary, so results of an earlier run, from this or
            // any other instance, are dropped.
            _ListSQLBackupFiles = new Dictionary<ulong, RestoreWorkers.RestoreSQLItemInfo>();


            // add events
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Both handlers are added on every call to this method.
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // Requests repeated by the handlers, including next-page requests, go back through
            // this list-files method until the cold storage start step swaps it.
            _delSendReq = new SendRequestDel(vSendOnlineHandlerRequestWithType);

            // The skip list exists only for cold storage. AddToAbortList and ClearAbortList check
            // the same flag before touching it.
            if (_RestoreWorker.bIsColdStorageRestore)
                _filesToAbort = new List<string>();

            Dictionary<string, bool> allFiles = new Dictionary<string, bool>();
            Dictionary<string, bool> usedMurmers = new Dictionary<string, bool>();


            DicMachinesList = machinesList;
            foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineSQLItemInfo> machine in machinesList)
            {

                // Marks the machine as not yet successful; the check on allFiles below decides
                // whether its batches are sent.
                _bLastResultSuccess = false;
                _sourceMachineGUID = machine.Key;
                _sourceMachineFlags = machine.Value.MachineFlags;
                _coldRestoreJob = machine.Value.ColdJobID;
                // Cleared per machine so each machine's batches carry only its own hashes.
                usedMurmers.Clear();

                foreach (RestoreWorkers.RestoreSQLItemInfo path in machine.Value.Items)
                {
                    // Using the hash as a dictionary key collapses duplicate items of one machine
                    // into a single entry; the false value makes the request builder include it.
                    usedMurmers[path.MurmerHash] = false;
                }

                // allFiles is not added to in this method, so this sets the flag back to true for
                // each machine and the batch loop runs.
                if (allFiles.Count == 0)
                    _bLastResultSuccess = true;



                int filesToAdd = 0;
                if (_bLastResultSuccess)
                {
                    _ListfilesRequest.Clear();
                    filesToAdd = 0;



                    foreach (KeyValuePair<string, bool> path in usedMurmers)
                    {

                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }


                        filesToAdd++;
                        _ListfilesRequest.Add(path.Key, path.Value);
                        // A batch is sent when the count reaches a multiple of _Limit or the last
                        // hash. For example, with 4500 hashes and a limit of 2000, requests go out
                        // after the 2000th, 4000th and 4500th hash, the last one holding 500.
                        if (filesToAdd % _Limit == 0 || filesToAdd == usedMurmers.Keys.Count)
                        {
                            _isFolder = false;
                            // Reset before sending so that a signal left over from the previous
                            // batch can't end this wait at once.
                            _batchCompleteEvent.Reset();
                            // _isFolder is stored so that resends from the handlers pass the same
                            // value.
                            vSendOnlineHandlerRequestWithType(Info, false);



                            // Polls every 500 ms instead of blocking, so an abort requested during
                            // a long batch is seen within half a second.
                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }
                                System.Threading.Thread.Sleep(500);
                            }
                            // The error handler leaves the flag false when it signals. The
                            // response handler sets it true only after the last page, so a false
                            // value here means the batch failed.
                            if (_bLastResultSuccess == false)
                            {
                                eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }


                            // Starts the next batch at page 0 with an empty hash list. Page 0 is
                            // the only page whose request includes the File elements.
                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }

                    }
                    _ListfilesRequest.Clear();
                    filesToAdd = 0;
                }
                // Stores the job ID that the replies for this machine may have replaced, so the
                // caller's dictionary, passed by ref, receives it.
                machine.Value.ColdJobID = _coldRestoreJob;




            }


            // Runs only when the caller asked for it. It sends one StartRestoreCold request for
            // each job ID gathered in the worker's sColdStorageJobIDs.
            if (_RestoreWorker.bIsColdStorageRestore && startCS)
            {
                foreach (KeyValuePair<string,string> job in _RestoreWorker.sColdStorageJobIDs)
                {
                    // The request builder reads this field, so setting it before each send puts
                    // the right JobID into that job's request.
                    _coldRestoreJob = job.Key; ;

                    // A new manager per job, with start-specific handlers. A nonzero error code or
                    // an error event from it resends the start request through _delSendReq.
                    oBririRo = new BririRo.DalvoniaOnlineManager();
                    oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
                    oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_CSStrartError);
                    _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
                    // Retries from the start handlers now call vSendStartHandlerRequest with the
                    // stored _info and _isFolder.
                    _delSendReq = new SendRequestDel(vSendStartHandlerRequest);

                    // These start requests are not waited for here; the completion event below may
                    // be raised before their replies arrive.
                    _batchCompleteEvent.Reset();
                    vSendStartHandlerRequest(Info, usedMurmers.Count == 0);
                }
            }

            // On a normal finish _lastErrorCode holds NoError, set by the response handler after
            // the last page of the last batch.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);




        }

        /// <summary>
        /// Records the failure and wakes the polling loop, which then raises
        /// eventDownloadListFilesError with this code and stops the run.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            #region ErrorInvoke
            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
            #endregion
        }

        /// <summary>
        /// A reply with ErrorCode 0, or with no ErrorCode node, is left as is. A nonzero code or a
        /// reply that fails to parse resends the start request on a thread-pool thread through
        /// BeginInvoke.
        /// </summary>
        void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument result_doc = new XmlDocument();
                // With no resolver, the reply's external DTDs or entities are not fetched while
                // loading.
                result_doc.XmlResolver = null;
                result_doc.LoadXml(sMetaActionResult);

                XmlNode error_code = result_doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (error_code != null)
                {
                    if (Convert.ToInt32(error_code.InnerText) != 0)
                    {
                        #region ErrorInvoke
                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Failure, LogActionType.OperationFailure);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Failure, LogActionType.OperationFailure);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                #region ErrorInvoke
                
                    // Unlike the other resends, this one doesn't check _info first.
                    _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                #endregion
            }
        }

        /// <summary>
        /// Resends the start request for each error event, with no limit on repeats in this
        /// handler.
        /// </summary>
        void oBririRo_CSStrartError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            #region ErrorInvoke
            if (_info != null)
            {
                _delSendReq.BeginInvoke(_info,_isFolder, null, null);
            }
            #endregion
        }

        /// <summary>
        /// Ignores IDs already in the list. That keeps the pipe-joining in the request builders
        /// correct, since only the final entry then equals LastItem.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;
            if (_filesToAbort == null || _filesToAbort.Contains(id))
                return;

            _filesToAbort.Add(id);
        }
        /// <summary>
        /// Called at the start of each page, so a Skip value carries only the IDs rejected on the
        /// page just parsed.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;

            _filesToAbort.Clear();
        }

        /// <summary>
        /// Parses one page of a list-files reply. A nonzero ErrorCode, a missing JobID in cold
        /// storage, a missing Files node or a parse exception resends the same request. Each File
        /// node becomes restore-list, delta-list and SQL entries. If IsThereMore is set the next
        /// page is requested; otherwise the batch is marked successful and the waiting loop is
        /// woken.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {

                XmlDocument result_doc = new XmlDocument();
                result_doc.XmlResolver = null;
                result_doc.LoadXml(sMetaActionResult);

                XmlNode error_code = result_doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (error_code != null)
                {
                    // A reply with no ErrorCode node skips this check and is parsed as a success.
                    if (Convert.ToInt32(error_code.InnerText) != 0)
                    {
                        #region ErrorInvoke
                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                        }
                        #endregion
                        return;
                    }
                }

                // Cold storage replies must carry a JobID; it is recorded against the source
                // machine once, and later pages update _coldRestoreJob.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode job_id = result_doc.SelectSingleNode("/OnlineApi/Response/Message/JobID");


                    if (job_id == null || String.IsNullOrEmpty(job_id.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        #region ErrorInvoke
                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                        }
                        #endregion
                        return;
                    }

                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(job_id.InnerText))
                        _RestoreWorker.sColdStorageJobIDs.Add(job_id.InnerText, _sourceMachineGUID);
                          
                    _coldRestoreJob = job_id.InnerText;
                 }

                // Later requests for this batch send this JobID.
                XmlNode nodeFiles = result_doc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (nodeFiles == null || nodeFiles.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    #region ErrorInvoke
                    if (_info != null)
                    {
                        _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                    }
                    #endregion
                    return;
                }

                bool bIsThereMore = false;
                // A missing IsThereMore attribute makes GetNamedItem return null. The resulting
                // exception goes to the outer catch, which resends the request.
                bIsThereMore = Convert.ToBoolean(nodeFiles.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList xFileList_ = nodeFiles.SelectNodes("File");

                if (xFileList_ == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    #region ErrorInvoke
                    if (_info != null)
                    {
                        _delSendReq.BeginInvoke(_info,_isFolder, null, null);
                    }
                    #endregion
                    return;
                }

                // The rejected IDs from the previous page were already sent with the request that
                // produced this page, so the list restarts empty.
                ClearAbortList();
                int index = 0;
                // Each node runs in its own try, so a bad node is logged and skipped while the
                // rest of the page is still processed. A continue also skips index++, so index
                // counts only nodes that reach the end or throw.
                foreach (XmlNode node in xFileList_)
                {
                    try
                    {
                        RestoreFileInfoItem fileInfo ;
                        if (node.Attributes != null)
                        {
                            string item_id = "";

                            // A missing ID attribute throws inside this try and leaves item_id
                            // empty instead of failing the node.
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    item_id = node.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception)
                                {
                                    
                                }
                            }


                            // A missing Path attribute throws and is caught by the per-node catch;
                            // an empty one is logged and skipped.
                            string pathO = node.Attributes.GetNamedItem("Path").Value;

                            if (string.IsNullOrEmpty(pathO))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + pathO, LogActionStatus.Error, LogActionType.OperationMessage);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + pathO, LogActionStatus.Error, LogActionType.OperationMessage);

                                continue;
                            }

                            string url = String.Empty;

                            // Only normal restores need a download URL; cold storage nodes are
                            // accepted without one.
                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                url = node.Attributes.GetNamedItem("URL").Value;

                                if (string.IsNullOrEmpty(url))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + pathO, LogActionStatus.Error, LogActionType.OperationMessage);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + pathO, LogActionStatus.Error, LogActionType.OperationMessage);

                                    continue;
                                }
                            }

                            fileInfo = new RestoreFileInfoItem(false);
                         RestoreWorkers.RestoreSQLItemInfo sqlItemInfo= new RestoreWorkers.RestoreSQLItemInfo();
                            // Collapses doubled slashes from left to right: "a//b" becomes "a/b",
                            // while "a///b" becomes "a//b".
                            pathO = pathO.Replace("//", "/");

                            fileInfo.FilePath = pathO;
                            fileInfo.DownloadURL = url;
                            sqlItemInfo.Completed = false;

                            string[] parts = pathO.Split('/', '\\');
                            // The timestamp plus the node's index gives a unique prefix for nodes
                            // processed within the same tick.
                            string current = DateTime.Now.ToString("yyyyMMddHHmmssffff") + "_" + index;

                            
                            // The local name is the last segment after splitting on both slash
                            // kinds, so "/db/sales.bak" with index 3 gives
                            // DownloadLocation\<timestamp>_3_sales.bak.
                            sqlItemInfo.Path = _RestoreWorker.SQLOptions.DownloadLocation + "\\" + current + "_" + parts[(int)(parts.Length - 1)];
                            fileInfo.RestoreLocation = _RestoreWorker.SQLOptions.DownloadLocation + "\\" + current + "_" + parts[(int)(parts.Length - 1)];
                            sqlItemInfo.FileSize = Convert.ToUInt64(node.Attributes.GetNamedItem("O_Size").Value);
                            // B_date is a Windows file time (100 ns ticks since 1601), converted
                            // to local time by FromFileTime.
                            sqlItemInfo.BackupDate = DateTime.FromFileTime(Convert.ToInt64(node.Attributes.GetNamedItem("B_date").Value));

                            // This hash of the normalized path is the key for the restore list,
                            // the delta list and _ListSQLBackupFiles, and is matched against the
                            // requested MurmerHash strings.
                            ulong murmer = Platform.ComputeHash(fileInfo.FilePath);

                            // The break leaves only the inner loop, so a match in a later machine
                            // replaces one found in an earlier machine; with no match RestoreType
                            // stays at its default.
                            foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineSQLItemInfo> item in DicMachinesList)
                            {
                                foreach (RestoreWorkers.RestoreSQLItemInfo n in item.Value.Items)
                                {
                                    if (n.MurmerHash == murmer.ToString())
                                    {
                                        sqlItemInfo.RestoreType = n.RestoreType;
                                        break;
                                    }
                                }
                            }

                            long mdate = Convert.ToInt64(node.Attributes.GetNamedItem("M_date").Value);
                            long bdate = Convert.ToInt64(node.Attributes.GetNamedItem("B_date").Value);


                            // Dates are set, and the date-range filter applied, only when both
                            // file times are positive; otherwise the file passes without date
                            // checks.
                            if (mdate > 0 && bdate > 0)
                            {
                                fileInfo.ModDate = DateTime.FromFileTime(mdate);
                                fileInfo.BackupDate = DateTime.FromFileTime(bdate);

                                if (_RestoreWorker.EnableDateRange)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            // The range is inclusive at both ends; a rejected file
                                            // goes into the skip list and adds nothing to the
                                            // totals.
                                            if (fileInfo.ModDate > _RestoreWorker.DateRangeEnd || fileInfo.ModDate < _RestoreWorker.DateRangeStart)
                                            {
                                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", pathO));
                                                CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", fileInfo.ModDate.ToShortDateString()));
                                                AddToAbortList(item_id);
                                                continue;
                                            }
                                            break;
                                        case RestoreWorkers.DateRangeOptions.BackupDate:
                                            if (fileInfo.BackupDate > _RestoreWorker.DateRangeEnd || fileInfo.BackupDate < _RestoreWorker.DateRangeStart)
                                            {
                                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", pathO));
                                                CoreStaticMembers.ologger.LogToFile(string.Format("The file's backup date does not fall within the specified range: {0}", fileInfo.BackupDate.ToShortDateString()));
                                                AddToAbortList(item_id);
                                                continue;
                                            }
                                            break;
                                    }
                                }
                            }

                            fileInfo.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(node.Attributes.GetNamedItem("Flag").Value);
                            // Deleted files are kept when the job restores deleted files or is a
                            // version restore; otherwise they are skipped and their ID goes into
                            // the skip list.
                            if ((fileInfo.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted && !_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", pathO));
                                AddToAbortList(item_id);
                                continue;
                            }

                            fileInfo.FileAttributes = Convert.ToInt32(node.Attributes.GetNamedItem("Att").Value);
                            fileInfo.FileSizeCompressed = Convert.ToUInt64(node.Attributes.GetNamedItem("C_Size").Value);
                            fileInfo.FileSizeFlat = Convert.ToUInt64(node.Attributes.GetNamedItem("O_Size").Value);
                            // An empty file adds nothing to the download total, whatever
                            // compressed size was reported.
                            if (fileInfo.FileSizeFlat == 0)
                            {
                                fileInfo.FileSizeCompressed = 0;
                            }

                            // Block sources are keyed by the path hash, and block items by the
                            // hash of that hash's decimal string. Both halves can therefore sit in
                            // the restore list at once while the delta list joins them under the
                            // path hash.
                            if (fileInfo.IsBlockFile || fileInfo.IsBlockSource)
                            {
                                try
                                {
                                    if (fileInfo.IsBlockSource)
                                    {
                                        // A file already in the restore list with a path is
                                        // skipped, so a node repeated across pages is added only
                                        // once.
                                        if (!String.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(murmer).FilePath))
                                            continue;

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(murmer, fileInfo, true);
                                        // Verification failures don't remove the item from the
                                        // restore list; they only put its ID in the skip list.
                                        if (_RestoreWorker.VerifyFileDownload(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(item_id);
                                        }
                                        else if (_RestoreWorker.VerifyHybridLocation(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(item_id);
                                        }
                                    }
                                    else
                                    {
                                        ulong murmer2 = Platform.ComputeHash(murmer.ToString());

                                        if (!String.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(murmer2).FilePath))
                                            continue;

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(murmer2, fileInfo, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(item_id);
                                        }
                                        else if (_RestoreWorker.VerifyHybridLocation(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(item_id);
                                        }
                                    }
                                    // Reuses the delta entry left by the other half of the pair if
                                    // it was seen first, so source and block item end up in one
                                    // entry.
                                    RestoreWorkers.DeltaItem item = _RestoreWorker.GetItemFromDeltaListByID(murmer);
                                    if (item == null)
                                        item = new RestoreWorkers.DeltaItem();

                                    if (fileInfo.IsBlockSource)
                                    {
                                        item.BlockSourceItem = fileInfo;
                                    }
                                    else
                                    {
                                        item.BLockItem = fileInfo;
                                        item.HasBlockItem = true;
                                    }

                                    _RestoreWorker.AddOrUpdateItemInDeltaList(murmer, item, true);

                                    
                                    
                                }
                                catch (Exception ex)
                                {
                                    // After this catch the node still gets its SQL entry and still
                                    // counts toward the size totals.
                                    CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + fileInfo.FilePath, LogActionStatus.Error, LogActionType.OperationFailure);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.OperationFailure);
                                }
                            }
                            else if (_RestoreWorker.bIsColdStorageRestore || String.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(murmer).FilePath))
                            {
                                // In cold storage an item already in the restore list is updated
                                // again; in a normal restore such an item reaches the else below
                                // and is skipped.
                                _RestoreWorker.AddOrUpdateItemInRestoreList(murmer, fileInfo, true);
                                if (_RestoreWorker.VerifyFileDownload(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(item_id);
                                }
                                else if (_RestoreWorker.VerifyHybridLocation(ref fileInfo) != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(item_id);
                                }
                            }
                            else
                            {
                                continue;
                            }
             
                            // Indexer assignment, so a later node with the same path hash replaces
                            // the earlier entry.
                            _ListSQLBackupFiles[murmer] = sqlItemInfo;
                            // The flat size counts toward both the copy and database-restore
                            // totals; the compressed size counts toward the download total.
                            _RestoreWorker.nTotalCopySize += fileInfo.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += fileInfo.FileSizeCompressed;
                            _RestoreWorker.nTotalDBRestoreSize += fileInfo.FileSizeFlat;

                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }
                        // Counted only for nodes that reach this point; skipped, filtered and
                        // failing nodes are not counted.
                        _nTotalFilesProcessed++;

                        // progress report
                        if (DateTime.Now >= (_LastSentProgressDate + _ProgressSpan))
                        {
                            // Inside a page the event fires at most once per _ProgressSpan; the
                            // report after the loop always fires.
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress(_nTotalFilesProcessed);
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.Failure, LogActionType.OperationFailure);
                        CoreStaticMembers.ologger.LogToFile("Resturned node: " + node.ToString(), LogActionStatus.Failure, LogActionType.OperationFailure);
                        CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                    }
                    index++;
                }


                // Re-sorts by ascending BackupDate and rebuilds the dictionary from the sorted
                // list after every page, so entries from all pages so far are reordered together.
                if (_ListSQLBackupFiles != null )
                {
                    List<KeyValuePair<ulong, RestoreWorkers.RestoreSQLItemInfo>> ListToSort =
                        _ListSQLBackupFiles.ToList();
                    ListToSort.Sort(
                        delegate(KeyValuePair<ulong, RestoreWorkers.RestoreSQLItemInfo> pair1,
                        KeyValuePair<ulong, RestoreWorkers.RestoreSQLItemInfo> pair2)
                        {
                            
                            return pair1.Value.BackupDate.CompareTo(pair2.Value.BackupDate);
                        }
                        );

                    _ListSQLBackupFiles = ListToSort.ToDictionary(p => p.Key, p => p.Value);

                }

                // final progress report
                eventDownloadListFilesProgress(_nTotalFilesProcessed);

                // The batch event is signaled with _bLastResultSuccess unchanged, and the polling
                // loop, seeing the same abort, returns without any event.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }

                // Further pages are requested on a thread-pool thread. _Index is increased first
                // so the request asks for the next page and leaves out the hash list.
                if (bIsThereMore && _info != null)
                {
                    _Index++;

                    // request More
                    _delSendReq.BeginInvoke(_info,_isFolder, null, null);

                    return;
                }

                // operation complete
                _lastErrorCode = DalvoniaErrorCodes.NoError;
                // Set only here, after the last page of a batch; the polling loop reads it once
                // the event below is signaled.
                _bLastResultSuccess = true;
                _batchCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Failure, LogActionType.OperationFailure);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Failure, LogActionType.OperationFailure);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                #region ErrorInvoke
               
                    // Any exception outside the per-node catch, including a malformed reply,
                    // resends the whole current request.
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                #endregion
            }
        }

        #region Xmllize Online Request
        /// <summary>
        /// Builds the StartRestoreCold action with account, machine GUID, job ID and skip list but
        /// no file list. On any exception it logs and returns what was built, which is null if the
        /// header call failed.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {


            XmlDocument oOnlineActionDoc = null;
            try
            {
                oOnlineActionDoc = xmlDocBuildActionHeader("MetaFunction", (short)1, "");

                XmlElement oActionNode = (XmlElement)oOnlineActionDoc.SelectSingleNode("OnlineApi/Action");


                if (oActionNode == null)
                {
                    throw (new Exception("unexpected xml returned from method xmlDocBuildActionHeader"));
                }

                //ClientXml
                XmlElement oClientXmlNode = oOnlineActionDoc.CreateElement("ClientXml");

                StringBuilder sbSetting = new StringBuilder();
                sbSetting.Append("<Root><Settings>");


                sbSetting.Append("<Action>StartRestoreCold</Action>");
              



                sbSetting.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbSetting.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbSetting.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if ( _RestoreWorker.bIsColdStorageRestore)
                {
                    // "-1" is sent when no job ID is known yet.
                    string job_id = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        job_id = _coldRestoreJob;
                    sbSetting.Append("<JobID><![CDATA[" + job_id + "]]></JobID>");
                    StringBuilder sbSkip = new StringBuilder();
                    // Joins the rejected IDs with '|', so ["a","b","c"] becomes "a|b|c"; an empty
                    // list sends an empty Skip.
                    if (_filesToAbort.Count > 0)
                    {
                        string LastItem = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string item in _filesToAbort)
                        {
                            sbSkip.Append(item);
                            if (item != LastItem)
                            {
                                sbSkip.Append('|');
                            }
                        }
                    }

                    sbSetting.Append("<Skip><![CDATA[" + sbSkip + "]]></Skip>");
                }


                sbSetting.Append("</Settings></Root>");
                oClientXmlNode.InnerXml = sbSetting.ToString();


                oActionNode.AppendChild(oClientXmlNode);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.OperationFailure);
            }

            return oOnlineActionDoc;
        }

        /// <summary>
        /// Builds the list-files action: Download, or DownloadMultipleCold for cold storage, with
        /// account, paging values, the optional source machine, cold storage job and skip list,
        /// then the batch's hashes. Like the start builder, it logs and returns the partial
        /// document on exceptions.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo)
        {


            XmlDocument oOnlineActionDoc = null;
            try
            {
                oOnlineActionDoc = xmlDocBuildActionHeader("MetaFunction", (short)1, "");

                XmlElement oActionNode = (XmlElement)oOnlineActionDoc.SelectSingleNode("OnlineApi/Action");


                if (oActionNode == null)
                {
                    throw (new Exception("unexpected xml returned from method xmlDocBuildActionHeader"));
                }

                //ClientXml
                XmlElement oClientXmlNode = oOnlineActionDoc.CreateElement("ClientXml");

                StringBuilder sbSetting = new StringBuilder();
                sbSetting.Append("<Root><Settings>");


                sbSetting.Append(_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleCold</Action>" : "<Action>Download</Action>");
                sbSetting.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbSetting.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbSetting.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbSetting.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                sbSetting.Append("<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>");
                // _Index sent here is the page number; the server's IsThereMore flag decides
                // whether another page is requested.
                sbSetting.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></Limit>");


                // The source machine GUID is sent only when the shared settings instance reports
                // IsIntelli.
                if (Settings.GetInstance().IsIntelli())
                {
                    sbSetting.Append("<SourceMachinGUID><![CDATA[" + _sourceMachineGUID + "]]></SourceMachinGUID>");
                }



                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string job_id = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        job_id = _coldRestoreJob;
                    sbSetting.Append("<JobID><![CDATA[" + job_id + "]]></JobID>");
                    StringBuilder sbSkip = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        string LastItem = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string item in _filesToAbort)
                        {
                            sbSkip.Append(item);
                            if (item != LastItem)
                            {
                                sbSkip.Append('|');
                            }
                        }
                    }
                    
                    sbSetting.Append("<Skip><![CDATA[" + sbSkip + "]]></Skip>");
                }

                sbSetting.Append("<Files IsHash=\"1\">");

                foreach (KeyValuePair<string, bool> path in _ListfilesRequest)
                {
                    if (string.IsNullOrEmpty(path.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.Error, LogActionType.OperationMessage);
                        continue;
                    }
                    // && binds before ||, so keys starting with "Cold Storage" or "Storage" are
                    // left out of normal restores and all keys are allowed in cold storage.
                    if (!path.Key.StartsWith("Cold Storage") && !path.Key.StartsWith("Storage") || _RestoreWorker.bIsColdStorageRestore)
                    {
                        // Hashes are listed only on page 0 of a batch; later pages send an empty
                        // Files element and rely on Index, plus JobID in cold storage.
                        if (!path.Value && _Index == 0)
                        {
                            sbSetting.Append("<File><![CDATA[" + path.Key + "]]></File>");
                        }
                    }
                }
                    

                sbSetting.Append("</Files>");

                sbSetting.Append("</Settings></Root>");
                // Assigning InnerXml parses the string, so an unbalanced CDATA section throws here
                // and ends in the catch below.
                oClientXmlNode.InnerXml = sbSetting.ToString();


                oActionNode.AppendChild(oClientXmlNode);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.OperationFailure);
            }

            return oOnlineActionDoc;
        }
        #endregion

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #endregion

        #region Events
        /// <summary>
        /// Points at vSendOnlineHandlerRequestWithType during listing and at
        /// vSendStartHandlerRequest during cold storage start; every resend and next-page request
        /// goes through it with BeginInvoke.
        /// </summary>
        private SendRequestDel _delSendReq;
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;
        #endregion
    }
}
