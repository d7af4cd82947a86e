/*
 * Checks a batch of new folders with a server and fetches a user's file list from it, reporting
 * every outcome through callbacks (NewFoldersCheckInner, ListFilesCompleteInner,
 * MachineStatusInfoInner, ErrorOccurredInner) rather than through return values or thrown
 * exceptions. newfolder builds an XML body, sends it as an HTTP POST with a hashed password and a
 * timestamp in headers, and branches on the errorCode response header. GetUserListOfFiles hands
 * the same credentials to a GetListFiles helper and reads a positional result array. Both obtain a
 * timestamp from GetTimeStamp and pass it into SH1 with the password. When the server answers
 * INVALIDTIMESTAMP, both call FixTimeStamp with the server's time difference and _TempFolder, then
 * call themselves again. Abort only sets the shared _abortSignal and _bPause fields.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Xml.Serialization;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using LanreNor;
using Dalvonia;
using JalteTra;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        #region Methods
        //This method has two tries in the case where the call failed because the
        //server clock is out of synch with the machine clock
        public void newfolder(String userName, String password, String serverName, String machineName, String GUID, OnlineHandlerBase.GSFile[] filesToCheck, int tries)
        {
            // Nothing is returned to the caller. A NOERR answer delivers one code per folder to
            // NewFoldersCheckInner. Server-side codes go to ErrorOccurredInner. A missing
            // errorCode header triggers a delayed retry, and INVALIDTIMESTAMP corrects the clock
            // offset and starts over with tries reset to 0.
            _logger.LogToFile("     XspManager newfolder", LogActionStatus.srtIN, LogActionType.sltError);

            _logger.LogToFile("     XspManager newfolder URI: " + serverName, LogActionStatus.srtOPengineEvent,
                              LogActionType.sltMethod);

            try
            {
                // The same timestamp string is hashed into the Password header at 45 and sent as
                // the TimeStamp header at 52, so both must come from this single call.
                string TimeStamp = GetTimeStamp();
                string sTimeDifference = string.Empty;

                _logger.LogToFile("     XspManager newfolder ManualSerialization START", LogActionStatus.srtOPengineEvent, LogActionType.sltMethod);
                String XmlString = string.Empty;
                // The body is the XML declaration followed by whatever ManualSerializationFolders
                // returns for filesToCheck. It is encoded as UTF-8 at 56, matching both the
                // declaration and the content type set at 60.
                XmlString = "<?xml version='1.0' encoding='utf-8'?>";
                XmlString += ManualSerializationFolders(filesToCheck);

                _logger.LogToFile("     XspManager newfolder ManualSerialization END", LogActionStatus.srtOPengineEvent, LogActionType.sltMethod);

                HttpWebRequest Request1 = (HttpWebRequest)WebRequest.Create(serverName);
                Request1.Accept = "*/*";
                Request1.Timeout = GetRequestTimeout(0);
                Request1.Headers.Add("Email", userName);
                // The Password header carries the SH1 result over user name, password and
                // timestamp, not the plain password.
                Request1.Headers.Add("Password", SH1(userName, password, TimeStamp, false));
                // String.CompareTo returns 0 when the two strings compare equal. When user name
                // and password are equal, IsDeploy is sent as "True" even if the settings
                // deployment flag is off.
                bool isDeployAccount = userName.CompareTo(password) == 0;
                Request1.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() || isDeployAccount ? "True" : "False");
                Request1.Headers.Add("machineName", sEncodeBase64(machineName));
                Request1.Headers.Add("MachineGUID", GUID);
                Request1.Headers.Add("CheckDeletedStatus", "True");
                Request1.Headers.Add("CheckUnConfirmed", "True");
                Request1.Headers.Add("TimeStamp", TimeStamp);

                Request1.Headers.Add("Action", "NewFolder");

                byte[] bytesToSend = System.Text.Encoding.UTF8.GetBytes(XmlString.ToString());

                Request1.Method = "POST";
                // HttpWebRequest requires ContentLength to match the number of bytes written at
                // 65, and it must be set before GetRequestStream is called.
                Request1.ContentLength = bytesToSend.Length;
                Request1.ContentType = "text/xml; charset=utf-8";
                Request1.UserAgent = _userAgent;
                Request1.Headers.Add("Accept-Language", "en-us");

                // The whole body is written before GetResponse, which sends the request and blocks
                // until the response arrives or the timeout from GetRequestTimeout(0) expires.
                Stream oRequestStream = Request1.GetRequestStream();
                oRequestStream.Write(bytesToSend, 0, bytesToSend.Length);

                _logger.LogToFile("     XspManager newfolder Start waitting Response", LogActionStatus.srtIN, LogActionType.sltMethod);
                String returnedXml;
                int errorCode = 0;
                // GetResponse throws a WebException on timeouts, connection failures and HTTP
                // error statuses. That lands in the catch at 280, which reports LOSTCONNECTION
                // without using the retry path below.
                using (HttpWebResponse Response1 = (HttpWebResponse)Request1.GetResponse())
                {
                    _logger.LogToFile("     XspManager newfolder End waitting Response", LogActionStatus.srtIN, LogActionType.sltMethod);
                    WebHeaderCollection whc = Response1.Headers;
                    LogHeaders(whc);

                    // A missing errorCode header becomes 2017, and 111 treats 2017 as the case
                    // that selects the retry branch. A non-numeric header value makes
                    // Convert.ToInt32 throw, which ends in the INTERR handler at 285.
                    errorCode = whc["errorCode"] != null ? Convert.ToInt32(whc["errorCode"]) : 2017;
                    string errorMessages = whc["errorMessage"] ?? "";
                    string oErrorCode;

                    oErrorCode = errorCode.ToString();
                    _logger.LogToFile("     XspManager newfolder Returned Error Code:    " + oErrorCode, LogActionStatus.srtIN, LogActionType.sltMethod);
                    _logger.LogToFile("     XspManager newfolder Returned Error Message: " + errorMessages, LogActionStatus.srtIN, LogActionType.sltMethod);

                    using (Stream responseStream = Response1.GetResponseStream())
                    {
                        // returnedXml stays null only if GetResponseStream gives no stream; an
                        // empty body reads as an empty string, not null.
                        returnedXml = null;
                        if (responseStream != null)
                        {
                            using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                returnedXml = streamReader.ReadToEnd();
                                streamReader.Close();

                            }
                            responseStream.Close();
                        }

                    }

                    
                    string resultCodes = returnedXml;
                    string[] stringSeparators = new string[] { "\r\n\r\n" };

                    // This check runs before the error code is examined, so a null body ends in
                    // the general catch as INTERR even when the code would have led to a retry.
                    if (resultCodes == null)
                    {
                        throw new Exception("newfolder returned XML is empty");
                    }

                    // Only the text before the first blank line (CRLF CRLF) is kept. For
                    // "<r>..</r>\r\n\r\nextra" the result is "<r>..</r>". If there is no
                    // separator, Split returns the whole string as element 0.
                    resultCodes = resultCodes.Split(stringSeparators, StringSplitOptions.None)[0];
                    
                    // Any code other than 2017 means the server answered with a usable code. 2017,
                    // whether sent by the server or substituted for a missing header, goes to the
                    // retry branch at 263.
                    if (errorCode != 2017)
                    {
                        try
                        {
                            // UserFlags is parsed as an int and raised asynchronously through
                            // BeginInvoke. A parse failure, or a null delegate, is swallowed by
                            // the empty catch, so flag handling never stops the folder result from
                            // being processed.
                            if (whc["UserFlags"] != null)
                            {
                                UserFlagsEventInner.BeginInvoke(int.Parse(whc["UserFlags"].ToString()), null, null);
                                _logger.LogToFile("     XspManager newfolder ErrorCode Flags from server: " + whc["UserFlags"].ToString(), LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                            }
                            else
                            {
                                _logger.LogToFile("     XspManager newfolder ErrorCode Flags is null from server", LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                            }
                        }
                        catch
                        {

                        }

                        try
                        {
                            // Whatever ParseMachineInfo reads from the headers, a failure there is
                            // only logged and processing continues.
                            ParseMachineInfo(whc);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogToFile("     XspManager newfolder failed to read used space from headers: " + ex.Message, LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                        }

                        // oErrorCode is errorCode.ToString(), so this round trip yields the same
                        // integer. Values that no case names fall through to default at 255.
                        DalvoniaErrorCodes eError = (DalvoniaErrorCodes)(Convert.ToInt32(oErrorCode));
                        switch (eError)
                        {
                            case LanreNor.DalvoniaErrorCodes.NOERR:
                                XmlDocument XmlResults = new XmlDocument();

                                if (resultCodes != null)
                                {
                                    _logger.LogToFile("     XspManager newfolder returned XML: " + resultCodes, LogActionStatus.srtIN, LogActionType.sltMethod);
                                    // LoadXml throws XmlException on malformed text, which the
                                    // general catch reports as INTERR with an empty message.
                                    XmlResults.LoadXml(resultCodes);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager newfolder Missing XML from Server", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                    ErrorOccurredInner(DalvoniaErrorCodes.INTERR, "Missing XML from Server");
                                    return;
                                }

                                // Folder elements are counted anywhere in the document. The i-th
                                // Folder's trimmed text is a numeric code paired by index with
                                // filesToCheck[i]. If there are more Folder elements than files,
                                // filesToCheck[i] throws and the whole call ends as INTERR.
                                int nRes = XmlResults.GetElementsByTagName("Folder").Count;

                                string[] fileSource = new string[nRes];
                                // No element of fileDestination is set in this method, so every
                                // entry reaches NewFoldersCheckInner as null.
                                string[] fileDestination = new string[nRes];
                                DalvoniaErrorCodes[] codeResult = new DalvoniaErrorCodes[nRes];

                                bool isQuotaExeeded = false;
                                DalvoniaErrorCodes zCode = DalvoniaErrorCodes.NOERR;

                                for (int i = 0; i < nRes; i++)
                                {
                                    codeResult[i] = (DalvoniaErrorCodes)(Convert.ToInt32(XmlResults.GetElementsByTagName("Folder")[i].InnerText.Trim()));
                                    // These six codes mark a blocking condition. For such an entry
                                    // fileSource[i] stays null and zCode keeps the last one seen.
                                    // Example: codes [NOERR, USERQUOTAEXCEEDED, NOERR] give
                                    // fileSource [src0, null, src2] and zCode USERQUOTAEXCEEDED.
                                    // The single | evaluates every comparison but gives the same
                                    // result as ||.
                                    if (codeResult[i] == DalvoniaErrorCodes.USERQUOTAEXCEEDED |
                                        codeResult[i] == DalvoniaErrorCodes.LICENSEEXPIRED |
                                        codeResult[i] == DalvoniaErrorCodes.LICENSEBLOCKED |
                                        codeResult[i] == DalvoniaErrorCodes.LICENSEDELETED |
                                        codeResult[i] == DalvoniaErrorCodes.LICENSENOTACTIVE |
                                        codeResult[i] == DalvoniaErrorCodes.ACCOUNTDELETEDNOTFORREACTIVATION)
                                    {
                                        isQuotaExeeded = true;
                                        zCode = codeResult[i];
                                    }//if
                                    else
                                    {
                                        fileSource[i] = filesToCheck[i].fileSource;
                                        codeResult[i] = (DalvoniaErrorCodes)(Convert.ToInt32(XmlResults.GetElementsByTagName("Folder")[i].InnerText.Trim()));
                                    }//else
                                }//for
                                // Per-folder results are always delivered first, including blocked
                                // entries. Only after that is the blocking code, if any, raised
                                // through ErrorOccurredInner with its enum name as the message.
                                NewFoldersCheckInner(fileSource, codeResult, fileDestination);
                                if (isQuotaExeeded == true)
                                {
                                    _logger.LogToFile("     XspManager newfolder isQuotaExeeded TRUE", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                    ErrorOccurredInner(zCode, zCode.ToString());
                                    return;
                                }
                                break;
                            case LanreNor.DalvoniaErrorCodes.IOERR:
                                _logger.LogToFile("     XspManager newfolder IO Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.IOERR, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.BLOCKEDIP:
                                _logger.LogToFile("     XspManager newfolder BlockedIpAddress (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.BLOCKEDIP, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.INVALIDTIMESTAMP:
                                _logger.LogToFile("     XspManager newfolder InvalidTimeStamp (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                // A correction needs the server's TimeDifference header. Without
                                // it the call is reported as AUTHENTICATIONERR and stops with no
                                // retry.
                                if (whc["TimeDifference"] != null)
                                {
                                    sTimeDifference = whc["TimeDifference"].ToString();
                                    _logger.LogToFile("     XspManager newfolder InvalidTimeStamp (Server Side) TimeDifference: " + sTimeDifference, LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager newfolder timeDifference Value from Server", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                    ErrorOccurredInner(DalvoniaErrorCodes.AUTHENTICATIONERR, "Missing timeDifference Value from Server");
                                    return;
                                }

                                // After FixTimeStamp, the nested call fetches a fresh timestamp at
                                // 31, so the new request is signed with the corrected clock. tries
                                // restarts at 0, so the retry counter used at 265 begins again.
                                FixTimeStamp(sTimeDifference, _TempFolder);
                                newfolder(userName, password, serverName, machineName, GUID, filesToCheck, 0);
                                break;
                            case LanreNor.DalvoniaErrorCodes.SETTINGSERROR:
                                _logger.LogToFile("     XspManager newfolder Settings Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.SETTINGSERROR, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.AUTHENTICATIONERR:
                                _logger.LogToFile("     XspManager newfolder Authentication Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.AUTHENTICATIONERR, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.INVALIDPASSWORD:
                                _logger.LogToFile("     XspManager newfolder InvalidPassword Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                                ErrorOccurredInner(DalvoniaErrorCodes.INVALIDPASSWORD, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.INTERR:
                                _logger.LogToFile("     XspManager newfolder Internal Exception (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.INTERR, errorMessages);
                                break;
                            case LanreNor.DalvoniaErrorCodes.ARCHIVEMACHINE:
                                _logger.LogToFile("     XspManager newfolder ArchiveMachine (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.ARCHIVEMACHINE, errorMessages);
                                break;                            
                            case LanreNor.DalvoniaErrorCodes.SUSPENDEDMACHINE:
                                _logger.LogToFile("     XspManager newfolder MachineSuspended (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.SUSPENDEDMACHINE, errorMessages);
                                break;
                            // Both DELETEDMACHINE and CASSERVEROUTOFSYNCH are reported to
                            // listeners as CASSERVEROUTOFSYNCH.
                            case LanreNor.DalvoniaErrorCodes.DELETEDMACHINE:
                            case LanreNor.DalvoniaErrorCodes.CASSERVEROUTOFSYNCH:
                                _logger.LogToFile("     XspManager newfolder DeletedMachine (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                ErrorOccurredInner(DalvoniaErrorCodes.CASSERVEROUTOFSYNCH, errorMessages);
                                break;
                            case DalvoniaErrorCodes.ACCOUNTDELETED:
                                _logger.LogToFile("     XspManager newfolder UserDeleted (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                                ErrorOccurredInner(DalvoniaErrorCodes.ACCOUNTDELETED, errorMessages);
                                break;
                            case DalvoniaErrorCodes.ACCOUNTNOTCONFIRMED:
                                _logger.LogToFile("     XspManager newfolder UnconfirmedUser (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltNetworking);
                                ErrorOccurredInner(DalvoniaErrorCodes.ACCOUNTNOTCONFIRMED, errorMessages);
                                break;
                            default:
                                _logger.LogToFile("     XspManager newfolder default (Server Side) : " + errorCode, LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                                // Unlisted codes are passed on as the raw number cast to the enum,
                                // together with the server's errorMessage text.
                                ErrorOccurredInner((DalvoniaErrorCodes)(Convert.ToInt32(oErrorCode)), errorMessages);
                                break;
                        }
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager newfolder Web Exception", LogActionStatus.srtIN, LogActionType.sltMethod);

                        // Each pass waits 5 seconds and recurses with tries + 1. Starting from
                        // tries 0 with _maxNumberToTry 2, calls run with tries 0, 1, 2 and 3, so
                        // four requests and three pauses, before the fourth reports
                        // LOSTCONNECTION. Each nested call handles its own exceptions.
                        if (tries <= _maxNumberToTry)
                        {
                            _logger.LogToFile("     XspManager newfolder WebException Number of Tries: " + tries.ToString(), LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                            Thread.Sleep(5000);
                            newfolder(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                        }
                        else
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.LOSTCONNECTION, errorMessages);
                        }//else 
                    }
                }
            }//try
            catch (WebException ex)
            {
                _logger.LogToFile("     XspManager newfolder WebException " + ex.Message, LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                // Transport failures are not retried here. The listener receives LOSTCONNECTION
                // with an empty message, and ex.Message goes only to the log.
                ErrorOccurredInner(DalvoniaErrorCodes.LOSTCONNECTION, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager newfolder " + ex.Message, LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                // Parsing, casting and indexing failures all surface as INTERR with an empty
                // message; the exception text is kept only in the log.
                ErrorOccurredInner(DalvoniaErrorCodes.INTERR, string.Empty);
            }
        }


        //This method activates the flag of cancel
        public void Abort(bool bPause)
        {
            // Only stores the flags. newfolder and GetUserListOfFiles do not read them, so a call
            // already running in this file is not interrupted by Abort.
            _logger.LogToFile("     XspManager Abort START", LogActionStatus.srtIN, LogActionType.sltError);
            _abortSignal = true;
            _bPause = bPause;
            _logger.LogToFile("     XspManager Abort END", LogActionStatus.srtOUT, LogActionType.sltError);
        }//Abort





        //This method gets the list of files from the server for list archived

        public void GetUserListOfFiles(string userName, string password, string serverName, string machineName, string GUID, string directory, bool listSubdirectories)
        {
            // Results come back positionally from the GetListFiles helper. Index 0 holds the error
            // code and 1 a message, 2 the file-list XML, 4 the time difference and 5
            // machine-status XML. Success goes to ListFilesCompleteInner; failures go to
            // ErrorOccurredInner.
            _logger.LogToFile("     XspManager GetUserListOfFiles", LogActionStatus.srtIN, LogActionType.sltMethod);
            _logger.LogToFile("     XspManager GetUserListOfFiles URI: " + serverName, LogActionStatus.srtIN, LogActionType.sltMethod);
            try
            {
                // A new GetListFiles helper is built for each call, bound to the given server URL.
                GetListFiles GetListFilesManager = new GetListFiles(serverName);
                String Timestamp = GetTimeStamp();
                // password is overwritten with its hash on the next line. The plain value is kept
                // so the timestamp retry at 383 can hash it again with a fresh timestamp.
                string plainPassword = password;
                password = SH1(userName, password, Timestamp, false);
                string timeDifference = string.Empty;

                // The directory is converted with LinuxToWindows before sending, and returned file
                // names are converted back with WindowsToLinux at 354. The values 0x7b and the two
                // empty strings are passed as given.
                var resultFromServer = GetListFilesManager.GetUserListFiles(userName, password, machineName, GUID, Timestamp, LinuxToWindows(directory), listSubdirectories, 0x7b, "", "");

                if (resultFromServer != null)
                {
                    // int.Parse throws if element 0 is not numeric, which ends in the catch at
                    // 416. An INTERR code from the helper is reported as LOSTCONNECTION at 403,
                    // not as INTERR.
                    if (int.Parse(resultFromServer[0].ToString()) != (int)DalvoniaErrorCodes.INTERR)
                    {
                        _logger.LogToFile("     XspManager GetUserListOfFiles From Server: " + resultFromServer[0].ToString(), LogActionStatus.srtOK, LogActionType.sltMethod);

                        // The machine-status XML is handled before the error code is checked, so
                        // it is processed for failing codes too.
                        if (resultFromServer[5] != null)
                        {
                            _logger.LogToFile("     XspManager GetUserListOfFiles MachineStatus exists", LogActionStatus.srtOK, LogActionType.sltMethod);
                            XmlDocument XmlDocMachineStatus = new XmlDocument();
                            XmlDocMachineStatus.LoadXml(resultFromServer[5].ToString());
                            _logger.LogToFile("     XspManager GetUserListOfFiles MachineStatus exists AND LOADED", LogActionStatus.srtOK, LogActionType.sltMethod);

                            OnlineHandlerBase.MachineStatusInfo MachineStatusInfoLocal = new OnlineHandlerBase.MachineStatusInfo();
                            // GetElementsByTagName(...)[0] is null when no MachineStatus element
                            // exists, and reading InnerText then throws into the INTERR handler.
                            // MachineStatusInfoInner receives the object freshly constructed at
                            // 333.
                            if (XmlDocMachineStatus.GetElementsByTagName("MachineStatus")[0].InnerText.Trim() != null)
                            {
                                MachineStatusInfoInner(MachineStatusInfoLocal);
                            }//if

                        }
                        if (Convert.ToInt32(resultFromServer[0].ToString()) == (int)DalvoniaErrorCodes.NOERR)
                        {
                            _logger.LogToFile("     XspManager GetUserListOfFiles errorCode: " + ((DalvoniaErrorCodes)(Convert.ToInt32(resultFromServer[0].ToString()))).ToString(), LogActionStatus.srtOK, LogActionType.sltMethod);
                            string resultXmlString = (String)resultFromServer[2];
                            List<OnlineHandlerBase.GSFile> filesInfo = new List<OnlineHandlerBase.GSFile>();


                            // Loading XML
                            XmlDocument XmlFilesList = new XmlDocument();
                            // The file-list XML is only loaded on NOERR; malformed XML throws
                            // XmlException and is reported as INTERR with its message.
                            XmlFilesList.LoadXml(resultXmlString);

                            // Extracting/creating GSFile list
                            foreach (XmlNode nodeFile in XmlFilesList.GetElementsByTagName("File"))
                            {
                                // Each File element needs FileName and FileSize children. A
                                // missing child throws a null reference, and a non-numeric size
                                // makes Convert.ToInt64 throw. Either one aborts the whole list as
                                // INTERR. The first GSFile argument is always null here.
                                OnlineHandlerBase.GSFile thisGSFile = new OnlineHandlerBase.GSFile(null, WindowsToLinux(nodeFile.SelectSingleNode("FileName").InnerText.Trim()),
                                    Convert.ToInt64(nodeFile.SelectSingleNode("FileSize").InnerText.Trim()));
                                filesInfo.Add(thisGSFile);
                            }

                            // Calling ListFilesCompleteInner with the list created as parameter
                            if (ListFilesCompleteInner != null)
                            {
                                _logger.LogToFile("     XspManager GetUserListOfFiles (ListFilesCompleteInner != NULL)", LogActionStatus.srtOPengineEvent, LogActionType.sltMethod);
                                ListFilesCompleteInner(filesInfo);
                            }
                        }
                        else
                        {
                            DalvoniaErrorCodes eError = (DalvoniaErrorCodes)(Convert.ToInt32(resultFromServer[0].ToString()));
                            switch (eError)
                            {
                                case LanreNor.DalvoniaErrorCodes.IOERR:
                                    _logger.LogToFile("     XspManager GetUserListOfFiles IO Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                                    ErrorOccurredInner(DalvoniaErrorCodes.IOERR, resultFromServer[1].ToString());
                                    break;
                                case LanreNor.DalvoniaErrorCodes.INVALIDTIMESTAMP:
                                    _logger.LogToFile("     XspManager GetUserListOfFiles InvalidTimeStamp (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                                    // If element 4 is null, timeDifference stays empty and
                                    // FixTimeStamp is still called with it. Unlike newfolder, no
                                    // error is raised for a missing difference.
                                    if (resultFromServer[4] != null)
                                    {
                                        timeDifference = resultFromServer[4].ToString();
                                    }

                                    FixTimeStamp(timeDifference, _TempFolder);
                                    // The retry passes plainPassword so SH1 is computed again with
                                    // the new timestamp. There is no retry counter on this path.
                                    GetUserListOfFiles(userName, plainPassword, serverName, machineName, GUID, directory, listSubdirectories);
                                    break;
                                case LanreNor.DalvoniaErrorCodes.SETTINGSERROR:
                                    _logger.LogToFile("     XspManager GetUserListOfFiles Settings Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                                    ErrorOccurredInner(DalvoniaErrorCodes.SETTINGSERROR, resultFromServer[1].ToString());
                                    break;
                                case LanreNor.DalvoniaErrorCodes.AUTHENTICATIONERR:
                                    _logger.LogToFile("     XspManager GetUserListOfFiles Authentication Error (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                                    ErrorOccurredInner(DalvoniaErrorCodes.AUTHENTICATIONERR, resultFromServer[1].ToString());
                                    break;
                                // Every other code, including ones newfolder reports by name, is
                                // reported here as INTERR with the server's message from element
                                // 1.
                                default:
                                    _logger.LogToFile("     XspManager GetUserListOfFiles Internal Exception (Server Side)", LogActionStatus.srtOPengineEvent, LogActionType.sltWarning);
                                    ErrorOccurredInner(DalvoniaErrorCodes.INTERR, resultFromServer[1].ToString());
                                    break;
                            }
                        }
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager GetUserListOfFiles Web Exception", LogActionStatus.srtOK, LogActionType.sltMethod);
                        ErrorOccurredInner(DalvoniaErrorCodes.LOSTCONNECTION, resultFromServer[1].ToString());
                    }//else 
                }
                else
                {
                    // A null result is only logged, so the caller receives neither
                    // ListFilesCompleteInner nor ErrorOccurredInner for this call.
                    _logger.LogToFile("     XspManager GetUserListOfFiles Result From Server is NULL", LogActionStatus.srtOK, LogActionType.sltNetworking);
                }

                _logger.LogToFile("     XspManager GetUserListOfFiles", LogActionStatus.srtOUT, LogActionType.sltMethod);

            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager GetUserListOfFiles InternalException", LogActionStatus.srtOPengineEvent, LogActionType.sltError);
                // Unlike newfolder, the exception message is passed to listeners along with
                // INTERR.
                ErrorOccurredInner(DalvoniaErrorCodes.INTERR, ex.Message);
            }
        }
        #endregion Methods
    }//class
}//namespace
