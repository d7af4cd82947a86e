/*
 * Parses each XML message from the online service and turns it into calls to the manager's events
 * and callbacks. The lower-cased "type" attribute of OnlineApi/Response picks a switch case, and
 * each case reads its values from child elements, mostly the File elements. Any exception from
 * parsing or from a handler called inline is caught and logged with the raw message, so no
 * exception leaves the parser. The file also holds a TLS certificate check that accepts only
 * certificates with no policy errors. A helper Base64-encodes the UTF-8 bytes of a string, which
 * the upload-complete case uses to pack a path together with its destination.
 */
using JalteTra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using LanreNor;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region variables
        private static object LogCreationLock = new object();
        #endregion

        #region global attributes

        #region protected global attributes

        public static Thread _UploadBandWidthMonitorThread = null;

        #endregion

        #region private global attributes

        /// <summary>
        /// An AutoResetEvent starts unsignaled, and each Set releases a single waiter before it
        /// resets itself.
        /// </summary>
        private static AutoResetEvent _AbortSpeedCalculation = new AutoResetEvent(false);
        /// <summary>
        /// These flags are volatile, so a write on one thread is seen by readers on other threads
        /// without a lock.
        /// </summary>
        private static volatile bool bAbort = false;
        private static volatile bool bDownloadAbort = false;

        #endregion

        #endregion global attributes

        #region common global functions


        /// <summary>
        /// A message whose type matches no case is ignored. A required element that is missing
        /// makes SelectSingleNode return null and the InnerText access throw, so that case stops
        /// before its callback and the outer catch logs the error.
        /// </summary>
        private void vParseXMlToSpecifiedEvent(string sXMlMessage)
        {
            try
            {
                XmlDocument ResponseDoc = new XmlDocument();

                ResponseDoc.LoadXml(sXMlMessage);
                // If the "type" attribute is missing, the indexer returns null and the call
                // throws. Lower-casing makes type matching case-insensitive, so "UploadComplete"
                // and "uploadcomplete" reach the same case.
                string sResponseType = ResponseDoc.SelectSingleNode("OnlineApi/Response").Attributes["type"].Value.ToLower();
				switch (sResponseType.ToLower())
                {
                    case "uploadprogress":
                        {
                            // SelectSingleNode returns the first match, so progress comes from the
                            // first File element only. Convert.ToInt64 throws on text that is not
                            // numeric.
                            Int64 nCompletedSize = Convert.ToInt64(ResponseDoc.SelectSingleNode("OnlineApi/Response/File/CompletedSize").InnerText);
                            Int64 nTotalSize = Convert.ToInt64(ResponseDoc.SelectSingleNode("OnlineApi/Response/File/TotalSize").InnerText);
                            Double dSpeed = Convert.ToDouble(ResponseDoc.SelectSingleNode("OnlineApi/Response").Attributes["Speed"].Value);
                            int nFilesCount = Convert.ToInt32(ResponseDoc.SelectSingleNode("OnlineApi/Response").Attributes["Count"].Value);
                            // Convert.ToBoolean accepts "True" or "False" in any letter case and
                            // throws on anything else, such as "1".
                            bool isResume = Convert.ToBoolean(ResponseDoc.SelectSingleNode("OnlineApi/Response").Attributes["isVerify"].Value);
                            string spath = string.Empty;
                            spath = ResponseDoc.SelectSingleNode("OnlineApi/Response/File/Path").InnerText;
							UploadProgress(spath, nCompletedSize, nTotalSize, nFilesCount, nCompletedSize, 0, isResume);
                        }
                        break;
                    case "uploadcomplete":
                        {
                            int inFilesCount = 0;
                            // GetElementsByTagName searches the whole document, and the same list
                            // drives the loop below. So the two arrays have exactly one slot per
                            // File, and a file's info and its error code share the same index.
                            int nTotalFileCount = (ResponseDoc.GetElementsByTagName("File")).Count;
                            UploadedFileInfo[] UploadedFiles = new UploadedFileInfo[nTotalFileCount];
                            DalvoniaErrorCodes[] UploadedErrors = new DalvoniaErrorCodes[nTotalFileCount];
                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("File"))
                            {

                                string sPath = node.SelectSingleNode("Path").InnerText;
                                Int64 nFileSize = Convert.ToInt64(node.SelectSingleNode("FileSize").InnerText);
                                Int64 ModificationDate = Convert.ToInt64(node.SelectSingleNode("MDate").InnerText);
                                string sSuccess = node.SelectSingleNode("Success").InnerText;
                                string sErrorCode = node.SelectSingleNode("ErrorCode").InnerText;
                                string FileGUID = "";
                                // FileGUID is optional. When it is absent, the exception is caught
                                // here so the GUID stays empty and the rest of the response is
                                // still processed.
                                try
                                {
                                    FileGUID = node.SelectSingleNode("FileGUID").InnerText;
                                }
                                catch (Exception)
                                {
                                }
                                // Flags must be present and must hold an unsigned number,
                                // otherwise the whole case is abandoned and no completion is
                                // reported.
                                UInt64 FileFlags = Convert.ToUInt64(node.SelectSingleNode("Flags").InnerText);
                                string sCachePath = string.Empty;
                                XmlNode xnnCachePath = node.SelectSingleNode("CachePath");
                                if (xnnCachePath != null)
                                {
                                    sCachePath = xnnCachePath.InnerText;
                                }

                                // With a Destination, the name becomes "path|destination" in
                                // Base64. For example, "a.txt" with destination "b" gives
                                // "a.txt|b", which encodes to "YS50eHR8Yg==". If encoding fails,
                                // the name is empty.
                                var xnnDestination = node.SelectSingleNode("Destination");
                                if (xnnDestination != null)
                                {
                                    sPath = sPath + "|" + xnnDestination.InnerText;
                                    sPath = sEncodeBase64(sPath);
                                }

                                UploadedFileInfo pUploadedFile = new UploadedFileInfo();
                                pUploadedFile.sFileName = sPath;
                                pUploadedFile.lFileSize = nFileSize;
                                pUploadedFile.lModificationDate = ModificationDate;
                                pUploadedFile.sFileGUID = FileGUID;
                                pUploadedFile.nFileFlags = FileFlags;
                                pUploadedFile.sCachePath = sCachePath;

                                UploadedFiles[inFilesCount] = pUploadedFile;

                                // The numeric text is cast to the enum without a range check, so a
                                // code that no enum member defines still passes through as its
                                // number.
                                UploadedErrors[inFilesCount] = (DalvoniaErrorCodes)Convert.ToInt32(sErrorCode);

                                inFilesCount++;
                            }
                            // All files of the response are reported in a single call after the
                            // loop.
                            UploadMultiFilesComplete(UploadedFiles, UploadedErrors);
                            break;
                        }
                    case "downloadprogress":
                        {
                            Int64 nCompletedSize = Convert.ToInt64(ResponseDoc.SelectSingleNode("OnlineApi/Response/File/CompletedSize").InnerText);
                            Int64 nTotalSize = Convert.ToInt64(ResponseDoc.SelectSingleNode("OnlineApi/Response/File/TotalSize").InnerText);
                            double dcurrentUploadSpeed = Convert.ToDouble(ResponseDoc.SelectSingleNode("OnlineApi/Response").Attributes["Speed"].Value);
                            break;
                        }
                    case "downloadcomplete":
                        {
                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("File"))
                            {
                                string sPath = node.SelectSingleNode("Path").InnerText;
                                string sSuccess = node.SelectSingleNode("Success").InnerText;
                                string sErrorCode = node.SelectSingleNode("ErrorCode").InnerText;
                                // The per-file callback runs only when a handler is attached and
                                // the File has a FileID. Success counts only when the text equals
                                // "True" exactly, because the == comparison is case-sensitive.
                                if (ProgressDownloadSingleComplete != null && node.SelectSingleNode("FileID") != null)
                                    ProgressDownloadSingleComplete(sPath, sSuccess == bool.TrueString, (DalvoniaErrorCodes)Convert.ToInt32(sErrorCode), Convert.ToUInt64(node.SelectSingleNode("FileID").InnerText));
                            }
                            break;
                        }
                    case "listcomplete":
                        {
                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("Entry"))
                            {
                            }
                            break;
                        }
                    case "deletecomplete":
                        {
                            // Results are keyed by path, so a repeated path keeps only its last
                            // result.
                            Dictionary<string, bool> dicFilesStates = new Dictionary<string, bool>();
                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("File"))
                            {
                                string sPath = node.SelectSingleNode("Path").InnerText;
                                string sSuccess = node.SelectSingleNode("Success").InnerText;
                                // Either "True" or the Success member's name, "Success", counts as
                                // deleted.
                                dicFilesStates[sPath] = sSuccess == bool.TrueString || sSuccess == DalvoniaErrorCodes.Success.ToString();
                            }
                            // The handler still fires with an empty dictionary when the response
                            // lists no files.
                            if (DeleteFilesComplete != null) DeleteFilesComplete(dicFilesStates);
                            break;
                        }

                    case "error":
                        {
                            string Message = ResponseDoc.SelectSingleNode("OnlineApi/Response/Message").InnerText;
                            DalvoniaErrorCodes ErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(ResponseDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                            // BeginInvoke runs the handler asynchronously, so the parser does not
                            // wait for error handling to finish.
                            ErrorOccurred.BeginInvoke(ErrorCode, Message, null, null);
                            break;
                        }
                    case "shutdownnotification":
                        break;
                    case "activationresult":
                        break;
                    case "speedinfo":
                        {
                            // Both speeds default to 0, and a missing element or unparsable text
                            // leaves them at 0. The finally block reports a speed even when
                            // parsing threw.
                            double dNewUploadSpeed = 0;
                            double dNewDownloadSpeed = 0;
                            try
                            {
                                XmlNodeList xnlSpeedUplaod = ResponseDoc.GetElementsByTagName("UploadSpeed");
                                if (xnlSpeedUplaod.Count > 0)
                                {
                                    if (!Double.TryParse(xnlSpeedUplaod[0].InnerText, out dNewUploadSpeed))
                                    {
                                        dNewUploadSpeed = 0;
                                    }
                                }
                                XmlNodeList xnlSpeedDownlaod = ResponseDoc.GetElementsByTagName("DownloadSpeed");
                                if (xnlSpeedDownlaod.Count > 0)
                                {
                                    if (!Double.TryParse(xnlSpeedDownlaod[0].InnerText, out dNewDownloadSpeed))
                                    {
                                        dNewDownloadSpeed = 0;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (ologger != null)
                                {
                                    ologger.LogException("Could not parse speed info: " + sXMlMessage, ex);
                                }

                            }
                            finally
                            {
                                if (ReportSpeedEvent != null)
                                {
                                    // The reported value depends on the current action. For
                                    // example, during Download with DownloadSpeed "512" the
                                    // handler receives 512, and during any other action it
                                    // receives the upload speed.
                                    ReportSpeedEvent(enumCurrentAction == OnlineAction.Download ? dNewDownloadSpeed : dNewUploadSpeed);
                                }
                            }
                            break;
                        }
                    case "userflagsupdate":
                        {
                            // Only the first Flag element in the document is used. If there is
                            // none, Item(0) returns null and the outer catch logs the failure.
                            int nUserFlagUpdate = Convert.ToInt32(ResponseDoc.GetElementsByTagName("Flag").Item(0).InnerText);
                            UserFlagsUpdateEvent(nUserFlagUpdate);
                            break;
                        }
                    case "createuserresult":
                        break;
                    case "authenticationresult":
                        break;
                    case "getuserinforesult":
                        break;
                    case "getmachineinfo":
                        break;
                    case "checkdeduplicationfailed":
                        {
                            // Four parallel arrays are filled by index in document order. Unlike
                            // uploadcomplete, FileGUID and FileID are required here, and a file
                            // missing either one drops the whole report.
                            int inFilesCount = 0;
                            int nTotalFileCount = (ResponseDoc.GetElementsByTagName("File")).Count;

                            string[] sFileNames = new string[nTotalFileCount];
                            DalvoniaErrorCodes[] enumFileErrors = new DalvoniaErrorCodes[nTotalFileCount];
                            string[] sFileGuids = new string[nTotalFileCount];
                            string[] sFileIDs = new string[nTotalFileCount];

                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("File"))
                            {

                                string sPath = node.SelectSingleNode("Path").InnerText;
                                string sErrorCode = node.SelectSingleNode("ErrorCode").InnerText;
                                string sGUID = node.SelectSingleNode("FileGUID").InnerText;
                                string sFileID = node.SelectSingleNode("FileID").InnerText;

                                sFileNames[inFilesCount] = sPath;
                                enumFileErrors[inFilesCount] = (DalvoniaErrorCodes)Convert.ToInt32(sErrorCode);
                                sFileGuids[inFilesCount] = sGUID;
                                sFileIDs[inFilesCount] = sFileID;

                                inFilesCount++;
                            }
                            FilesDeDuplicationCheck(sFileNames, enumFileErrors, sFileGuids, sFileIDs);
                            break;
                        }
                    case "metaresult":
                        {
                            // The handler receives the entire response re-serialized as XML text
                            // and must parse it itself.
                            MetaFunctionCompleteEvent(ResponseDoc.InnerXml);
                            break;
                        }
                    case "dedupqueuecomplete":
                        {
                            CheckDeDupQueCompleteEvent();
                            break;
                        }
                    case "newfolderqueuecomplete":
                        {
                            // This case raises the same event as dedupqueuecomplete, so handlers
                            // cannot tell the two apart.
                            CheckDeDupQueCompleteEvent();
                            break;
                        }
                    case "webdeletedfiles":
                        {
                            List<string> _WebDeletedFilesToSync = new List<string>();
                            foreach (XmlNode node in ResponseDoc.GetElementsByTagName("File"))
                            {
                                // Each File element's whole inner text is taken as one entry, in
                                // document order.
                                _WebDeletedFilesToSync.Add(node.InnerText);
                            }
                            WebDeletedFilesCompleteEvent(_WebDeletedFilesToSync);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so a malformed message never stops the
                // caller. Nothing is logged if no logger is set.
                if (ologger != null)
                {
                    ologger.LogException(" Exception processing response: " + ex.Message + " Action: " + sXMlMessage, ex);
                }
            }
        }
        /// <summary>
        /// The signature matches RemoteCertificateValidationCallback. A certificate is accepted
        /// only when SslPolicyErrors is None, so a name mismatch, a chain error or a missing
        /// certificate rejects the connection.
        /// </summary>
        static private bool ValidateRemoteCertificate(object sender,
           X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// The string is encoded as UTF-8 bytes and then as Base64. A null input throws at the
        /// Length access, and that error is logged and returns an empty string.
        /// </summary>
        private string sEncodeBase64(string sSoureString)
        {
            try
            {
                byte[] toEncodeAsBytes = new byte[sSoureString.Length];
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sSoureString));
            }
            catch (Exception ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" sEncodeBase64 ------------ Exception while Encoding File" + ex.Message, LogActionStatus.Error, LogActionType.FileLog);
                }
                return string.Empty;
            }
        }

        #endregion
    }
}
