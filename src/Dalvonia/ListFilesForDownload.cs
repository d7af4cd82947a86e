/*
 * Builds a restore list from the online backup. For each source machine it asks which backed-up
 * files lie under the chosen folders, files and file versions, in batches and pages, and adds the
 * answers to a RestoreWorkers object. GetFilesList runs on the caller's thread: for each batch it
 * fills _ListfilesRequest, sends a request through vSendOnlineHandlerRequestWithType, and polls
 * _batchCompleteEvent every 500 ms until a response handler sets it or AbortPopulation is called.
 * oBririRo_MetaFunctionCompleteEvent parses each page and either asks for the next page through
 * _delSendReq or marks the batch done. Request XML is built from fields that the handlers update
 * between pages, such as _Index, _MarkerID, _coldRestoreJob and _filesToAbort. SetSettings must be
 * called before any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using LanreNor;
using JalteTra;

using Dalvonia.RestoreManager;

namespace Dalvonia
{
    public class ListFilesForDownload : OnlineHandlerBase
    {
        /// <summary>
        /// Raised once at the end of GetFilesList with _lastErrorCode and the worker the results
        /// were written to.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(LanreNor.DalvoniaErrorCodes code, RestoreWorkers worker);
        /// <summary>
        /// Carries the running count of File nodes parsed since GetFilesList started.
        /// </summary>
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
        /// <summary>
        /// Raised when a batch fails, with the error code recorded for that batch.
        /// </summary>
        public delegate void ListDownloadFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        /// <summary>
        /// Page number within the current batch, sent as Index. It goes up by one for each
        /// IsThereMore page and is reset to 0 for every new batch.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Marker read from an Intelli response and sent back with the next page request. It is
        /// reset to 0 for every new batch.
        /// </summary>
        private long _MarkerID = 0;
        /// <summary>
        /// Page size sent for normal restores, and also the number of plain files put in one batch.
        /// </summary>
        private const long _Limit = 2000; //DO NOT CHANGE
        /// <summary>
        /// Page size sent for cold storage restores.
        /// </summary>
        private const long _LimitCS = 2000;

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
        // files list download complete      
        public event ListFilesForDownload.ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        // files list download progress
        public event ListFilesForDownload.ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        // files list download error
        public event ListFilesForDownload.ListDownloadFilesErrorDelegate eventDownloadListFilesError;

        Dalvonia.CommonTypes.MachineInfo _info;
        /// <summary>
        /// Paths of the batch in flight, each mapped to whether it is a folder. The request XML is
        /// built from these entries.
        /// </summary>
        Dictionary<string, bool> _ListfilesRequest;
        /// <summary>
        /// Count of File nodes processed across all pages and machines of one GetFilesList call.
        /// </summary>
        long _nTotalFilesProcessed = 0;

        private RestoreWorkers _RestoreWorker;
        /// <summary>
        /// Progress throttling: a progress event is raised only when at least _ProgressSpan (100
        /// ms) has passed since the last one. The MinValue start makes the first file report at
        /// once.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);

        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();

        /// <summary>
        /// Manual-reset event set by AbortPopulation and polled with WaitOne(0) by GetFilesList and
        /// the response handler.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Set by the handlers when a batch ends, which happens on the last page, an empty request
        /// list, a system-backup error or an abort. GetFilesList resets it before each send.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        /// <summary>
        /// Outcome of the batch in flight as set by the handlers. GetFilesList also sets it to
        /// false at the start of each machine.
        /// </summary>
        private bool _bLastResultSuccess = true;
        private Settings thisSettings;
        /// <summary>
        /// Must be called before any request; both send methods throw "Invalid settings" without
        /// it.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        public bool ForceResetCSJobs = false;
        /// <summary>
        /// Once set, the event stays set: GetFilesList checks it but never resets it. Later calls
        /// on this object therefore stop at their first abort check.
        /// </summary>
        public void AbortPopulation()
        {
            if (this._abortEvent != null)
            {
                this._abortEvent.Set();
            }
        }
        /// <summary>
        /// Both events start unsignalled.
        /// </summary>
        public ListFilesForDownload()
        {
            this._abortEvent = new ManualResetEvent(false);
            this._batchCompleteEvent = new ManualResetEvent(false);
        }
        /// <summary>
        /// Cold storage IDs rejected from the current page. They are sent as the Skip field with
        /// the next request and stay null outside cold storage restores.
        /// </summary>
        private List<string> _filesToAbort;

        /// <summary>
        /// Does nothing. List requests go through vSendOnlineHandlerRequestWithType instead,
        /// because that method needs the folder or file flag.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            return;
        }
        /// <summary>
        /// Resend target, invoked with BeginInvoke from the handlers so the resend runs on another
        /// thread. It points at the list request while listing, and at the start request during the
        /// cold storage start stage.
        /// </summary>
        private delegate void SendRequestDel(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder);
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Type of the batch in flight, so that resends rebuild the same kind of request (folder or
        /// file).
        /// </summary>
        bool _isFolder = false;
        /// <summary>
        /// Handles an error on a list request. In system-backup mode it records the code, fails the
        /// batch and wakes GetFilesList. Otherwise it resends the same request asynchronously, but
        /// only when _info holds a machine.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (Settings.GetInstance().IsSystemBackup())
            {
                this._lastErrorCode = errorCode;
                this._bLastResultSuccess = false;
                _batchCompleteEvent.Set();
                return;
            }
            if (this._info != null)
            {
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Returns the live list this object keeps changing, not a copy. It is null until a cold
        /// storage restore starts.
        /// </summary>
        public List<string> GetAbortList()
        {
            return this._filesToAbort;
        }

        /// <summary>
        /// Sends one list request built from the current batch and paging fields, with the shared
        /// settings document first. Results come back through the handlers that GetFilesList
        /// subscribed.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }
            if (_settingsDoc == null)
            {
                // The settings document is built on the first request and reused for every later
                // one, including those from later GetFilesList calls.
                _settingsDoc = base.xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }
            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[] { _settingsDoc,
                                               this.xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder)};

            // The action document is null when the request list was empty (the batch is then
            // already marked done) or when the header could not be built. In either case nothing
            // is sent.
            if (_ActionsDocs == null || _ActionsDocs.Length < 2 || _ActionsDocs[1] == null)
            {
                CoreStaticMembers.ologger.LogError("Could not build action XML for Download");
                return;
            }
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Sends the StartRestoreCold request for the current _coldRestoreJob. The start stage and
        /// its resends both use it.
        /// </summary>
        public void vSendStartHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }
            if (_settingsDoc == null)
            {
                _settingsDoc = base.xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }
            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[] { _settingsDoc,
                                               this.xDocCreateColdStorageStartXML(oMachineInfo, isFolder)};
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Versioned file items of the current machine, keyed by path. A path listed twice keeps
        /// only its last item.
        /// </summary>
        private Dictionary<string, RestoreWorkers.RestoreItemInfo> _versionsList = new Dictionary<string, RestoreWorkers.RestoreItemInfo>();
        private List<ulong> _versionsRequests = new List<ulong>();
        /// <summary>
        /// Key of the machinesList entry being processed. It is sent as SourceMachinGUID in Intelli
        /// mode and stored with each new cold job ID.
        /// </summary>
        private String _sourceMachineGUID = "";
        /// <summary>
        /// Flags of the source machine; the IsMac flag chooses which hash function the request
        /// entries use.
        /// </summary>
        private Dalvonia.CommonTypes.MachineInfo.FlagsNumbers _sourceMachineFlags;
        /// <summary>
        /// Cold storage job ID sent in requests. While it is empty, -1 is sent instead.
        /// </summary>
        private string _coldRestoreJob = "";
        /// <summary>
        /// Number of folders put in one batch.
        /// </summary>
        private int foldersLimit = 5;
        /// <summary>
        /// True only while versioned files are being listed; _VersionNumber is then sent as
        /// V_Number.
        /// </summary>
        private bool _VersionRestore = false;
        private int _VersionNumber = -1;

        /// <summary>
        /// Blocks until every machine's folders, files and versions are listed, then raises
        /// eventDownloadListFilesComplete. A failed batch raises eventDownloadListFilesError
        /// instead, and an abort returns without either event. Each call adds the handlers to
        /// oBririRo and the resend target to _delSendReq again.
        /// </summary>
        public void GetFilesList(Dalvonia.CommonTypes.MachineInfo Info, ref Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker, bool startCS = false)
        {
            // Bad arguments go through the error handler first, so in system-backup mode
            // _lastErrorCode is set before the error event reads it. Outside that mode no error
            // event is raised here.
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.OFM_Err_GeneralError, "Invalid argument specified to download");
                if (Settings.GetInstance().IsSystemBackup())
                    eventDownloadListFilesError(this._lastErrorCode);
                return;
            }

            _Files.Clear();

            _info = Info;
            // Paging and progress start fresh for each call.
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _RestoreWorker = worker;

            // A new dictionary for each call. It holds only the batch in flight and is cleared
            // after each batch.
            _ListfilesRequest = new Dictionary<string, bool>();

            ((SharedEvents)oBririRo).MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            ((SharedEvents)oBririRo).ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The handlers resend through _delSendReq, so it must point at the list request before
            // the first send.
            _delSendReq += new SendRequestDel(this.vSendOnlineHandlerRequestWithType);

            // Only cold storage restores keep a skip list. Elsewhere AddToAbortList returns before
            // touching it.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                _filesToAbort = new List<string>();
            }

            Dictionary<string, bool> foldersToProcess = new Dictionary<string, bool>();
            Dictionary<string, bool> files = new Dictionary<string, bool>();

            foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineItemInfo> de in machinesList)
            {
                // Starts false, so the file and version stages run only after the folder batches
                // succeed or when there are no folders.
                _bLastResultSuccess = false;

                // Stored for the request XML and for mapping cold job IDs to this machine.
                _sourceMachineGUID = de.Key;

                // Per-machine collections are cleared, and version mode is turned off so this
                // machine's folder and file batches send no V_Number.
                foldersToProcess.Clear();
                files.Clear();
                _versionsList.Clear();
                _versionsRequests.Clear();
                _VersionRestore = false;

                RestoreWorkers.RestoreMachineItemInfo value = de.Value;

                _sourceMachineFlags = value.MachineFlags;
                _coldRestoreJob = value.ColdJobID;

                RestoreWorkers.RestoreItemInfo[] items = value.Items.ToArray();

                foreach (RestoreWorkers.RestoreItemInfo item in items)
                {
                    // Folders are reduced so that a newly chosen folder replaces any folder
                    // already collected inside it. Both paths pass through PathHelper.AddBS first,
                    // and the test ignores case.
                    if (item.Folder)
                    {
                        // The keys are copied to a list so entries can be removed from the
                        // dictionary inside the loop.
                        List<string> foldersToProcessKeys = foldersToProcess.Keys.ToList();
                        int i = 0;
                        while (i < foldersToProcessKeys.Count)
                        {
                            // starts with - case insensitive
                            string curItemPath = PathHelper.AddBS(item.Path);
                            string foldersToProcessPath = PathHelper.AddBS(foldersToProcessKeys.ElementAt(i));
                            // The test holds when the new path is a strict prefix of the collected
                            // one. Example: with new "ab" and collected "abcd", comparing 4
                            // characters finds a difference while comparing 2 finds them equal, so
                            // "abcd" is removed. When the new path lies inside a collected one,
                            // the first test fails, nothing is removed, and both paths are kept.
                            if (String.Compare(curItemPath, 0, foldersToProcessPath, 0, foldersToProcessPath.Length, true) != 0 && String.Compare(curItemPath, 0, foldersToProcessPath, 0, curItemPath.Length, true) == 0)
                            {
                                foldersToProcess.Remove(foldersToProcessKeys[i]);
                            }
                            i++;
                        }


                        // A repeated path only rewrites its value. This dictionary lookup is
                        // case-sensitive, unlike the prefix test above.
                        if (foldersToProcess.TryGetValue(item.Path, out bool alreadyAdded))
                        {
                            foldersToProcess[item.Path] = item.Folder;
                        }
                        else
                        {
                            foldersToProcess.Add(item.Path, item.Folder);
                        }

                    }
                    else
                    {
                        // Items with a Version above -1 are listed later one at a time, each with
                        // its own version. The other files are batched by path.
                        if (item.Version > -1)
                        {
                            _versionsList[item.Path] = item;
                            _versionsRequests.Add(Platform.ComputeHashEx(item.Path));
                        }
                        else
                        {
                            if (files.TryGetValue(item.Path, out bool alreadyAdded))
                            {
                                files[item.Path] = item.Folder;
                            }
                            else
                            {
                                files.Add(item.Path, item.Folder);
                            }
                        }

                        // Alternative names are keyed by Platform.ComputeHash of the requested
                        // path. Each response path is looked up by the same hash to rename the
                        // restored file.
                        if (!string.IsNullOrEmpty(item.AlternativeName))
                        {
                            AlternativeNames[Platform.ComputeHash(item.Path)] = item.AlternativeName;
                        }
                    }
                }//items

                // process folders
                if (foldersToProcess.Count == 0)
                {
                    // With no folders, the file and version stages still run.
                    _bLastResultSuccess = true; //there is no folder to process
                }

                // Counts items in the current stage to find batch boundaries.
                Int32 filesProcessed = 0;
                //process folders first
                foreach (KeyValuePair<string, bool> item in foldersToProcess)
                {
                    // Abort is checked before each item. Returning here raises neither the
                    // complete event nor the error event.
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }

                    filesProcessed++;

                    _ListfilesRequest.Add(item.Key, item.Value);
                    // A batch is sent after every foldersLimit folders and after the last folder.
                    // Example: 12 folders are sent as batches after folders 5, 10 and 12.
                    if (filesProcessed % foldersLimit == 0 || filesProcessed == foldersToProcess.Keys.Count)
                    {
                        // Lets handler resends rebuild a folder request.
                        _isFolder = true;
                        // Reset before sending, so a signal left from the previous batch cannot
                        // end this wait early.
                        _batchCompleteEvent.Reset();
                        this.vSendOnlineHandlerRequestWithType(Info, true);
                        // Polls every 500 ms rather than waiting without a timeout, so an abort
                        // can end the wait.
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }

                            Thread.Sleep(500);
                        }

                        // A failed batch ends the whole call with the recorded code; the remaining
                        // machines are not processed.
                        if (_bLastResultSuccess == false)
                        {
                            this.eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        // The next batch starts at page 0 with no marker.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }
                // process files if all folders are done

                if (_bLastResultSuccess)
                {
                    // Runs only when the last folder batch succeeded, or when there were no
                    // folders.
                    _ListfilesRequest.Clear();
                    //process files
                    filesProcessed = 0;
                    foreach (KeyValuePair<string, bool> item in files)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }

                        filesProcessed++;

                        _ListfilesRequest.Add(item.Key, item.Value);
                        // Plain files are sent _Limit at a time. Example: 4500 files go out as
                        // batches of 2000, 2000 and 500.
                        if (filesProcessed % _Limit == 0 || filesProcessed == files.Keys.Count)
                        {
                            _isFolder = false;
                            _batchCompleteEvent.Reset();
                            this.vSendOnlineHandlerRequestWithType(Info, false);
                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }

                                Thread.Sleep(500);
                            }
                            if (_bLastResultSuccess == false)
                            {
                                this.eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }

                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }
                    }

                    //process versions
                    _ListfilesRequest.Clear();
                    filesProcessed = 0;
                    // Each versioned file is its own request, so its V_Number applies to that file
                    // alone.
                    foreach (KeyValuePair<String, RestoreWorkers.RestoreItemInfo> item in _versionsList)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }

                        // The value false marks a file entry, so its hash is sent only on page 0.
                        _ListfilesRequest.Add(item.Key, false);

                        _isFolder = false;
                        _VersionNumber = item.Value.Version;
                        // Stays true until the next machine's loop clears it.
                        _VersionRestore = true;
                        _batchCompleteEvent.Reset();
                        this.vSendOnlineHandlerRequestWithType(Info, false);
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }

                            Thread.Sleep(500);
                        }

                        if (_bLastResultSuccess == false)
                        {
                            this.eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }

                // Writes the job ID back to this machine's entry; a response may have replaced it.
                value.ColdJobID = _coldRestoreJob;
            }//machines

            // After all machines, a cold storage restore with startCS sends one start request per
            // collected job ID. These are not waited for: the complete event follows right after
            // they are sent.
            if (_RestoreWorker.bIsColdStorageRestore && startCS)
            {
                foreach (KeyValuePair<string, string> item in _RestoreWorker.sColdStorageJobIDs)
                {
                    _coldRestoreJob = item.Key;

                    // Each job gets a new online manager whose events go to the start handlers, so
                    // its responses do not reach the list handler.
                    oBririRo = new BririRo.DalvoniaOnlineManager();
                    ((SharedEvents)oBririRo).MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
                    ((SharedEvents)oBririRo).ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_CSStrartError);

                    // _delSendReq is replaced, so resends rebuild the start request with the
                    // current _coldRestoreJob.
                    _delSendReq -= new SendRequestDel(this.vSendOnlineHandlerRequestWithType);
                    _delSendReq = new SendRequestDel(this.vSendStartHandlerRequest);

                    _batchCompleteEvent.Reset();
                    // isFolder is true when the last machine processed had no plain files.
                    this.vSendStartHandlerRequest(Info, (files.Count == 0));
                }
            }

            // _lastErrorCode is OFM_Ok after a normal last page. It holds
            // OFM_Err_InvalidListFilesForDownload if the last batch had no entries.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Handles a start-request response. A non-zero ErrorCode or unparsable XML resends the
        /// start request; a zero or missing code ends handling with nothing more done.
        /// </summary>
        private void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sMetaActionResult);
                // Response / ErrorCode
                XmlNode responseErrorCode = xmlDoc.SelectSingleNode("/" + "OnlineApi" + "/" + "Response" + "/" + "ErrorCode");
                if ((responseErrorCode != null) && (Convert.ToInt32(responseErrorCode.InnerText) != 0))
                {
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Any start-request error resends the request with the same arguments.
        /// </summary>
        private void oBririRo_CSStrartError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (this._info != null)
            {
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Records a cold storage file ID to skip. The call is ignored outside cold storage and for
        /// IDs already present, so each ID appears once in Skip.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (!_RestoreWorker.bIsColdStorageRestore || _filesToAbort == null || _filesToAbort.Contains(id))
            {
                return;
            }
            _filesToAbort.Add(id);
        }
        /// <summary>
        /// Called before each page's files are parsed. The skip list sent next therefore holds only
        /// IDs rejected from the latest page.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
            {
                return;
            }
            _filesToAbort.Clear();
        }

        /// <summary>
        /// Handles one page of a list request. It turns each File node into a RestoreFileInfoItem
        /// in _RestoreWorker, then requests the next page or sets _batchCompleteEvent.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sMetaActionResult);
                // Response / ErrorCode
                XmlNode responseErrorCode = xmlDoc.SelectSingleNode("/" + "OnlineApi" + "/" + "Response" + "/" + "ErrorCode");
                // A missing ErrorCode node counts as success.
                if ((responseErrorCode != null) && (Convert.ToInt32(responseErrorCode.InnerText) != 0))
                {
                    // In system-backup mode the API code is cast to DalvoniaErrorCodes and ends
                    // the batch; GetFilesList then reports it through the error event.
                    if (Settings.GetInstance().IsSystemBackup())
                    {
                        this._lastErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(responseErrorCode.InnerText);
                        this._bLastResultSuccess = false;
                        _batchCompleteEvent.Set();
                        return;
                    }
                    // Other modes resend the same page. _Index and _MarkerID have not changed, so
                    // the request is rebuilt the same way.
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                    return;
                }

                // In Intelli mode the next page request must send back this MarkerID. A missing or
                // unparsable marker makes the page be requested again.
                if (Settings.GetInstance().IsIntelli())
                {
                    // Response / Message / MarkerID
                    XmlNode markerIDNode = xmlDoc.SelectSingleNode("/" + "OnlineApi" + "/" + "Response" + "/" + "Message" + "/" + "MarkerID");
                    if ((markerIDNode == null) || string.IsNullOrEmpty(markerIDNode.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                        }
                        return;
                    }
                    else
                    {
                        try
                        {
                            // Convert.ToInt32 throws on non-numeric text or on values outside
                            // Int32, which leads into the catch below.
                            _MarkerID = Convert.ToInt32(markerIDNode.InnerText.Trim());
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", ex);
                            if (this._info != null)
                            {
                                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                                return;
                            }
                        }
                    }
                }

                // Cold storage responses must name their job. The first time a job ID appears, it
                // is mapped to the current source machine in sColdStorageJobIDs, which the start
                // stage iterates.
                if (this._RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode cold_id = xmlDoc.SelectSingleNode("/" + "OnlineApi" + "/" + "Response" + "/" + "Message" + "/" + "JobID");
                    if ((cold_id == null) || string.IsNullOrEmpty(cold_id.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                        }
                        return;
                    }
                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(cold_id.InnerText))
                    {
                        _RestoreWorker.sColdStorageJobIDs.Add(cold_id.InnerText, _sourceMachineGUID);
                    }
                    // From now on requests send this ID as JobID instead of -1.
                    this._coldRestoreJob = cold_id.InnerText;
                }

                XmlNode nodeFiles = xmlDoc.SelectSingleNode("/" + "OnlineApi" + "/" + "Response" + "/" + "Message" + "/" + "Files");
                // Without the Files node and its attributes, the page is requested again.
                if (nodeFiles == null || nodeFiles.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                    return;
                }

                bool _isThereMore = false;
                // IsThereMore must be boolean text such as "True". Other text or a missing
                // attribute throws into the outer catch, which resends the page.
                _isThereMore = Convert.ToBoolean(nodeFiles.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList nodesFile = nodeFiles.SelectNodes("File");
                if (nodesFile == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                    return;
                }

                // Cleared before parsing so the skip list reflects this page only.
                ClearAbortList();

                // Each node has its own try, so a bad node is logged and skipped without losing
                // the rest of the page.
                foreach (XmlNode nodeFile in nodesFile)
                {
                    try
                    {
                        if (nodeFile.Attributes != null)
                        {
                            // Parse attributes info
                            string _Cold_Id = "";
                            // The ID attribute is optional; when it is absent, _Cold_Id stays
                            // empty.
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    _Cold_Id = nodeFile.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception) { }
                            }

                            // get file path first
                            string filePath = nodeFile.Attributes.GetNamedItem("Path").Value;

                            // A missing Path attribute throws into the per-node catch. An empty
                            // one is logged and the file is skipped.
                            if (string.IsNullOrEmpty(filePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Cryptography);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Cryptography);
                                continue;
                            }
                            // get file download URL
                            string downloadURL = string.Empty;
                            // A URL is required only outside cold storage, where an empty URL
                            // skips the file. Cold storage items keep an empty DownloadURL.
                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                downloadURL = nodeFile.Attributes.GetNamedItem("URL").Value;
                                if (string.IsNullOrEmpty(downloadURL))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Cryptography);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Cryptography);
                                    continue;
                                }
                            }

                            // now create the restore info
                            RestoreFileInfoItem oItem = new RestoreFileInfoItem(false);

                            // File path
                            filePath = filePath.Replace("//", "/");
                            // Doubled slashes were collapsed first: "/C//docs/a.txt" becomes
                            // "/C/docs/a.txt", while three slashes become two. Mobile restores
                            // drop paths that do not match AllowedMobilePaths, without adding them
                            // to the skip list.
                            if (_RestoreWorker.IsMobile && !MobilePathPatterns.AllowedMobilePaths.IsMatch(filePath))
                            {
                                continue;
                            }
                            oItem.FilePath = filePath;

                            oItem.DownloadURL = downloadURL;

                            // The hash of the path before renaming is the key in the restore list,
                            // the delta list and AlternativeNames.
                            ulong idHash = Platform.ComputeHash(oItem.FilePath);


                            // Renaming keeps the directory part and replaces the last segment.
                            // Example: "/C/docs/a.txt" with alternative name "b.txt" becomes
                            // "/C/docs/b.txt", and a path with no slash is replaced whole. Cold
                            // storage restores keep the original path.
                            if (this.AlternativeNames.ContainsKey(idHash) && !_RestoreWorker.bIsColdStorageRestore)
                            {
                                int index = oItem.FilePath.LastIndexOf('/');
                                if (index > -1)
                                {
                                    oItem.FilePath = oItem.FilePath.Substring(0, index + 1) +
                                    AlternativeNames[idHash];
                                }
                                else
                                {
                                    oItem.FilePath = AlternativeNames[idHash];
                                }

                                oItem.FilePath = oItem.FilePath.Replace("//", "/");
                            }

                            // File modified date
                            Int64 fileModDate = Convert.ToInt64(nodeFile.Attributes.GetNamedItem("M_date").Value);
                            // Backup date
                            Int64 fileBackupDate = Convert.ToInt64(nodeFile.Attributes.GetNamedItem("B_date").Value);
                            // Both dates must be positive. Otherwise they stay unset and the
                            // date-range filter is skipped for this file.
                            if ((fileModDate > 0) && (fileBackupDate > 0))
                            {
                                // DateTime.FromFileTime turns Windows file-time ticks into local
                                // time.
                                oItem.ModDate = DateTime.FromFileTime(fileModDate);
                                oItem.BackupDate = DateTime.FromFileTime(fileBackupDate);

                                // The bounds are inclusive. A file whose chosen date falls outside
                                // DateRangeStart to DateRangeEnd is dropped, and in cold storage
                                // its ID is added to the skip list.
                                if (_RestoreWorker.EnableDateRange)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            if (oItem.ModDate > _RestoreWorker.DateRangeEnd || oItem.ModDate < _RestoreWorker.DateRangeStart)
                                            {
                                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                                CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", oItem.ModDate.ToShortDateString()));
                                                AddToAbortList(_Cold_Id);
                                                continue;
                                            }
                                            break;
                                        case RestoreWorkers.DateRangeOptions.BackupDate:
                                            if (oItem.BackupDate > _RestoreWorker.DateRangeEnd || oItem.BackupDate < _RestoreWorker.DateRangeStart)
                                            {
                                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                                CoreStaticMembers.ologger.LogToFile(string.Format("The file's backup date does not fall within the specified range: {0}", oItem.BackupDate.ToShortDateString()));
                                                AddToAbortList(_Cold_Id);
                                                continue;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }

                            }

                            // File flags
                            oItem.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(nodeFile.Attributes.GetNamedItem("Flag").Value);
                            // Deleted files are kept only when the job restores deleted files or
                            // is a version restore.
                            if ((oItem.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted &&
                                _RestoreWorker.bRestoreDeletedFiles == false && _RestoreWorker.IsVersionRestore == false)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", filePath));
                                AddToAbortList(_Cold_Id);
                                continue;
                            }

                            // File attributes
                            oItem.FileAttributes = Convert.ToInt32(nodeFile.Attributes.GetNamedItem("Att").Value);

                            // File compressed size
                            oItem.FileSizeCompressed = Convert.ToUInt64(nodeFile.Attributes.GetNamedItem("C_Size").Value);
                            // File original size
                            oItem.FileSizeFlat = Convert.ToUInt64(nodeFile.Attributes.GetNamedItem("O_Size").Value);
                            // An empty file gets zero download size even when a compressed size
                            // was reported, so it adds nothing to nTotalDownloadSize.
                            if (oItem.FileSizeFlat == 0)
                            {
                                oItem.FileSizeCompressed = 0;
                            }

                            // Block items go into the restore list and also into a delta entry
                            // keyed by idHash, which pairs a block source with its block file.
                            if (oItem.IsBlockFile || oItem.IsBlockSource)
                            {
                                try
                                {
                                    RestoreWorkers.DeltaItem _delta_item;

                                    if (oItem.IsBlockSource)
                                    {
                                        // A source whose FilePath is already in the restore list
                                        // is skipped. The continue leaves the node, so sizes and
                                        // progress skip it too.
                                        RestoreFileInfoItem item = _RestoreWorker.GetItemInRestoreListByID(idHash);
                                        if (!string.IsNullOrEmpty(item.FilePath))
                                        {
                                            continue;
                                        }

                                        // The item is added before verification. On a failed check
                                        // this method only adds the cold ID to the skip list.
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(idHash, oItem, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(_Cold_Id);
                                        }
                                        else if (_RestoreWorker.VerifyHybridLocation(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(_Cold_Id);
                                        }
                                    }
                                    else
                                    {
                                        // The block file is stored under a hash of idHash's
                                        // decimal text, so it does not clash with its source,
                                        // which uses idHash itself. Example: idHash 42 uses the
                                        // key ComputeHash("42").
                                        ulong idHash_noblock = Platform.ComputeHash(idHash.ToString());

                                        RestoreFileInfoItem item = _RestoreWorker.GetItemInRestoreListByID(idHash_noblock);
                                        if (!string.IsNullOrEmpty(item.FilePath))
                                        {
                                            continue;
                                        }

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(idHash_noblock, oItem, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(_Cold_Id);
                                        }
                                        else if (_RestoreWorker.VerifyHybridLocation(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(_Cold_Id);
                                        }
                                    }

                                    // Gets or creates the pairing entry. Either half can arrive
                                    // first, and each fills only its own field.
                                    _delta_item = _RestoreWorker.GetItemFromDeltaListByID(idHash);
                                    if (_delta_item == null)
                                    {
                                        _delta_item = new RestoreWorkers.DeltaItem();
                                    }

                                    if (oItem.IsBlockSource)
                                    {
                                        _delta_item.BlockSourceItem = oItem;
                                    }
                                    else
                                    {
                                        _delta_item.BLockItem = oItem;
                                        _delta_item.HasBlockItem = true;
                                    }


                                    _RestoreWorker.AddOrUpdateItemInDeltaList(idHash, _delta_item, true);
                                }
                                catch (System.Exception ex)
                                {
                                    // The failure is logged; the sizes below are still added for
                                    // this node.
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + oItem.FilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                                }
                            }
                            else
                            {
                                // Outside cold storage, an item whose path is already in the
                                // restore list is skipped. Cold storage always overwrites the
                                // entry.
                                if (!_RestoreWorker.bIsColdStorageRestore && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(idHash).FilePath))
                                {
                                    continue;
                                }

                                _RestoreWorker.AddOrUpdateItemInRestoreList(idHash, oItem, true);
                                if (_RestoreWorker.VerifyFileDownload(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(_Cold_Id);
                                }
                                else if (_RestoreWorker.VerifyHybridLocation(ref oItem) != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(_Cold_Id);
                                }
                            }

                            // Calculate total and download size
                            _RestoreWorker.nTotalCopySize += oItem.FileSizeFlat;
                            // Both totals grow for every node that reaches this point, including
                            // items whose verification failed.
                            _RestoreWorker.nTotalDownloadSize += oItem.FileSizeCompressed;

                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }

                        // Send progress information if DateTime.Now >= LastSentProgressDate + ProgressSpan
                        _nTotalFilesProcessed++;
                        // Only nodes that reached this point are counted. Reports are throttled to
                        // one per _ProgressSpan, and a final report follows the loop.
                        if (DateTime.Now >= (_LastSentProgressDate + _ProgressSpan))
                        {
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress(_nTotalFilesProcessed);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Malformation exception
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                        CoreStaticMembers.ologger.LogToFile("Resturned node: " + nodeFile.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                        CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                    }
                }
                // Final count for this page, so the last value is reported even when the loop's
                // report was throttled.
                this.eventDownloadListFilesProgress(_nTotalFilesProcessed);

                // Setting the batch event ends GetFilesList's wait without asking for more pages.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }
                // For the next page, the batch is resent with _Index raised by one, using the
                // MarkerID and skip list taken from this page.
                if (_isThereMore && !(this._info == null))
                {
                    _Index += 1;

                    this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                }
                else
                {
                    // Notify complete
                    this._lastErrorCode = DalvoniaErrorCodes.OFM_Ok;
                    // Last page: the batch succeeded and GetFilesList moves on.
                    this._bLastResultSuccess = true;
                    _batchCompleteEvent.Set();
                }

            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }
        /// <summary>
        /// Holds the shared settings document and the action document for the request being sent.
        /// </summary>
        private XmlDocument[] _ActionsDocs = null;
        /// <summary>
        /// Built from thisSettings on the first request.
        /// </summary>
        private XmlDocument _settingsDoc = null;
        /// <summary>
        /// Result of the last batch. GetFilesList reads it after the wait and passes it to the
        /// complete or error event.
        /// </summary>
        private LanreNor.DalvoniaErrorCodes _lastErrorCode = DalvoniaErrorCodes.OFM_Ok;

        /// <summary>
        /// Builds the StartRestoreCold action from the account credentials, this machine's GUID,
        /// the current job ID (or -1) and the skip list. On an exception it logs and returns the
        /// document as far as it was built, which may be null.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xdocAction = null;

            try
            {
                // New API handling of requests
                xdocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // settings were created before
                // Actions -> Action
                XmlElement actionParentXmlElem = (XmlElement)xdocAction.SelectSingleNode("OnlineApi" + "/" + "Action");
                if (actionParentXmlElem == null)
                {
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                }


                XmlElement xelClientXml = xdocAction.CreateElement("ClientXml");

                // Create ClientXml node content


                StringBuilder clientXmlContent = new StringBuilder();
                // Credentials go through sEscapeCData before being placed inside CDATA; the GUID
                // is inserted as it is.
                clientXmlContent.Append("<Root>" +
                    "<Settings>" +
                    "<Action>StartRestoreCold</Action>" +
                    "<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>" +
                    "<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>" +
                    "<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>"
                    );

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    String jobID = "-1";
                    if (!String.IsNullOrEmpty(_coldRestoreJob))
                    {
                        jobID = _coldRestoreJob;
                    }

                    clientXmlContent.Append("<JobID><![CDATA[" + jobID + "]]></JobID>");
                    StringBuilder skipList = new StringBuilder();

                    // IDs are joined with '|', so [a, b, c] gives "a|b|c" and an empty list gives
                    // an empty Skip. The separator test compares each ID with the last one, which
                    // relies on AddToAbortList keeping IDs unique.
                    if (_filesToAbort.Count > 0)
                    {
                        string lastElement = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string id in _filesToAbort)
                        {
                            skipList.Append(id);
                            if (id != lastElement)
                            {
                                skipList.Append('|');
                            }
                        }
                    }

                    clientXmlContent.Append("<Skip><![CDATA[" + skipList.ToString() + "]]></Skip>");
                }

                clientXmlContent.Append("</Settings>" +
                    "</Root>"
                    );

                // Set ClientXml node content
                xelClientXml.InnerXml = clientXmlContent.ToString();

                actionParentXmlElem.AppendChild(xelClientXml);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
            }
            return xdocAction;
        }

        /// <summary>
        /// Builds the list action for the current batch and page from the shared fields. It returns
        /// null when _ListfilesRequest is empty, after marking the batch done. Exceptions are
        /// logged and the document is returned as far as it was built.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xdocAction = null;

            try
            {
                // New API handling of requests
                xdocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // settings were created before
                // Actions -> Action
                XmlElement actionParentXmlElem = (XmlElement)xdocAction.SelectSingleNode("OnlineApi" + "/" + "Action");
                if (actionParentXmlElem == null)
                {
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                }


                // Create ClientXml node
                XmlElement xelClientXml = xdocAction.CreateElement("ClientXml");

                // Create ClientXml node content


                StringBuilder clientXmlContent = new StringBuilder();
                // Cold storage restores use the multi-file cold action.
                clientXmlContent.Append("<Root>" +
                    "<Settings>" +
                    (_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleCold</Action>" : "<Action>Download</Action>"));

                // Index is the page number, MarkerID is the marker from the last Intelli page (0
                // on page 0), and Limit is the page size.
                clientXmlContent.Append(
                    "<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>" +
                    "<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>" +
                    "<Index><![CDATA[" + _Index + "]]></Index>" +
                    "<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>" +
                    "<Limit><![CDATA[" + ((!_RestoreWorker.bIsColdStorageRestore) ? _Limit : _LimitCS) + "]]></Limit>" +
                    "<IsRemoteRestore><![CDATA[" + this._RestoreWorker.IsRemoteRestore.ToString() + "]]></IsRemoteRestore>"
                    );
                // Only version batches carry V_Number.
                if (_VersionRestore)
                {
                    clientXmlContent.Append("<V_Number><![CDATA[" + _VersionNumber.ToString() + "]]></V_Number>");
                }
                // Intelli mode names the source machine, which is the machinesList key, separately
                // from the account machine's GUID.
                if (Settings.GetInstance().IsIntelli())
                {
                    clientXmlContent.Append("<SourceMachinGUID><![CDATA[" + _sourceMachineGUID + "]]></SourceMachinGUID>");
                }

                // In system-backup mode GUID is tvSourceMachineGUID when set, and this machine's
                // GUID otherwise. TVDestMachinGUID is this machine's GUID only when a
                // tvRestoreToken is set, and empty otherwise.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!string.IsNullOrEmpty(_RestoreWorker.tvSourceMachineGUID))
                    {
                        clientXmlContent.Append("<GUID><![CDATA[" + _RestoreWorker.tvSourceMachineGUID + "]]></GUID>");
                    }
                    else
                    {
                        clientXmlContent.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                    }
                    clientXmlContent.Append("<TVDestMachinGUID><![CDATA[" + (!string.IsNullOrEmpty(_RestoreWorker.tvRestoreToken) ? oMachineInfo.MachineGUID : "") + "]]></TVDestMachinGUID>");
                    clientXmlContent.Append("<TVRestoreToken><![CDATA[" + _RestoreWorker.tvRestoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    clientXmlContent.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }


                // Cold storage requests carry the job ID learned from an earlier page (-1 before
                // one is known) and the IDs rejected from the previous page.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    String jobID = "-1";
                    if (!String.IsNullOrEmpty(_coldRestoreJob))
                    {
                        jobID = _coldRestoreJob;
                    }

                    clientXmlContent.Append("<JobID><![CDATA[" + jobID + "]]></JobID>");
                    StringBuilder skipList = new StringBuilder();

                    // Joined with '|' in the same way as in the start request.
                    if (_filesToAbort.Count > 0)
                    {
                        string lastElement = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string id in _filesToAbort)
                        {
                            skipList.Append(id);
                            if (id != lastElement)
                            {
                                skipList.Append('|');
                            }
                        }
                    }

                    clientXmlContent.Append("<Skip><![CDATA[" + skipList.ToString() + "]]></Skip>");
                }
                // Tells the API whether the hashed entries below are folders or files.
                clientXmlContent.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");
                // Each entry is a hash of the normalised path rather than the path itself.
                clientXmlContent.Append("<Files IsHash=\"1\">");

                //GET FILES

                // Check if _ListfilesRequest is valid and contains files
                if (this._ListfilesRequest == null || this._ListfilesRequest.Count == 0)
                {
                    // With no entries there is nothing to ask. The batch is marked done as a
                    // success with OFM_Err_InvalidListFilesForDownload recorded, and the null
                    // return makes vSendOnlineHandlerRequestWithType log and send nothing.
                    this._lastErrorCode = DalvoniaErrorCodes.OFM_Err_InvalidListFilesForDownload;
                    this._bLastResultSuccess = true;
                    _batchCompleteEvent.Set();
                    return null;
                }

                foreach (KeyValuePair<string, bool> item in this._ListfilesRequest)
                {
                    if (string.IsNullOrEmpty(item.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Cryptography);
                        continue;
                    }

                    // Entries starting with "Cold Storage" or "Storage" are sent only for cold
                    // storage restores.
                    if (item.Key.StartsWith("Cold Storage") || item.Key.StartsWith("Storage"))
                    {
                        if (!_RestoreWorker.bIsColdStorageRestore)
                        {
                            continue;
                        }
                    }

                    string txt = item.Key;
                    // A Mac source hashes with HashGenerator.sComputeHashForString; other sources
                    // use Platform.ComputeHashEx.
                    bool isMac = ((_sourceMachineFlags & Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac) == Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac);

                    // File entries are listed only on page 0. Later pages of the same batch send
                    // none and carry only Index and MarkerID.
                    if (!item.Value)
                    {
                        if (_Index == 0)
                        {
                            // Backslashes become slashes, colons are removed, and a rooted path
                            // gets one leading slash. Example: C:\docs\a.txt becomes C/docs/a.txt,
                            // then /C/docs/a.txt if IsRootedLocalPath accepts it.
                            txt = txt.Replace('\\', '/');
                            txt = txt.Replace(":", "");

                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                // The "Cold Storage/" prefix is removed before hashing.
                                if (txt.StartsWith("Cold Storage/"))
                                {
                                    txt = txt.Remove(0, "Cold Storage/".Length);
                                }
                            }

                            if (VerifyRestoreRequirements.IsRootedLocalPath(txt))
                                txt = "/" + txt.TrimStart('/'); //hashed rooted, as its backup names it
                            clientXmlContent.Append("<File><![CDATA[" + (isMac ? HashGenerator.sComputeHashForString(txt, isMac) : Platform.ComputeHashEx(txt)) + "]]></File>");
                        }
                    }
                    else
                    {
                        // Folder entries are sent on every page and normalised in the same way.
                        bool addRootFolders = false;


                        txt = txt.Replace('\\', '/');
                        txt = txt.Replace(":", "");

                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (txt.StartsWith("Cold Storage/"))
                            {
                                txt = txt.Remove(0, "Cold Storage/".Length);
                            }
                            else if ((string.Compare("Cold Storage", txt, true) == 0) || (string.Compare("Storage", txt, true) == 0))
                            {
                                // The storage root itself, matched ignoring case, is sent as 0
                                // instead of a hash, with no leading slash added.
                                addRootFolders = true;
                            }
                        }

                        if (!addRootFolders && VerifyRestoreRequirements.IsRootedLocalPath(txt))
                            txt = "/" + txt.TrimStart('/'); //hashed rooted, as its backup names it
                        string tmpString = isMac ? HashGenerator.sComputeHashForString(txt, isMac).ToString() : Platform.ComputeHashEx(txt).ToString();
                        clientXmlContent.Append("<File><![CDATA[" + ((addRootFolders == true) ? 0.ToString() : tmpString) + "]]></File>");
                    }
                }

                clientXmlContent.Append("</Files>");

                clientXmlContent.Append("</Settings>" +
                    "</Root>"
                    );

                // Set ClientXml node content
                xelClientXml.InnerXml = clientXmlContent.ToString();
                actionParentXmlElem.AppendChild(xelClientXml);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
            }
            return xdocAction;
        }

        /// <summary>
        /// Keyed by Platform.ComputeHash of the requested path. GetFilesList adds to it but never
        /// clears it, so names from earlier calls still apply.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();
        /// <summary>
        /// Accepts every policy node.
        /// </summary>
        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            return true;
        }
    }
}
