/*
 * Downloads a batch of small files from a remote server in one POST, and asks the server to delete
 * files. Results go out through the manager's callbacks, not through return values.
 * GetSmallFilesThread reads the whole response body into one memory buffer sized by
 * Content-Length. It splits that buffer at the first blank line ("\n\n") into an XML descriptor
 * header and a data area, and copies each file from the data area to disk by its offset. Both
 * methods take a fresh timestamp, send it beside an SH1 value built from the credentials, and
 * branch on the errorCode response header. An invalid-timestamp code makes them call FixTimeStamp
 * and run again with tries reset to 0; the download also retries network and stream failures until
 * tries passes _maxNumberToTry.
 */
using System;
using System.Text;
using System.Web.Services;
using LanreNor;
using System.Xml;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using Xceed.Zip;
using Dalvonia;
using System.Threading;
using System.Web.Services.Protocols;
using Timeline.Online;
using Dalvonia.InvisibleConfig;
using Xceed.Compression;

namespace Timeline.Online
{
    #region XSPManager
    public partial class XSPManager : XspHandler
    {
        #region Private Functions
        /// <summary>
        /// Requests every file in gsFiles in a single POST and writes the ones the server returns
        /// without error to their destinations. tries counts attempts for network and stream
        /// failures. Each retry is a recursive call on the same thread after a five second sleep,
        /// so the stack grows by one frame per retry. Results leave only through
        /// DownloadProgressInner, MultiFilesCompleteInner, ErrorOccurredInner and
        /// DownloadAbortedInner.
        /// </summary>
        private void GetSmallFilesThread(string serverName, string userName, string password, string machineName, string GUID, GSFile[] gsFiles, int tries, string sUserID, string sMachineID)
        {

            _logger.LogToFile("     XspManager Download Full Files", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Normal);
            _logger.LogToFile("     XspManager Download Full Files URI: " + serverName, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
            _logger.LogToFile("     XspManager Download Full Files # of Files: " + gsFiles.Length, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);



            // Declared outside the try so the WebException handler can call Abort on it; it stays
            // null if the failure happens before Create.
            HttpWebRequest httpReq = null;
            try
            {

                // One timestamp per attempt. It is sent in the timeStamp header and also passed to
                // SH1 for the password header, so both must come from this single call.
                string timeStamp = GetTimeStamp();


                // fileNames and fileDestinations keep the request order of gsFiles.
                string[] fileNames = new string[gsFiles.Length];
                string[] fileDestinations = new string[gsFiles.Length];
                // x and y always advance together, so both equal the position of the current file.
                int x = 0;
                int y = 0;
                // Progress and abort events for the whole batch are reported under the first
                // file's destination only.
                string firstFileDestination = null;
                string reqStr = string.Empty;

                foreach (GSFile gsFile1 in gsFiles)
                {
                    if (firstFileDestination == null)
                    {
                        firstFileDestination = gsFile1.fileDestination;
                    }

                    // A file with a nonzero fileSize, a zero fileCompressedSize and bit value 2
                    // set in nFileFlags aborts the whole batch before any request is sent. The
                    // exception lands in the last catch and is reported as ERR_XSM_INTERNAL_ERROR
                    // with this message.
                    if (gsFile1.fileCompressedSize == 0 && gsFile1.fileSize > 0 && ((gsFile1.nFileFlags & 2UL) == 2UL))
                    {
                        throw new Exception("File compressed size is 0 bytes -- INAVLID --");
                    }
                    fileNames[x] = gsFile1.fileSource;
                    fileDestinations[y] = gsFile1.fileDestination;
                    // Paths pass through LinuxToWindows first. Every value then goes through
                    // XmlConvert.EncodeLocalName, which replaces characters not allowed in XML
                    // names with _xHHHH_ escapes. For example, "a b.txt" is sent as
                    // "a_x0020_b.txt", and drive colons and backslashes are escaped the same way.
                    reqStr = reqStr + "<File><Source>" + System.Xml.XmlConvert.EncodeLocalName(LinuxToWindows(gsFile1.fileSource.ToString())) +
                           "</Source><Destination>" + System.Xml.XmlConvert.EncodeLocalName(LinuxToWindows(gsFile1.fileDestination.ToString())) +
                           "</Destination><FileHash>" + System.Xml.XmlConvert.EncodeLocalName(gsFile1.fileHash.ToString()) +
                           "</FileHash><fileCompressedSize>" + System.Xml.XmlConvert.EncodeLocalName(gsFile1.fileCompressedSize.ToString()) +
                           "</fileCompressedSize><fileUnCompressedSize>" + System.Xml.XmlConvert.EncodeLocalName(gsFile1.fileUnCompressedSize.ToString()) +
                           "</fileUnCompressedSize></File>";
                    x++;
                    y++;
                }

                StringBuilder sb = new StringBuilder();
                // The declaration names utf-8, which matches the encoding used for the request
                // bytes below.
                sb.Append("<?xml version='1.0' encoding='utf-8'?>");
                sb.Append("<Files>" + reqStr + "</Files>");


                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                _logger.LogToFile("     XspManager Download Full Files XML Cliend to Server: " + sb.ToString(), JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);

                // The bytes are UTF-8 whatever the variable name says. ContentLength is set from
                // this byte count, so a non-ASCII path character counts as its full UTF-8 length
                // rather than one character.
                byte[] ascii = System.Text.Encoding.UTF8.GetBytes(sb.ToString());

                httpReq = (HttpWebRequest)HttpWebRequest.Create(serverName);


                httpReq.Accept = "*/*";
                httpReq.Timeout = GetRequestTimeout();
                httpReq.Headers.Add("userName", userName);
                // The password header carries the result of SH1 over the user name, the password
                // and the timeStamp sent below; the password argument itself is never sent.
                httpReq.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
                // CompareTo is a culture-sensitive comparison. When the user name and password
                // compare equal, IsDeploy is sent as True even if the settings do not mark a
                // deployment.
                bool isDeploy = userName.CompareTo(password) == 0;
                httpReq.Headers.Add("IsDeploy", Settings.GetInstance().IsDeployment() || isDeploy ? "True" : "False");
                // machineName and sMachineID pass through sEncodeBase64, while GUID and sUserID
                // are sent as given.
                httpReq.Headers.Add("machineName", sEncodeBase64(machineName));
                httpReq.Headers.Add("GUID", GUID);

                httpReq.Headers.Add("BuildNumber", _BuildNumber.ToString());
                httpReq.Headers.Add("timeStamp", timeStamp);
                httpReq.Headers.Add("UserID", sUserID);
                httpReq.Headers.Add("MachineID", sEncodeBase64(sMachineID));


                // The body is a plain Files document, not a SOAP envelope; the Action and
                // SOAPAction headers name the operation.
                httpReq.Headers.Add("Action", "DownloadMultipleFile");
                httpReq.Method = "POST";
                httpReq.ContentLength = ascii.Length;
                httpReq.Headers.Add("SOAPAction", "DorteDor/GetFiles");
                httpReq.ContentType = "text/xml";
                httpReq.UserAgent = _userAgent;
                httpReq.Headers.Add("Accept-Language", "en-us");

                // This inner try catches IOException from writing the request body and from
                // reading the response, and retries. A WebException from GetRequestStream or
                // GetResponse, which HttpWebRequest also raises for HTTP error statuses, passes
                // through to the outer handler, which retries as well.
                try
                {
                    // The whole body must be written before GetResponse is called, and it is
                    // exactly ContentLength bytes long.
                    httpReq.GetRequestStream().Write(ascii, 0, ascii.Length);

                    _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                    using (HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse())
                    {

                        _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                        WebHeaderCollection headers = httpRes.Headers;

                        LogHeaders(headers);

                        // The whole response, header plus file data, is held in one array of
                        // Content-Length bytes. If that header is missing, Convert.ToInt32(null)
                        // yields 0, the buffer is empty and the read loop is skipped; the
                        // errorCode check below still runs.
                        string fileLength = headers["Content-Length"];
                        int totalToRead = Convert.ToInt32(fileLength);
                        int toRead = 0;
                        // alQted is the write offset into buffer and rnd the running total for
                        // progress. Both grow by each read, and prevDownloadedSize stays 0, so
                        // downloadedSize equals rnd.
                        int alQted = 0;
                        int bufferSize = 4096;
                        long downloadedSize = 0;
                        long prevDownloadedSize = 0;

                        //Download file
                        byte[] buffer = new byte[Convert.ToInt32(fileLength)];
                        int rnd = 0;
                        // bufferSize is the most one Read may fill. Capping it at the remaining
                        // byte count keeps Read from writing past the end of buffer.
                        if (Convert.ToInt32(fileLength) < bufferSize)
                            bufferSize = Convert.ToInt32(fileLength);

                        using (Stream responseStream = httpRes.GetResponseStream())
                        {
                            // Example: with Content-Length 10000 and full reads, the reads take
                            // 4096, 4096, then bufferSize shrinks to 1808 for the last one.
                            // totalToRead then reaches 0 and bufferSize becomes 0, which ends the
                            // loop. Shorter reads just take more passes.
                            while (totalToRead != 0)
                            {
                                try
                                {
                                    toRead = responseStream.Read(buffer, alQted, bufferSize);
                                    // A zero-byte read while bytes are still expected means the
                                    // server closed early. It is raised as an IOException so it
                                    // takes the same retry path as a network error.
                                    if (toRead == 0)
                                        throw new IOException("Response stream ended before all content was received.");
                                }
                                catch (IOException ioEx)
                                {
                                    responseStream.Close();

                                    if (httpReq != null)
                                        httpReq.Abort();

                                    _logger.LogException("     XspManager Download Full Files IOException: " + ioEx.Message, ioEx);
                                    // Retries while tries is at most _maxNumberToTry. Starting
                                    // from 0 with a limit of 3, attempts run with tries 0 through
                                    // 4, five requests in all, before ERR_DOWNLOAD_ABORT is
                                    // raised. The retry runs inside this call, and this frame
                                    // returns once it finishes.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries, ioEx);
                                        Thread.Sleep(5000);
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID,
                                                            gsFiles, tries + 1, sUserID, sMachineID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_DOWNLOAD_ABORT, ioEx.Message);
                                    }
                                    return;

                                }

                                rnd += toRead;
                                alQted += toRead;
                                totalToRead -= toRead;
                                // Keeps bufferSize no larger than what is left to read; at the end
                                // it becomes 0.
                                if (totalToRead < bufferSize)
                                    bufferSize = totalToRead;

                                DateTime prevTime = new DateTime(0);

                                downloadedSize = prevDownloadedSize + rnd;
                                // After every read, reports the running byte count against the
                                // full Content-Length, together with the batch file count.
                                DownloadProgressInner(firstFileDestination, downloadedSize, Convert.ToInt32(fileLength), fileNames.Length, toRead, false);
                                ThrottleInner();


                                // The abort flag is checked after each chunk. An abort raises only
                                // DownloadAbortedInner and returns before anything is written to
                                // disk.
                                if (_abortSignal)
                                {
                                    responseStream.Close();
                                    _logger.LogToFile("     XspManager DownloadFullFiles User Abort", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                    DownloadAbortedInner(firstFileDestination);
                                    return;
                                }
                            }
                            if (responseStream != null)
                                responseStream.Close();

                        }


                        int errorCode = 0;
                        string timeDifference = String.Empty;

                        // Without an errorCode header the batch fails as ERR_XSM_INTERNAL_ERROR
                        // even when the body arrived in full. Because of this return, the fallback
                        // in the next statement is never reached.
                        if (headers["errorCode"] == null)
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR, "Missing ErrorCode From XSP Server.");
                            return;
                        }

                        errorCode = (headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR);
                        string strErrorMessage = headers["errorMessage"] ?? "";

                        string error = errorCode.ToString();
                        // TimeDifference is used only by the invalid-timestamp case.
                        if (headers["TimeDifference"] != null)
                            timeDifference = headers["TimeDifference"].ToString();

                        // Only the presence of MachineStatus matters here: the callback always
                        // receives default(MachineStatusInfo), not a value read from the header.
                        if (headers["MachineStatus"] != null)
                            MachineStatusInfoInner(default(MachineStatusInfo));


                        // The code goes from int to string and back to int here. A value with no
                        // matching named case falls to default.
                        switch ((DalvoniaErrorCodes)Convert.ToInt32(error))
                        {
                            case DalvoniaErrorCodes.ERR_Success:
                                {
                                    try
                                    {
                                        int ignore = 0;

                                        // Finds the first blank line, a pair of consecutive \n
                                        // bytes, which separates the XML descriptor header from
                                        // the file data. A \n not followed by another also skips
                                        // the next byte; no pair can be missed because that byte
                                        // is known not to be \n. Example: the body "<F/>\n\nDATA"
                                        // has \n at 4 and 5, so ignore becomes 6 and the data
                                        // starts at index 6.
                                        for (int i = 0; i < (Convert.ToInt32(fileLength) - 1); i++)
                                        {
                                            if (buffer[i] == '\n')
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles Found the FIRST (\n)", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                                                if (buffer[i + 1] == '\n')
                                                {
                                                    _logger.LogToFile("     XspManager DownloadFullFiles Found the SECOND (\n)", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                                                    ignore = (i + 2);
                                                    break;
                                                }
                                                i++;

                                            }
                                        }

                                        // ignore stays 0 only when no separator was found, since a
                                        // separator at index 0 gives 2. In that case the whole
                                        // body is logged and the batch fails as an internal error.
                                        if (ignore == 0)
                                        {

                                            _logger.LogToFile("     XspManager DownloadFullFiles (\n\n) is Missing " + Encoding.UTF8.GetString(buffer), JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR, string.Empty);
                                            return;
                                        }

                                        MemoryStream xml = new MemoryStream();
                                        // The header is buffer[0, ignore - 2), which drops the two
                                        // newline bytes. In the example above that is the four
                                        // bytes "<F/>".
                                        xml.Write(buffer, 0, ignore - 2);
                                        string xmlString = Encoding.UTF8.GetString(xml.GetBuffer(), 0, (int)xml.Length);

                                        _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                        _logger.LogToFile("     XspManager Download Full Files XML Server to Client: " + xmlString, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                        _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);

                                        XmlDocument xDoc = new XmlDocument();
                                        // XmlResolver is null, so no external resources are
                                        // resolved while parsing. LoadXml throws on a malformed
                                        // header, and the general catch below turns that into
                                        // ERR_XSM_INTERNAL_ERROR.
                                        xDoc.XmlResolver = null;
                                        xDoc.LoadXml(xmlString);

                                        GSFile[] descriptorList = DeserializeGSFiles(xmlString);

                                        // headerSize is the sum of every descriptor's fileSize,
                                        // including descriptors that carry an error code. That
                                        // many bytes after the separator are copied into msFiles;
                                        // if the body holds fewer, Write throws and the batch is
                                        // reported as an internal error.
                                        long headerSize = 0;
                                        foreach (GSFile gsFile in descriptorList)
                                        {
                                            headerSize += gsFile.fileSize;
                                        }


                                        string[] fileNamesToWrite = new string[descriptorList.Length];
                                        int[] fileSizes = new int[descriptorList.Length];
                                        bool[] isSuccess = new bool[descriptorList.Length];
                                        DalvoniaErrorCodes[] errorCodes = new DalvoniaErrorCodes[descriptorList.Length];

                                        MemoryStream msFiles = new MemoryStream();
                                        msFiles.Write(buffer, ignore, (int)headerSize);
                                        msFiles.Position = 0;

                                        object[] files = new object[descriptorList.Length];
                                        // For each descriptor with errorCode 0, files[i] holds a
                                        // copy of the next fileSize bytes of msFiles, read in
                                        // order. Every other descriptor gets an empty array.
                                        for (int i = 0; i < descriptorList.Length; i++)
                                        {
                                            if (descriptorList[i].errorCode == 0)
                                            {
                                                byte[] fileBytes = new byte[(int)descriptorList[i].fileSize];
                                                msFiles.Read(fileBytes, 0, (int)descriptorList[i].fileSize);
                                                files[i] = fileBytes;
                                            }
                                            else
                                            {
                                                byte[] fileBytes = new byte[0];
                                                files[i] = fileBytes;
                                            }
                                        }


                                        // fileBytesIndex is advanced in both branches, so it
                                        // always equals i.
                                        int fileBytesIndex = 0;
                                        _logger.LogToFile("     XspManager DownloadFullFiles START Writing on HD", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Normal);
                                        for (int i = 0; i < files.Length; i++)
                                        {
                                            // Success or failure is decided per file from the
                                            // descriptor's own errorCode, apart from the overall
                                            // response code.
                                            if (Convert.ToInt32(descriptorList[i].errorCode) == ((int)DalvoniaErrorCodes.ERR_Success))
                                            {
                                                // The folder comes from the request's destination at
                                                // the same index, while the file path comes from the
                                                // descriptor. The two lists must therefore line up,
                                                // which requires the server to answer in request
                                                // order.
                                                string FolderPath = Path.GetDirectoryName(LinuxToWindows(fileDestinations[i].ToString()));
                                                if (!Directory.Exists(FolderPath))
                                                {
                                                    Directory.CreateDirectory(FolderPath);
                                                }

                                                byte[] fileBytes = (byte[])files[fileBytesIndex];
                                                // FileMode.Create replaces any existing file, and
                                                // FileShare.Read lets other readers open it while it
                                                // is being written.
                                                using (FileStream fileStream = new FileStream(LinuxToWindows(descriptorList[i].fileDestination.ToString()), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                                {
                                                    // The bytes on disk are taken from buffer at the
                                                    // descriptor's offset past the separator; only the
                                                    // length comes from files. Example: ignore 6, offset
                                                    // 100 and fileSize 50 write buffer[106, 156).
                                                    fileStream.Write(buffer, (int)descriptorList[i].offset + ignore, fileBytes.Length);
                                                    fileStream.Close();
                                                }
                                                fileBytesIndex++;
                                                isSuccess[i] = true;
                                                // Throttling also runs after each file write, as it
                                                // does after each downloaded chunk.
                                                ThrottleInner();
                                            }
                                            else
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles isSuccess FALSE: " + LinuxToWindows(fileDestinations[i].ToString()), JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Normal);
                                                fileBytesIndex++;
                                                isSuccess[i] = false;
                                                // A file the server could not supply is removed
                                                // locally. File.Delete ignores a missing file, but
                                                // an invalid directory raises a subtype of
                                                // IOException, which ends the whole loop as
                                                // ERR_ACCESS_DENIED.
                                                File.Delete(LinuxToWindows(fileDestinations[i].ToString()));
                                            }
                                            // These three arrays and isSuccess are filled for
                                            // every descriptor, in descriptor order, for the
                                            // completion callback.
                                            fileNamesToWrite[i] = LinuxToWindows(descriptorList[i].fileDestination.ToString());
                                            fileSizes[i] = (int)descriptorList[i].fileSize;
                                            errorCodes[i] = (DalvoniaErrorCodes)Convert.ToInt32(descriptorList[i].errorCode);
                                        }
                                        _logger.LogToFile("     XspManager DownloadFullFiles END Writing on HD", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Normal);

                                        // Raised once, after all files are handled. If an
                                        // exception occurs first, files already written stay on
                                        // disk and no completion callback follows.
                                        MultiFilesCompleteInner(fileNamesToWrite, isSuccess, errorCodes, fileSizes);
                                    }
                                    catch (IOException ioEx)
                                    {
                                        // An IOException while writing files is reported as
                                        // ERR_ACCESS_DENIED and is not retried.
                                        _logger.LogException("     XspManager Download Full Files : " + ioEx.Message, ioEx);
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_ACCESS_DENIED, string.Empty);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogException("     XspManager Download Full Files : " + ex.Message, ex);
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR, string.Empty);
                                    }

                                    break;

                                }
                            case DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    // FixTimeStamp adjusts using the TimeDifference header, which
                                    // may be empty. The whole request is then repeated with tries
                                    // reset to 0, so this path is not bounded by _maxNumberToTry.
                                    FixTimeStamp(timeDifference, _TempFolder);
                                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
                                    break;
                                }
                            case DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR:
                                {
                                    // Known server-side refusals are passed on with the server's
                                    // errorMessage and are not retried.
                                    _logger.LogToFile("     XspManager Download Full Files Internal Exception (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR, strErrorMessage);
                                    break;

                                }
                            case DalvoniaErrorCodes.ERR_MACHINE_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files Machine Suspended (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_MACHINE_SUSPENDED, strErrorMessage);
                                    break;

                                }
                            case DalvoniaErrorCodes.ERR_ACCOUNT_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files AccountSuspended (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_ACCOUNT_SUSPENDED, strErrorMessage);
                                    break;

                                }
                            case DalvoniaErrorCodes.ERR_USER_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files UserSuspended (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_USER_SUSPENDED, strErrorMessage);
                                    break;

                                }
                            case DalvoniaErrorCodes.ERR_ACCOUNT_EXPIRED:
                                {

                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_ACCOUNT_EXPIRED, strErrorMessage);
                                    break;

                                }
                            default:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files Default Case (Server Side) : " + error.ToString(), JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Error);
                                    // Any other code is raised as received, cast from the header
                                    // value, together with the server message.
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(error), strErrorMessage);
                                    httpRes.Close();
                                    break;
                                }
                        }
                    } //HttpWebResponse
                }
                catch (IOException ioEx)
                {
                    // The same bounded retry as in the read loop, here for IOExceptions from
                    // writing the body and from stream work that the success branch does not catch
                    // itself.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries, ioEx);
                        Thread.Sleep(5000);
                        GetSmallFilesThread(serverName, userName, password, machineName, GUID,
                                            gsFiles, tries + 1, sUserID, sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_DOWNLOAD_ABORT, ioEx.Message);
                    }
                    return;
                }

            }
            catch (WebException webex)
            {
                // Aborting releases the request before the retry. This handler covers failures
                // from Create, GetRequestStream and GetResponse, including HTTP error statuses.
                if (httpReq != null)
                    httpReq.Abort();

                _logger.LogException("     XspManager Download Full Files WebException: " + webex.Message, webex);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries, webex);
                    Thread.Sleep(5000);
                    GetSmallFilesThread(serverName, userName, password, machineName, GUID,
                                        gsFiles, tries + 1, sUserID, sMachineID);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_DOWNLOAD_ABORT, webex.Message);
                }
            }
            catch (IOException ioEx)
            {
                // IOExceptions raised outside the inner try are reported as ERR_ACCESS_DENIED and
                // are not retried.
                _logger.LogException("     XspManager Download Full Files IO Error", ioEx);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_ACCESS_DENIED, ioEx.Message);

                return;
            }

            catch (Exception ex)
            {
                // Everything else, including the compressed-size check above, ends as
                // ERR_XSM_INTERNAL_ERROR with the exception message.
                _logger.LogException("     XspManager Download Full Files : " + ex.Message, ex);

                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR, ex.Message);
            }



        }
        #endregion
        #region Public Functions

        /// <summary>
        /// Asks the server to delete the given files. On every handled path it completes through
        /// DeleteMultiFilesCompleteInner with ERR_Success, whatever the server code or local
        /// exception; the server's errorMessage, or an empty string after an exception, is the only
        /// sign of trouble. Only fileName is sent. fileHash, fileCost and the size arrays are only
        /// passed along on the timestamp retry, and tries is never checked.
        /// </summary>
        public void DeleteFiles(string userName, string password, string serverName, string machineName, string GUID,
            string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {

            _logger.LogToFile("     XspManager Delete", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Normal);
            _logger.LogToFile("     XspManager Delete URI: " + serverName, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Debugging);

            try
            {
                string timeStamp = GetTimeStamp();


                string timeDifference = String.Empty;

                // create xml
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format Start ", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Debugging);

                // XmlDocument builds <Files><File>path</File>...</Files>, and InnerText escapes
                // characters such as & and <. OuterXml carries no XML declaration.
                XmlDocument xDoc = new XmlDocument();
                XmlNode xmlFiles = xDoc.CreateElement("Files");
                xDoc.AppendChild(xmlFiles);


                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode xmlFileName = xDoc.CreateElement("File");
                    string deleteFile = LinuxToWindows(fileName[i].ToString());
                    // For system backups, the path is passed through UNCToMappedDrive before it is
                    // sent.
                    if (Settings.GetInstance().IsSystemBackup())
                    {
                        deleteFile = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(deleteFile);
                    }

                    xmlFileName.InnerText = deleteFile;
                    xmlFiles.AppendChild(xmlFileName);

                }

                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format End ", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Debugging);

                HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(serverName);
                httpReq.Accept = "*/*";
                httpReq.Timeout = GetRequestTimeout();
                // Uses the same timestamp and SH1 scheme as the download, but under the header
                // names Email, Password and MachineGUID, and without UserID or MachineID.
                httpReq.Headers.Add("BuildNumber", _BuildNumber.ToString());
                httpReq.Headers.Add("timeStamp", timeStamp);
                httpReq.Headers.Add("Action", "Delete");
                httpReq.Headers.Add("Email", userName);
                httpReq.Headers.Add("Password", SH1(userName, password, timeStamp, false));
                bool isDeploy = userName.CompareTo(password) == 0;
                httpReq.Headers.Add("IsDeploy", Settings.GetInstance().IsDeployment() || isDeploy ? "True" : "False");
                httpReq.Headers.Add("machineName", sEncodeBase64(machineName));
                httpReq.Headers.Add("MachineGUID", GUID);

                httpReq.Headers.Add("CheckDeletedStatus", "True");
                httpReq.Headers.Add("CheckUnConfirmed", "True");

                // ContentLength is set from this UTF-8 byte count, not from the string length.
                byte[] ascii = System.Text.Encoding.UTF8.GetBytes(xDoc.OuterXml.ToString());
                httpReq.Method = "POST";
                httpReq.ContentLength = ascii.Length;
                httpReq.ContentType = "text/xml";
                httpReq.UserAgent = _userAgent;
                httpReq.Headers.Add("Accept-Language", "en-us");

                httpReq.GetRequestStream().Write(ascii, 0, ascii.Length);

                _logger.LogToFile("     XspManager Delete Start waitting Response", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                using (HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse())
                {

                    _logger.LogToFile("     XspManager Delete End waitting Response", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);

                    WebHeaderCollection headers = httpRes.Headers;

                    LogHeaders(headers);

                    // A missing errorCode header falls back to ERR_XSM_INTERNAL_ERROR, which here
                    // still ends as ERR_Success to the caller.
                    int errorCode = (headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR);
                    string strErrorMessage = headers["errorMessage"] ?? "";


                    string error = errorCode.ToString();


                    int ContentLength = Convert.ToInt32(headers["Content-Length"]);
                    byte[] byteFromStream = new byte[ContentLength];


                    using (Stream responseStream = httpRes.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                // The body is read to the end as UTF-8, but the outcome depends
                                // only on the response headers.
                                string result = reader.ReadToEnd();
                                reader.Close();

                                try
                                {
                                    // As in the download, only the presence of MachineStatus
                                    // matters; the callback receives default(MachineStatusInfo).
                                    if (headers["MachineStatus"] != null)
                                        MachineStatusInfoInner(default(MachineStatusInfo));

                                    _logger.LogToFile("     XspManager Delete ErrorCode: " + error, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Debugging);


                                    // Every case except the invalid timestamp reports ERR_Success
                                    // with the server message, so the server's own code is visible
                                    // only in the log.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(error))
                                    {
                                        case DalvoniaErrorCodes.ERR_Success:
                                            {
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.ERR_ACCESS_DENIED:
                                            {
                                                _logger.LogToFile("     XspManager Delete IO Error (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;

                                            }
                                        case DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP:
                                            {
                                                _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"].ToString(), JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);

                                                if (headers["TimeDifference"] != null)
                                                    timeDifference = headers["TimeDifference"].ToString();

                                                // The timestamp is adjusted from TimeDifference,
                                                // then the whole delete is repeated with tries 0.
                                                // Each further invalid-timestamp answer repeats it
                                                // again.
                                                FixTimeStamp(timeDifference, _TempFolder);
                                                DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost,
                                                    fileCompressedSize, fileUnCompressedSize, 0);
                                                break;
                                            }
                                        case DalvoniaErrorCodes.ERR_SETTINGS:
                                            {
                                                _logger.LogToFile("     XspManager Delete Settings Error (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;

                                            }
                                        case DalvoniaErrorCodes.ERR_AUTHENTICATION:
                                            {
                                                _logger.LogToFile("     XspManager Delete Authentication Error (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;

                                            }
                                        case DalvoniaErrorCodes.ERR_XSM_INTERNAL_ERROR:
                                            {
                                                _logger.LogToFile("     XspManager Delete Internal Exception (Server Side)", JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;

                                            }
                                        default:
                                            {
                                                _logger.LogToFile("     XspManager Delete (Server Side) : " + error, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                                                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                                break;
                                            }
                                    }
                                }
                                catch (WebException e)
                                {
                                    // Only WebException is caught here. Other exceptions from this
                                    // block reach the outer handlers, which complete the same way
                                    // but with an empty message.
                                    _logger.LogException("     XspManager Delete Web Exception", e);
                                    DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, strErrorMessage, fileName);
                                }
                            }
                        }

                        responseStream.Close();
                    }

                    httpRes.Close();
                }
            }
            catch (IOException ioEx)
            {
                // A local stream failure is logged and still completed as ERR_Success with an
                // empty message, without retry.
                _logger.LogToFile("     XspManager Delete: " + ioEx.Message, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, "", fileName);

            }
            catch (WebException webex)
            {
                // Network and HTTP errors, including failures of GetRequestStream and GetResponse,
                // are completed as ERR_Success with an empty message, without retry.
                _logger.LogToFile("     XspManager Delete Web Exception", JalteTra.LogActionStatus.Try, JalteTra.LogActionType.Debugging);
                _logger.LogException("     XspManager Delete WebException ", webex);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, "", fileName);
            }
            catch (Exception res)
            {
                // Any other exception also ends as ERR_Success with an empty message, so the
                // caller is always told the list was handled.
                _logger.LogToFile("     XspManager Delete: " + res.Message, JalteTra.LogActionStatus.Unknown, JalteTra.LogActionType.Normal);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_Success, "", fileName);
            }
        }

        #endregion
    }
    #endregion


}
