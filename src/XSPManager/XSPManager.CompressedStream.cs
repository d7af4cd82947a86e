/*
 * Splits, copies and uploads compressed data held in memory streams, sending each piece to a
 * server as an HTTP POST. vCopyStream copies the bytes left in one stream into another.
 * oSplitCompressedStream cuts the first chunkSize written bytes into a new stream and moves the
 * rest into a rewound remainder stream. oUploadCompressedStream sends one chunk with the file's
 * metadata in request headers, reports throttled progress, and reads the server's verdict from the
 * response headers. Network failures are retried by the method calling itself after a five-second
 * sleep, and the abort and pause flags in _abortSignal and XSPManager._bPause are checked both
 * while writing and after it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using LanreNor;
using JalteTra;
using Timeline.Online.Classes;
using System.Threading;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Copies from input into output, starting at the beginning of input unless bDeontSeek is
        /// true, in which case the copy starts at input's current position; output is written at
        /// its own position and is not rewound.
        /// </summary>
        void vCopyStream(MemoryStream input, ref MemoryStream output, bool bDeontSeek = false)
        {
            if (!bDeontSeek)
                input.Seek(0, SeekOrigin.Begin);

            byte[] buffer;

            // The buffer is the smaller of 32 KB and the bytes left, so a 10,000-byte remainder
            // gets a 10,000-byte buffer; when nothing is left the buffer has length zero, the
            // first Read returns 0 and nothing is written.
            if (input.Length - input.Position >= 32 * 1024)
            {
                buffer = new byte[32 * 1024];
            }
            else
            {
                buffer = new byte[input.Length - input.Position];
            }

            int length;
            while ((length = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, length);
            }
            output.Flush();
        }

        /// <summary>
        /// Treats the position of oInputStream on entry as the end of its data and returns a stream
        /// holding the first chunkSize bytes, while oRemainingStream receives every byte after them
        /// up to that end; the chunk stream is left positioned at its end, but the remainder is
        /// rewound.
        /// </summary>
        MemoryStream oSplitCompressedStream(MemoryStream oInputStream, out MemoryStream oRemainingStream, int chunkSize)
        {
            oRemainingStream = new MemoryStream();

            MemoryStream oChunkStream = new MemoryStream();

            oInputStream.Flush();
            // The caller must leave the input positioned at the end of what it wrote, because this
            // saved position, not Length, bounds both copy loops below.
            long endOfStream = oInputStream.Position;
            oInputStream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[32 * 1024];

            int chunkSizeCalculated = 0;
            int offset = 0;
            int nOffsetOutput = 0;

            // Fills the chunk in reads of at most 32 KB. Example with 100 KB written and chunkSize
            // 40 KB: the first read takes min(32K, 40K, 100K) = 32K and the second min(32K, 8K,
            // 68K) = 8K, which stops the loop at 40K.
            while (chunkSizeCalculated < chunkSize)
            {
                int read = oInputStream.Read(buffer, offset, (int)Math.Min(Math.Min(buffer.Length, chunkSize - chunkSizeCalculated), endOfStream - chunkSizeCalculated));
                chunkSizeCalculated += read;
                // A zero read means the data ended before chunkSize was reached, so the chunk
                // holds everything and the remainder stays empty; a chunkSize of zero or less
                // skips this loop.
                if (read == 0)
                {
                    oChunkStream.Flush();
                    break;
                }
                oChunkStream.Write(buffer, nOffsetOutput, read);
            }

            byte[] bufferinput = new byte[32 * 1024];
            int lengthin;

            // Each read is capped so the total never passes endOfStream. Continuing the example,
            // the first read takes 32K (72K total); then 32K + 72K exceeds 100K, so only 28K is
            // read; after that the cap is 0 and the loop ends.
            while ((lengthin = oInputStream.Read(bufferinput, 0, buffer.Length + chunkSizeCalculated > endOfStream ? (int)(endOfStream - chunkSizeCalculated) : buffer.Length)) > 0)
            {
                oRemainingStream.Write(bufferinput, 0, lengthin);
                chunkSizeCalculated += lengthin;
            }
            // The remainder is rewound so it can be fed straight back in as the next input or
            // copied out.
            oRemainingStream.Seek(0, SeekOrigin.Begin);

            oRemainingStream.Flush();
            oChunkStream.Flush();

            return oChunkStream;
        }

        /// <summary>
        /// Uploads one in-memory chunk of gsFile and returns the outcome as an ErrorInfo. That
        /// outcome is the server's errorCode header on success, or a local code for abort, pause,
        /// network failure or a missing errorCode. Failed attempts call this method again, with
        /// tries incremented and oMemoryStream rewound at the start of each call.
        /// </summary>
        private XSPManager.ErrorInfo oUploadCompressedStream(
            MemoryStream oMemoryStream,
            Uri uri,
            string serverName,
            string userName,
            string password,
            string machineName,
            string GUID,
            long chunkSize,
            int bufferSize,
            OnlineHandlerBase.GSFile gsFile,
            int tries,
            string sMachineID,
            string sUserID,
            long nChunkOffset,
            String sFileGUID,
            bool bIsLastChunck,
            long lTotalFileSize,
            bool sslChange = false)
        {
            DalvoniaErrorCodes eErrorCode;
            // When the settings force SSL, a plain http server name is rewritten to https before
            // the request is built, and the uri argument is replaced to match.
            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
                uri = new Uri(serverName);
            }
            // Rewinding here lets retries pass the same stream back in and send it again from its
            // first byte.
            oMemoryStream.Seek(0, SeekOrigin.Begin);

            string timeStamp = GetTimeStamp();
            // The destination path is sent as Base64 of its UTF-8 bytes, so characters that an
            // HTTP header cannot carry survive the trip.
            string fileDestination = Convert.ToBase64String(Encoding.UTF8.GetBytes(gsFile.fileDestination));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.KeepAlive = true;
            request.Accept = "*/*";
            request.UserAgent = _userAgent;
            // The request timeout is derived from the chunk size through GetRequestTimeout, so
            // larger chunks can be given more time.
            request.Timeout = GetRequestTimeout((int)chunkSize);
            request.KeepAlive = true;
            request.AllowWriteStreamBuffering = true;
            request.Headers.Add("Email", userName);
            // The password is not sent as given; SH1 combines it with the user name and the same
            // timeStamp that goes out in the TimeStamp header.
            request.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
            // When userName compares equal to password, IsDeploy is sent as True even if the
            // deployment setting is off.
            bool isDualAuthCheck = (userName.CompareTo(password) == 0);
            request.Headers.Add("IsDeploy", ((Dalvonia.Settings.GetInstance().IsDeployment() | isDualAuthCheck) ? "True" : "False"));
            request.Headers.Add("machineName", sEncodeBase64(machineName));
            request.Headers.Add("MachineGUID", GUID);
            request.Headers.Add("CheckDeletedStatus", "True");
            request.Headers.Add("CheckUnConfirmed", "True");
            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
            request.Headers.Add("Exif", gsFile.exifDataAsXML);
            request.Headers.Add("fileCost", gsFile.fileCost.ToString());
            request.Headers.Add("fileGUID", sFileGUID.ToString());
            // The destination and file hash are hashed into a key for FailedElasticDB, and
            // FailedES is set to 1 only when that key is recorded as failed.
            UInt64 failedEsItem = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
            bool isFailedElasticHit = FailedElasticDB.Instance().IsFileFailed(failedEsItem);
            _logger.LogToFile("*oUploadCompressedStream* Is Failed Elastic: " + isFailedElasticHit.ToString());
            request.Headers.Add("FailedES", isFailedElasticHit ? "1" : "0");
            bool IsCESEnabled = Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;

            // Exactly one Action is chosen, in this order: data archives (type 0 PutData, type 1
            // SendLogs), then SQL backups, then CES uploads, then plain chunked files. An archive
            // of any other type gets no Action header at all.
            if (gsFile.isDalvoniaDataArchive)
            {
                if (gsFile.archiveType == (LanreNor.UploadArchiveType)0)
                {
                    request.Headers.Add("Action", "PutData");
                    // MachineKey is added only when it is non-empty and not the string "0".
                    if (!String.IsNullOrEmpty(gsFile.machineKey) &&
                        gsFile.machineKey != "0")
                    {
                        request.Headers.Add("MachineKey", gsFile.machineKey);
                    }
                }
                else if (gsFile.archiveType == (LanreNor.UploadArchiveType)1)
                {
                    request.Headers.Add("Action", "SendLogs");
                    request.Headers.Add("Name", gsFile.FileName);
                    request.Headers.Add("Comments", "");
                }
            }
            else if (gsFile.IsSQLDBBackup)
            {
                request.Headers.Add("Action", "UploadSQLBackupFiles");
            }
            else if (IsCESEnabled)
            {
                request.Headers.Add("Action", "PutCSEFile");
                request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
            }
            else
            {
                request.Headers.Add("Action", "PutChunkedFile");

            }
            _logger.LogToFile("File: " + gsFile.fileDestination);
            _logger.LogToFile("Upload Action: " + request.Headers["Action"]);
            _logger.LogToFile("Is MSSQL: " + gsFile.IsSQLDBBackup.ToString());
            _logger.LogToFile("TS: " + timeStamp);
            request.Headers.Add("TimeStamp", timeStamp);
            _logger.LogToFile("FS: " + gsFile.fileSize.ToString());
            request.Headers.Add("fileSize", gsFile.fileSize.ToString());
            _logger.LogToFile("FN: " + fileDestination);
            request.Headers.Add("fileName", fileDestination);
            _logger.LogToFile("FCS: " + gsFile.fileCompressedSize.ToString());
            request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
            _logger.LogToFile("FUCS: " + gsFile.fileUnCompressedSize.ToString());
            request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
            _logger.LogToFile("ISF: " + gsFile.isSystemFile.ToString());
            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
            _logger.LogToFile("CKO: " + (nChunkOffset * chunkSize));
            // chunkOffset is a byte offset: the chunk index times chunkSize, so index 3 with a
            // 1,048,576-byte chunk size sends 3145728.
            request.Headers.Add("chunkOffset", (nChunkOffset * chunkSize).ToString());
            _logger.LogToFile("IL: " + bIsLastChunck.ToString());
            request.Headers.Add("isLast", bIsLastChunck.ToString());
            // With the intelligent/OCR setting off, this mask clears the single bit 0x04000000 of
            // nFileFlags and keeps every other bit; the change is stored back into gsFile, so it
            // persists after this call.
            if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                gsFile.nFileFlags = gsFile.nFileFlags & 0xFBFFFFFFUL;
            }
            _logger.LogToFile("FL: " + gsFile.nFileFlags.ToString());
            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
            // OCR language and page count are sent only when the setting is on and every bit of
            // ocrFlag is set in the flags.
            if (Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() && ((gsFile.nFileFlags & ocrFlag) == ocrFlag))
            {
                request.Headers.Add("OCRLanguage", ((int)gsFile.OCRLanguage).ToString());
                request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
            }
            _logger.LogToFile("DT: " + ((int)gsFile.DriveType).ToString());
            request.Headers.Add("DriveType", ((int)gsFile.DriveType).ToString());
            _logger.LogToFile("FSH: " + gsFile.fileHash.ToString());
            request.Headers.Add("FileHash", gsFile.fileHash.ToString());
            _logger.LogToFile("ITH: " + gsFile.IsThumbnail.ToString());
            request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
            request.Headers.Add("isAbort", "False");
            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");

            _logger.LogToFile("CHS: " + chunkSize.ToString());
            request.Headers.Add("ChunkSize", chunkSize.ToString());
            _logger.LogToFile("ATR: " + gsFile.nFilesAttributes.ToString());
            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
            _logger.LogToFile("UID: " + sUserID);
            request.Headers.Add("UserID", sUserID);
            _logger.LogToFile("MID: " + sEncodeBase64(sMachineID));
            request.Headers.Add("MachineID", sEncodeBase64(sMachineID));
            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate: " + gsFile.lModificationDate.ToString(), LogActionStatus.Success, LogActionType.Warning);
            _logger.LogToFile("     XspManager UploadChunks   ------------ ChunkSize: " + (long)chunkSize);
            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
            request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());

            // ContentLength is the whole stream length, so the write loop below must send exactly
            // that many bytes.
            request.ContentLength = oMemoryStream.Length;

            byte[] oFileStreamData = new byte[bufferSize];

            int nRead = 0;
            int nCurrentChunkSize = 0;
            // The read size is the smaller of the stream length and bufferSize. For example, with
            // 100,000 bytes and a 65,536-byte buffer, the first read takes 65,536 and the next
            // 34,464; a 10,000-byte stream is read in a single 10,000-byte read.
            int nLengthToRead = (int)oMemoryStream.Length;
            long lFileCompleted = lTotalFileSize;
            // The chunk's starting byte offset within the whole file; bytes written in this call
            // are added to it for progress reporting.
            long lActualFileCompleted = nChunkOffset * chunkSize;
            long lTotalFileCompleted = 0;
            if (nLengthToRead < oFileStreamData.Length)
            {
                nRead = oMemoryStream.Read(oFileStreamData, 0, nLengthToRead);
            }
            else
            {
                nRead = oMemoryStream.Read(oFileStreamData, 0, oFileStreamData.Length);
                nLengthToRead = oFileStreamData.Length;
            }

            var nLength = oMemoryStream.Length;
            // Starting at DateTime(0) makes the first pass of the loop always raise a progress
            // event.
            DateTime lastEvent = new DateTime(0);
            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.Info, LogActionType.Info);
            Stream oRequestStream = null;
            try
            {
                oRequestStream = request.GetRequestStream();
                _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.Info, LogActionType.Info);
                _logger.LogToFile("     XspManager UploadChunks BEGIN  WRITING ON NETWORK STREAM .....  ", LogActionStatus.Info, LogActionType.Info);
                int counter = 0;
                // Writes the bytes already read and then reads the next block, until the remaining
                // length reaches zero; an empty stream skips the loop and goes straight to waiting
                // for the response.
                while (nLength != 0)
                {

                    oRequestStream.Write(oFileStreamData, 0, nRead);
                    nCurrentChunkSize += nRead;
                    nLength = nLength - nRead;
                    try
                    {
                        // A failed read is only logged, so nRead keeps its previous value for the
                        // next write.
                        nRead = oMemoryStream.Read(oFileStreamData, 0, nLengthToRead);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ex.Message, ex);
                    }
                    lTotalFileCompleted = lActualFileCompleted + nCurrentChunkSize;
                    counter = counter + nRead;
                    // Progress is raised asynchronously at most once per 250 ms, plus once after
                    // the final write. counter carries the bytes read since the previous event and
                    // is reset after each one.
                    if (DateTime.Now - lastEvent > new TimeSpan(0, 0, 0, 0, 250) || nLength == 0)
                    {
                        this.UploadProgressInner.BeginInvoke(gsFile.fileSource, lTotalFileCompleted, lFileCompleted, 1, counter, false, null, null);
                        lastEvent = DateTime.Now;
                        counter = 0;
                    }
                    // ThrottleInner is called after every block, and the abort flag is checked
                    // after it.
                    ThrottleInner();
                    // An abort closes the stream and cancels the request. It returns
                    // InterruptedByUserPause when the static pause flag is set, and
                    // InterruptedByUser otherwise.
                    if (_abortSignal)
                    {
                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Info, LogActionType.Info);

                        if (oMemoryStream != null) oMemoryStream.Close();
                        if (request != null) request.Abort();

                        if (!XSPManager._bPause)
                        {
                            eErrorCode = DalvoniaErrorCodes.ERROR_InterruptedByUser;
                            return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_InterruptedByUser, eErrorCode.ToString(), gsFile);
                        }
                        else
                        {
                            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Failed, LogActionType.Warning);
                            eErrorCode = DalvoniaErrorCodes.ERROR_InterruptedByUserPause;
                            return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_InterruptedByUserPause, eErrorCode.ToString(), gsFile);
                        }


                    }
                    // sslChange is true only on a retry that switched from http to https after a
                    // timeout or dropped connection, and in that case CreateForcedSSLMarker is
                    // called.
                    if (sslChange == true)
                    {
                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                    }

                }
            }
            catch (System.IO.IOException ex)
            {
                if (request != null) request.Abort();

                // I/O failures while writing are retried after five seconds while tries is at most
                // _maxNumberToTry; the same stream is passed on, which is still open and is
                // rewound by the retry.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks IOException 2 -- Number of Tries: " + tries, ex);
                    System.Threading.Thread.Sleep(5000);
                    gsFile.offset = nChunkOffset;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize);
                }
                else
                {
                    if (oMemoryStream != null) oMemoryStream.Close();
                    if (request != null) request.Abort();

                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_NetworkUnavailable, ex.Message.ToString());
                    eErrorCode = DalvoniaErrorCodes.ERROR_NetworkUnavailable;
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_NetworkUnavailable, eErrorCode.ToString(), gsFile);
                }
            }
            catch (WebException ex)
            {
                if (request != null) request.Abort();
                Boolean needSwitchProtocol = false;
                _logger.LogException("Exception Status: " + ex.Status);
                // A timeout, closed connection or keep-alive failure on a plain http server
                // switches the retry to https.
                if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        uri = new Uri(serverName);
                        needSwitchProtocol = true;
                    }
                }
                // A protocol switch allows one more retry even after tries passes _maxNumberToTry;
                // once the name is https no further switch can happen, so this cannot repeat.
                if (tries <= _maxNumberToTry || needSwitchProtocol)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 3 -- Number of Tries: " + tries, ex);
                    System.Threading.Thread.Sleep(5000);
                    gsFile.offset = nChunkOffset;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, needSwitchProtocol);
                }
                else
                {
                    if (oMemoryStream != null) oMemoryStream.Close();
                    if (request != null) request.Abort();

                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_NetworkUnavailable, ex.Message.ToString());
                    eErrorCode = DalvoniaErrorCodes.ERROR_NetworkUnavailable;
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_NetworkUnavailable, eErrorCode.ToString(), gsFile);
                }
            }

            _logger.LogToFile("     XspManager UploadChunks END WRITING ON NETWORK STREAM .....  ", LogActionStatus.Info, LogActionType.Info);
            // Catches an abort flag set after the loop's last check, so no response is awaited for
            // an aborted upload.
            if (_abortSignal)
            {
                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Info, LogActionType.Info);

                if (oMemoryStream != null) oMemoryStream.Close();
                if (request != null) request.Abort();
                if (!XSPManager._bPause)
                {
                    eErrorCode = DalvoniaErrorCodes.ERROR_InterruptedByUser;
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_InterruptedByUser, eErrorCode.ToString(), gsFile);
                }
                else
                {
                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Failed, LogActionType.Warning);
                    eErrorCode = DalvoniaErrorCodes.ERROR_InterruptedByUserPause;
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_InterruptedByUserPause, eErrorCode.ToString(), gsFile);
                }
            }



            String sErrorCode = String.Empty;
            String sErrorMsg = String.Empty;
            String sTimeDifference = String.Empty;
            // Keeps a reference to the sent stream because the finally block below nulls
            // oMemoryStream; a MemoryStream's ToArray still returns its bytes after Close, which
            // the timestamp retry relies on.
            MemoryStream oSentStream = oMemoryStream;


            try
            {
                _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + nChunkOffset, LogActionStatus.Info, LogActionType.Info);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _logger.LogToFile("     XspManager UploadChunks GetResponse END " + nChunkOffset, LogActionStatus.Info, LogActionType.Info);

                    WebHeaderCollection responseHeaders = response.Headers;
                    LogHeaders(responseHeaders);

                    // Get the stream associated with the response.
                    using (Stream receiveStream = response.GetResponseStream())
                    {
                        // Pipes the stream to a higher level stream reader with the required encoding format.  
                        using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                        {
                            // The response body is read and discarded; the outcome comes only from
                            // the response headers.
                            readStream.ReadToEnd();
                            readStream.Close();

                            try
                            {
                                // A UserFlags header is parsed as an int and raised
                                // asynchronously; a missing header is logged, and a parse failure
                                // is swallowed by the empty catch.
                                if (responseHeaders["UserFlags"] != null)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + responseHeaders["UserFlags"].ToString(), LogActionStatus.Info, LogActionType.Error);
                                    this.UserFlagsEventInner.BeginInvoke(int.Parse(responseHeaders["UserFlags"].ToString()), null, null);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Info, LogActionType.Error);
                                }
                            }
                            catch
                            {
                            }

                            // Machine information is parsed from the headers only on the last
                            // chunk, and a failure there is logged without failing the upload.
                            if (bIsLastChunck == true)
                            {
                                try
                                {
                                    ParseMachineInfo(responseHeaders);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.Info, LogActionType.Error);
                                }
                            }
                            // Every successful response must carry errorCode, and TimeDifference
                            // is kept for the invalid-timestamp retry. A response without
                            // errorCode ends the upload with ERROR_XSPHandlerFailed.
                            if (responseHeaders["errorCode"] != null)
                            {
                                _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + responseHeaders["errorCode"].ToString(), LogActionStatus.Info, LogActionType.Error);
                                sErrorCode = responseHeaders["errorCode"];
                                sErrorMsg = responseHeaders["errorMessage"];

                                if (responseHeaders["TimeDifference"] != null)
                                {
                                    sTimeDifference = responseHeaders["TimeDifference"];
                                }
                            }
                            else
                            {
                                _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.Info, LogActionType.Error);
                                if (oMemoryStream != null) oMemoryStream.Close();

                                ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_XSPHandlerFailed, "Missing ErrorCode From XSP Server.");
                                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_XSPHandlerFailed, "Missing ErrorCode From XSP Server.", gsFile);
                            }
                        }
                        receiveStream.Close();

                    }
                    response.Close();
                }

                if (sslChange == true)
                {
                    Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                }
            }
            catch (WebException ex)
            {
                try
                {
                    if (request != null) request.Abort();
                }
                catch
                {
                }
                Boolean needSwitchProtocol = false;
                _logger.LogException("Exception Status: " + ex.Status);
                // This catch switches to https under the same conditions, but unlike the
                // write-phase handler it retries only while tries is within _maxNumberToTry.
                if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        uri = new Uri(serverName);
                        needSwitchProtocol = true;
                    }
                }
                _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Info, LogActionType.Error);

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 4 -- Number of Tries: " + tries, ex);
                    System.Threading.Thread.Sleep(5000);
                    gsFile.offset = nChunkOffset * chunkSize;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, needSwitchProtocol);
                }
                else
                {
                    if (oMemoryStream != null) oMemoryStream.Close();
                    if (request != null) request.Abort();
                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_NetworkUnavailable, ex.Message.ToString());
                    eErrorCode = DalvoniaErrorCodes.ERROR_NetworkUnavailable;
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_NetworkUnavailable, eErrorCode.ToString(), gsFile);
                }

            }
            catch (System.IO.IOException ex)
            {
                // An I/O failure while reading the response is not retried: the upload is reported
                // complete with ERROR_UploadCanceled, and ERROR_TransferFailed is returned.
                oMemoryStream.Close();
                //All errors in this catch is fatal
                _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.Info, LogActionType.Error);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERROR_UploadCanceled);
                eErrorCode = DalvoniaErrorCodes.ERROR_TransferFailed;
                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_TransferFailed, eErrorCode.ToString(), gsFile);
            }
            catch (Exception ex)
            {
                oMemoryStream.Close();
                if (request != null) request.Abort();
                _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Info, LogActionType.Error);
                // Other failures are retried with a fresh MemoryStream built from ToArray, because
                // the original has already been closed above.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks Exception Number of Tries: " + tries, ex);
                    System.Threading.Thread.Sleep(5000);
                    try { if (oMemoryStream != null) oMemoryStream.Close(); }
                    catch (Exception) { }
                    try
                    {
                        if (request != null) request.Abort();
                    }
                    catch
                    {
                    }
                    gsFile.offset = nChunkOffset * chunkSize;
                    return oUploadCompressedStream(new MemoryStream(oMemoryStream.ToArray()), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize);
                }

                ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_XSPHandlerFailed, ex.Message.ToString());
                eErrorCode = DalvoniaErrorCodes.ERROR_XSPHandlerFailed;
                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_XSPHandlerFailed, eErrorCode.ToString(), gsFile);
            }
            finally
            {
                if (oMemoryStream != null)
                {
                    oMemoryStream.Close();
                    oMemoryStream = null;
                }
                if (oFileStreamData != null)
                {
                    oFileStreamData = null;
                }
                if (request != null) request.Abort();
                System.GC.Collect();
            }

            DalvoniaErrorCodes eErrorCodeFromServer;
            // The errorCode header is converted to an int and cast to the error enum; this
            // conversion sits outside any try block, so a non-numeric value throws to the caller.
            eErrorCodeFromServer = (DalvoniaErrorCodes)Convert.ToInt32(sErrorCode);
            // An invalid-timestamp reply corrects the clock offset from TimeDifference through
            // FixTimeStamp and sends the chunk again without incrementing tries, using a copy of
            // the sent bytes.
            if (eErrorCodeFromServer == DalvoniaErrorCodes.ERROR_XSPHandlerInvalidTimeStamp)
            {
                _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + sTimeDifference.ToString(), LogActionStatus.Info, LogActionType.Error);
                FixTimeStamp(sTimeDifference, _TempFolder);
                gsFile.offset = nChunkOffset * chunkSize;
                return oUploadCompressedStream(new MemoryStream(oSentStream.ToArray()), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize);
                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_XSPHandlerInvalidTimeStamp, DalvoniaErrorCodes.ERROR_XSPHandlerInvalidTimeStamp.ToString(), gsFile);
            }

            // Any other server code, including success, is returned with the server's
            // errorMessage.
            return new XSPManager.ErrorInfo(eErrorCodeFromServer, sErrorMsg, gsFile);
        }
    }
}
