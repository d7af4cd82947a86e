/*
 * Uploads a batch of backup files, or thumbnails, to the server in a single HTTP POST and turns
 * the server's reply into per-file results or one error event. SendFullFilesThread first drops
 * files it cannot open, then builds a body made of an XML file list followed by the raw bytes of
 * each remaining file in the same order. It streams that body in bufferSize pieces while reporting
 * progress and honouring throttling and the shared _abortSignal. It reads the errorCode header,
 * and for a success it matches each File element of the reply to the file at the same index.
 * Network failures retry by calling the method again, and GetNormalFiles resets _abortSignal
 * before it starts a download through GetNormalFilesThread.
 */
namespace Timeline.Online
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Security.Authentication;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using Dalvonia.InvisibleConfig;
    using Timeline.Online.Classes;

    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Runs the whole upload synchronously on the calling thread and reports its outcome only
        /// through UploadMultiFilesCompleteInner or ErrorOccurredInner, not through a return value.
        /// tries counts the attempts made so far, and the retry paths increase it by one on each
        /// recursive call. sslChange is true only on a retry that moved the URL from http to https,
        /// and it is then recorded as a forced-SSL marker once a response arrives. gsFiles is read
        /// again on each retry, so every attempt starts from the caller's unfiltered list.
        /// </summary>
        private void SendFullFilesThread(string serverName, string userName, string password, string machineName, string GUID, int maxFilestoUpload,
            int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            // Writes the entry log lines before any work, so a failure that comes later still
            // shows the batch size and target URL in the log.
            this._logger.LogToFile("     XspManager Upload Full Files", JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Normal);
            this._logger.LogToFile("     XspManager Upload Full Files # of files: " + gsFiles.Length, JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Normal);
            this._logger.LogToFile("     XspManager Upload Full Files URI: " + serverName, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Debug);

            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }

            // Declared outside the try so the finally block can drop the reference to the possibly
            // large upload buffer.
            byte[] buffer = null;

            try
            {
                // Starts at the full count and is lowered once for each file that fails the
                // pre-check, so after the loop it equals the number of files that will be
                // uploaded.
                int origNumberOfFiles = gsFiles.Length;
                // One timestamp is used both to build the hashed Password header and as the
                // TimeStamp header, so the two stay consistent for the server's check.
                string pureTime = GetTimeStamp();
                // The source path of the first file that passes the pre-check, used only to label
                // the progress reports.
                string firstFile = null;
                bool bFirstFile = true;

                // These per-file result arrays are sized for every input file and then shrunk to
                // the surviving count once the pre-check is done.
                string[] fileName = new string[gsFiles.Length];
                bool[] fullUploadSuccess = new bool[gsFiles.Length];
                LanreNor.DalvoniaErrorCodes[] fullDalvoniaErrorCodes = new LanreNor.DalvoniaErrorCodes[gsFiles.Length];
                int[] totalChunks = new int[gsFiles.Length];
                var FilesToUpload = new OnlineHandlerBase.GSFile[gsFiles.Length];

                // count is the next free slot in FilesToUpload and fileName, and it moves forward
                // only for files that pass the pre-check.
                int count = 0;
                int totalSize = 0;

                // Collects the source paths of files skipped by the pre-check, so they can be
                // reported as FileError after a successful upload.
                string[] determineExisting = new string[gsFiles.Length];

                #region Check for files that coincidentally were left with empty size. This can happen if a backup is cancelled while
                //a file is being opened to copy to temp directory
                foreach (OnlineHandlerBase.GSFile file in gsFiles)
                {
                    // Any exception in this block, such as a missing callback path or a file that
                    // cannot be opened, skips only this file and does not stop the batch.
                    try
                    {
                        // A non-thumbnail file whose callback path exists as neither a file nor a
                        // directory is treated as gone and skipped.
                        if (!string.IsNullOrEmpty(file.sCallBackPath) && !file.IsThumbnail && !File.Exists(file.sCallBackPath) && !Directory.Exists(file.sCallBackPath))
                            throw new FileNotFoundException(file.sCallBackPath);
                        if (bFirstFile)
                        {
                            firstFile = file.fileSource;
                            bFirstFile = false;
                        }

                        // Opening the file both confirms that it can still be read and gives its
                        // current length, which may differ from the size recorded when it was
                        // queued.
                        FileStream fstream = new FileStream(LinuxToWindows(file.fileSource), FileMode.Open, FileAccess.Read);
                        long newSize = fstream.Length;
                        fstream.Close();

                        // An empty hash buffer is passed to the new GSFile instead of any hash
                        // data.
                        byte[] hashDataBytes = new byte[0];

                        // A new GSFile is built with the freshly measured size, the destination
                        // converted by LinuxToWindows, the running byte total of earlier files and
                        // empty strings in two fields, while the other metadata is copied from the
                        // input file.
                        OnlineHandlerBase.GSFile NewFile = new OnlineHandlerBase.GSFile(file.fileSource, LinuxToWindows(file.fileDestination), newSize, hashDataBytes,
                            file.isSystemFile, totalSize, 0, file.fileHash, file.fileCost, file.fileUnCompressedSize, file.fileCompressedSize, file.lModificationDate, file.lCreationDate,
                            file.IsThumbnail, file.nFileFlags, file.smallThumbHash, file.exifDataAsXML, file.nFilesAttributes, file.largeThumbHash, string.Empty, string.Empty,
                            file.sCallBackPath, file.OCRLanguage, file.OCRPageCount, file.DriveType, file.IsSQLDBBackup);

                        // For a system backup, the destination is mapped from UNC to a drive
                        // letter, colons are removed and native separators are turned into
                        // alternate ones, so on Windows "C:\Data\a.txt" becomes "C/Data/a.txt".
                        if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                        {
                            NewFile.fileDestination = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(NewFile.fileDestination);
                            NewFile.fileDestination = NewFile.fileDestination.Replace(":", "").Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        }

                        FilesToUpload[count] = NewFile;
                        // Sizes are added up as int, so totalSize is the total byte count of all
                        // files accepted so far.
                        totalSize += (int)newSize;
                        fileName[count] = file.fileSource;
                        count++;
                    }
                    catch (System.Exception ex)
                    {
                        this._logger.LogError("Exception processing file: " + file.fileSource + " Ex: " + ex.Message);
                        // After the decrement, gsFiles.Length - origNumberOfFiles - 1 is the
                        // number of earlier skips, so with 5 files the first skip goes to slot 0
                        // and the second to slot 1.
                        origNumberOfFiles--;
                        determineExisting[gsFiles.Length - origNumberOfFiles - 1] = file.fileSource;
                    }
                }
                // Shrinks the arrays to the surviving count, so their indexes line up with
                // FilesToUpload and with the order of the server's File elements.
                Array.Resize<string>(ref fileName, origNumberOfFiles);
                Array.Resize<bool>(ref fullUploadSuccess, origNumberOfFiles);
                Array.Resize<LanreNor.DalvoniaErrorCodes>(ref fullDalvoniaErrorCodes, origNumberOfFiles);
                Array.Resize<int>(ref totalChunks, origNumberOfFiles);
                Array.Resize<OnlineHandlerBase.GSFile>(ref FilesToUpload, origNumberOfFiles);
                // determineExisting keeps exactly one slot for each skipped file.
                Array.Resize<string>(ref determineExisting, gsFiles.Length - origNumberOfFiles);
                #endregion

                string gsFilesXml = string.Empty;

                // The XML declaration is put in front of the serialized file list, and both become
                // the first part of the request body.
                gsFilesXml = "<?xml version='1.0' encoding='utf-8'?>";
                this._logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder Start", JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);
                List<ulong> failedElasticHashList = new List<ulong>();
                // ManualSerialization turns the surviving files into the XML list the server
                // reads, and it also returns a list through the out parameter.
                gsFilesXml += ManualSerialization(FilesToUpload, out failedElasticHashList);
                this._logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder End", JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);
                this._logger.LogToFile("     XspManager Upload Full Files filesToUpload/Serialized: " + gsFilesXml.ToString(), JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);

                // Holds the whole request body in memory, first the XML bytes and then each file's
                // bytes in FilesToUpload order.
                Stream memStream = new MemoryStream();

                // The byte length of this UTF-8 XML is sent later as FilesXMLLength, which marks
                // where the XML ends and the file data starts in the body.
                byte[] buf = Encoding.UTF8.GetBytes(gsFilesXml.ToString());
                memStream.Write(buf, 0, buf.Length);

                int filesTobeUploaded = 0;

                // Each file is read whole and appended to the body, and the server depends on this
                // order matching the XML list.
                foreach (OnlineHandlerBase.GSFile file in FilesToUpload)
                {
                    byte[] currentFileBytes = null;

                    try
                    {
                        currentFileBytes = ConvFileToByte(LinuxToWindows(file.fileSource));
                    }
                    catch (IOException)
                    {
                        // A read failure is logged here and rethrown, so the outer IOException
                        // handler reports the whole batch as FileError.
                        this._logger.LogToFile(string.Format("Error reading file: {0}", file.fileSource));
                        throw;
                    }
                    if (currentFileBytes != null)
                    {
                        memStream.Write(currentFileBytes, 0, currentFileBytes.Length);
                        ++filesTobeUploaded;
                    }
                }

                // When no file bytes were added, for example because every file failed the
                // pre-check, an empty completion is reported and no request is sent.
                if (filesTobeUploaded == 0)
                {
                    UploadMultiFilesCompleteInner(new string[0], new bool[0], new LanreNor.DalvoniaErrorCodes[0], new int[0]);
                    return;
                }

                // The request is created only after the body is built, so a file error never opens
                // a connection.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(new Uri(serverName));
                webRequest.Method = "POST";
                webRequest.Timeout = GetRequestTimeout(0);

                webRequest.Headers.Add("Email", userName);
                // The password is not sent as given; SH1 combines it with the user name and the
                // timestamp.
                webRequest.Headers.Add("Password", SH1(userName, password, pureTime, false));

                // An account whose user name equals its password is flagged as a deployment, as is
                // a client whose settings mark a deployment.
                bool deploy = userName.CompareTo(password) == 0;
                webRequest.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() || deploy) ? "True" : "False");
                // Uses the invariant culture so the length header contains plain digits whatever
                // the machine's locale.
                webRequest.Headers.Add("FilesXMLLength", buf.Length.ToString(CultureInfo.InvariantCulture));
                webRequest.Headers.Add("machineName", sEncodeBase64(machineName));
                webRequest.Headers.Add("MachineGUID", GUID);
                webRequest.Headers.Add("CheckDeletedStatus", "True");
                webRequest.Headers.Add("CheckUnConfirmed", "True");
                webRequest.Headers.Add("TimeStamp", pureTime);

                // The action is chosen from the first element of the original gsFiles list only,
                // so a batch is expected to hold only full files or only thumbnails.
                if (gsFiles[0].IsThumbnail == false)
                {
                    webRequest.Headers.Add("Action", "PutFullFiles");
                }
                else
                {
                    webRequest.Headers.Add("Action", "UploadThumbs");
                    // For thumbnail uploads, the first file's EXIF XML is sent Base64-encoded in a
                    // header when present.
                    string encodedXml = gsFiles[0].exifDataAsXML;
                    if(!String.IsNullOrEmpty(encodedXml))
                    {
                        webRequest.Headers.Add("Exif64", sEncodeBase64(encodedXml));
                    }
                }

                webRequest.Headers.Add("UserID", sUserID);
                webRequest.Headers.Add("MachineID", sEncodeBase64(sMachineID));

                webRequest.ContentType = "application/octet-stream";
                webRequest.KeepAlive = true;
                webRequest.Accept = "*/*";
                webRequest.UserAgent = _userAgent;

                // The buffer is as large as the whole body, but each read fills at most bufferSize
                // bytes of it.
                buffer = new byte[memStream.Length];

                try
                {
                    memStream.Position = 0;
                    int totRead = 0;
                    int currRead = 0;
                    int chunkSize = bufferSize;
                    long extraLength = 0;
                    long actualWrittenBefore = 0;
                    // The first read takes the whole body if it is smaller than bufferSize,
                    // otherwise bufferSize bytes.
                    if (chunkSize > buffer.Length)
                    {
                        totRead = memStream.Read(buffer, 0, buffer.Length);
                    }
                    else
                    {
                        memStream.Position = 0;
                        totRead = memStream.Read(buffer, 0, chunkSize);
                    }
                    // chunkLength counts the bytes still to send and totalLength is the full size
                    // reported with progress.
                    long chunkLength = memStream.Length;
                    long totalLength = memStream.Length;
                    using (Stream serverStream = webRequest.GetRequestStream())
                    {
                        // Writes the bytes just read, then reads the next piece using the last
                        // read count; with a 10-byte body and bufferSize 4 it writes 4, 4 and 2
                        // bytes, and the loop ends when chunkLength reaches 0.
                        while (chunkLength != 0)
                        {
                            serverStream.Write(buffer, 0, totRead);
                            currRead += totRead;
                            chunkLength -= totRead;
                            totRead = memStream.Read(buffer, 0, totRead);
                            extraLength = actualWrittenBefore + (long)currRead;
                            // Progress is reported only while more data remains, so the last piece
                            // produces no progress call.
                            if (totRead > 0)
                            {
                                UploadProgressInner(firstFile, extraLength, totalLength, origNumberOfFiles, totRead, false);
                            }
                            // ThrottleInner runs after every piece, and an abort seen afterwards
                            // returns at once without reading any response or raising a completion
                            // or error.
                            ThrottleInner();
                            if(_abortSignal)
                            {
                                return;
                            }
                        }
                    }
                    // The response is awaited only after the whole body has been written and the
                    // request stream closed.
                    memStream.Close();
                    this._logger.LogToFile("     XspManager UploadFullFiles Start waitting Response", JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);
                    var sContent = "";
                    WebHeaderCollection headers;
                    using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        this._logger.LogToFile("     XspManager UploadFullFiles End waitting Response", JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);
                        WebHeaderCollection headerscoll = webResponse.Headers;
                        headers = headerscoll;
                        LogHeaders(headerscoll);

                        using (System.IO.Stream respstream = webResponse.GetResponseStream())
                        {
                            // sContent stays null when there is no response stream, which later
                            // skips both the error-message read and the XML parse.
                            sContent = null;
                            if (respstream != null)
                            {
                                using (System.IO.StreamReader reqstreamreader = new System.IO.StreamReader(respstream, Encoding.UTF8))
                                {
                                    sContent = reqstreamreader.ReadToEnd();
                                    reqstreamreader.Close();
                                }
                                respstream.Close();
                            }
                        }
                        webResponse.Close();
                    }

                    // A missing header collection is raised as a WebException, which leads into
                    // the retry path below.
                    if (headers == null)
                        throw new WebException("Failed fetching response headers");

                    string errorMessageNew = string.Empty;

                    // errorMessage is read only when the body has content, and any failure leaves
                    // it empty.
                    if (!string.IsNullOrEmpty(sContent))
                    {
                        try
                        {
                            errorMessageNew = headers["errorMessage"];
                        }
                        catch (Exception)
                        {
                            // field may be missing because this is old server version.
                        }
                    }

                    // A missing errorCode header is treated as InternalException, so the switch
                    // below still runs.
                    string ErrorCode = headers["errorCode"] == null ? ((Int32)LanreNor.DalvoniaErrorCodes.InternalException).ToString() : headers["errorCode"]; ;
                    var xml2 = new XmlDocument();
                    string sTimeDifference = string.Empty;

                    // Only a zero error code with a non-empty body is parsed; the text before the
                    // first blank line ("\r\n\r\n") is the XML of per-file results.
                    if (Convert.ToInt32(ErrorCode) == 0 && !string.IsNullOrEmpty(sContent))
                    {
                        try
                        {
                            string[] splitSeparator = new string[] { "\r\n\r\n" };
                            string[] mainData = null;

                            mainData = sContent.Split(splitSeparator, StringSplitOptions.None);

                            xml2.LoadXml(mainData[0]);
                        }
                        catch (Exception ex)
                        {
                            // A parse failure is only logged, which leaves xml2 empty, so a
                            // success case then reports results with every file marked false.
                            this._logger.LogToFile("     XspManager UploadFullFiles Error while reading Deleted Files : " + ex.Message,
                                                       JalteTra.LogActionStatus.OK, JalteTra.LogActionType.Debug);
                        }
                    }

                    try
                    {
                        // User flags from the server are raised asynchronously through
                        // BeginInvoke, and a missing handler or a bad number is silently ignored.
                        if (headers["UserFlags"] != null)
                        {
                            this._logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headers["UserFlags"].ToString(), JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            UserFlagsEventInner.BeginInvoke(Int32.Parse(headers["UserFlags"].ToString()), null, null);
                        }
                        else
                        {
                            this._logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                        }
                    }
                    catch
                    {

                    }
                   
                    // The time difference is kept so the InvalidTimeStamp case can correct the
                    // local clock offset before it retries.
                    if (headers["TimeDifference"] != null)
                    {
                        sTimeDifference = headers["TimeDifference"];
                    }

                    // Marks forced SSL once a retry that switched to https has received a
                    // response.
                    if (sslChange)
                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();

                    try
                    {
                        // Reads machine details such as used space from the headers, and a failure
                        // is only logged because it does not change the upload result.
                        ParseMachineInfo(headers);
                    }
                    catch (System.Exception ex)
                    {
                        this._logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                    }

                    if (ErrorCode != null)
                    {
                        this._logger.LogToFile("     XspManager Upload Full Files ReturedErrorCode: " + ErrorCode.ToString(), JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Debug);
                    }
                    else
                    {
                        this._logger.LogToFile("     XspManager Upload Full Files Missing ErrorCode From XSP Server.", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Debug);
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");
                    }
                    // Each error code other than Success and InvalidTimeStamp is logged and passed
                    // to ErrorOccurredInner with the server's error message.
                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(ErrorCode))
                    {
                        case LanreNor.DalvoniaErrorCodes.Success:
                            {
                                // The N-th File element is taken to describe FilesToUpload[N], so
                                // the server must answer in the order the files were sent.
                                int numberOfSuccessFiles = xml2.GetElementsByTagName("File").Count;
                                for (int j = 0; j < numberOfSuccessFiles; j++)
                                {
                                    var dalvoniaError = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(xml2.GetElementsByTagName("File")[j].InnerText.Trim());
                                    // The key for the failed-search record is made from the file's
                                    // destination and hash, so the same file maps to the same
                                    // entry on a later upload.
                                    var fileHashKey = Classes.FailedElasticDB.CalculateHash(FilesToUpload[j].fileDestination, FilesToUpload[j].fileHash);
                                    _logger.LogToFile(string.Format("File: {0} -- ErrorCode: {1}", FilesToUpload[j].fileDestination, dalvoniaError));
                                    // A file that succeeds is removed from the failed-search
                                    // record, and a file whose search indexing failed is added so
                                    // it can be found later, but both report as not uploaded only
                                    // when the code is not Success.
                                    if (dalvoniaError == LanreNor.DalvoniaErrorCodes.Success)
                                    {
                                        fullUploadSuccess[j] = true;
                                        Classes.FailedElasticDB.Instance().TryRemoveItem(fileHashKey);
                                    }
                                    else if (dalvoniaError == LanreNor.DalvoniaErrorCodes.ElasticSearchFailure)
                                    {
                                        fullUploadSuccess[j] = false;
                                        _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + FilesToUpload[j].fileDestination);
                                        Classes.FailedElasticDB.Instance().AddItem(fileHashKey);
                                    }
                                    else
                                    {
                                        fullUploadSuccess[j] = false;
                                    }
                                    fullDalvoniaErrorCodes[j] = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(xml2.GetElementsByTagName("File")[j].InnerText.Trim());
                                }

                                // Skipped files are appended after the uploaded ones with
                                // FileError and zero chunks; with 3 uploaded and 2 skipped, start
                                // is 2 and the skipped paths fill slots 3 and 4.
                                if (determineExisting.Length != 0)
                                {
                                    int start = fileName.Length - 1;
                                    Array.Resize<string>(ref fileName, fileName.Length + determineExisting.Length);
                                    Array.Resize<bool>(ref fullUploadSuccess, fullUploadSuccess.Length + determineExisting.Length);
                                    Array.Resize<LanreNor.DalvoniaErrorCodes>(ref fullDalvoniaErrorCodes, fullDalvoniaErrorCodes.Length + determineExisting.Length);
                                    Array.Resize<int>(ref totalChunks, totalChunks.Length + determineExisting.Length);

                                    foreach (string s in determineExisting)
                                    {
                                        fileName[start + 1] = s;
                                        fullUploadSuccess[start + 1] = false;
                                        fullDalvoniaErrorCodes[start + 1] = LanreNor.DalvoniaErrorCodes.FileError;
                                        totalChunks[start + 1] = 0;
                                        ++start;
                                    }
                                }
                                // Sends the combined per-file results, which is the only
                                // completion event of a successful round trip.
                                UploadMultiFilesCompleteInner(fileName, fullUploadSuccess, fullDalvoniaErrorCodes, totalChunks);
                            }
                            break;

                        case LanreNor.DalvoniaErrorCodes.InvalidTimeStamp:		// re-try
                            this._logger.LogToFile("     XspManager Upload Full Files InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            // The clock offset is corrected first, then the whole batch is sent
                            // again with tries reset to 0 and sslChange left at its default of
                            // false.
                            FixTimeStamp(sTimeDifference, _TempFolder);
                            SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID);
                            break;

                        case LanreNor.DalvoniaErrorCodes.InternalException:
                            this._logger.LogToFile("     XspManager Upload Full Files Internal Exeption (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InternalException, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.AuthenticationError:
                            this._logger.LogToFile("     XspManager Upload Full Files AuthenticationError (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AuthenticationError, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.InvalidPassword:
                            this._logger.LogToFile("     XspManager Upload Full Files InvalidPassword (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InvalidPassword, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded:
                            this._logger.LogToFile("     XspManager Upload Full Files MachineQuotaExceeded (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.BlockedIPAddress:
                            this._logger.LogToFile("     XspManager Upload Full Files BlockedIpAddress (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.BlockedIPAddress, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.MachineSuspended:
                            this._logger.LogToFile("     XspManager Upload Full Files MachineSuspended (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineSuspended, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.AccountSuspended:
                            this._logger.LogToFile("     XspManager Upload Full Files AccountSuspended (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountSuspended, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.UserSuspended:
                            this._logger.LogToFile("     XspManager Upload Full Files UserSuspended (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserSuspended, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.AccountExpired:
                            this._logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountExpired, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.UserQuotaExceeded:
                            this._logger.LogToFile("     XspManager Upload Full Files UserQuotaExceeded (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserQuotaExceeded, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.AccountQuotaExceeded:
                            this._logger.LogToFile("     XspManager Upload Full Files AccountQuotaExceeded (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountQuotaExceeded, errorMessageNew);
                            break;

                        // Both a deleted machine and an invalid machine response are reported as
                        // InvalidMachineResponse.
                        case LanreNor.DalvoniaErrorCodes.DeletedMachine:
                        case LanreNor.DalvoniaErrorCodes.InvalidMachineResponse:
                            this._logger.LogToFile("     XspManager Upload Full Files DeletedMachine (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InvalidMachineResponse, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.UserDeleted:
                            this._logger.LogToFile("     XspManager Upload Full Files UserDeleted (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserDeleted, errorMessageNew);
                            break;

                        case LanreNor.DalvoniaErrorCodes.UnconfirmedUser:
                            this._logger.LogToFile("     XspManager Upload Full Files UnconfirmedUser (Server Side)", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnconfirmedUser, errorMessageNew);
                            break;

                        // Any other code is passed on unchanged as its numeric DalvoniaErrorCodes
                        // value.
                        default:
                            this._logger.LogToFile("     XspManager Upload Full Files Default Case (Server Side): " + ErrorCode.ToString(), JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Info);
                            ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(ErrorCode), errorMessageNew);
                            break;
                    }
                }
                catch (IOException iEx)
                {
                    // A stream error during sending or reading aborts the request and is only
                    // logged, so no error event is raised for it.
                    if (webRequest != null)
                    {
                        webRequest.Abort();
                    }

                    _logger.LogException("     XspManager Upload Full Files:" + iEx.Message, iEx);
                }
                catch (WebException wEx)
                {
                    webRequest.Abort();
                    _logger.LogException("     XspManager Upload Full Files:" + wEx.Message, wEx);

                    // Case 2015540 covers both no internet avail during upload and also restarts iis during upload
                    bool SSLforced = false;
                    _logger.LogException("Exception Status: " + wEx.Status);
                    // Only timeouts, closed connections and keep-alive failures switch an http URL
                    // to https for the retry, and SSLforced records that switch.
                    if (wEx.Status == WebExceptionStatus.Timeout ||
                        wEx.Status == WebExceptionStatus.ConnectionClosed ||
                        wEx.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            var uri = new Uri(serverName);
                            SSLforced = true;
                        }
                    }

                    // Retries after 5 seconds while tries <= _maxNumberToTry; starting from 0 with
                    // a maximum of 3, attempts run with tries 0 through 4 before
                    // HostResolutionFailed is raised.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), wEx);
                        Thread.Sleep(5000);
                        SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, SSLforced);
                    }
                    else
                    {
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.HostResolutionFailed, wEx.Message.ToString());
                    }
                }
                catch (Exception genEx)
                {
                    // Any other failure during sending or response handling aborts the request and
                    // reports InternalException.
                    webRequest.Abort();
                    _logger.LogException("     XspManager Upload Full Files:" + genEx.Message, genEx);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InternalException, genEx.Message.ToString());
                }
            }
            catch (IOException iEx)
            {
                // Reached mainly by a file read error rethrown while building the body, and it
                // reports the whole batch as FileError.
                _logger.LogException("     XspManager Upload Full Files:" + iEx.Message, iEx);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.FileError, iEx.Message.ToString());
            }
            catch (WebException wEx)
            {
                // Handles web errors raised outside the inner try, using the same https switch and
                // retry limit but with no request to abort.
                _logger.LogException("     XspManager Upload Full Files:" + wEx.Message, wEx);

                // Case 2015540 covers both no internet avail during upload and also restarts iis during upload
                bool SSLforced = false;
                _logger.LogException("Exception Status: " + wEx.Status);
                if (wEx.Status == WebExceptionStatus.Timeout ||
                    wEx.Status == WebExceptionStatus.ConnectionClosed ||
                    wEx.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        SSLforced = true;
                    }
                }

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), wEx);
                    Thread.Sleep(5000);
                    SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, SSLforced);
                }
                else
                {
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.HostResolutionFailed, wEx.Message.ToString());
                }
            }
            catch (Exception genEx)
            {
                // Catches all remaining failures, including any thrown from the inner catch
                // blocks, and reports InternalException.
                _logger.LogException("     XspManager Upload Full Files:" + genEx.Message, genEx);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InternalException, genEx.Message.ToString());
            }
            finally
            {
                if (buffer != null)
                    buffer = null;
                // Dropping the buffer reference and forcing a collection lets the memory of a
                // large upload body be reclaimed right after each attempt.
                GC.Collect();
            }
        }

        /// <summary>
        /// Starts a download synchronously and returns only when GetNormalFilesThread returns.
        /// </summary>
        public void GetNormalFiles(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files,
                                                           int chunkSize, long fileSize, long offset, int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize,
                                                           string sUserID, string sMachineID)
        {
            // Clears any abort left by an earlier transfer, so a previous cancel does not stop
            // this download at once.
            _abortSignal = false;
            // Passes Int32.MaxValue in the chunk-size position and 0 as the starting try count,
            // and forwards the remaining arguments unchanged.
            GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, Int32.MaxValue, fileSize, offset, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, 0, sUserID, sMachineID);
        }
    }
}
