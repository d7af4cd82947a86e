/*
 * Runs one round of a cold storage download listing: it sends a "ListCompletedCold" meta action
 * for a job, carrying the file IDs gathered from the previous response, then parses the server's
 * reply of ready files. SetSettings and SetWorker must be called before the three-argument
 * vSendOnlineHandlerRequest, which throws without them. Each File node in the reply is matched to
 * an item in the worker's restore list by a path hash, and the item gets its download URL and any
 * byte-range chunk. Each node then lands as a handle in the success set or the failed set, and its
 * ID is recorded for the next request. Callers read the outcome through the getters; the handle
 * sets grow across rounds until ResetCounts clears them.
 */
#region
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;
#endregion

namespace Dalvonia
{
    /// <summary>
    /// Implements the OnlineHandlerBase to invoke the server's meta API function and parse the response of cold storage list
    /// </summary>
    public class ColdStorageListCompleteHandler : OnlineHandlerBase
    {

        #region Events
        /// <summary>
        /// Delegate for the cold storage file complete event
        /// </summary>
        /// <param name="SuccessKeys">List of succeeded restore handles</param>
        /// <param name="FailedKeys">List of failed restore handles</param>
        /// <param name="nUnknownFailsCount">Total not complete restore files</param>
        public delegate void ColdStorageListCompleteDelegate(DalvoniaErrorCodes code, List<ulong> SuccessKeys, List<ulong> FailedKeys, ulong nUnknownFailsCount, bool isThereMore);

        /// <summary>
        /// Event notifying the parent panel that list cold storage is completed
        /// </summary>
        public event ColdStorageListCompleteDelegate eventCSListFilesComplete;
        /// <summary>
        /// Event tht is called when list cold storage fails
        /// </summary>
        /// <param name="code"></param>
        public delegate void ColdStorageListErrorDelegate(DalvoniaErrorCodes code);
        /// <summary>
        /// Event notifying the parent panel of failure
        /// </summary>
        public event ColdStorageListErrorDelegate eventDownloadListFilesError;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        #region Variables

        /// <summary>
        /// List of restore handles that received a success download URL from the server
        /// </summary>
        private Dictionary<ulong, int> _successKeys;
        /// <summary>
        /// List of restore handles that received a failed download URL from the server
        /// </summary>
        private Dictionary<ulong, int> _failedKeys;
        /// <summary>
        /// Count of restore handles that failed
        /// </summary>
        private ulong _nFailedCount;
        /// <summary>
        /// Latest error code received while performing the get URL request
        /// </summary>
        private DalvoniaErrorCodes _LastError;

        /// <summary>
        /// Set with restore ids that was successfully downloaded and finished
        /// </summary>
        private Dictionary<string, List<int>> _ReceivedIDs = new Dictionary<string, List<int>>();

        /// <summary>
        /// Represents entire ready files is not complete
        /// </summary>
        private bool _bIsThereMore = true;

        /// <summary>
        /// Holds the listed job ID that is delaring complete
        /// </summary>
        private string _coldJobId = "";

        /// <summary>
        /// Set to false when each response arrives and set to true only when that response holds at
        /// least one File node, so a caller can tell an empty batch from one with files.
        /// </summary>
        public bool IsAnyDataReceived { get; set; }


        /// <summary>
        /// Settings for the generic online manager operations
        /// </summary>
        private Settings thisSettings;

        /// <summary>
        /// Reference to the restore worker instance that is active at the moment
        /// </summary>
        private RestoreWorkers _worker;

        #endregion

       
        /// <summary>
        /// Constructor
        /// </summary>
        public ColdStorageListCompleteHandler()
        {
            _delSendReq += vSendOnlineHandlerRequest;
            // The success and failed collections are used as sets: every stored value is 0 and
            // only the keys matter, so a handle seen twice is kept once.
            _successKeys = new Dictionary<ulong, int>();
            _failedKeys = new Dictionary<ulong, int>();
            _nFailedCount = 0;
            // After construction only oBririRo_ErrorOccurred changes this value; ResetCounts
            // leaves it as it is.
            _LastError = DalvoniaErrorCodes.DALVONIA_ERR_SUCCESS;
            IsAnyDataReceived = false;
        }

        /// <summary>
        /// Set the settings to be used in OnlineManager operations
        /// </summary>
        /// <param name="settings"></param>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }


        /// <summary>
        /// Clear the current success and failed restore handles
        /// </summary>
        public void ResetCounts()
        {
            // Only the handle sets and the empty-path counter are cleared; _ReceivedIDs,
            // _bIsThereMore and _LastError keep their values.
            _successKeys.Clear();
            _failedKeys.Clear();
            _nFailedCount = 0;
        }

        /// <summary>
        /// Returns the list of restore handles that will be downloaded
        /// </summary>
        /// <returns></returns>
        public List<ulong> GetSuccessKeys()
        {
            // Returns a new list built from the keys, so a caller that changes the list does not
            // change the stored set.
            return new List<ulong>(_successKeys.Keys);
        }

        /// <summary>
        /// Return the list of failed restore handles
        /// </summary>
        /// <returns></returns>
        public List<ulong> GetFailedKeys()
        {
            // Returns a new list, so later batches that add failed handles do not change a list
            // already handed out.
            return new List<ulong>(_failedKeys.Keys);
        }

        /// <summary>
        /// Returns the count of failed restore handles
        /// </summary>
        /// <returns></returns>
        public ulong GetFailedCount()
        {
            // Counts only files skipped because their Path was empty; files marked bad for other
            // reasons go into the failed set instead and are not counted here.
            return _nFailedCount;
        }

        /// <summary>
        /// Returns the last received error while performing get URL request
        /// </summary>
        /// <returns></returns>
        public DalvoniaErrorCodes GetLastError()
        {
            return _LastError;
        }

        /// <summary>
        /// Returns the lastly received ids of source jobs response from list cs
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<int>> GetLastCSIDs()
        {
            // Returns the live dictionary, not a copy, so a caller holding it sees it cleared and
            // refilled when the next response arrives, unless SetLastReceivedIDs has replaced the
            // field.
            return _ReceivedIDs;
        }

        /// <summary>
        /// Returns if there are more files to receive
        /// </summary>
        /// <returns></returns>
        public bool IsThereMore()
        {
            // Starts true and is set back to true on each request, then taken from the IsThereMore
            // attribute of the Files node; a response with no Files node leaves it true.
            return _bIsThereMore;
        }

        /// <summary>
        /// Set the last received ids after the download is degular finished so we'll be able to send it with list cs complete
        /// </summary>
        /// <param name="lastrecieved"></param>
        public void SetLastReceivedIDs(Dictionary<string, List<int>> lastrecieved)
        {
            // The outer dictionary is copied, so the Clear in the response handler does not empty
            // the caller's dictionary, but the inner lists are the same list objects as the
            // caller's.
            _ReceivedIDs = new Dictionary<string, List<int>>(lastrecieved);
        }

        /// <summary>
        /// Overwritten function to precent it being created
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
        }


        /// <summary>
        /// The working overload. Nothing here catches its exceptions, so a missing settings object,
        /// worker or job ID reaches the caller and nothing is sent.
        /// </summary>
        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, string ColdJobID)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            if (_worker == null)
                throw new Exception("No Worker is specified");

            if (String.IsNullOrEmpty(ColdJobID))
                throw new Exception("No JobID specified");

            // _coldJobId serves both as the JobID element of the request and as the key under
            // which the response handler records file IDs.
            _bIsThereMore = true;
            _coldJobId = ColdJobID;

            //unregister as this class better not to check for 'bOnlyOnlyBase' as it'll cause unwanted operations in shutdown
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            // Removing each handler before adding it keeps one subscription per handler when this
            // method runs again, so a single response is not handled twice; removing a handler
            // that is not subscribed does nothing.
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;

            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            // The request goes out as two actions in order: the settings document first, then the
            // list-complete action.
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            //Invoke online manager process to send the cold storage list complete request
            oBririRo.vPrepareActions(new[] {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false), 
                xDocCreateColdStorageListCompleteActionXML(oMachineInfo)
            }, true);

        }

        #region Event Handling
        /// <summary>
        /// Event received when errors occured during performing cold storage list complete operations
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
                // Only records the code; no event is raised from here. Server error codes and
                // parse failures in the response handler both end up here.
                _LastError = errorCode;
        }

        /// <summary>
        /// Event Received when the result to our meta function is available
        /// </summary>
        /// <param name="sMetaActionResult"></param>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage complete response");
            // The flag and the ID set are reset before parsing, so they describe only this
            // response; if parsing fails early, the ID set stays empty and the next request sends
            // an empty FileIDs value.
            IsAnyDataReceived = false;
            _ReceivedIDs.Clear();
            try
            {
                XmlDocument xResult = new XmlDocument();
                xResult.LoadXml(sMetaActionResult);

                //Select network error code
                DalvoniaErrorCodes networkErrorCode = DalvoniaErrorCodes.DALVONIA_ERR_SUCCESS;
                // A missing ErrorCode node counts as success. A non-numeric value makes
                // Convert.ToInt32 throw, which the outer catch reports as bad XML format.
                XmlNode networkError = xResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (networkError != null)
                {
                    networkErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(networkError.InnerText);
                    // On a server error the handler returns before touching any file, so the
                    // handle sets keep their earlier contents.
                    if (networkErrorCode != DalvoniaErrorCodes.DALVONIA_ERR_SUCCESS)
                    {
                        oBririRo_ErrorOccurred(networkErrorCode, "Error List CS");
                        return;
                    }
                }

                XmlNode filesNode = xResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (filesNode != null)
                {
                    if (filesNode.Attributes != null)
                    {
                        // The comparison is made on the lowercased value, so "True" and "TRUE"
                        // count as true and any other value as false; a Files node without this
                        // attribute makes GetNamedItem return null and the access throws into the
                        // outer catch.
                        _bIsThereMore = filesNode.Attributes.GetNamedItem("IsThereMore").Value.ToLower() == "true";
                    }
                }

                // A response without a Files node leaves filesNode null, so this call throws and
                // the outer catch records DALVONIA_ERR_BAD_XML_FORMAT.
                XmlNodeList readyFilesList = filesNode.SelectNodes("File");
                if (readyFilesList != null)
                {
                    if (readyFilesList.Count > 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Received new batch of ready files");
                        IsAnyDataReceived = true;
                    }


                    // Each File node gets its own try block, so one malformed node is logged and
                    // skipped while the rest of the batch is still processed.
                    foreach (XmlNode file in readyFilesList)
                    {
                        try
                        {
                            // nodeBad sends the handle to the failed set, skipDownload keeps the
                            // file's ID but adds no handle, and fakeComplete accepts the file
                            // without a download URL.
                            bool nodeBad = false;
                            bool skipDownload = false;
                            bool fakeComplete = false;

                            string downloadUrl = string.Empty;
                            // A File node without a Path attribute makes GetNamedItem return null,
                            // and the exception skips the whole node through the inner catch.
                            string path = file.Attributes != null ? file.Attributes.GetNamedItem("Path").Value : "";

                            //Return it back to the normal form that defines the windows path
                            path = path.Replace("//", "/");

                            // After the double-slash replacement, "NETWORK//server/share" becomes
                            // "NETWORK/server/share", and removing the prefix leaves
                            // "/server/share".
                            if (path.StartsWith("NETWORK"))
                            {
                                path = path.Remove(0, "NETWORK".Length);
                            }

                            // A file with no usable path is counted in _nFailedCount and skipped
                            // before its ID is recorded, so it is neither reported back to the
                            // server nor placed in either handle set.
                            if (String.IsNullOrEmpty(path))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                _nFailedCount++;
                                continue;
                            }
                            CoreStaticMembers.ologger.LogToFile("###### " + path + " ############");
                            bool nodeMissingId = false;

                            // A Deleted file is skipped only when the worker restores neither
                            // deleted files nor a version; its ID is still recorded further down.
                            FileFlags.FlagsNumbers tag = (FileFlags.FlagsNumbers)Convert.ToInt64(file.Attributes.GetNamedItem("Flag").Value);
                            if ((tag & (FileFlags.FlagsNumbers.Deleted)) == FileFlags.FlagsNumbers.Deleted)
                            {
                                if (!_worker.bRestoreDeletedFiles && !_worker.IsVersionRestore)
                                {
                                    skipDownload = true;
                                }
                            }

                            string status = string.Empty;
                            status = file.Attributes != null ? file.Attributes.GetNamedItem("Status").Value : "";
                            // Status "2" marks the file bad, and status "3" marks it
                            // fake-complete, which also excuses a missing URL below; any other
                            // status changes nothing here.
                            if (status == "2")
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed status from server for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                nodeBad = true;
                            }
                            else if (status == "3")
                            {
                                fakeComplete = true;
                                nodeBad = false;
                            }

                            downloadUrl = file.Attributes != null ? file.Attributes.GetNamedItem("URL").Value : "";
                            if (String.IsNullOrEmpty(downloadUrl) && !fakeComplete)
                            {
                                CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                nodeBad = true;
                            }

                            string id = string.Empty;
                            id = file.Attributes != null ? file.Attributes.GetNamedItem("ID").Value : "";
                            // A missing ID sets nodeMissingId, which later stops any handle being
                            // added, so such a file ends up in neither set and is not counted in
                            // _nFailedCount.
                            if (String.IsNullOrEmpty(id))
                            {
                                CoreStaticMembers.ologger.LogToFile("No ID specified for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                nodeMissingId = true;
                            }
                            else
                            {
                                // IDs are recorded under the current job even for bad or skipped
                                // nodes, so every file that carries an ID is reported back in the
                                // next request; a non-numeric ID throws and skips the node.
                                if (!_ReceivedIDs.ContainsKey(_coldJobId))
                                {
                                    _ReceivedIDs[_coldJobId] = new List<int>() { Convert.ToInt32(id) };
                                }
                                else
                                {
                                    _ReceivedIDs[_coldJobId].Add(Convert.ToInt32(id));
                                }

                                // A deleted file that is not to be restored stops here, after its
                                // ID is recorded, so the server still hears of it but no handle is
                                // created.
                                if (skipDownload)
                                {
                                    continue;
                                }
                              
                            }

                            // Both bounds stay 0 when their attribute is empty, and an end of 0
                            // means the file is not treated as a range below.
                            ulong start = 0, end = 0;
                            try
                            {
                                var sStart = file.Attributes != null ? file.Attributes.GetNamedItem("Start").Value : "";
                                if (string.IsNullOrEmpty(sStart))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No Start range specified for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                }
                                else
                                {
                                    start = Convert.ToUInt64(sStart);
                                }


                                var sEnd = file.Attributes != null ? file.Attributes.GetNamedItem("End").Value : "";
                                if (string.IsNullOrEmpty(sEnd))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No End range specified for file: " + path, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
                                }
                                else
                                {
                                    end = Convert.ToUInt64(sEnd);
                                }

                                // Inverted bounds are only logged; for example start 500 with end
                                // 100 is reported and the values are still used by the range test
                                // below.
                                if (start >= end && end != 0)
                                {
                                    CoreStaticMembers.ologger.LogError("Specified ranges for file are invalid: " + path);
                                    CoreStaticMembers.ologger.LogError(string.Format("Start range: {0}\t End Range: {1}", start, end));
                                }

                            }
                            catch (Exception e)
                            {
                                CoreStaticMembers.ologger.LogException("Failed reading a required info for file: " + path);
                                CoreStaticMembers.ologger.LogException("File will be skipped");
                                CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                                // A bound that fails to convert marks the node bad, but processing
                                // goes on, so an item that is found still lands in the failed set.
                                nodeBad = true;
                            }

                            if (!nodeMissingId)
                            {
                                // Raw block devices that are not block sources are keyed by
                                // hashing the string form of ComputeHashEx(path); every other file
                                // is keyed by hashing the path itself. The key is then used to
                                // look up the item in the worker's restore list.
                                bool isRawDevice = (tag & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel;
                                bool isSourceDevice = (tag & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource;
                                ulong resKey = 0;
                                if (!isRawDevice || isSourceDevice)
                                {
                                    resKey = Platform.ComputeHash(path);
                                }
                                else
                                {
                                    resKey = Platform.ComputeHash(Platform.ComputeHashEx(path).ToString());
                                }

                                RestoreFileInfoItem restoreItem = _worker.GetItemInRestoreListByID(resKey);

                                //Cancel download complete
                                if (restoreItem != null && restoreItem.FileSizeFlat == 0)
                                {
                                    // An item with a flat size of 0 gets no update and no handle.
                                    continue;
                                }

                                // A file whose key has no item in the restore list gets no update
                                // and lands in neither set.
                                bool itemFound = restoreItem != null;
                                bool skipChunk = false;
                                if (itemFound)
                                {
                                    restoreItem.DownloadURL = downloadUrl;
                                    // The server ID is stored on the item, and a fake-complete
                                    // file is forced back to good even if it had been marked bad
                                    // above.
                                    restoreItem.CSFileID = Convert.ToUInt64(id);
                                    restoreItem.FakeComplete = fakeComplete;
                                    if (fakeComplete)
                                    {
                                        nodeBad = false;
                                    }
                                    // A chunk for a ranged file that the worker already reports as
                                    // finished is skipped and adds no handle.
                                    if (restoreItem.IsRangedFile && _worker.IsItemRestoreFinished(resKey))
                                    {
                                        CoreStaticMembers.ologger.LogError(
                                            string.Format("File: {0} has already failed restore, we'll skip this chunk", restoreItem.FilePath));
                                        skipChunk = true;
                                    }
                                }

                                if (!skipChunk && itemFound)
                                {
                                    ulong resChunkID = 0;
                                    if (!String.IsNullOrEmpty(restoreItem.FilePath))
                                    {
                                        //We'll count this as a ranged restore only if it's a smaller size than file size and it's not a fake complete
                                        if (end != 0 && (end < restoreItem.FileSizeCompressed - 1 || (end <= restoreItem.FileSizeCompressed - 1 && start > 0)))
                                        {
                                            // A file counts as ranged when the response covers
                                            // less than the whole compressed file. With a
                                            // compressed size of 1000, start 0 and end 499 is
                                            // ranged, start 500 and end 999 is ranged, and start 0
                                            // and end 999 is the whole file.
                                            restoreItem.IsRangedFile = true;
                                            RestoreChunkInfo chunkInfo =
                                                new RestoreChunkInfo()
                                                {
                                                    RangeStart = start,
                                                    RangeEnd = end,
                                                    IsFinished = false,
                                                    DownloadURL = downloadUrl
                                                };

                                            // The chunk ID hashes key, start and end written one
                                            // after another; key 42 with range 0 to 499 hashes the
                                            // string "420499".
                                            resChunkID = Platform.ComputeHash(string.Format("{0}{1}{2}", resKey, start, end));
                                            // The chunk is stored on the item, written through the
                                            // worker, and linked back to its file key so it can be
                                            // traced to its file.
                                            restoreItem.AddOrUpdateChunkInfo(resChunkID, chunkInfo);
                                            _worker.InsertChunkItemInDB(resKey, resChunkID, chunkInfo);
                                            _worker.AddChunkReference(resChunkID, resKey);

                                            CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has a range download", path));
                                            CoreStaticMembers.ologger.LogToFile(string.Format("Range Start: {0} >>> Range End: {1}", chunkInfo.RangeStart, chunkInfo.RangeEnd));
                                        }
                                        else
                                        {
                                            // A file that earlier got a range but now arrives
                                            // whole is marked bad, and resChunkID takes the file
                                            // key so the failed handle below is the file key
                                            // rather than 0.
                                            if (restoreItem.IsRangedFile)
                                            {
                                                CoreStaticMembers.ologger.LogError("Error downloading file: " + path);
                                                CoreStaticMembers.ologger.LogError("The file was previously given a range download and then got removed");
                                                nodeBad = true;
                                                resChunkID = resKey;
                                            }
                                        }
                                        // The item is written back with its new URL, ID and flags
                                        // whether or not it is ranged.
                                        _worker.AddOrUpdateItemInRestoreList(resKey, restoreItem, true);
                                    }
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogError("File not found in restore list");
                                        CoreStaticMembers.ologger.LogError("File: " + path);
                                        CoreStaticMembers.ologger.LogError("##### Skipping file #####");
                                        // An item without a file path is skipped before any handle
                                        // is added.
                                        continue;
                                    }

                                    //Add resource to corresponding list based on status
                                    ulong resHandle = restoreItem.IsRangedFile ? resChunkID : resKey;
                                    // Ranged files are tracked by chunk ID and other files by file
                                    // key. The two sets are not cleared against each other, so a
                                    // handle that succeeds in one batch and fails in another can
                                    // sit in both.
                                    if (!nodeBad)
                                    {
                                        _successKeys[resHandle] = 0;

                                    }
                                    else
                                    {
                                        _failedKeys[resHandle] = 0;
                                    }
                                }
                            }
                        }
                        catch (Exception eInner)
                        {
                            // The node is logged and the loop moves on to the next File node.
                            CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Misc);
                            CoreStaticMembers.ologger.LogToFile("Returned node: " + file.ToString(), JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Misc);
                            CoreStaticMembers.ologger.LogException(eInner.Message, eInner);
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-file blocks is recorded as DALVONIA_ERR_BAD_XML_FORMAT
                // through the error handler; handles added before the failure stay in their sets.
                CoreStaticMembers.ologger.LogException("Failed parsing completed cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.DALVONIA_ERR_BAD_XML_FORMAT, "Failed parsing completed cold storage response");
            }
        }
        #endregion

        #region Xml Section
        /// <summary>
        /// Delegate for SendRequest
        /// </summary>
        /// <param name="info"></param>
        private delegate void SendRequestDel(MachineInfo info);
        
        /// <summary>
        /// Event handler for calling this function to send a request to OM
        /// </summary>
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Creates an xml message to declare the listed cold storage files as complete on the server
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        private XmlDocument xDocCreateColdStorageListCompleteActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                string sSessionID = Guid.NewGuid().ToString();

                // The header comes from the base class; ClientXml is built as text and assigned to
                // InnerXml so that it is parsed into child nodes of the Action element.
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement clientDataElement = xDoc.CreateElement("ClientXml");
                StringBuilder clientXml = new StringBuilder();

                clientXml.Append("<Root><Settings>");
                clientXml.Append("<Action>ListCompletedCold</Action>");
                // Email and password are escaped for CDATA; the GUID and job ID are inserted as
                // given.
                clientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                clientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                clientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                clientXml.Append("<JobID><![CDATA[" + _coldJobId + "]]></JobID>");

                StringBuilder ids = new StringBuilder();
                // Each pass looks up the list of the current job rather than oJobState, so with
                // the single entry the response handler creates, the IDs are written once.
                foreach (KeyValuePair<string, List<int>> oJobState in _ReceivedIDs)
                {
                    List<int> items = new List<int>();
                    if (_ReceivedIDs.TryGetValue(_coldJobId.ToString(), out items))
                    {
                        if (items != null && items.Count > 0)
                        {
                            foreach (int id in items)
                            {
                                // IDs are joined with "|", for example 5, 9 and 12 become
                                // "5|9|12"; with no recorded IDs the element holds an empty CDATA.
                                ids.Append(ids.Length == 0 ? id.ToString() : "|" + id.ToString());
                            }
                        }
                    }
                }

                clientXml.Append("<FileIDs><![CDATA[" + ids + "]]></FileIDs>");
                clientXml.Append("</Settings></Root>");
                
                // Malformed text makes InnerXml throw; the catch below logs it and the document is
                // returned without ClientXml.
                clientDataElement.InnerXml = clientXml.ToString();

                // If the header has no OnlineApi/Action node, the client data is not attached and
                // the document is returned without it.
                if (xAction != null)
                {
                    xAction.AppendChild(clientDataElement);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Misc);
            }
            // Returns null when building the header failed, and otherwise the document as far as
            // it was built.
            return xDoc;
        }

        /// <summary>
        /// No policy action is checked on this handler
        /// </summary>
        /// <param name="xNodeData"></param>
        /// <returns></returns>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // No policy is checked for this handler, so any policy node is accepted.
            return true;
        }
        #endregion
    }
}
