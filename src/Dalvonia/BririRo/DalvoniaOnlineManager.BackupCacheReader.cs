/*
 * Turns per-file XML descriptors (.gsxml) into OnlineFile upload entries and queues them in shared
 * collections. lstActionFiles is keyed by source path, and new entries also go to
 * lstFilesToBeUploaded or lstFilesToBeCheckedForDeDuplication. One reader handles a single
 * descriptor under TDBzScanningLock. Another scans a whole cache folder under GSXMLzScanningLock,
 * waits on ResumeSignal before each file, and stops once 2000 uploads are queued. Helpers
 * Base64-encode UTF-16 strings, pack files into a GUID-named zip, read an action GUID with its log
 * settings, and load a handler plugin by reflection. nSerializeActionFileList saves lstActionFiles
 * and DicRemoteSyncRequests to state files by writing a temp file first and then swapping it in.
 */
#region Uusings


using JalteTra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Xml;
using Timeline.Online;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using Xceed.Compression;
using Xceed.Zip.ReaderWriter;
using Dalvonia;
using LanreNor;

#endregion Uusings


namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {

        #region Methods

        #region Reader method

        /// <summary>
        /// Reads one descriptor and, if its source path is not yet tracked, adds it to
        /// lstActionFiles and lstFilesToBeUploaded, drops the descriptor from lstUploadTempDirPaths
        /// and counts it in nOriginalUploadedCount. A path already tracked is left in
        /// lstUploadTempDirPaths and nothing is counted.
        /// </summary>
        void vLoadGSXMLFilesForTDB(string sGsXMLFilePath)
        {
            if (string.IsNullOrEmpty(sGsXMLFilePath))
            {
                return;
            }
            // A descriptor that no longer exists on disk is forgotten, so later passes over
            // lstUploadTempDirPaths do not try it again.
            if (!File.Exists(sGsXMLFilePath))
            {
                lock (lstUploadTempDirPaths)
                {
                    lstUploadTempDirPaths.Remove(sGsXMLFilePath);
                }
                return;
            }
            string sBaseFileName = string.Empty;

            // TDBzScanningLock keeps single-descriptor loads from interleaving with each other.
            lock (TDBzScanningLock)
            {
                try
                {
                    OnlineFile ofGsXML = new OnlineFile();
                    sBaseFileName = sGsXMLFilePath;
                    // FileName is the descriptor path cut at the first ".gsxml" and lowercased,
                    // e.g. "C:\Tmp\Doc.PDF.gsxml" gives "c:\tmp\doc.pdf". A path without ".gsxml"
                    // makes IndexOf return -1, so Remove throws and the catch below logs the file.
                    ofGsXML.FileName = sBaseFileName.Remove(sBaseFileName.ToLower().IndexOf(".gsxml")).ToLower();
                    XmlDocument doc = new XmlDocument();
                    doc.Load(sBaseFileName);
                    // A missing SourcePath or DestinationPath node yields null and throws here,
                    // which aborts this descriptor through the catch.
                    ofGsXML.FileSource = doc.SelectSingleNode(@"OnlineApi/GSXml/SourcePath").InnerText.Trim().ToLower();
                    // Colons are stripped from the destination, so "D:\Docs\a.txt" becomes
                    // "D\Docs\a.txt".
                    string sDestinationDirectoryPath = doc.SelectSingleNode(@"OnlineApi/GSXml/DestinationPath").InnerText.Trim().Replace(":", string.Empty);
                    // A MaxNameLength of 0 means no limit. Above the limit the destination becomes
                    // LongPathFolder\<new guid><original extension>, e.g. "...\3f2a...e1.docx".
                    if (oSettings.MaxNameLength != 0 && sDestinationDirectoryPath.Length > oSettings.MaxNameLength)
                    {
                        ofGsXML.FileDestination = oSettings.LongPathFolder + "\\" + Guid.NewGuid() + Path.GetExtension(sDestinationDirectoryPath);
                    }
                    else
                    {
                        ofGsXML.FileDestination = sDestinationDirectoryPath;
                    }
                    XmlNode xUploadSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/UploadSize");
                    // Without an UploadSize node, the size is taken from the described file on
                    // disk. If that file is missing, FileInfo.Length throws and the descriptor is
                    // skipped through the catch.
                    ofGsXML.FileSize = (xUploadSizeNode == null) ? (new FileInfo(ofGsXML.FileName)).Length : Convert.ToInt64(xUploadSizeNode.InnerText.Trim().ToLower());
                    XmlNode xUploadUncompressedSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/UncompressedSize");
                    ofGsXML.FileUnCompressedSize = (xUploadUncompressedSizeNode == null) ? 0 : Convert.ToInt64(xUploadUncompressedSizeNode.InnerText.Trim().ToLower());
                    XmlNode xUploadCompressedSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/CompressedSize");
                    ofGsXML.FileCompressedSize = (xUploadCompressedSizeNode == null) ? 0 : Convert.ToInt64(xUploadCompressedSizeNode.InnerText.Trim().ToLower());
                    XmlNode xUploadCostNode = doc.SelectSingleNode(@"OnlineApi/GSXml/FileCost");
                    ofGsXML.FileCost = (xUploadCostNode == null) ? 0 : Convert.ToInt64(xUploadCostNode.InnerText.Trim().ToLower());
                    XmlNode xUploadDisableMergeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/DisableMerge");
                    // Convert.ToBoolean accepts only "true" or "false" text here; any other value
                    // throws and rejects the whole descriptor.
                    ofGsXML.DisableMerge = xUploadDisableMergeNode == null ? false : Convert.ToBoolean(xUploadDisableMergeNode.InnerText.Trim().ToLower());
                    XmlNode xUploadSystemFileNode = doc.SelectSingleNode(@"OnlineApi/GSXml/IsSystemFile");
                    ofGsXML.IsSystemFile = xUploadSystemFileNode == null ? false : Convert.ToBoolean(xUploadSystemFileNode.InnerText.Trim().ToLower());
                    XmlNode xUploadDataArchiveNode = doc.SelectSingleNode(@"OnlineApi/GSXml/IsDalvoniaDataArchive");
                    ofGsXML.IsDalvoniaDataArchive = xUploadDataArchiveNode == null ? false : Convert.ToBoolean(xUploadDataArchiveNode.InnerText.Trim().ToLower());
                    if (ofGsXML.IsDalvoniaDataArchive)
                    {
                        XmlNode xUploadDataArchiveType = doc.SelectSingleNode(@"OnlineApi/GSXml/DataArchiveType");
                        if (xUploadDataArchiveType != null)
                        {
                            // DataArchiveType is read only for data archives; otherwise
                            // ArchiveType keeps its default.
                            ofGsXML.ArchiveType = (UploadArchiveType)Convert.ToInt32(xUploadDataArchiveType.InnerText.Trim().ToLower());
                        }
                    }
                    // The machine key read has its own try, so a problem with it only blanks the
                    // key instead of rejecting the file.
                    try
                    {
                        XmlNode xMachineKeyNode = doc.SelectSingleNode(@"OnlineApi/GSXml/MachineKey");
                        ofGsXML.MachineKey = xMachineKeyNode == null ? string.Empty : xMachineKeyNode.InnerText.Trim().ToLower();
                    }
                    catch (Exception)
                    {
                        ofGsXML.MachineKey = string.Empty;
                    }
                    XmlNode xCallBackPath = doc.SelectSingleNode(@"OnlineApi/GSXml/CallbackPath");
                    ofGsXML.CallBackPath = (xCallBackPath == null) ? string.Empty : xCallBackPath.InnerText.Trim();
                    XmlNode xFilePath = doc.SelectSingleNode(@"OnlineApi/GSXml/FileHash");
                    ofGsXML.FileHash = (xFilePath == null) ? string.Empty : xFilePath.InnerText.Trim();
                    XmlNode xFilePathFlags = doc.SelectSingleNode(@"OnlineApi/GSXml/Flags");
                    ofGsXML.FileFlags = (xFilePathFlags == null) ? 0 : Convert.ToUInt64((xFilePathFlags.InnerText.Trim()));


                    // The cold-storage bit is tested, its presence is passed through
                    // Settings.ValidateColdStorageitem, and the result decides whether csFlag ends
                    // up set or cleared. Every other flag bit stays as read.
                    bool bCSFlagexist = ((ofGsXML.FileFlags & csFlag) == csFlag);
                    bCSFlagexist = Dalvonia.Settings.ValidateColdStorageitem(bCSFlagexist);
                    ofGsXML.FileFlags = bCSFlagexist ? (ofGsXML.FileFlags | csFlag) : (ofGsXML.FileFlags & (~csFlag));

                    // Every loaded entry starts as a pending upload from offset 0.
                    ofGsXML.FileOffset = 0;
                    ofGsXML.FileStatus = OnlineFileStatus.Pending;
                    ofGsXML.OnlineAction = OnlineAction.Upload;

                    // Each GSSql text is appended followed by sUploadQueriesSeperator, so nodes
                    // "q1" and "q2" give "q1", separator, "q2", separator.
                    XmlNodeList xlGssqlNodeList = doc.SelectNodes(@"OnlineApi/GSXml/GSSql");
                    if (xlGssqlNodeList != null)
                    {
                        foreach (XmlNode xqueryNode in xlGssqlNodeList)
                        {
                            ofGsXML.SQLQuery = ofGsXML.SQLQuery + xqueryNode.InnerText.Trim() + sUploadQueriesSeperator;
                        }
                    }

                    // Duplicates are detected by FileSource; a descriptor whose source is already
                    // tracked is parsed but not queued.
                    if (!lstActionFiles.ContainsKey(ofGsXML.FileSource))
                    {
                        lock (lstActionFiles)
                        {
                            lstActionFiles.Add(ofGsXML.FileSource, ofGsXML);
                        }
                        lock (lstFilesToBeUploaded)
                        {
                            lstFilesToBeUploaded.Add(ofGsXML);
                        }

                        ologger.LogToFile("Adding to the Upload List  :::  " + ofGsXML.FileName, LogActionStatus.Message, LogActionType.Debug);

                        lock (lstUploadTempDirPaths)
                        {
                            lstUploadTempDirPaths.Remove(sGsXMLFilePath);
                        }

                        nOriginalUploadedCount = nOriginalUploadedCount + 1;
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or I/O failure is only logged; the descriptor stays in
                    // lstUploadTempDirPaths.
                    ologger.LogToFile("Error on reading GSXML for the file :::  " + sBaseFileName + "Exception Message " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                    return;
                }
            }
        }

        /// <summary>
        /// Scans the top level of a backup cache folder for *.gsxml descriptors and queues each as
        /// an upload. Source paths are resolved relative to that folder, and more fields are read
        /// than in the single-descriptor reader. Errors on one descriptor skip just that file.
        /// </summary>
        private void vLoadFilesFromBackupCacheFolder(string sBackUpCachDirectory)
        {
            if (string.IsNullOrEmpty(sBackUpCachDirectory))
            {
                ologger.LogToFile(" vLoadFilesFromBackupCacheFolder Function ::: sBackUpCachDirectory is empty or null", LogActionStatus.Failure, LogActionType.Information);
                return;
            }

            string[] _dirs;
            OnlineFile ofGsXML;
            string sBaseFileName = string.Empty;

            // GSXMLzScanningLock keeps two folder scans from running at once; it is a separate
            // lock from the one the single-descriptor reader uses.
            lock (GSXMLzScanningLock)
            {
                try
                {

                    try
                    {
                        // If the folder cannot be listed, the scan logs and gives up without
                        // reporting an error code.
                        _dirs = Directory.GetFiles(sBackUpCachDirectory, @"*.gsxml");
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile("Error While Scanning GSXMlz from the Temp Directory ::::::::" +
                        sBackUpCachDirectory + "Ex.Message :::" + ex.Message, LogActionStatus.Success, LogActionType.Error);
                        return;
                    }

                    if (_dirs != null)
                    {
                        if (_dirs.Length == 0)
                            return;
                        foreach (string newDirPath in _dirs)
                        {
                            // Blocks before each descriptor until ResumeSignal is set, so a scan
                            // can be paused between files but not in the middle of one.
                            ResumeSignal.WaitOne();

                            try
                            {
                                ofGsXML = new OnlineFile();
                                sBaseFileName = newDirPath;
                                // Unlike the single reader, this cuts at the last ".gsxml", so
                                // "a.gsxml.gsxml" gives "a.gsxml".
                                ofGsXML.FileName = sBaseFileName.Remove(sBaseFileName.ToLower().LastIndexOf(".gsxml")).ToLower();
                                XmlDocument doc = new XmlDocument();
                                // Loading through a stream in a using block releases the
                                // descriptor file as soon as it is parsed.
                                using (Stream fs = File.OpenRead(sBaseFileName))
                                {
                                    doc.Load(fs);
                                }
                                // SourcePath is lowercased and joined to the cache folder, e.g.
                                // "d:\cache" and "sub\a.doc" give "d:\cache\sub\a.doc". By
                                // Path.Combine rules, a rooted SourcePath replaces the folder
                                // entirely.
                                ofGsXML.FileSource = Path.Combine(sBackUpCachDirectory, doc.SelectSingleNode(@"OnlineApi/GSXml/SourcePath").InnerText.Trim().ToLower());
                                string sDestinationDirectoryPath = doc.SelectSingleNode(@"OnlineApi/GSXml/DestinationPath").InnerText.Trim().Replace(":", string.Empty);
                                if (oSettings.MaxNameLength != 0 && sDestinationDirectoryPath.Length > oSettings.MaxNameLength)
                                {
                                    ofGsXML.FileDestination = oSettings.LongPathFolder + "\\" + Guid.NewGuid() + Path.GetExtension(sDestinationDirectoryPath);
                                }
                                else
                                {
                                    ofGsXML.FileDestination = sDestinationDirectoryPath;
                                }
                                XmlNode xUploadSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/UploadSize");
                                ofGsXML.FileSize = (xUploadSizeNode == null) ? (new FileInfo(ofGsXML.FileName)).Length : Convert.ToInt64(xUploadSizeNode.InnerText.Trim().ToLower());
                                XmlNode xUploadUncompressedSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/UncompressedSize");
                                ofGsXML.FileUnCompressedSize = (xUploadUncompressedSizeNode == null) ? 0 : Convert.ToInt64(xUploadUncompressedSizeNode.InnerText.Trim().ToLower());
                                XmlNode xUploadCompressedSizeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/CompressedSize");
                                // Here a missing CompressedSize falls back to the described file's
                                // length on disk, whereas the single-descriptor reader uses 0.
                                ofGsXML.FileCompressedSize = (xUploadCompressedSizeNode == null) ? (new FileInfo(ofGsXML.FileName)).Length : Convert.ToInt64(xUploadCompressedSizeNode.InnerText.Trim().ToLower());
                                XmlNode xUploadCostNode = doc.SelectSingleNode(@"OnlineApi/GSXml/FileCost");
                                ofGsXML.FileCost = (xUploadCostNode == null) ? 0 : Convert.ToInt64(xUploadCostNode.InnerText.Trim().ToLower());
                                XmlNode xUploadDisableMergeNode = doc.SelectSingleNode(@"OnlineApi/GSXml/DisableMerge");
                                ofGsXML.DisableMerge = (xUploadDisableMergeNode == null) ? false : Convert.ToBoolean(xUploadDisableMergeNode.InnerText.Trim().ToLower());
                                XmlNode xUploadSystemFileNode = doc.SelectSingleNode(@"OnlineApi/GSXml/IsSystemFile");
                                ofGsXML.IsSystemFile = xUploadSystemFileNode == null ? false : Convert.ToBoolean(xUploadSystemFileNode.InnerText.Trim().ToLower());

                                XmlNode xCallBackPath = doc.SelectSingleNode(@"OnlineApi/GSXml/CallbackPath");
                                ofGsXML.CallBackPath = (xCallBackPath == null) ? string.Empty : xCallBackPath.InnerText.Trim();
                                XmlNode xFilePath = doc.SelectSingleNode(@"OnlineApi/GSXml/FileHash");
                                ofGsXML.FileHash = (xFilePath == null) ? string.Empty : xFilePath.InnerText.Trim();
                                XmlNode xFileAttributes = doc.SelectSingleNode(@"OnlineApi/GSXml/FileAttributes");
                                // FileAttributes is parsed as a signed 32-bit number and
                                // reinterpreted as uint, so negative text maps to high values.
                                ofGsXML.FilesAttributes = (xFileAttributes == null) ? 0 : (uint)Convert.ToInt32((xFileAttributes.InnerText.Trim()));
                                XmlNode xFilePathFlags = doc.SelectSingleNode(@"OnlineApi/GSXml/Flags");
                                ofGsXML.FileFlags = (xFilePathFlags == null) ? 0 : Convert.ToUInt64((xFilePathFlags.InnerText.Trim()));
                                // When the IntelligentAndOCR setting is off, the two bits
                                // 0x8000000 and 0x4000000 are cleared from the flags before
                                // anything else reads them.
                                if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                {

                                    ofGsXML.FileFlags &= (~(ulong)(0x8000000 | 0x4000000));
                                }

                                // The OCR language and page count are read only when every bit of
                                // ocrFlag is set. A missing language defaults to enum value 0, and
                                // a missing page count defaults to 1.
                                if ((ofGsXML.FileFlags & ocrFlag) == ocrFlag)
                                {
                                    XmlNode xOCRLanguage = doc.SelectSingleNode(@"OnlineApi/GSXml/OCRLanguage");
                                    ofGsXML.OCRLanguage = (xOCRLanguage == null) ? (Dalvonia.Core.OCR.Languages.LanguagesEnum)0 : (Dalvonia.Core.OCR.Languages.LanguagesEnum)(Convert.ToInt32(xOCRLanguage.InnerText.Trim()));
                                    XmlNode xOCRPageCount = doc.SelectSingleNode(@"OnlineApi/GSXml/OCRPageCount");
                                    ofGsXML.OCRPageCount = (xOCRPageCount == null) ? 1 : Convert.ToInt32(xOCRPageCount.InnerText.Trim());
                                }
                                XmlNode xDrivveType = doc.SelectSingleNode(@"OnlineApi/GSXml/DriveType");
                                ofGsXML.DriveType = (xDrivveType == null) ? DalvoniaDriveTypes.Unknown : (DalvoniaDriveTypes)(Convert.ToInt32(xDrivveType.InnerText.Trim()));


                                ofGsXML.FileOffset = 0;
                                ofGsXML.FileStatus = OnlineFileStatus.Pending;
                                ofGsXML.OnlineAction = OnlineAction.Upload;



                                XmlNode xFileModificationDate = doc.SelectSingleNode(@"OnlineApi/GSXml/FileModificationDate");
                                // The dates are kept as the raw Int64 text from the descriptor,
                                // with 0 when absent; no conversion to DateTime is done.
                                ofGsXML.FileModifcationDate = (xFileModificationDate == null) ? 0 : Convert.ToInt64(xFileModificationDate.InnerText.Trim().ToLower());
                                XmlNode xFileCreationDate = doc.SelectSingleNode(@"OnlineApi/GSXml/FileCreationDate");
                                ofGsXML.FileCreationDate = (xFileCreationDate == null) ? 0 : Convert.ToInt64(xFileCreationDate.InnerText.Trim().ToLower());
                                XmlNode xSQlProtocol = doc.SelectSingleNode(@"OnlineApi/GSXml/IsSQLBackup");
                                ofGsXML.IsSQLDBBackup = xSQlProtocol == null ? false : Convert.ToBoolean(xSQlProtocol.InnerText.Trim().ToLower());

                                XmlNodeList xlGssqlNodeList = doc.SelectNodes(@"OnlineApi/GSXml/GSSql");
                                if (xlGssqlNodeList != null)
                                {
                                    foreach (XmlNode xqueryNode in xlGssqlNodeList)
                                    {
                                        ofGsXML.SQLQuery = ofGsXML.SQLQuery + xqueryNode.InnerText.Trim() + sUploadQueriesSeperator;
                                    }
                                }

                                XmlNode xThumb = doc.SelectSingleNode(@"OnlineApi/GSXml/IsThumbnail");
                                ofGsXML.IsThumbnailFile = xThumb == null ? false : Convert.ToBoolean(xThumb.InnerText.Trim());
                                XmlNode xsSmallThumbHash = doc.SelectSingleNode(@"OnlineApi/GSXml/SmallThumbHash");
                                ofGsXML.SmallThumbHash = (xsSmallThumbHash == null) ? string.Empty : (xsSmallThumbHash.InnerText.Trim());
                                XmlNode xsLargeThumbHash = doc.SelectSingleNode(@"OnlineApi/GSXml/LargeThumbHash");
                                ofGsXML.LargeThumbHash = (xsLargeThumbHash == null) ? string.Empty : (xsLargeThumbHash.InnerText.Trim());
                                XmlNode xsExifInfo = doc.SelectSingleNode(@"OnlineApi/GSXml/ExifData");
                                // ExifData keeps the element's OuterXml, including its own tags,
                                // so it can be reparsed as XML later. The other fields take only
                                // InnerText.
                                ofGsXML.ExifInfostringsAsXML = (xsExifInfo == null) ? string.Empty : (xsExifInfo.OuterXml.Trim());

                                XmlNode xexchangeStorageGUID = doc.SelectSingleNode(@"OnlineApi/GSXml/CSEGUID");
                                ofGsXML.CSEGGUID = (xexchangeStorageGUID == null) ? string.Empty : (xexchangeStorageGUID.InnerText.Trim());
                                XmlNode xexchangecsepwd = doc.SelectSingleNode(@"OnlineApi/GSXml/CSEPWD");
                                ofGsXML.CSEEncPWD = (xexchangecsepwd == null) ? string.Empty : (xexchangecsepwd.InnerText.Trim());

                                XmlNode xUploadDataArchiveNode = doc.SelectSingleNode(@"OnlineApi/GSXml/IsDalvoniaDataArchive");
                                ofGsXML.IsDalvoniaDataArchive = xUploadDataArchiveNode == null ? false : Convert.ToBoolean(xUploadDataArchiveNode.InnerText.Trim().ToLower());
                                if (ofGsXML.IsDalvoniaDataArchive)
                                {
                                    XmlNode xUploadDataArchiveType = doc.SelectSingleNode(@"OnlineApi/GSXml/DataArchiveType");
                                    if (xUploadDataArchiveType != null)
                                    {
                                        ofGsXML.ArchiveType = (UploadArchiveType)Convert.ToInt32(xUploadDataArchiveType.InnerText.Trim().ToLower());
                                    }
                                }
                                try
                                {
                                    XmlNode xMachineKeyNode = doc.SelectSingleNode(@"OnlineApi/GSXml/MachineKey");
                                    ofGsXML.MachineKey = xMachineKeyNode == null ? string.Empty : xMachineKeyNode.InnerText.Trim().ToLower();
                                }
                                catch (Exception)
                                {
                                    ofGsXML.MachineKey = string.Empty;
                                }


                                XmlNode xvsspath = doc.SelectSingleNode(@"OnlineApi/GSXml/VssPath");
                                ofGsXML.VSSPath = (xvsspath == null) ? string.Empty : (xvsspath.InnerText.Trim());

                                // A new source is queued for upload. A known source whose current
                                // action is not Upload is replaced by this entry and routed to
                                // lstFilesToBeCheckedForDeDuplication instead. A known source
                                // already marked Upload is left as it is.
                                if (!lstActionFiles.ContainsKey(ofGsXML.FileSource))
                                {
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles.Add(ofGsXML.FileSource, ofGsXML);
                                    }
                                    lock (lstFilesToBeUploaded)
                                    {
                                        lstFilesToBeUploaded.Add(ofGsXML);
                                    }
                                }
                                else
                                {
                                    OnlineFile gsxmlExist;
                                    if (lstActionFiles.TryGetValue(ofGsXML.FileSource, out gsxmlExist))
                                    {
                                        if (gsxmlExist.OnlineAction != OnlineAction.Upload)
                                        {
                                            lock (lstActionFiles)
                                            {
                                                lstActionFiles[ofGsXML.FileSource] = ofGsXML;
                                            }
                                            lock (lstFilesToBeCheckedForDeDuplication)
                                            {
                                                lstFilesToBeCheckedForDeDuplication.Add(ofGsXML);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ologger.LogToFile("Error on reading GSXML for the file :::  " + sBaseFileName + "Exception Message " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                                // A failed descriptor jumps straight to the next file, so it never
                                // triggers the batch-limit check.
                                continue;
                            }

                            if (lstFilesToBeUploaded != null)
                            {
                                // Caps one scan: once the upload list holds 2000 entries after a
                                // file is handled, the remaining descriptors wait for a later
                                // scan.
                                if (lstFilesToBeUploaded.Count == 2000)
                                {
                                    break;
                                }
                            }
                        }

                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ologger.LogToFile("Error on  Reading Upload Files Action XMl GSXMLz  ex message  " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                    // Other failures outside the per-file handling are reported upstream as
                    // Upload_ReadGSXMLFailed, with the stack trace as detail.
                    vSendErrorMessage(DalvoniaErrorCodes.Upload_ReadGSXMLFailed, ex.StackTrace);
                }
            }
        }

        #endregion Reader method


        /// <summary>
        /// Decodes Base64 into UTF-16LE text and is the inverse of sEncodeTo64; e.g. "QQA=" gives
        /// "A". Malformed input throws FormatException to the caller.
        /// </summary>
        string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            string returnValue =
               System.Text.Encoding.Unicode.GetString(encodedDataAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Encodes the string as UTF-16LE bytes before Base64, so "A" (bytes 41 00) becomes "QQA=".
        /// </summary>
        string sEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.Unicode.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }
        /// <summary>
        /// Writes every file in the dictionary into a new zip named &lt;guid&gt;.zip inside
        /// sZipFilePath, creating that folder if needed. Returns the zip's FileInfo, or null after
        /// reporting Upload_ReadGSXMLFailed if anything fails. Entries are read from each
        /// OnlineFile's FileSource; the dictionary keys serve only for lookup.
        /// </summary>
        FileInfo vCompressFiles(Dictionary<string, OnlineFile> DicFilesToBeCompressed, string sZipFilePath, int nBufferSize, string sUploadDesGUID)
        {
            ZipWriter zipWriter = null;
            FileStream fileToCompress = null;
            FileInfo FczipFile;
            string sTimpZipFilePath = Guid.NewGuid().ToString();
            try
            {
                if (!System.IO.Directory.Exists(sZipFilePath))
                {
                    System.IO.Directory.CreateDirectory(sZipFilePath);
                }
                zipWriter = new ZipWriter(new FileStream(sZipFilePath + Path.DirectorySeparatorChar + sTimpZipFilePath + ".zip", FileMode.Create, FileAccess.Write));

                foreach (string sPath in DicFilesToBeCompressed.Keys)
                {
                    OnlineFile _OFile = DicFilesToBeCompressed[sPath];
                    // The same nBufferSize sets both the FileStream buffer and the copy buffer,
                    // and SequentialScan suits the single front-to-back read.
                    using (fileToCompress = new FileStream(_OFile.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, nBufferSize, FileOptions.SequentialScan))
                    {
                        ZipItemLocalHeader localHeader = new ZipItemLocalHeader();
                        localHeader.CompressionLevel = CompressionLevel.Level0;
                        localHeader.CompressionMethod = CompressionMethod.Deflated;
                        // Entry names come from CallBackPath with colons removed and a leading
                        // backslash, e.g. "C:\Data\a.txt" becomes "\C\Data\a.txt".
                        localHeader.FileName = @"\" + _OFile.CallBackPath.Replace(":", "");
                        // Each entry is stamped with the time of zipping, not the source file's
                        // modification time.
                        localHeader.LastWriteDateTime = DateTime.Now;
                        zipWriter.WriteItemLocalHeader(localHeader);
                        byte[] buffer = new byte[nBufferSize];
                        int numberOfReads;
                        // Copies chunks until Read returns 0; e.g. a 10,000-byte file with a 4096
                        // buffer is written as 4096, 4096 and 1808 bytes.
                        do
                        {
                            if (zipWriter != null)
                            {
                                numberOfReads = fileToCompress.Read(buffer, 0, buffer.Length);
                                if (numberOfReads <= 0)
                                    break;
                                zipWriter.WriteItemData(buffer, 0, numberOfReads);
                            }
                        } while (true);
                    }
                }

                FczipFile = new FileInfo(sZipFilePath + Path.DirectorySeparatorChar + sTimpZipFilePath + ".zip");
            }
            catch (IOException ex)
            {
                FczipFile = null;
                vSendErrorMessage(DalvoniaErrorCodes.Upload_ReadGSXMLFailed, ex.StackTrace);
            }
            catch (Exception ex)
            {
                FczipFile = null;
                vSendErrorMessage(DalvoniaErrorCodes.Upload_ReadGSXMLFailed, ex.StackTrace);
            }
            finally
            {
                // The zip is closed on every path, including failures, and on a failure a partly
                // written archive may stay in the folder while null is returned.
                if (zipWriter != null)
                {
                    zipWriter.CloseZipFile();
                }
            }
            return FczipFile;
        }


        /// <summary>
        /// Reads the action file's GUID and builds logging settings from its Global section. An
        /// empty string marks failure, and then ologSettings is a fresh default instance.
        /// </summary>
        public string sGetActionGUID(string sActioinsXMLFilesPath, out LogSettings ologSettings)
        {
            ologSettings = new LogSettings();
            string sActionGuid = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sActioinsXMLFilesPath);
                // A missing GUID or LogEnabled node throws a null reference, which lands in the
                // catch and returns an empty GUID.
                sActionGuid = doc.SelectSingleNode(@"OnlineApi/GUID").InnerText.Trim();

                XmlNode xLOGEnabled = doc.SelectSingleNode(@"OnlineApi/Action/Global/LogEnabled");
                ologSettings.LoggingEnabled = Convert.ToBoolean(xLOGEnabled.InnerText.Trim().ToLower());
                if (ologSettings.LoggingEnabled)//if online logging is enabled overwrite global logging settings
                {
                    ologSettings.MinLogLevel = (LogActionType)Convert.ToInt32(doc.SelectSingleNode(@"OnlineApi/Action/Global/LogLevel").InnerText.Trim());
                    // Enabled server logging always goes to GSLog.txt in the configured logs
                    // folder, with forced flushing so entries reach disk at once.
                    ologSettings.FilePath = System.IO.Path.Combine(_Settings._DalvoniaPaths.LogsFolder, "GSLog.txt");
                    ologSettings.MultiInstance = true;
                    ologSettings.bIsServerLog = true;
                    ologSettings.bForceFlush = true;
                }
                else
                {
                    // With online logging off, the level falls back to Information and no file
                    // path is set.
                    ologSettings.MinLogLevel = LogActionType.Information;
                    ologSettings.FilePath = string.Empty;
                    ologSettings.MultiInstance = true;
                }
            }
            catch (Exception)
            {
                ologSettings = new LogSettings();
                return string.Empty;
            }
            return sActionGuid;
        }


        /// <summary>
        /// Loads a handler plugin assembly from disk and creates the named type through its
        /// single-LogSettings constructor, passing the shared logSettings field. Returns null after
        /// logging and reporting Upload_SharedLib_COMException on any failure.
        /// </summary>
        private OnlineHandlerBase CreateOnlineInstance(string sPluginPath, string sFullClassName)
        {

            OnlineHandlerBase oSharedOnlineInstance = null;

            try
            {
                // If the type or that constructor is not found, the chained call dereferences null
                // and the catch handles it like any other load failure.
                oSharedOnlineInstance = (OnlineHandlerBase)Assembly.LoadFrom(sPluginPath).GetType(sFullClassName)
                .GetConstructor(new[] { typeof(LogSettings) }).Invoke(new object[] { logSettings });
                ologger.LogToFile("Creating Plugin  Instance ... Client ::" + sFullClassName, LogActionStatus.Message, LogActionType.Information);

            }
            catch (Exception ex)
            {
                ologger.LogToFile("Exception on Creatitng Plugin Instance ... Client ::" + ex.Message, LogActionStatus.Message, LogActionType.Error);
                vSendErrorMessage(DalvoniaErrorCodes.Upload_SharedLib_COMException, "Error on Creating Online Client Object ::: " + ex.Message);
            }
            return oSharedOnlineInstance;

        }

        /// <summary>
        /// Handles the message in-process by parsing it with vParseXMlToSpecifiedEvent; nothing is
        /// written to a pipe here.
        /// </summary>
        public void vSendPipeMessage(string sMessage, bool writeLog = true)
        {
            vParseXMlToSpecifiedEvent(sMessage);
        }


        /// <summary>
        /// Saves lstActionFiles to OnlineManager.dat and, when present, DicRemoteSyncRequests to
        /// OnlineManager_RemoteSync.dat in the state folder. Returns 99 on success and -99 on any
        /// failure.
        /// </summary>
        public int nSerializeActionFileList()
        {
            if (ologger != null)
            {
                // When a logger exists but no settings do, there is no state path to use, so the
                // method returns -99 at once.
                if (oSettings == null)
                {
                    return -99;
                }
            }

            try
            {
                // Creates the state folder on first save; a failure there returns -99 before
                // anything is written.
                if (!Directory.Exists(oSettings.StatePath))
                {
                    Directory.CreateDirectory(oSettings.StatePath);
                    
                    if (ologger != null)
                    {
                        ologger.LogToFile(" State Path Directory does not exists ::: Creating @ " + oSettings.StatePath, LogActionStatus.Message, LogActionType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("Error Creating State Path Directory ::: Creating @ " + oSettings.StatePath + "   Ex Message :: " + ex.Message, LogActionStatus.Message, LogActionType.Information);
                }
                return -99;
            }

            FileStream file = null, file1 = null;
  
            try
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" BEGIN SERIALZE THE FILES LIST ", LogActionStatus.Message, LogActionType.Information);
                }

            
                // oSerialzerLock keeps concurrent saves from writing the same temp files at once;
                // it is released in the finally block.
                Monitor.Enter(oSerialzerLock);
                file = new FileStream(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat.temp", FileMode.Create, FileAccess.ReadWrite);

                BinaryFormatter bf = new BinaryFormatter();
                // Locking lstActionFiles while serializing stops other threads that take this lock
                // from changing the dictionary mid-write.
                lock (lstActionFiles)
                {
                    bf.Serialize(file, lstActionFiles);
                }
                // The temp file is closed before the swap because an open handle would block the
                // delete and move that follow.
                file.Close();

                // The live file is replaced only after a complete temp file exists. File.Delete
                // does nothing when the file is absent, so the first save also works.
                File.Delete(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat");
                System.IO.File.Move(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat.temp", oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat");


                // The remote-sync state uses the same temp-then-swap steps and is skipped entirely
                // when the dictionary is null.
                if (DicRemoteSyncRequests != null)
                {
                    file1 = new FileStream(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat.temp", FileMode.Create, FileAccess.ReadWrite);

                    BinaryFormatter rc = new BinaryFormatter();
                    lock (DicRemoteSyncRequests)
                    {
                        rc.Serialize(file1, DicRemoteSyncRequests);
                    }
                    file1.Close();

                    File.Delete(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat");
                    System.IO.File.Move(oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat.temp", oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat");

                }

                return 99;

            }
            catch (FileNotFoundException ex)
            {
                // Every failure logs and returns -99. A failure before the delete leaves the
                // previous .dat files as they were.
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                }
                return -99;

            }

            catch (FieldAccessException ex)
            {

                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                }
                return -99;
            }
            catch (IOException ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                }
                return -99;
            }
            catch (Exception ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + ex.Message, LogActionStatus.Message, LogActionType.Error);
                }
                return -99;
            }
            finally
            {
                // Closing again is harmless for streams already closed on the success path; this
                // matters when an exception left one open.
                if (file != null)
                {
                    file.Close();
                }
                if (file1 != null)
                {
                    file1.Close();
                }
                Monitor.Exit(oSerialzerLock);
                if (ologger != null)
                {
                    ologger.LogToFile(" end SERIALZE THE FILES LIST ", LogActionStatus.Message, LogActionType.Information);
                }
            }

        }

        #endregion Methods

    }

}
