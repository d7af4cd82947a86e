/*
 * Sends a batch of pending files to the server for a de-duplication check and turns the reply into
 * per-file results or a single error. Files whose callback-path hash comes back from
 * ManualSerialization as deleted are first dropped and reported through RemoveItemEvent and
 * RemoveDedupEntryInner. The rest go out as an XML POST, with the user credentials, machine
 * identity and timestamp carried in headers. The errorCode response header picks the outcome. On
 * success, per-file codes go to FilesDeDuplicationCheckInner and FailedElasticDB is updated; other
 * codes go to ErrorOccurredInner. A bad timestamp or a missing errorCode header makes the method
 * call itself again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Security.Cryptography;
using System.Linq;

using JalteTra;
using Dalvonia;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// tries counts retries for replies that lack an errorCode header, and callers normally
        /// start it at 0. All outcomes, including a retry or a timestamp correction, are reported
        /// through the Inner events rather than returned, and exceptions are caught at the bottom
        /// of the method.
        /// </summary>
        public void DeDuplicationCheck(string userName, string password, string serverName, string machineName, string GUID, GSFile[] filesToCheck, int tries)
        {
            _logger.LogToFile("     XspManager DeDuplicationCheck", LogActionStatus.Inform, LogActionType.UploadFailed);
            _logger.LogToFile("     XspManager DeDuplicationCheck URI: " + serverName, LogActionStatus.Update, LogActionType.Dal);
            try
            {
                // The timestamp is read once, so the same value goes into both the SH1 password
                // digest and the TimeStamp header.
                string timeStampStr = GetTimeStamp();
                string timeDifference = String.Empty;

                _logger.LogToFile("     XspManager DeDuplicationCheck ManualSerialization START", LogActionStatus.Update, LogActionType.Dal);

                String xmlData = String.Empty;
                xmlData = "<?xml version='1.0' encoding='utf-8'?>";
                // ManualSerialization fills this with hashes of callback paths it treats as no
                // longer existing. Those files are then matched back by recomputing
                // Platform.ComputeHashEx on each sCallBackPath.
                List<ulong> deletedAccessPaths = new List<ulong>();
                xmlData += ManualSerialization(filesToCheck, out deletedAccessPaths);
                if (deletedAccessPaths.Count > 0)
                {
                    // The loop walks backwards so that RemoveAt(i) only shifts entries that have
                    // already been visited. filesToCheck is rebuilt after each removal, and later
                    // indices still line up with it.
                    for (int i = filesToCheck.Length - 1; i >= 0; i--)
                    {
                        ulong hashCode = Platform.ComputeHashEx(filesToCheck[i].sCallBackPath);
                        if (deletedAccessPaths.Contains(hashCode))
                        {
                            _logger.LogToFile("File: " + filesToCheck[i].sCallBackPath + " does not exist anymore, remove from pending list");
                            List<GSFile> filesList = new List<GSFile>(filesToCheck);
                            // Both notifications use filesToCheck[i] before the array is replaced,
                            // so they receive the file being dropped.
                            RemoveItemEvent.Invoke(filesToCheck[i]);
                            filesList.RemoveAt(i);
                            RemoveDedupEntryInner.Invoke(filesToCheck[i].fileSource, "");
                            filesToCheck = filesList.ToArray();
                        }
                    }
                }
                // If every file was dropped, listeners still get a completion callback with three
                // empty arrays, and no request is sent.
                if (filesToCheck.Length == 0)
                {
                    FilesDeDuplicationCheckInner.Invoke(new string[0], new DalvoniaErrorCodes[0], new string[0]);
                    return;
                }
                _logger.LogToFile("     XspManager DeDuplicationCheck ManualSerialization END", LogActionStatus.Update, LogActionType.Dal);

                HttpWebRequest httpReq = null;
                httpReq = (HttpWebRequest)WebRequest.Create(serverName);

                httpReq.Accept = "*/*";
                // The request timeout comes from GetRequestTimeout(0). When it expires,
                // GetResponse throws a WebException, which the catch at the bottom reports as
                // DeDupCheckFailed.
                httpReq.Timeout = XSPManager.GetRequestTimeout(0);

                //Username
                _logger.LogToFile("UN: " + userName);
                httpReq.Headers.Add("Email",userName);

                //Password
                string password_sh1 = SH1(userName, password, timeStampStr, false);
                _logger.LogToFile("PW: ***");
                httpReq.Headers.Add("Password", password_sh1);

                //Machine Name
                string machineName_base64 = sEncodeBase64(machineName);
                _logger.LogToFile("MN: " + machineName_base64);
                httpReq.Headers.Add("machineName", machineName_base64);

                //is deploy
                bool isDeployMachineName = userName.CompareTo(password) == 0;
                httpReq.Headers.Add("IsDeploy", (Settings.GetInstance().IsDeployment() || isDeployMachineName) ? "True" : "False");

                //Machine GUID
                _logger.LogToFile("GUID: " + GUID);
                httpReq.Headers.Add("MachineGUID", GUID);

                //Flags
                httpReq.Headers.Add("CheckDeletedStatus", "True");
                httpReq.Headers.Add("CheckUnConfirmed", "True");

                //TimeStamp
                _logger.LogToFile("TS: " + timeStampStr);
                httpReq.Headers.Add("TimeStamp", timeStampStr);

                //Action
                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    httpReq.Headers.Add("Action", "AddPendingFiles");
                }
                else
                {
                    httpReq.Headers.Add("Action", "CheckDeDuplication");
                }

                //XmlFile
                _logger.LogToFile("Sending CheckDedupXML to Server: "+xmlData);
                // ContentLength is the UTF-8 byte count, not the string length. HttpWebRequest
                // needs it set before GetRequestStream is called.
                byte[] returnValue = Encoding.UTF8.GetBytes(xmlData.ToString());
                httpReq.Method = "POST";
                httpReq.ContentLength = returnValue.Length;
                httpReq.ContentType = "text/xml; charset=utf-8";
                httpReq.UserAgent = this._userAgent;
                httpReq.Headers.Add("Accept-Language", "en-us");
                httpReq.GetRequestStream().Write(returnValue, 0, returnValue.Length);

                _logger.LogToFile("     XspManager DeDuplicationCheck Start waitting Response", LogActionStatus.Inform, LogActionType.Dal);
                int errorCode = 0;
                // HttpWebRequest throws WebException for error HTTP statuses. That means this
                // block only runs for responses it accepts, and the rest land in the WebException
                // catch.
                using (HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse())
                {
                    _logger.LogToFile("     XspManager DeDuplicationCheck End waitting Response", LogActionStatus.Inform, LogActionType.Dal);

                    WebHeaderCollection headers = httpResp.Headers;
                    LogHeaders(headers);

                    // A missing errorCode header becomes InternalError, which routes to the retry
                    // branch below. A non-numeric value throws FormatException, and the general
                    // catch reports that as InternalError without a retry.
                    errorCode = headers["errorCode"] != null ?Convert.ToInt32(headers["errorCode"]): (int)LanreNor.DalvoniaErrorCodes.InternalError;
                    string errorMessage = headers["errorMessage"] ?? "";

                    _logger.LogToFile("     XspManager DeDuplicationCheck Returned Error Code:    " + errorCode.ToString(), LogActionStatus.Inform, LogActionType.Dal);
                    _logger.LogToFile("     XspManager DeDuplicationCheck Returned Error Message: " + errorMessage, LogActionStatus.Inform, LogActionType.Dal);

                    var data = new Byte[Convert.ToInt32(headers["Content-Length"])];

                    string xmlDataReceived;
                    using (Stream receiveStream = httpResp.GetResponseStream())
                    {
                        xmlDataReceived = null;
                        if (receiveStream != null)
                        {
                            using (var receiveStreamReader = new StreamReader(receiveStream, Encoding.UTF8))
                            {
                                xmlDataReceived = receiveStreamReader.ReadToEnd();
                                receiveStreamReader.Close();
                            }
                            receiveStream.Close();
                        }
                    }

                    // Only the text before the first blank line (CRLF CRLF) is kept as the XML. A
                    // null body makes Split throw here, and the general catch reports that as
                    // InternalError.
                    xmlDataReceived = xmlDataReceived.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None)[0];

                    if (errorCode != (int)DalvoniaErrorCodes.InternalError)
                    {
                        try
                        {
                            if (headers["UserFlags"] != null)
                            {
                                // UserFlags is sent to listeners asynchronously. A missing or
                                // unparsable value never stops the de-duplication result, because
                                // the surrounding catch is empty.
                                UserFlagsEventInner.BeginInvoke(int.Parse(headers["UserFlags"].ToString()), null, null);
                                _logger.LogToFile("     XspManager DeDuplicationCheck ErrorCode Flags from server: " + headers["UserFlags"].ToString(), LogActionStatus.Update, LogActionType.Uploading);
                            }
                            else
                            {
                                _logger.LogToFile("     XspManager DeDuplicationCheck ErrorCode Flags is null from server", LogActionStatus.Update, LogActionType.Uploading);

                            }
                        }
                        catch { }
                        try
                        {
                            // Machine info from the headers is optional here, and a failure is
                            // only logged.
                            ParseMachineInfo(headers);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.Update, LogActionType.Uploading);
                        }

                        DalvoniaErrorCodes errorCodeFromCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCode);

                        switch (errorCodeFromCode)
                        {
                            case DalvoniaErrorCodes.SuccessOperation:
                                XmlDocument xmlResult = new XmlDocument();
                                if (xmlDataReceived != null)
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck returned XML: " + xmlDataReceived, LogActionStatus.Inform, LogActionType.Dal);
                                    xmlResult.LoadXml(xmlDataReceived);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck Missing XML from Server", LogActionStatus.Update, LogActionType.UploadFailed);
                                    ErrorOccurredInner(DalvoniaErrorCodes.InternalError, "Missing XML from Server");
                                    return;
                                }
                                // Reply File elements are matched to filesToCheck by position. The
                                // server must return them in the same order, and no more of them
                                // than were sent, or filesToCheck[i] throws and the general catch
                                // reports InternalError.
                                int dupLength = xmlResult.GetElementsByTagName("File").Count;
                                string[] result2 = new string[dupLength];
                                string[] cmdArgument = new string[dupLength];
                                DalvoniaErrorCodes[] errors = new DalvoniaErrorCodes[dupLength];
                                bool isQuotaExeeded = false;
                                DalvoniaErrorCodes errorCodeValue = DalvoniaErrorCodes.SuccessOperation;
                                for (int i = 0; i < dupLength; i++)
                                {
                                    // The FailedElasticDB key comes from destination and content
                                    // hash, so the same file maps to the same entry on later
                                    // checks.
                                    var hash = Timeline.Online.Classes.FailedElasticDB.CalculateHash(filesToCheck[i].fileDestination, filesToCheck[i].fileHash);
                                    errors[i] = (DalvoniaErrorCodes)Convert.ToInt32(xmlResult.GetElementsByTagName("File")[i].InnerText.Trim());
                                    // Any of the six quota or size codes sets the batch-level
                                    // quota flag. errorCodeValue keeps the last such code seen,
                                    // and result2[i] stays null for that file.
                                    switch (errors[i])
                                    {
                                        case DalvoniaErrorCodes.QuotaExceeded:
                                        case DalvoniaErrorCodes.PackageSizeExeeded:
                                        case DalvoniaErrorCodes.VersionSizeExceeded:
                                        case DalvoniaErrorCodes.FileExceedQuota:
                                        case DalvoniaErrorCodes.FileExceedPackageSize:
                                        case DalvoniaErrorCodes.FileExceedVersionSize:
                                            isQuotaExeeded = true;
                                            errorCodeValue = errors[i];
                                            break;
                                        default:
                                            // Every non-quota code, success or not, gets its
                                            // source path in result2. Listeners must read
                                            // errors[i] to know what happened to that file.
                                            result2[i] = filesToCheck[i].fileSource;
                                            errors[i] = (DalvoniaErrorCodes)Convert.ToInt32(xmlResult.GetElementsByTagName("File")[i].InnerText.Trim());
                                            break;
                                    }
                                    // This second switch adds data beyond the error code itself.
                                    // PartiallyUploadedFile takes the server ID attribute into
                                    // cmdArgument, presumably for resuming, and ElasticSearchError
                                    // records the file in FailedElasticDB.
                                    switch (errors[i])
                                    {
                                        case DalvoniaErrorCodes.PartiallyUploadedFile:
                                            if (xmlResult.GetElementsByTagName("File")[i].Attributes["ID"] != null)
                                            {
                                                cmdArgument[i] = xmlResult.GetElementsByTagName("File")[i].Attributes["ID"].Value.Trim();
                                            }
                                            else
                                            {
                                                cmdArgument[i] = null;
                                            }
                                            break;
                                        case DalvoniaErrorCodes.ElasticSearchError:
                                            _logger.LogToFile("*DeduplicationCheck* Adding file to failed elastic: " + filesToCheck[i].fileDestination);
                                            Timeline.Online.Classes.FailedElasticDB.Instance().AddItem(hash);
                                            break;
                                    }
                                    // A file that succeeds is taken out of FailedElasticDB, so an
                                    // earlier ElasticSearchError for it no longer counts.
                                    if((int)errors[i] == (int)DalvoniaErrorCodes.SuccessOperation)
                                    {
                                        Timeline.Online.Classes.FailedElasticDB.Instance().TryRemoveItem(hash);
                                    }
                                }
                                
                                // Example: codes 0, QuotaExceeded, and PartiallyUploadedFile with
                                // ID="abc" give result2 = [src0, null, src2] and cmdArgument =
                                // [null, null, "abc"]. The per-file results are delivered first,
                                // and then QuotaExceeded is raised below as a batch error.
                                FilesDeDuplicationCheckInner(result2, errors, cmdArgument);
                                if (isQuotaExeeded)
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck isQuotaExeeded TRUE", LogActionStatus.Update, LogActionType.UploadFailed);
                                    ErrorOccurredInner(errorCodeValue, errorCodeValue.ToString());
                                    return;
                                }
                                break;
                            case DalvoniaErrorCodes.UserIpBlocked:
                                _logger.LogToFile("     XspManager DeDuplicationCheck BlockedIpAddress (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.UserIpBlocked, errorMessage);
                                break;
                            case DalvoniaErrorCodes.IOError:
                                _logger.LogToFile("     XspManager DeDuplicationCheck IO Error (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.IOError, errorMessage);
                                break;
                            // The server rejected the clock. Its TimeDifference header is used to
                            // correct the local timestamp, and the check is re-sent. Without that
                            // header the failure is reported as AuthenticationFailed.
                            case DalvoniaErrorCodes.InvalidTimeStamp:
                                _logger.LogToFile("     XspManager DeDuplicationCheck InvalidTimeStamp (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed);
                                if (headers["TimeDifference"] != null)
                                {
                                    timeDifference = headers["TimeDifference"].ToString();
                                    _logger.LogToFile("     XspManager DeDuplicationCheck InvalidTimeStamp (Server Side) TimeDifference: " + timeDifference, LogActionStatus.Update, LogActionType.UploadFailed);

                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck timeDifference Value from Server", LogActionStatus.Update, LogActionType.UploadFailed);
                                    ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationFailed, "Missing timeDifference Value from Server");
                                    return;
                                }
                                FixTimeStamp(timeDifference, _TempFolder);
                                // The retry resets tries to 0, so retries spent on
                                // missing-errorCode replies do not carry over. The nested call
                                // runs while this response is still open.
                                DeDuplicationCheck(userName, password, serverName, machineName, GUID, filesToCheck, 0);
                                break;
                            case DalvoniaErrorCodes.Settings:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Settings Error (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.Settings, errorMessage);
                                break;
                            case DalvoniaErrorCodes.AuthenticationFailed:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Authentication Error (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationFailed, errorMessage);
                                break;
                            case DalvoniaErrorCodes.InvalidPassword:
                                _logger.LogToFile("     XspManager DeDuplicationCheck InvalidPassword Error (Server Side)", LogActionStatus.Update, LogActionType.Uploading); 
                                ErrorOccurredInner(DalvoniaErrorCodes.InvalidPassword, errorMessage);
                                return;
                            case DalvoniaErrorCodes.InternalError:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Internal Exception (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.InternalError, errorMessage);
                                break;
                            case DalvoniaErrorCodes.ArchiveMachine:
                                _logger.LogToFile("     XspManager DeDuplicationCheck ArchiveMachine (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.ArchiveMachine, errorMessage);
                                break;                        
                            case DalvoniaErrorCodes.UserSuspended:
                                _logger.LogToFile("     XspManager DeDuplicationCheck MachineSuspended (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.UserSuspended, errorMessage);
                                break;
                            // Both codes are reported to listeners as DeletedMachine.
                            case DalvoniaErrorCodes.MachineMarkedForDelete:
                            case DalvoniaErrorCodes.DeletedMachine:
                                _logger.LogToFile("     XspManager DeDuplicationCheck DeletedMachine (Server Side)", LogActionStatus.Update, LogActionType.UploadFailed); 
                                ErrorOccurredInner(DalvoniaErrorCodes.DeletedMachine, errorMessage);
                                break;
                            case DalvoniaErrorCodes.UserDeleted:
                                _logger.LogToFile("     XspManager DeDuplicationCheck UserDeleted (Server Side)", LogActionStatus.Update, LogActionType.Uploading); 
                                ErrorOccurredInner(DalvoniaErrorCodes.UserDeleted, errorMessage);
                                break;
                            case DalvoniaErrorCodes.UnconfirmedUser:
                                _logger.LogToFile("     XspManager DeDuplicationCheck UnconfirmedUser (Server Side)", LogActionStatus.Update, LogActionType.Uploading); 
                                ErrorOccurredInner(DalvoniaErrorCodes.UnconfirmedUser, errorMessage);
                                break;
                            // Codes not listed here are passed through to listeners unchanged,
                            // together with the server message.
                            default:
                                _logger.LogToFile("     XspManager DeDuplicationCheck default (Server Side) : " + errorCode.ToString(), LogActionStatus.Update, LogActionType.UploadFailed);
                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                break;
                        }
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager DeDuplicationCheck Web Exception", LogActionStatus.Inform, LogActionType.Dal);
                        // With _maxNumberToTry = 3 and a first call at tries 0, the calls at 0, 1,
                        // 2 and 3 each wait 5 seconds and retry. The call at tries 4 reports
                        // DeDupCheckFailed, so at most five requests are sent.
                        if (tries <= _maxNumberToTry)
                        {
                            _logger.LogToFile("     XspManager DeDuplicationCheck WebException Number of Tries: " + tries.ToString(), LogActionStatus.Update, LogActionType.Full);
                            // The calling thread is blocked for the 5-second pause and for the
                            // whole nested call.
                            Thread.Sleep(5000);
                            DeDuplicationCheck(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                        }
                        else
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.DeDupCheckFailed, errorMessage);
                        }
                    }
                    httpResp.Close();
                }
            }
            catch (WebException wex)
            {
                _logger.LogToFile("     XspManager DeDuplicationCheck WebException " + wex.Message, LogActionStatus.Update, LogActionType.UploadFailed);
                ErrorOccurredInner(DalvoniaErrorCodes.DeDupCheckFailed, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager DeDuplicationCheck " + ex.Message, LogActionStatus.Update, LogActionType.UploadFailed);
                ErrorOccurredInner(DalvoniaErrorCodes.InternalError, string.Empty);
            } 
        }
    }
}
