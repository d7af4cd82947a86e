/*
 * Sends remove and rename requests for batches of files to a server over HTTP and passes the
 * server's answer to the handler's callbacks. Each method turns the given paths into Windows form
 * with LinuxToWindows, and into mapped-drive form when the settings report system backup. It packs
 * the paths into a small XML document and POSTs it with account, timestamp and machine headers.
 * The reply's errorCode header picks the outcome: success goes to RemoveMultiFilesCompleteInner or
 * RenameMultiFilesCompleteInner, and other codes and caught exceptions go to ErrorOccurredInner.
 * Both methods retry by calling themselves, either after FixTimeStamp on an InvalidTimeStamp
 * answer or, within _maxNumberToTry, five seconds after certain WebExceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.InvisibleConfig;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Sends one Remove request naming every entry of fileName and reports the outcome only
        /// through callbacks, never through a return value or an escaping exception, because the
        /// outer catches end with catch (Exception). tries counts WebException retries and should
        /// be 0 on a first call.
        /// </summary>
        public void RemoveFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Remove", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Exception);
            _logger.LogToFile("     XspManager Remove URI: " + serverName, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
            try
            {
                // The same timestamp goes into the timeStamp header and into SH1 for the Password
                // header, so both must come from this single call; every retry below rebuilds the
                // request and fetches a new one.
                string sTimeStamp = GetTimeStamp();
                string timeDifference = string.Empty;

                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format Start ", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                XmlDocument m_requestDoc = new XmlDocument();
                XmlNode xmlFiles = m_requestDoc.CreateElement("Files");
                m_requestDoc.AppendChild(xmlFiles);
                // One File element per fileName entry, in array order; an empty array still sends
                // a bare Files root. With two paths the body is a Files element holding two File
                // elements, each holding its converted path as text.
                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode xmlFile = m_requestDoc.CreateElement("File");
                    string windowsPath = LinuxToWindows(fileName[i]);
                    // UNCToMappedDrive runs after LinuxToWindows, so it always receives the
                    // Windows-style path, and only when system backup is on.
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                        windowsPath = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(windowsPath);
                    xmlFile.InnerText = windowsPath;
                    xmlFiles.AppendChild(xmlFile);
                }
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format End ", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                // serverName is the full request URI; a non-HTTP scheme makes this cast throw, and
                // an invalid URI makes Create throw, both ending in the generic catch as
                // ResultProblem.
                var oHTTPReq = (HttpWebRequest)WebRequest.Create(serverName);
                oHTTPReq.Accept = "*/*";
                oHTTPReq.Timeout = this.GetRequestTimeout(0);
                oHTTPReq.Headers.Add("GUID", GUID);
                oHTTPReq.Headers.Add("timeStamp", sTimeStamp);
                oHTTPReq.Headers.Add("Action", "Remove");
                oHTTPReq.Headers.Add("Email", userName);
                oHTTPReq.Headers.Add("Password", SH1(userName, password, sTimeStamp, false));
                // IsDeploy is "True" when the settings report deployment or when userName and
                // password compare equal; the non-short-circuit | evaluates both sides.
                bool deploy = userName.CompareTo(password) == 0;
                oHTTPReq.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() | deploy) == true ? "True" : "False");
                // machineName goes through sEncodeBase64 before being placed in a header, while
                // MachineGUID repeats the value already sent as GUID.
                oHTTPReq.Headers.Add("machineName", sEncodeBase64(machineName));
                oHTTPReq.Headers.Add("MachineGUID", GUID);
                oHTTPReq.Headers.Add("CheckDeletedStatus", "True");
                oHTTPReq.Headers.Add("CheckUnConfirmed", "True");
                // ContentLength must be the UTF-8 byte count, not the string length: a path
                // containing "é" adds one character but two bytes. All request properties are set
                // before GetRequestStream, since HttpWebRequest rejects changes once the body
                // stream is open.
                byte[] b5 = Encoding.UTF8.GetBytes(m_requestDoc.OuterXml.ToString());
                oHTTPReq.Method = "POST";
                oHTTPReq.ContentLength = b5.Length;
                oHTTPReq.ContentType = "text/xml";
                oHTTPReq.UserAgent = _userAgent;
                oHTTPReq.Headers.Add("Accept-Language", "en-us");
                Stream requestStream = oHTTPReq.GetRequestStream();
                requestStream.Write(b5, 0, b5.Length);
                _logger.LogToFile("     XspManager Remove Start waitting Response", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                // GetResponse throws WebException for failed connections, timeouts and HTTP error
                // statuses; those skip the header dispatch below and land in the outer
                // WebException catch.
                using (var oHTTPResp = oHTTPReq.GetResponse())
                {
                    _logger.LogToFile("     XspManager Remove End waitting Response", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                    WebHeaderCollection headers = oHTTPResp.Headers;
                    LogHeaders(headers);
                    // A reply without an errorCode header counts as ResultProblem. A non-numeric
                    // value makes Convert.ToInt32 throw FormatException outside the inner try,
                    // which the outer catch (Exception) also turns into ResultProblem.
                    var sErrorCode = headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)LanreNor.DalvoniaErrorCodes.ResultProblem;
                    // A missing errorMessage header becomes an empty string, so the callbacks
                    // never receive null from here.
                    var sErrorMessage = headers["errorMessage"] ?? "";
                    var sErrorCode2 = sErrorCode.ToString();
                    var bytes = new byte[Convert.ToInt32(headers["Content-Length"])];

                    using (var oResponseStream = oHTTPResp.GetResponseStream())
                    {
                        if (oResponseStream != null)
                            using (var readStream = new StreamReader(oResponseStream, Encoding.UTF8))
                            {
                                var aXmlResponse = readStream.ReadToEnd();
                                try
                                {
                                    //for "Disable-Online-Backup" requirement
                                    if (headers["MachineStatus"] != null)
                                    {
                                        // Any MachineStatus header, whatever its value, triggers
                                        // MachineStatusInfoInner with a newly constructed
                                        // MachineStatusInfo; this runs before the errorCode
                                        // switch, whichever code follows.
                                        this.MachineStatusInfoInner(new OnlineHandlerBase.MachineStatusInfo());
                                    }
                                    _logger.LogToFile("     XspManager Remove ErrorCode: " + sErrorCode2, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                                    // The integer is cast to the enum, so codes that no case names
                                    // still reach default and are passed through unchanged to
                                    // ErrorOccurredInner.
                                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2))
                                    {
                                        case LanreNor.DalvoniaErrorCodes.ActionSucceeded:
                                            // Success hands the caller's original fileName array
                                            // to RemoveMultiFilesCompleteInner, not the converted
                                            // Windows paths that were sent.
                                            RemoveMultiFilesCompleteInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2), sErrorMessage, fileName);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.IOError:
                                            _logger.LogToFile("     XspManager Remove IO Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IOError, sErrorMessage);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.InvalidTimeStamp:
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"].ToString(), JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            // The server's TimeDifference is given to FixTimeStamp
                                            // together with _TempFolder; when the header is
                                            // absent, FixTimeStamp receives the empty string set
                                            // above.
                                            if (headers["TimeDifference"] != null) timeDifference = headers["TimeDifference"].ToString();
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // The request is rebuilt from scratch, so GetTimeStamp
                                            // runs again after FixTimeStamp. tries is reset to 0,
                                            // so this retry does not use up the WebException retry
                                            // budget.
                                            RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, 0);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.SettingsError:
                                            _logger.LogToFile("     XspManager Remove Settings Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.SettingsError, sErrorMessage);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Remove Authentication Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
                                            break;
                                        //this is fired when there is error in server (500) & (503)
                                        case LanreNor.DalvoniaErrorCodes.ResultProblem:
                                            _logger.LogToFile("     XspManager Remove Internal Exception (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.ResultProblem, sErrorMessage);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Remove (Server Side) : " + sErrorCode2, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2), sErrorMessage);
                                            break;
                                    }
                                }
                                catch (WebException ine)
                                {
                                    _logger.LogToFile("     XspManager Remove Web Exception", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                                    // This catch covers only the dispatch above, so it handles
                                    // WebExceptions raised while the reply is being handled, and
                                    // it resends the whole request. If _maxNumberToTry were 3,
                                    // calls made with tries 0 to 3 would retry and the call with
                                    // tries 4 would report UnknownErrorFromTriton, for five
                                    // attempts in all.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Remove WebException Number of Tries: " + tries.ToString(), ine);
                                        // Thread.Sleep blocks the calling thread for 5000 ms, and
                                        // the retry runs on the same thread and stack, so each
                                        // retry adds a level of recursion.
                                        Thread.Sleep(5000);
                                        this.RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                    }
                                    else
                                    {
                                        // Once retries are used up, the server's errorMessage from
                                        // this reply, possibly empty, goes out with
                                        // UnknownErrorFromTriton.
                                        this.ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnknownErrorFromTriton, sErrorMessage);
                                    }
                                }
                            }
                        oResponseStream.Close();
                    }
                    oHTTPResp.Close();
                }
            }
            catch (IOException e)
            {
                // IOException from writing the request body or reading the reply is reported as
                // IOError with the exception's message.
                _logger.LogToFile("     XspManager Remove: " + e.Message, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IOError, e.Message);
            }
            catch (WebException e)
            {
                // In RemoveFiles a WebException from sending or awaiting the request is reported
                // at once as UnknownErrorFromTriton; unlike the dispatch catch above, this one
                // makes no retry.
                _logger.LogToFile("     XspManager Remove Web Exception", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                _logger.LogException("     XspManager Remove WebException ", e);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnknownErrorFromTriton, e.Message);
            }
            catch (Exception e)
            {
                // Every other failure, such as a malformed errorCode header or a bad serverName,
                // is reported as ResultProblem with the exception's message.
                _logger.LogToFile("     XspManager Remove: " + e.Message, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.ResultProblem, e.Message);
            }
        }

        /// <summary>
        /// Sends one Rename request for every Paths entry, where each key is the current path and
        /// its value the new one. Like RemoveFiles it reports only through callbacks, and tries
        /// should be 0 on a first call.
        /// </summary>
        public void RenameFiles(string userName, string password, string serverName, string machineName, string GUID, Dictionary<string, string> Paths, int tries)
        {
            _logger.LogToFile("     XspManager Rename", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Exception);
            _logger.LogToFile("     XspManager Rename URI: " + serverName, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
            try
            {
                // files is sized from Paths.Count and filled in the dictionary's enumeration
                // order, the same order as the File elements, so tempIndex ends exactly at the
                // array length.
                string[] files = new string[Paths.Count];
                int tempIndex = 0;
                string sTimeStamp = GetTimeStamp();
                string timeDifference = string.Empty;

                _logger.LogToFile("     XspManager Rename Convert Pahts from Linux to Windows Format Start ", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                XmlDocument m_requestDoc = new XmlDocument();
                XmlNode xmlFiles = m_requestDoc.CreateElement("Files");
                m_requestDoc.AppendChild(xmlFiles);
                foreach (var sPath in Paths)
                {
                    XmlNode xmlFile = m_requestDoc.CreateElement("File");

                    // Each File element carries its paths as Path and NewPath attributes rather
                    // than as text. Both go through the same LinuxToWindows and mapped-drive
                    // conversion, so old and new paths reach the server in the same form.
                    XmlAttribute xmlPath = m_requestDoc.CreateAttribute("Path");
                    string windowsPath = LinuxToWindows(sPath.Key);
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                        windowsPath = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(windowsPath);
                    xmlPath.Value = windowsPath;
                    xmlFile.Attributes.Append(xmlPath);

                    XmlAttribute xmlNewPath = m_requestDoc.CreateAttribute("NewPath");
                    windowsPath = LinuxToWindows(sPath.Value);
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                        windowsPath = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(windowsPath);
                    xmlNewPath.Value = windowsPath;
                    xmlFile.Attributes.Append(xmlNewPath);

                    xmlFiles.AppendChild(xmlFile);

                    // The original key is stored, not the converted path, and this array is what
                    // the success callback receives.
                    files[tempIndex] = sPath.Key;
                    tempIndex++;
                }
                _logger.LogToFile("     XspManager Rename Convert Paths from Linux to Windows Format End ", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                var oHTTPReq = (HttpWebRequest)WebRequest.Create(serverName);
                oHTTPReq.Accept = "*/*";
                oHTTPReq.Timeout = this.GetRequestTimeout(0);
                // Rename sends a BuildNumber header and no GUID header; the machine is identified
                // by MachineGUID.
                oHTTPReq.Headers.Add("BuildNumber", _BuildNumber.ToString());
                oHTTPReq.Headers.Add("timeStamp", sTimeStamp);
                oHTTPReq.Headers.Add("Email", userName);
                oHTTPReq.Headers.Add("Password", SH1(userName, password, sTimeStamp, false));
                bool deploy = userName.CompareTo(password) == 0;
                oHTTPReq.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() | deploy) == true ? "True" : "False");
                oHTTPReq.Headers.Add("machineName", sEncodeBase64(machineName));
                oHTTPReq.Headers.Add("MachineGUID", GUID);
                oHTTPReq.Headers.Add("CheckDeletedStatus", "True");
                oHTTPReq.Headers.Add("CheckUnConfirmed", "True");
                oHTTPReq.Headers.Add("Action", "Rename");
                // As in RemoveFiles, ContentLength is the UTF-8 byte count of the XML and is set
                // before GetRequestStream opens the body.
                byte[] data = Encoding.UTF8.GetBytes(m_requestDoc.OuterXml.ToString());
                oHTTPReq.Method = "POST";
                oHTTPReq.ContentLength = data.Length;
                oHTTPReq.ContentType = "text/xml";
                oHTTPReq.UserAgent = _userAgent;
                oHTTPReq.Headers.Add("Accept-Language", "en-us");
                Stream requestStream = oHTTPReq.GetRequestStream();
                requestStream.Write(data, 0, data.Length);

                _logger.LogToFile("     XspManager Rename Start waitting Response", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                using (var oHTTPResp = (HttpWebResponse)oHTTPReq.GetResponse())
                {
                    _logger.LogToFile("     XspManager Rename End waitting Response", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                    WebHeaderCollection headers = oHTTPResp.Headers;
                    LogHeaders(headers);
                    // Same rule as in RemoveFiles: a missing errorCode header means ResultProblem,
                    // and a non-numeric one throws into the generic catch.
                    var sErrorCode = headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)LanreNor.DalvoniaErrorCodes.ResultProblem;
                    var sErrorMessage = headers["errorMessage"] ?? "";
                    var sErrorCode2 = sErrorCode.ToString();
                    var bytes = new byte[Convert.ToInt32(headers["Content-Length"])];

                    using (var oResponseStream = oHTTPResp.GetResponseStream())
                    {
                        if (oResponseStream != null)
                        {
                            using (var readStream = new StreamReader(oResponseStream, Encoding.UTF8))
                            {
                                var aXmlResponse = readStream.ReadToEnd();
                                try
                                {
                                    //for "Disable-Online-Backup" requirement
                                    if (headers["MachineStatus"] != null)
                                    {
                                        this.MachineStatusInfoInner(new OnlineHandlerBase.MachineStatusInfo());
                                    }
                                    _logger.LogToFile("     XspManager Rename ErrorCode: " + sErrorCode2, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Information);
                                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2))
                                    {
                                        case LanreNor.DalvoniaErrorCodes.ActionSucceeded:
                                            // The callback gets the unconverted keys in the same
                                            // order as the File elements that were sent.
                                            RenameMultiFilesCompleteInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2), sErrorMessage, files);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.IOError:
                                            _logger.LogToFile("     XspManager Rename IO Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IOError, sErrorMessage);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.InvalidTimeStamp:
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"].ToString(), JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            if (headers["TimeDifference"] != null) timeDifference = headers["TimeDifference"].ToString();
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // FixTimeStamp runs first so that the rebuilt request
                                            // takes a fresh timestamp; the same Paths dictionary
                                            // is resent and tries restarts at 0.
                                            RenameFiles(userName, password, serverName, machineName, GUID, Paths, 0);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.SettingsError:
                                            _logger.LogToFile("     XspManager Rename Settings Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.SettingsError, sErrorMessage);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Rename Authentication Error (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
                                            break;
                                        //this is fired when there is error in server (500) & (503)
                                        case LanreNor.DalvoniaErrorCodes.ResultProblem:
                                            _logger.LogToFile("     XspManager Rename Internal Exception (Server Side)", JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.ResultProblem, sErrorMessage);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Rename (Server Side) : " + sErrorCode2, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                                            ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode2), sErrorMessage);
                                            break;

                                    }
                                }
                                catch (WebException ine)
                                {
                                    _logger.LogToFile("     XspManager Rename Web Exception", JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                                    // The same retry rule as in RemoveFiles applies to
                                    // WebExceptions raised while the reply is being dispatched: a
                                    // 5000 ms pause, then a full resend with tries + 1.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), ine);
                                        Thread.Sleep(5000);
                                        this.RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                    }
                                    else
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnknownErrorFromTriton, sErrorMessage);
                                }
                            }
                            oResponseStream.Close();
                        }
                    }
                    oHTTPResp.Close();
                }
            }
            catch (IOException e)
            {
                _logger.LogToFile("     XspManager Rename: " + e.Message, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IOError, e.Message);
            }
            catch (WebException e)
            {
                // Unlike RemoveFiles, a WebException from sending or awaiting the request is also
                // retried here, after the same pause and under the same tries limit. Only when
                // tries exceeds _maxNumberToTry is UnknownErrorFromTriton reported, with the
                // exception's message.
                _logger.LogToFile("     XspManager Rename Web Exception: " + e.Status, JalteTra.LogActionStatus.Completed, JalteTra.LogActionType.Information);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), e);
                    Thread.Sleep(5000);
                    this.RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                }
                else
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnknownErrorFromTriton, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogToFile("     XspManager Rename: " + e.Message, JalteTra.LogActionStatus.Started, JalteTra.LogActionType.Exception);
                // Every other failure, such as a bad serverName or a malformed errorCode header,
                // is reported as ResultProblem with the exception's message.
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.ResultProblem, e.Message);
            }
        }

    }
}
