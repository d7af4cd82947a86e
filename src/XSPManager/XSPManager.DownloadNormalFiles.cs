/*
 * Downloads files from the XSP server over HTTP in chunks and writes each chunk at its own byte
 * position in a local file. GetNormalFilesThread sends one request per chunk with credential and
 * chunk headers. It reads the errorCode response header to choose between storing the chunk and
 * handling a server error, and reports progress, completion, abort and errors through the *Inner
 * callbacks. Retries, after a web failure or a timestamp correction, are recursive calls that
 * resume at the current chunk offset. The shared _abortSignal field is checked after every block
 * read and every chunk written, and GetSmallFiles clears it before a new download starts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Security.Cryptography; 
using Dalvonia;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using LanreNor;
using System.IO;
using System.Threading;





namespace Timeline.Online
{
    //////-----------------------------------------------------------------------
    //////queries of XSP Service
    //////-----------------------------------------------------------------------

    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Fetches the file content chunk by chunk, blocking the calling thread. Each key in files
        /// is the name sent to the server and each value is the local path written to. offset is
        /// the byte position to resume from, and tries counts retries against _maxNumberToTry.
        /// chunkSize is a plain parameter that the loop shrinks for a short file or the last chunk,
        /// so a recursive retry receives the shrunk value. Every path through the loop body
        /// returns, so the closing log at the end is reached only when files is empty.
        /// </summary>
        private void GetNormalFilesThread(String serverPageName, String userName, String password, String machineName, String GUID
            , Dictionary<string, string> files, int chunkSize, long fileSizeFromManager, long offset, int bufferSize, String fileHash
            , long fileCompressedSize, long fileUnCompressedSize, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager DownloadChunks", JalteTra.LogActionStatus.Complete, JalteTra.LogActionType.File);
            _logger.LogToFile("     XspManager DownloadChunks URI: " + serverPageName, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

            // ServicePointManager is process-wide, so every HTTPS request in the process goes
            // through ValidateRemoteCertificate from here on. Each call of this method adds the
            // handler once more.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // The file size is unknown until the first response arrives, which is why the loop
            // below relies on isFirstTime to make its first request.
            Int64 fileSizeFromXsp = 0;
            // Integer division rounds the resume offset down to a chunk boundary, for example
            // offset 2500 with chunkSize 1000 gives 2000. A chunkSize of zero throws
            // DivideByZeroException here.
            Int64 totalBytesRead = offset/chunkSize * chunkSize;
            Int64 totalBytesReadFromAllFiles = 0;

            foreach (KeyValuePair<string, string> eachFile in files)
            {
                // This is declared outside the try so that the catch blocks can retry from the
                // chunk that was in progress when the failure happened.
                Int64 totalBytesReadFromOneFile = 0;

                try
                {
                    // Creates the parent directory first, because FileStream fails when the folder
                    // of the local path does not exist.
                    string dir = System.IO.Path.GetDirectoryName(eachFile.Value);

                    if (!System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    // OpenOrCreate keeps bytes already on disk, which lets a resumed download
                    // write only from the offset onward. FileShare.Read lets other readers open
                    // the file while it is being written.
                    using (FileStream fileStream = new FileStream(eachFile.Value, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
                    {
                        Boolean isFirstTime = true;
                        // fileSizeFromXsp is still 0 on the first pass, so isFirstTime forces one
                        // request. For example, a 2500-byte file with chunkSize 1000 from offset 0
                        // requests offsets 0, 1000 and 2000. The third chunk is cut to 500, which
                        // moves the counter to 2500 and ends the loop.
                        for (totalBytesReadFromOneFile = offset; totalBytesReadFromOneFile < fileSizeFromXsp || isFirstTime; totalBytesReadFromOneFile += chunkSize)//in while loop we change the start offset of chunk so that we read a complete file from server.
                        {
                            _logger.LogToFile("     XspManager DownloadChunks FIRST line in Loop --------------------------------------- ", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                            _logger.LogToFile("     XspManager DownloadChunks Chunk offset: " + totalBytesReadFromOneFile.ToString(), JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                            // A fresh timestamp goes into each request and into the SH1 value, so
                            // a request can be rejected with ERR_XSP_INVALID_TIMESTAMP if the
                            // local clock differs from the server's.
                            string timeStamp = GetTimeStamp();

                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 START ", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);
                            byte[] encryptedFileName = new byte[eachFile.Key.Length];
                            // The server-side name is sent as Base64 of its UTF-8 bytes, so any
                            // character in it can travel in an HTTP header.
                            string eFileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(eachFile.Key));
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 END ", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                            isFirstTime = false;

                            _logger.LogToFile("     XspManager DownloadChunks filling headers START", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);
                            // A new request object is built for every chunk, because an
                            // HttpWebRequest is used for a single response.
                            HttpWebRequest request = WebRequest.Create(serverPageName) as HttpWebRequest;
                            request.Accept = "*/*";
                            request.Timeout = GetRequestTimeout((int)ERequestType.norm);
                            request.Headers.Add("userName", userName);
                            // The header carries the value SH1 computes from user name, password
                            // and timestamp, not the password passed in.
                            request.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
                            // CompareTo returns 0 when the two strings compare equal. In that case
                            // IsDeploy is sent as True even when Settings is not in deployment
                            // mode.
                            Boolean isDeploy = userName.CompareTo(password) == 0;
                            request.Headers.Add("IsDeploy", Settings.GetInstance().IsDeployment() || isDeploy ? "True" : "False");
                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("GUID", GUID);
                            request.Headers.Add("FileHash", fileHash);
                            request.Headers.Add("fileCompressedSize", fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", fileUnCompressedSize.ToString());
                            request.Headers.Add("BuildNumber", _BuildNumber.ToString());
                            request.Headers.Add("Action", "GetChunkOfFile");
                            request.Headers.Add("timeStamp", timeStamp);
                            request.Headers.Add("fileName", eFileName);
                            // The chunk position comes from the per-file counter, while fileSize
                            // repeats the size the caller supplied rather than the one learned
                            // from the server.
                            request.Headers.Add("chunkOffset", totalBytesReadFromOneFile.ToString());
                            request.Headers.Add("chunkSize", chunkSize.ToString());
                            request.Headers.Add("fileSize", fileSizeFromManager.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sMachineID);
                            request.UserAgent = _userAgent;

                            // buffSize is the most bytes asked of a single Read. It is reset from
                            // bufferSize for every chunk because it shrinks near the end of the
                            // previous chunk.
                            int buffSize = bufferSize;
                            int dataoffset = 0;

                            byte[] all = null; // sized to the answer below (chunkSize may be Int32.MaxValue: the whole file)

                            string invalidTimeDifference = string.Empty;
                            _logger.LogToFile("     XspManager DownloadChunks filling headers END", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                            _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", JalteTra.LogActionStatus.Complete, JalteTra.LogActionType.Trace);
                            // GetResponse throws WebException for timeouts and failed connections;
                            // that exception is handled by the outer catch, which retries.
                            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                            {
                                _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", JalteTra.LogActionStatus.Complete, JalteTra.LogActionType.Trace);
                                using (Stream sgStream = response.GetResponseStream())
                                {
                                    WebHeaderCollection webHeaderCollection = response.Headers;
                                    LogHeaders(webHeaderCollection);
                                    _logger.LogToFile("     XspManager DownloadChunks after getting ResponseHeaders", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                                    // Every response is expected to carry errorCode. Without it
                                    // the download stops with an internal error before anything is
                                    // parsed.
                                    if (webHeaderCollection["errorCode"] == null)
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, "Missing ErrorCode From XSP Server.");
                                        return;
                                    }

                                    long status = long.Parse(webHeaderCollection.Get("errorCode"));
                                    _logger.LogToFile("     XspManager DownloadChunks ErrorCode From Server: " + (DalvoniaErrorCodes)Convert.ToInt32(webHeaderCollection["errorCode"].ToString())
                                        , JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);

                                    // Only the presence of MachineStatus is checked. The callback
                                    // gets the default MachineStatusInfo, not data from the
                                    // header.
                                    if (webHeaderCollection["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner(default(MachineStatusInfo));
                                    }

                                    // Code 0 means the body holds the requested chunk; any other
                                    // code goes to the switch below.
                                    if (Convert.ToInt32(webHeaderCollection["errorCode"].ToString()) == 0)
                                    {
                                        if (webHeaderCollection.Get("fileSize") != null)
                                        {
                                            // The size from the server drives the loop condition.
                                            // If the header is absent, the size from an earlier
                                            // chunk is kept.
                                            fileSizeFromXsp = long.Parse(webHeaderCollection.Get("fileSize"));
                                        }

                                        int countBytesReadFromOneInputBlock = 0;

                                        // Shrinks the chunk when the whole file is smaller, so the
                                        // buffer matches what the server sends.
                                        if (fileSizeFromXsp < chunkSize)
                                        {
                                            chunkSize = (int)fileSizeFromXsp;
                                        }

                                        // Bytes left after the chunk-aligned position decide the
                                        // size of the last chunk. With 2500 bytes and
                                        // totalBytesRead 2000, remainingChunk is 500, and
                                        // chunkSize becomes 500 for this and any later use.
                                        Int64 remainingChunk = fileSizeFromXsp - totalBytesRead;
                                        if (remainingChunk <= chunkSize)
                                        {
                                            chunkSize = (int)remainingChunk;
                                        }

                                        // Keeps one Read from asking for more than the chunk
                                        // holds.
                                        if (chunkSize < buffSize)
                                        {
                                            buffSize = chunkSize;
                                        }

                                        Int64 remainingHunk = chunkSize;

                                        // The buffer is exactly one chunk. It is written to disk
                                        // whole after the response is closed.
                                        all = new byte[chunkSize];
                                        Int64 writtenBytesOfChunk = 0;

                                        /*stopwatch is used to fititate our updating download progress events.its resolution is 250 ms*/
                                        DateTime fileDownloadTimeStart = new DateTime(0);

                                        Int32 bytesReadFromXspStream = 0;

                                        // Reads until the chunk is complete. A Read may return
                                        // fewer bytes than asked, so dataoffset and remainingHunk
                                        // track how far the buffer is filled.
                                        while (remainingHunk != 0)
                                        {
                                            try
                                            {
                                                countBytesReadFromOneInputBlock = sgStream.Read(all, dataoffset, buffSize);
                                                // A Read result of 0 means the stream has ended.
                                                // Turning it into an IOException stops a chunk with
                                                // missing bytes from looping forever or being
                                                // written.
                                                if (countBytesReadFromOneInputBlock == 0)
                                                    throw new System.IO.IOException("Response stream ended before the chunk was complete.");
                                            }
                                            catch (System.IO.IOException ioe)
                                            {
                                                // Closes the file and aborts the request before
                                                // reporting ERR_XSP_DOWNLOAD, so no partial chunk is
                                                // written.
                                                fileStream.Close();
                                                if (request != null)
                                                    request.Abort();
                                                _logger.LogException("     XspManager Download Chunks IOException: " + ioe.Message, ioe);

                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_DOWNLOAD, ioe.Message);
                                                return;
                                            }

                                            bytesReadFromXspStream += countBytesReadFromOneInputBlock;
                                            dataoffset += countBytesReadFromOneInputBlock;
                                            remainingHunk -= countBytesReadFromOneInputBlock;
                                            // Narrows the last Read to the bytes still owed so it
                                            // cannot write past the buffer. For example, a
                                            // 1000-byte chunk with a 400-byte buffer reads 400,
                                            // 400, then 200.
                                            if (remainingHunk < buffSize)
                                            {
                                                buffSize = (int)remainingHunk;
                                            }
                                            // This is the progress figure: the chunk start plus
                                            // bytes read so far in this chunk.
                                            totalBytesReadFromAllFiles = totalBytesRead + bytesReadFromXspStream;
                                            writtenBytesOfChunk += countBytesReadFromOneInputBlock;

                                            // fileDownloadTimeStart starts at DateTime(0), so the
                                            // first block always reports. After that, reports come
                                            // at most every 250 ms and once at the end of each
                                            // chunk.
                                            if (DateTime.Now - fileDownloadTimeStart > new TimeSpan(0, 0, 0, 0, 250)
                                                || remainingHunk == 0)
                                            {
                                                DownloadProgressInner(eachFile.Value.ToString(), totalBytesReadFromAllFiles, fileSizeFromXsp, 1, writtenBytesOfChunk, false);
                                                fileDownloadTimeStart = DateTime.Now;
                                                // writtenBytesOfChunk is reset here, so each
                                                // progress event carries the bytes read since the
                                                // previous event.
                                                writtenBytesOfChunk = 0;
                                            }

                                            // Throttling runs after every block, then a pending
                                            // abort is honoured before the next Read.
                                            ThrottleInner();
                                            /*cancel is used to cancel our downloading files.*/
                                            if (_abortSignal == true)
                                            {
                                                fileStream.Close();
                                                if (request != null)
                                                    request.Abort();
                                                _logger.LogToFile("     XspManager Download Chunks User Abort", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.File);
                                                DownloadAbortedInner(eachFile.Value.ToString());
                                                return;
                                            }
                                        } //while

                                        // Advances the chunk-aligned counter by the possibly
                                        // shrunk chunk size, keeping it in step with the loop
                                        // counter for the next remainingChunk calculation.
                                        totalBytesRead += chunkSize;
                                    }
                                    else
                                    {
                                        // The file is closed before any error case, so the
                                        // File.Delete calls below act on a closed file.
                                        fileStream.Close();

                                        long errorCode = Convert.ToInt32(webHeaderCollection["errorCode"].ToString());
                                        switch ((DalvoniaErrorCodes)errorCode)
                                        {
                                            case DalvoniaErrorCodes.ERR_XSP_INVALID_TIMESTAMP:
                                                sgStream.Close();

                                                // The server may send its clock difference. An empty
                                                // string is passed on when the header is absent.
                                                if (webHeaderCollection.Get("TimeDifference") != null)
                                                {
                                                    invalidTimeDifference = webHeaderCollection.Get("TimeDifference").ToString();
                                                }
                                                _logger.LogToFile("     XspManager Download Chunks InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                // After FixTimeStamp adjusts the time offset, the
                                                // download restarts from the current chunk with
                                                // tries reset to 0, so a timestamp error does not
                                                // use up web retries.
                                                FixTimeStamp(invalidTimeDifference, _TempFolder);
                                                GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, totalBytesReadFromOneFile, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, 0, sUserID, sMachineID);
                                                return;

                                            case DalvoniaErrorCodes.ERR_FILE_DOWNLOAD:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks IoError (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                // The partial file is deleted and completion is
                                                // reported as failed through BeginInvoke, so the
                                                // delegate runs asynchronously and this method
                                                // returns at once.
                                                ProgressDownloadSingleCompleteInner.BeginInvoke(eachFile.Value.ToString(), false, DalvoniaErrorCodes.ERR_FILE_DOWNLOAD, 0, null, null);
                                                return;

                                            case DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Internal Exception (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                // Partial files are deleted for this case and the
                                                // suspension cases, and the server's errorMessage
                                                // header is passed on.
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, webHeaderCollection["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.ERR_XSP_MACHINE_SUSPENDED:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks MachineSuspended (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_MACHINE_SUSPENDED, webHeaderCollection["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.ERR_XSP_ACCOUNT_SUSPENDED:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks AccountSuspended (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_ACCOUNT_SUSPENDED, webHeaderCollection["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.ERR_XSP_USER_SUSPENDED:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks UserSuspended (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_USER_SUSPENDED, webHeaderCollection["errorMessage"].ToString());
                                                return;

                                            // Unlike the other server errors, an expired account
                                            // leaves the partial file on disk.
                                            case DalvoniaErrorCodes.ERR_XSP_ACCOUNT_EXPIRED:
                                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_ACCOUNT_EXPIRED, webHeaderCollection["errorMessage"].ToString());
                                                return;

                                            default:
                                                File.Delete(eachFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Default Case (Server Side): " + webHeaderCollection["errorCode"].ToString(), JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Error);
                                                // Unknown codes are passed on unchanged as
                                                // DalvoniaErrorCodes values.
                                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(webHeaderCollection["errorCode"].ToString()), webHeaderCollection["errorMessage"].ToString());
                                                return;
                                        }
                                    }
                                }
                                response.Close();
                            }

                            try
                            {
                                // Seeking to the chunk's own position makes a retried chunk
                                // overwrite the same bytes instead of appending. Flush pushes the
                                // data to the file before the next request is sent.
                                fileStream.Seek(totalBytesReadFromOneFile, SeekOrigin.Begin);
                                fileStream.Write(all, 0, all.Length);
                                fileStream.Flush();
                            }
                            catch (System.IO.IOException ioe)
                            {
                                _logger.LogException("     XspManager Download Chunks :: " + ioe.Message, ioe);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_FILE_DOWNLOAD, ioe.Message);
                                return;
                            }
                            catch (System.Net.WebException webEx)
                            {
                                // Aborts the request before either sleeping 5 seconds and retrying
                                // from this chunk, or giving up once tries passes _maxNumberToTry.
                                if (request != null)
                                    request.Abort();
                                _logger.LogException("     XspManager Download Chunks :: " + webEx.Message, webEx);
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), webEx);
                                    Thread.Sleep(5 * 1000);
                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                                files, chunkSize, fileSizeFromManager, totalBytesReadFromOneFile, bufferSize, fileHash,
                                                fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);

                                }
                                else
                                {
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_DOWNLOAD, webEx.Message);
                                }
                                return;
                            }
                            catch (Exception e)
                            {
                                _logger.LogException("     XspManager Download Chunks :: " + e.Message, e);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, e.Message);
                                return;
                            }

                            // Also checks for abort between chunks, after the chunk is on disk, so
                            // a later resume can start at the next offset.
                            if (_abortSignal == true)
                            {
                                fileStream.Close();
                                DownloadAbortedInner(eachFile.Value.ToString());
                                return;
                            }

                        }
                        fileStream.Close();

                        // Success is reported with the size the server gave, then the method
                        // returns.
                        ProgressDownloadSingleCompleteInner(eachFile.Value.ToString(), true, DalvoniaErrorCodes.ERR_SUCCESS, fileSizeFromXsp);
                        return;
                    }

                }
                catch (System.Net.WebException we)
                {
                    _logger.LogException("     XspManager Download Chunks WebException: " + we.Message, we);
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), we);
                        Thread.Sleep(5 * 1000);
                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                    files, chunkSize, fileSizeFromManager, totalBytesReadFromOneFile, bufferSize, fileHash,
                                    fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);

                    }
                    else
                    {
                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_DOWNLOAD, we.Message);
                    }
                    return;
                }
                catch (System.IO.IOException ioe)
                {
                    _logger.LogException("     XspManager Download Chunks IoError: " + ioe.Message, ioe);
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_FILE_DOWNLOAD, ioe.Message);
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogException("     XspManager Download Chunks Exception: " + e.Message, e);
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, e.Message);
                    return;
                }


            } //foreach

            _logger.LogToFile("     XspManager Download Chunks", JalteTra.LogActionStatus.End, JalteTra.LogActionType.File);
            return;
        }

        /// <summary>
        /// Starts a small-file download on the calling thread, with tries starting at 0.
        /// </summary>
        public void GetSmallFiles(string serverName, string userName, string password, String machineName, String GUID,
            OnlineHandlerBase.GSFile[] gsFiles, string sUserID, string sMachineID)
        {
            // Clears any earlier abort request so it does not cancel the new download at its first
            // check.
            _abortSignal = false;
            GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
        }

    }
}
