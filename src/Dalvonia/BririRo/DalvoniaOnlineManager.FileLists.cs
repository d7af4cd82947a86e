/*
 * Builds the manager's pending work lists from XML action requests, from .gsxml description files
 * in a cache folder, and from previously saved state being resumed. Each fill method turns XML
 * nodes into OnlineFile entries and registers them in the shared lstActionFiles dictionary, which
 * is keyed by source or destination path. The same entry also goes into a per-action list: upload,
 * download, delete, rename, remove, download-from-link or de-duplication check. That key check
 * keeps the same path from being queued twice, and the shared collections are changed under locks
 * because other threads touch them too. For uploads, vFillUploadListFromResumeXML runs first: it
 * can restore saved state, re-queue it through vFillListsForResume, and then read the new request
 * through vFillUploadedFilesLists. Parse failures are logged, and most of them are also reported
 * through vSendErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using LanreNor;
using System.Xml.Serialization;
using System.IO;
using JalteTra;
using System.Diagnostics;
using System.Data.SqlClient;
using Dalvonia;

namespace BririRo
{
    /// <summary>
    ///  Handling of XML Request
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Re-queues every entry of lstActionFiles into the list matching its OnlineAction, then
        /// starts a background thread for each kind of leftover work it finds: pending deletes,
        /// pending remote sync requests and purge files on disk. Each list is created here on first
        /// use, so this can run before any other fill method has set it up. Upload, delete and
        /// de-duplication entries are added only when not already present, while download entries
        /// are added without that check.
        /// </summary>
        private void vFillListsForResume(OnlineAction enumActionType)
        {
            // Iterates over a snapshot array rather than over lstActionFiles itself, so later
            // changes to the dictionary cannot invalidate this loop's enumeration.
            OnlineFile[] onlineFileArr = new OnlineFile[lstActionFiles.Count];
            lstActionFiles.Values.CopyTo(onlineFileArr, 0);
            foreach (var onlineFile in onlineFileArr)
            {
                switch (onlineFile.OnlineAction)
                {
                    case OnlineAction.Upload:
                        if (lstFilesToBeUploaded == null)
                        {
                            lstFilesToBeUploaded = new List<OnlineFile>();
                        }
                        lock (lstFilesToBeUploaded)
                        {
                            if (!lstFilesToBeUploaded.Contains(onlineFile))
                            {
                                lstFilesToBeUploaded.Add(onlineFile);
                            }
                        }
                        break;
                    case OnlineAction.Download:
                        lock (lstFilesToBeDownloiadedFromLink)
                        {
                            lstFilesToBeDownloiadedFromLink.Add(onlineFile);
                        }
                        break;
                    // A delete entry is tracked twice: as an OnlineFile in lstFilesToBeDeleted and
                    // by its FileSource path in lstDeletedFilesNames. Both lists are created
                    // together when the first one is missing.
                    case OnlineAction.Delete:
                        if (lstFilesToBeDeleted == null)
                        {
                            lstFilesToBeDeleted = new List<OnlineFile>();
                            lstDeletedFilesNames = new List<string>();
                        }
                        lock (lstFilesToBeDeleted)
                        {
                            if (!lstFilesToBeDeleted.Contains(onlineFile))
                            {
                                lstFilesToBeDeleted.Add(onlineFile);
                            }
                        }

                        lock (lstDeletedFilesNames)
                        {
                            if (!lstDeletedFilesNames.Contains(onlineFile.FileSource))
                            {
                                lstDeletedFilesNames.Add(onlineFile.FileSource);
                            }
                        }
                        break;
                    // De-duplication entries carry the "|DeDup" suffix on FileSource, the same
                    // form vFillCheckDeDuplicationFilesLists produces. The suffix is added only
                    // when missing, so "C:\a.txt" becomes "C:\a.txt|DeDup", and running this again
                    // leaves it unchanged.
                    case OnlineAction.CheckDeDuplication:
                        if (lstFilesToBeCheckedForDeDuplication == null)
                        {
                            lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
                        }
                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            if (!onlineFile.FileSource.Contains("|DeDup"))
                            {
                                onlineFile.FileSource = onlineFile.FileSource + "|DeDup";
                            }
                            if (!lstFilesToBeCheckedForDeDuplication.Contains(onlineFile))
                            {
                                lstFilesToBeCheckedForDeDuplication.Add(onlineFile);
                            }
                        }
                        break;
                }
            }

            if (lstFilesToBeDeleted != null && lstFilesToBeDeleted.Count > 0)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("----------------------- HANDLING PENDING DELETE --------------------", JalteTra.LogActionStatus.Debug, LogActionType.General);
                }

                // All three background jobs are stored in the same oCheckDeDupThread field. When
                // more than one starts, the field ends up holding the last thread started.
                oCheckDeDupThread = new Thread(vProcessDeleteAction);
                oCheckDeDupThread.Start();
            }
            if (DicRemoteSyncRequests != null && DicRemoteSyncRequests.Count > 0)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("HANDLING PENDING REMOTE SYNC", JalteTra.LogActionStatus.Debug, LogActionType.General);
                }

                string strFromStart = string.Empty;
                string strUpdateRun = string.Empty;
                // Only the first value in DicRemoteSyncRequests is read, and the loop breaks after
                // it. That value must hold two parts split by '|': for example "1|0" gives
                // FromStart "1" and UpdateRun "0". A value without '|' makes index [1] throw.
                foreach (string strUpdateInput in DicRemoteSyncRequests.Values)
                {
                    strFromStart = strUpdateInput.Split(Convert.ToChar("|"))[0];
                    strUpdateRun = strUpdateInput.Split(Convert.ToChar("|"))[1];
                    break;
                }
                // Wraps all pending requests into a single RemoteSync action document that carries
                // this instance's GUID. The dictionary keys hold the request XML fragments.
                StringBuilder sbSyncMapping = new StringBuilder();
                sbSyncMapping.Append("<OnlineApi>" +
                                             "<GUID>" + this.sGUID + "</GUID>" +
                                             "<Action type='RemoteSync' id='0'>" +
                                             "<FromStart>" + strFromStart + "</FromStart>" +
                                             "<UpdateRun>" + strUpdateRun + "</UpdateRun>" +
                                             "<Requests>");
                foreach (string strUpdateInput in DicRemoteSyncRequests.Keys)
                {
                    // Each key may be wrapped in its own Requests element. That wrapper is
                    // stripped so that every fragment lands directly inside the one shared
                    // Requests element opened above.
                    sbSyncMapping.Append(strUpdateInput.Replace("<Requests>", "").Replace("</Requests>", ""));
                }
                sbSyncMapping.Append("</Requests></Action></OnlineApi>");
                XmlDocument xmlGSShareDoc = new XmlDocument();
                // LoadXml throws if the combined fragments are not well formed. The exception is
                // not caught here, so the remote sync thread is not started in that case.
                xmlGSShareDoc.LoadXml(sbSyncMapping.ToString());
                oCheckDeDupThread = new Thread(vProcessRemoteSyncAction);
                oCheckDeDupThread.Start(xmlGSShareDoc);
            }

            // Purge work is found on disk, not in memory: the method looks for "*.PurgeGSXMl"
            // files in an OnlinePurge folder next to the temp directory. For example, with
            // TempDirectoryPath "C:\App\Temp", it checks "C:\App\OnlinePurge".
            if (Directory.Exists(Directory.GetParent(oSettings.TempDirectoryPath) + "\\OnlinePurge")
                && Directory.GetFiles(Directory.GetParent(oSettings.TempDirectoryPath) + "\\OnlinePurge", "*.PurgeGSXMl").Length > 0)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("HANDLING PENDING PURGE", JalteTra.LogActionStatus.Debug, LogActionType.General);
                }

                oCheckDeDupThread = new Thread(vProcessPurgeAction);
                oCheckDeDupThread.Start();
            }
        }

        /// <summary>
        /// Reads the Directory element of a list request and returns a two-element array: the
        /// trimmed directory path, then the "recursive" attribute in lower case. If the element or
        /// the attribute is missing, the resulting exception is caught and null is returned, so
        /// callers must check for null before indexing.
        /// </summary>
        private string[] sGetDirectoryListOperationSettings(XmlDocument xdocList)
        {
            string[] sResults = new string[2];
            try
            {
                sResults[0] = xdocList.SelectSingleNode("OnlineApi/Action/Directory").InnerText.Trim();
                sResults[1] = xdocList.SelectSingleNode("OnlineApi/Action/Directory").Attributes["recursive"].Value.ToLower();
            }
            catch (Exception)
            {
                sResults = null;
            }

            return sResults;
        }

        /// <summary>
        /// Returns the inner markup of the ClientXml element, trimmed, and writes both the whole
        /// request and the result to the log. A missing element makes InnerXml throw; that case is
        /// logged as an exception and returns null.
        /// </summary>
        private string sGetClientXML(XmlDocument xdocActivation)
        {
            string sReturnVal = string.Empty;
            try
            {
                ologger.LogToFile("Client XML: " + xdocActivation.OuterXml.ToString());
                sReturnVal = xdocActivation.SelectSingleNode("OnlineApi/Action/ClientXml").InnerXml.Trim();
                ologger.LogToFile("sReturnVal: " + sReturnVal);
            }
            catch (Exception ex)
            {
                ologger.LogException("Failed reading client XML", ex);
                sReturnVal = null;
            }
            return sReturnVal;
        }

        /// <summary>
        /// For uploads, returns [UploadDirectory, UploadFile], using an empty string for each
        /// element that is absent. Both values are also recorded once each in
        /// lstUploadTempDirPaths, and an empty string can be recorded as well. Otherwise, returns
        /// [DeDupTempDirDirectory, null]; slot 0 stays null when that element is absent. Any
        /// exception yields null.
        /// </summary>
        private string[] sGetUploadedFilesTempDir(XmlDocument xdocSettings, bool bIsUpload)
        {
            string[] sResults = new string[2];
            try
            {
                if (bIsUpload)
                {
                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/UploadDirectory") != null)
                    {
                        sResults[0] = xdocSettings.SelectSingleNode("OnlineApi/Action/UploadDirectory").InnerText.Trim();
                    }
                    else
                    {
                        sResults[0] = string.Empty;
                    }
                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/UploadFile") != null)
                    {
                        sResults[1] = xdocSettings.SelectSingleNode("OnlineApi/Action/UploadFile").InnerText.Trim();
                    }
                    else
                    {
                        sResults[1] = string.Empty;
                    }

                    // Duplicate paths are skipped, so repeated requests for the same folder leave
                    // only one entry in lstUploadTempDirPaths.
                    lock (lstUploadTempDirPaths)
                    {
                        if (!lstUploadTempDirPaths.Contains(sResults[0]))
                        {
                            lstUploadTempDirPaths.Add(sResults[0]);
                        }
                        if (!lstUploadTempDirPaths.Contains(sResults[1]))
                        {
                            lstUploadTempDirPaths.Add(sResults[1]);
                        }
                    }
                }
                else
                {
                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/DeDupTempDirDirectory") != null)
                    {
                        sResults[0] = xdocSettings.SelectSingleNode("OnlineApi/Action/DeDupTempDirDirectory").InnerText.Trim();
                    }
                }

                ologger.LogToFile("Getting Upload Temp Directory from Upload Action XML :: Path ::  " + sResults[0] + " and also from the Path ::" + sResults[1], JalteTra.LogActionStatus.Debug, LogActionType.SystemFunctions);
            }
            catch (Exception ex)
            {
                sResults = null;
                ologger.LogToFile("Error on Getting Upload Temp Directory from Upload Action XML Ex Message :::" + ex.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
            }

            return sResults;
        }

        /// <summary>
        /// Turns each File element into a pending Download entry keyed by its Destination path, and
        /// counts new entries in nOriginalDownloadCount. Source and Destination are required; a
        /// missing one throws and ends the loop. Files read before the failure stay queued, and the
        /// error is reported.
        /// </summary>
        private void vFillDownLoadedFilesLists(XmlDocument xmlDocDownLoad, bool bSkippLoadResume)
        {
            ologger.LogToFile("Enter  vFillDownLoadedFilesLists Method  ", JalteTra.LogActionStatus.Start, LogActionType.General);
            if (lstFilesToBeDownloiadedFromLink == null)
            {
                lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
            }
            try
            {
                OnlineFile onlineFileTemp;
                foreach (XmlNode xmlNode in xmlDocDownLoad.GetElementsByTagName("File"))
                {
                    onlineFileTemp = new OnlineFile();
                    onlineFileTemp.FileSource = xmlNode.SelectSingleNode("Source").InnerText.Trim();
                    onlineFileTemp.FileDestination = xmlNode.SelectSingleNode("Destination").InnerText.Trim();

                    XmlNode xnodeFileSize = xmlNode.SelectSingleNode("Size");
                    if (xnodeFileSize != null)
                    {
                        // Size is parsed as a 64-bit integer; text that is not a number throws,
                        // and that ends the loop.
                        onlineFileTemp.FileSize = Convert.ToInt64(xnodeFileSize.InnerText.Trim());
                    }
                    else
                    {
                        // -99 marks a file whose size the request did not supply, and keeps it
                        // apart from a real size of 0.
                        onlineFileTemp.FileSize = -99;
                    }
                    XmlNode xmlNodeHash = xmlNode.SelectSingleNode("FileHash");
                    if (xmlNodeHash != null)
                    {
                        onlineFileTemp.FileHash = xmlNodeHash.InnerText.Trim();
                    }
                    XmlNode xmlNodeUncompressedSize = xmlNode.SelectSingleNode("UncompressedSize");
                    if (xmlNodeUncompressedSize != null)
                    {
                        onlineFileTemp.FileUnCompressedSize = Convert.ToInt64(xmlNodeUncompressedSize.InnerText.Trim());
                    }
                    XmlNode xmlNodeCompressedSize = xmlNode.SelectSingleNode("CompressedSize");
                    if (xmlNodeCompressedSize != null)
                    {
                        onlineFileTemp.FileCompressedSize = Convert.ToInt64(xmlNodeCompressedSize.InnerText.Trim());
                    }
                    onlineFileTemp.FileOffset = 0;
                    onlineFileTemp.FileStatus = OnlineFileStatus.Pending;
                    onlineFileTemp.OnlineAction = OnlineAction.Download;

                    // A destination already in lstActionFiles is skipped, so a file requested
                    // twice is downloaded once and counted once.
                    if (!lstActionFiles.ContainsKey(onlineFileTemp.FileDestination))
                    {
                        // oLockObject is held around both additions so the dictionary entry, the
                        // download list entry and the counter change together as one step.
                        lock (oLockObject)
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Add(onlineFileTemp.FileDestination, onlineFileTemp);
                            }
                            lock (lstFilesToBeDownloiadedFromLink)
                            {
                                lstFilesToBeDownloiadedFromLink.Add(onlineFileTemp);
                            }
                            ologger.LogToFile("Adding the File to Download List :::  " + onlineFileTemp.FileDestination, JalteTra.LogActionStatus.Debug, LogActionType.General);
                            nOriginalDownloadCount++;
                        }
                    }
                }
            }
            catch (Exception eresult)
            {
                ologger.LogToFile("Error on Read Download Settings XML ::: Ex Message" + eresult.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, "Error on Read Download Setting  " + eresult.StackTrace);
            }

            ologger.LogToFile("Exit  vFillDownLoadedFilesLists Method  ", JalteTra.LogActionStatus.Complete, LogActionType.General);
        }

        /// <summary>
        /// Builds pending Delete entries from Path elements, keyed by the text of each element's
        /// first child node. Hash, cost and both sizes come from optional attributes. A path
        /// already in lstActionFiles is skipped, so each path is added to the delete list, the name
        /// list and the dictionary at most once.
        /// </summary>
        private void vFillDeletedFilesLists(XmlDocument xmlDocDelete, bool bSkippLoadResume)
        {
            if (lstFilesToBeDeleted == null)
            {
                lstFilesToBeDeleted = new List<OnlineFile>();
                lstDeletedFilesNames = new List<string>();
            }
            try
            {
                OnlineFile onlineFileTemp;
                foreach (XmlNode xmlNode in xmlDocDelete.GetElementsByTagName("Path"))
                {
                    onlineFileTemp = new OnlineFile();
                    // ChildNodes[0] must exist; an empty Path element throws here, which stops the
                    // loop and reports the error.
                    onlineFileTemp.FileSource = xmlNode.ChildNodes[0].InnerText.Trim();

                    if (xmlNode.Attributes["FileHash"] != null)
                    {
                        onlineFileTemp.FileHash = xmlNode.Attributes["FileHash"].InnerText.Trim();
                    }
                    if (xmlNode.Attributes["FileCost"] != null)
                    {
                        onlineFileTemp.FileCost = Convert.ToInt64(xmlNode.Attributes["FileCost"].InnerText.Trim());
                    }
                    if (xmlNode.Attributes["UncompressedSize"] != null)
                    {
                        onlineFileTemp.FileUnCompressedSize = Convert.ToInt64(xmlNode.Attributes["UncompressedSize"].InnerText.Trim());
                    }
                    if (xmlNode.Attributes["CompressedSize"] != null)
                    {
                        onlineFileTemp.FileCompressedSize = Convert.ToInt64(xmlNode.Attributes["CompressedSize"].InnerText.Trim());
                    }
                    // Deletes carry no transfer size, so FileSize and FileOffset are fixed at 0.
                    onlineFileTemp.FileSize = 0;
                    onlineFileTemp.FileOffset = 0;
                    onlineFileTemp.FileStatus = OnlineFileStatus.Pending;
                    onlineFileTemp.OnlineAction = OnlineAction.Delete;

                    if (!lstActionFiles.ContainsKey(onlineFileTemp.FileSource))
                    {
                        lock (lstFilesToBeDeleted)
                        {
                            if (!lstFilesToBeDeleted.Contains(onlineFileTemp))
                            {
                                lstFilesToBeDeleted.Add(onlineFileTemp);
                            }
                        }
                        lock (lstDeletedFilesNames)
                        {
                            // Added without a Contains check; the ContainsKey test above already
                            // keeps duplicates out for paths that pass through this method.
                            lstDeletedFilesNames.Add(onlineFileTemp.FileSource);
                        }
                        lock (lstActionFiles)
                        {
                            lstActionFiles.Add(onlineFileTemp.FileSource, onlineFileTemp);
                        }
                        if (ologger != null)
                        {
                            ologger.LogToFile("Adding File to Delete List :::" + onlineFileTemp.FileSource, JalteTra.LogActionStatus.Debug, LogActionType.General);
                        }
                    }
                }
            }
            catch (Exception eresult)
            {
                ologger.LogToFile("Error on Read Delete Settings XML ::: Ex Message" + eresult.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, eresult.Message);
            }
        }

        /// <summary>
        /// Records renames as an old-name to new-name map taken from the OldName and NewName
        /// attributes of each Path element. When the same old name appears twice, the first mapping
        /// is kept. A missing attribute throws, which stops the loop and reports the error.
        /// </summary>
        private void vFillRenamedFilesLists(XmlDocument xmlDocDelete, bool bSkippLoadResume)
        {
            if (lstFilesToBeRenamed == null)
            {
                lstFilesToBeRenamed = new Dictionary<string, string>();
            }
            try
            {
                foreach (XmlNode xmlNode in xmlDocDelete.GetElementsByTagName("Path"))
                {
                    string sNewName = xmlNode.Attributes["NewName"].InnerText.Trim();
                    string sPreviouseName = xmlNode.Attributes["OldName"].InnerText.Trim();
                    if (!lstFilesToBeRenamed.ContainsKey(sPreviouseName))
                    {
                        lstFilesToBeRenamed.Add(sPreviouseName, sNewName);
                    }
                    if (ologger != null)
                    {
                        ologger.LogToFile("Adding File to Rename List :::" + sNewName, JalteTra.LogActionStatus.Debug, LogActionType.General);
                    }
                }
            }
            catch (Exception eresult)
            {
                ologger.LogToFile("Error on Read Rename Settings XML ::: Ex Message" + eresult.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, eresult.Message);
            }
        }

        /// <summary>
        /// Collects the Path attribute of each Path element into lstFilesToBeRemoved, without
        /// duplicates. Unlike the other readers, this one does not trim the value, so "a.txt " and
        /// "a.txt" count as two different entries.
        /// </summary>
        private void vFillRemovedFilesLists(XmlDocument xmlDocDelete, bool bSkippLoadResume)
        {
            if (lstFilesToBeRemoved == null)
            {
                lstFilesToBeRemoved = new List<string>();
            }
            try
            {
                foreach (XmlNode xmlNode in xmlDocDelete.GetElementsByTagName("Path"))
                {
                    string sPath = xmlNode.Attributes["Path"].InnerText;
                    if (!lstFilesToBeRemoved.Contains(sPath))
                    {
                        lstFilesToBeRemoved.Add(sPath);
                    }
                    if (ologger != null)
                    {
                        ologger.LogToFile("Adding File to Rmove List :::" + sPath, JalteTra.LogActionStatus.Debug, LogActionType.General);
                    }
                }
            }
            catch (Exception eresult)
            {
                ologger.LogToFile("Error on Read Remove Settings XML ::: Ex Message" + eresult.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, eresult.Message);
            }
        }

        /// <summary>
        /// Like vFillDownLoadedFilesLists, but every element is required: Source, Destination,
        /// FiledID and FileSize. Entries are marked DownloadFromLink, and the download counter is
        /// not changed.
        /// </summary>
        private void vFillDownloadFromLinkFilesLists(XmlDocument xmlDocDownloadFromLinkAction)
        {
            if (lstFilesToBeDownloiadedFromLink == null)
            {
                lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
            }
            try
            {
                OnlineFile onlineFileTemp;
                foreach (XmlNode xmlNode in xmlDocDownloadFromLinkAction.GetElementsByTagName("File"))
                {
                    onlineFileTemp = new OnlineFile();

                    onlineFileTemp.FileSource = xmlNode.SelectSingleNode("Source").InnerText.Trim();
                    onlineFileTemp.FileDestination = xmlNode.SelectSingleNode("Destination").InnerText.Trim();
                    // FiledID is parsed as an unsigned 64-bit value, so a negative or non-numeric
                    // value throws and stops the loop.
                    onlineFileTemp.FiledID = Convert.ToUInt64(xmlNode.SelectSingleNode("FiledID").InnerText.Trim());
                    onlineFileTemp.FileSize = Convert.ToInt64(xmlNode.SelectSingleNode("FileSize").InnerText.Trim());

                    onlineFileTemp.IsRestore = false;
                    XmlNode restore = xmlNode.SelectSingleNode("IsRestore");
                    if (restore != null)
                    {
                        // Only the exact text "1" sets IsRestore; values such as "true" or "yes"
                        // leave it false.
                        onlineFileTemp.IsRestore = restore.InnerText.Trim() == "1";
                    }

                    onlineFileTemp.FileOffset = 0;
                    onlineFileTemp.FileStatus = OnlineFileStatus.Pending;
                    onlineFileTemp.OnlineAction = OnlineAction.DownloadFromLink;

                    if (!lstActionFiles.ContainsKey(onlineFileTemp.FileDestination))
                    {
                        lock (oLockObject)
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Add(onlineFileTemp.FileDestination, onlineFileTemp);
                            }
                            lock (lstFilesToBeDownloiadedFromLink)
                            {
                                lstFilesToBeDownloiadedFromLink.Add(onlineFileTemp);
                            }
                            ologger.LogToFile("Adding the File to 'Download From Link List' :::  " + onlineFileTemp.FileDestination, JalteTra.LogActionStatus.Debug, LogActionType.General);
                        }
                    }
                }
            }
            catch (Exception eresult)
            {
                ologger.LogToFile("Error on Read Download From Link Settings XML ::: Ex Message" + eresult.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, eresult.Message);
            }
        }

        /// <summary>
        /// Scans the cache folder for .gsxml files and turns each one into a pending
        /// CheckDeDuplication entry that holds its paths, sizes, hashes, flags, OCR settings,
        /// dates, attributes and SQL statements. If the folder cannot be listed, the method logs
        /// the error and returns without reporting it further. A file that fails to parse is logged
        /// and skipped. The scan stops as soon as the de-duplication list holds 100 entries, so a
        /// large cache is taken in batches.
        /// </summary>
        private void vFillCheckDeDuplicationFilesLists(string sBackUpCachDirectory, bool bSkippLoadResume)
        {
            if (lstFilesToBeCheckedForDeDuplication == null)
            {
                lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
            }

            OnlineFile onlineFileTemp;
            XmlDocument xmlDocChild;
            string sLoadGsxml_Path = string.Empty;
            try
            {
                ologger.LogToFile("START GETTING FILES FROM GSXML (Scannig for De-Duplication Check)", JalteTra.LogActionStatus.Start, LogActionType.SystemFunctions);

                string[] sLoadGSXml;
                try
                {
                    sLoadGSXml = Directory.GetFiles(sBackUpCachDirectory, "*.gsxml");
                }
                catch (Exception exLoadGSXMlz)
                {
                    ologger.LogToFile("Error While Scanning GSXMlz " + " (Scannig for De-Duplication Check) from the Temp Directory Ex.Message ::: " + exLoadGSXMlz.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                    return;
                }

                if (sLoadGSXml != null && sLoadGSXml.Length > 0)
                {
                    foreach (string item in sLoadGSXml)
                    {
                        // Blocks on ResumeSignal before each file, so pausing the manager also
                        // pauses this scan between files.
                        ResumeSignal.WaitOne();
                        try
                        {
                            onlineFileTemp = new OnlineFile();
                            sLoadGsxml_Path = item;

                            // FileName is the .gsxml path with its extension removed, in lower
                            // case. The extension is found case-insensitively:
                            // "C:\Cache\Doc1.GSXML" becomes "c:\cache\doc1".
                            onlineFileTemp.FileName = sLoadGsxml_Path.Remove((sLoadGsxml_Path.ToLower()).LastIndexOf(".gsxml")).ToLower();
                            xmlDocChild = new XmlDocument();
                            xmlDocChild.Load(sLoadGsxml_Path);

                            // SourcePath is lower-cased and then combined with the cache folder.
                            // For example, "C:\Cache" with "Docs\A.txt" gives
                            // "C:\Cache\docs\a.txt|DeDup". If SourcePath is already rooted,
                            // Path.Combine returns it unchanged. The suffix makes the key differ
                            // from an upload of the same path.
                            onlineFileTemp.FileSource = Path.Combine(sBackUpCachDirectory, xmlDocChild.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText.Trim().ToLower()) + "|DeDup";

                            // Colons are removed, so "D:\Data\x.doc" becomes "D\Data\x.doc".
                            string destinationPath = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/DestinationPath").InnerText.Trim().Replace(":", string.Empty);
                            // When a nonzero MaxNameLength is exceeded, the destination becomes
                            // LongPathFolder plus a new GUID plus the original extension. For
                            // example, with a limit of 10, a long ".pdf" path becomes
                            // "<LongPathFolder>\<guid>.pdf". A limit of 0 turns this check off.
                            if (oSettings.MaxNameLength != 0 && destinationPath.Length > oSettings.MaxNameLength)
                            {
                                onlineFileTemp.FileDestination = oSettings.LongPathFolder + @"\" + Guid.NewGuid() + Path.GetExtension(destinationPath);
                            }
                            else
                            {
                                onlineFileTemp.FileDestination = destinationPath;
                            }
                            XmlNode xmlNodeUploadSize = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                            // When UploadSize is absent, the length of the source file on disk is
                            // used instead, with the "|DeDup" suffix removed from the path. If
                            // that file is missing, the resulting exception skips this entry.
                            onlineFileTemp.FileSize = xmlNodeUploadSize == null ? new FileInfo(onlineFileTemp.FileSource.Replace("|DeDup", "")).Length : Convert.ToInt64(xmlNodeUploadSize.InnerText.Trim().ToLower());

                            XmlNode xmlNodeUncompressedSize = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                            onlineFileTemp.FileUnCompressedSize = xmlNodeUncompressedSize == null ? 0 : Convert.ToInt64(xmlNodeUncompressedSize.InnerText.Trim().ToLower());

                            XmlNode xmlNodeCompressedSize = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                            onlineFileTemp.FileCompressedSize = xmlNodeCompressedSize == null ? 0 : Convert.ToInt64(xmlNodeCompressedSize.InnerText.Trim().ToLower());

                            XmlNode xmlNodeHash = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/FileCost");
                            onlineFileTemp.FileCost = xmlNodeHash == null ? 0 : Convert.ToInt64(xmlNodeHash.InnerText.Trim().ToLower());

                            XmlNode xmlNodeFileHash = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/FileHash");
                            onlineFileTemp.FileHash = xmlNodeFileHash == null ? string.Empty : xmlNodeFileHash.InnerText.Trim();

                            XmlNode xmlNodeCallBackPath = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                            onlineFileTemp.CallBackPath = xmlNodeCallBackPath == null ? string.Empty : xmlNodeCallBackPath.InnerText.Trim();

                            XmlNode xmlNodeFlags = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/Flags");
                            onlineFileTemp.FileFlags = xmlNodeFlags == null ? 0 : Convert.ToUInt64(xmlNodeFlags.InnerText.Trim());

                            // When IntelligentAndOCR() is false, this AND mask clears one bit of
                            // FileFlags and keeps all the others.
                            if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                            {
                                onlineFileTemp.FileFlags &= 0xfffffffffbffffff;
                            }

                            // OCR language and page count are read only when every bit of ocrFlag
                            // is set. They default to language 0 and one page when their elements
                            // are absent.
                            if ((onlineFileTemp.FileFlags & ocrFlag) == ocrFlag)
                            {
                                XmlNode oXmlNodeOCRLanguage = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/OCRLanguage");
                                onlineFileTemp.OCRLanguage = (Dalvonia.Core.OCR.Languages.LanguagesEnum)(oXmlNodeOCRLanguage == null ? 0 : Convert.ToInt32(oXmlNodeOCRLanguage.InnerText.Trim()));
                                XmlNode oXmlNodePageCount = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/OCRPageCount");
                                onlineFileTemp.OCRPageCount = oXmlNodePageCount == null ? 1 : Convert.ToInt32(oXmlNodePageCount.InnerText.Trim());
                            }

                            XmlNode oXmlNodeDriveType = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/DriveType");
                            onlineFileTemp.DriveType = (DalvoniaDriveTypes)(oXmlNodeDriveType == null ? 0 : Convert.ToInt32(oXmlNodeDriveType.InnerText.Trim()));

                            XmlNode oXmlNodeFileModificationDate = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                            onlineFileTemp.FileModifcationDate = oXmlNodeFileModificationDate == null ? 0 : Convert.ToInt64(oXmlNodeFileModificationDate.InnerText.Trim().ToLower());

                            XmlNode oXmlNodeFileCreationDate = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/FileCreationDate");
                            onlineFileTemp.FileCreationDate = oXmlNodeFileCreationDate == null ? 0 : Convert.ToInt64(oXmlNodeFileCreationDate.InnerText.Trim().ToLower());

                            XmlNode oXmlNodeFileFileAttributes = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                            // The value is parsed as a signed 32-bit integer and then cast to
                            // UInt32. A value above Int32.MaxValue throws, while a negative value
                            // wraps, so -1 becomes 4294967295.
                            onlineFileTemp.FilesAttributes = (UInt32)(oXmlNodeFileFileAttributes == null ? 0 : Convert.ToInt32(oXmlNodeFileFileAttributes.InnerText.Trim()));

                            XmlNodeList xmlnodesSqlQueries = xmlDocChild.SelectNodes("OnlineApi/GSXml/GSSql");

                            if (xmlnodesSqlQueries != null)
                            {
                                foreach (XmlNode oSqlNode in xmlnodesSqlQueries)
                                {
                                    // Every GSSql statement is added followed by
                                    // sUploadQueriesSeperator, so the combined text ends with a
                                    // separator. For example, two statements q1 and q2 give "q1" +
                                    // sep + "q2" + sep.
                                    onlineFileTemp.SQLQuery = onlineFileTemp.SQLQuery + oSqlNode.InnerText.Trim() + sUploadQueriesSeperator;
                                }
                            }

                            XmlNode oXmlNodeGenerateThumb = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/GenerateThumb");
                            bool bGenerateThumb = oXmlNodeGenerateThumb != null ? Convert.ToBoolean(oXmlNodeGenerateThumb.InnerText.Trim()) : false;

                            XmlNode oXmlNodeIsThumail = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                            onlineFileTemp.IsThumbnailFile = (oXmlNodeIsThumail != null) ? Convert.ToBoolean(oXmlNodeIsThumail.InnerText.Trim()) : false;

                            XmlNode oXmlNodeSmallThumbHash = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                            onlineFileTemp.SmallThumbHash = (oXmlNodeSmallThumbHash == null) ? string.Empty : oXmlNodeSmallThumbHash.InnerText.Trim();

                            XmlNode oXmlNodeLargeThumbHash = xmlDocChild.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                            onlineFileTemp.LargeThumbHash = (oXmlNodeLargeThumbHash == null) ? string.Empty : oXmlNodeLargeThumbHash.InnerText.Trim();

                            // For files that are not thumbnails, csFlag is set or cleared
                            // according to what ValidateColdStorageitem returns for the current
                            // bit. Thumbnail files keep their flags unchanged.
                            if (!onlineFileTemp.IsThumbnailFile)
                            {
                                bool csItem = (onlineFileTemp.FileFlags & csFlag) == csFlag;
                                bool isValidCSItem = Dalvonia.Settings.ValidateColdStorageitem(csItem);
                                onlineFileTemp.FileFlags = (isValidCSItem ? onlineFileTemp.FileFlags | csFlag : onlineFileTemp.FileFlags & ~csFlag);
                            }

                            onlineFileTemp.FileStatus = OnlineFileStatus.Pending;
                            onlineFileTemp.OnlineAction = OnlineAction.CheckDeDuplication;
                            // A new path is added to both the dictionary and the de-duplication
                            // list. A path already registered under another action is replaced by
                            // this de-duplication entry. A path already waiting for de-duplication
                            // is left unchanged.
                            if (!lstActionFiles.ContainsKey(onlineFileTemp.FileSource))
                            {
                                lock (lstActionFiles)
                                {
                                    lstActionFiles.Add(onlineFileTemp.FileSource, onlineFileTemp);
                                }
                                lock (lstFilesToBeCheckedForDeDuplication)
                                {
                                    if (!lstFilesToBeCheckedForDeDuplication.Contains(onlineFileTemp))
                                    {
                                        lstFilesToBeCheckedForDeDuplication.Add(onlineFileTemp);
                                    }
                                }
                            }
                            else
                            {
                                if (lstActionFiles[onlineFileTemp.FileSource].OnlineAction != OnlineAction.CheckDeDuplication)
                                {
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles[onlineFileTemp.FileSource] = onlineFileTemp;
                                    }
                                    lock (lstFilesToBeCheckedForDeDuplication)
                                    {
                                        if (!lstFilesToBeCheckedForDeDuplication.Contains(onlineFileTemp))
                                        {
                                            lstFilesToBeCheckedForDeDuplication.Add(onlineFileTemp);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exLoadGSXMlz)
                        {
                            ologger.LogToFile("Error on reading GSXML " + " (Scannig for De-Duplication Check) for the file :::  " + sLoadGsxml_Path + "Exception Message " + exLoadGSXMlz.Message, JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                            continue;
                        }
                        // This count is checked after each file, including files that were
                        // skipped, and the scan ends when exactly 100 entries are queued.
                        if (lstFilesToBeCheckedForDeDuplication.Count == 100)
                        {
                            break;
                        }
                    }
                }
                ologger.LogToFile("END GETTING FILES FROM GSXML (Scannig for De-Duplication Check) from Path (" + sBackUpCachDirectory + ")" + "Action List Count ::: " + lstFilesToBeCheckedForDeDuplication.Count, JalteTra.LogActionStatus.Complete, LogActionType.SystemFunctions);
            }
            catch (Exception exGetOnlineFilesfromGSXMlz)
            {
                ologger.LogToFile("Error on  Reading DeDuplication Files Action XMl GSXMLz   ", JalteTra.LogActionStatus.Debug, LogActionType.FileCorrupted);
                vSendErrorMessage(DalvoniaErrorCodes.ExpectedOnlineResult, exGetOnlineFilesfromGSXMlz.StackTrace);
            }
        }

        /// <summary>
        /// This Function Fills the Back Up files from .GSXML into lstFilesToBeUploaded
        /// </summary>
        private void vFillUploadListFromResumeXML(XmlDocument xDocUploadXMLFilePath, bool bSkippLoadResume)
        {
            // The first call, when lstFilesToBeUploaded is still null, may restore saved state.
            // vDeserilzeData loads it, and if it produced action files or remote sync requests,
            // they are re-queued and bUploadResumed is set. Passing bSkippLoadResume as true skips
            // this step. Later calls, and calls with the skip flag, only read the new upload
            // request.
            if (lstFilesToBeUploaded == null)
            {
                lstFilesToBeUploaded = new List<OnlineFile>();
                if (!bSkippLoadResume)
                {
                    vDeserilzeData();

                    // Resume happens only when the restored state actually contains work.
                    // Otherwise, bUploadResumed stays unchanged.
                    if ((lstActionFiles != null && lstActionFiles.Count > 0) || (DicRemoteSyncRequests != null && DicRemoteSyncRequests.Count > 0))
                    {
                        vFillListsForResume(OnlineAction.Upload);
                        bUploadResumed = true;
                    }
                    vFillUploadedFilesLists(xDocUploadXMLFilePath);
                }
                else
                {
                    if (lstFilesToBeUploaded == null)
                    {
                        lstFilesToBeUploaded = new List<OnlineFile>();
                    }

                    vFillUploadedFilesLists(xDocUploadXMLFilePath);
                }
            }
            else
            {
                vFillUploadedFilesLists(xDocUploadXMLFilePath);
            }
        }

        /// <summary>
        /// Reads the upload request's directory and file paths. The single UploadFile path is
        /// handled by vLoadGSXMLFilesForTDB before the UploadDirectory folder is scanned by
        /// vLoadFilesFromBackupCacheFolder. Either step is skipped when its path is empty. If the
        /// settings could not be read at all, the method logs it and returns.
        /// </summary>
        private void vFillUploadedFilesLists(XmlDocument xDocUploadXMLFilePath)
        {
            string[] sUploadSettings = sGetUploadedFilesTempDir(xDocUploadXMLFilePath, true);

            if (sUploadSettings == null)
            {
                ologger.LogToFile("No Upload File Path exists ", JalteTra.LogActionStatus.Debug, LogActionType.FileDontExist);
                return;
            }

            if (!string.IsNullOrEmpty(sUploadSettings[1]))
            {
                vLoadGSXMLFilesForTDB(sUploadSettings[1]);
            }
            if (!string.IsNullOrEmpty(sUploadSettings[0]))
            {
                string sBackUpCache = sUploadSettings[0];
                vLoadFilesFromBackupCacheFolder(sBackUpCache);
            }
        }
    }
}
