/*
 * Uploads one file to an XSP server as a series of HTTP POST requests. Each request carries one
 * chunk of bytes as its body, with file, account and position data in its headers. SendChunkes
 * either passes flagged non-archive files to UploadCompressdOntheFlyChunkes or opens the source as
 * a COM stream. In the second case it seeks to each chunk, writes it in bufferSize slices with
 * progress, throttling and abort checks, then acts on the server's errorCode header. Retries,
 * timestamp corrections and http-to-https switches restart the method recursively from the chunk
 * set in gsFile.offset. Results go to UploadCompleteInner or ErrorOccurredInner; _abortSignal
 * stops a transfer and _bPause decides whether that stop is reported.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Runtime.InteropServices.ComTypes;
using Timeline.Online.Classes;

using Dalvonia;
using Dalvonia.InvisibleConfig;

namespace Timeline.Online
{
    public partial class XSPManager : Timeline.Online.XspHandler
    {
        #region SendChunkes
        /// <summary>
        /// Retries call SendChunkes again with the same account and chunk arguments. serverName may
        /// have been switched to https, and tries grows by one, or is reset to 0 after
        /// InvalidTimeStamp, and is checked against _maxNumberToTry. gsFile carries the resume
        /// point in offset and is changed in place. sslChange is true when this call follows an
        /// http-to-https switch, and a successful chunk then records the forced-SSL marker. Every
        /// retry path calls SendChunkes and then returns, so only the innermost call reports the
        /// outcome.
        /// </summary>
        private void SendChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID,  bool sslChange=false)
        {
            #region Force SSL
            // Only the http prefix is rewritten and any other address is used as given; the same
            // rewrite also happens after certain WebExceptions below.
            if (serverName.StartsWith("http://") && Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }
            #endregion

            #region System Backup
            // UNCToMappedDrive rewrites the destination, then the two replacements drop every
            // colon and turn DirectorySeparatorChar into AltDirectorySeparatorChar. On Windows a
            // result of Z:\docs\a.txt becomes Z/docs/a.txt, which is what the fileName header then
            // carries.
            if (Settings.GetInstance().IsSystemBackup()) {
                gsFile.fileDestination = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(gsFile.fileDestination);
                gsFile.fileDestination = gsFile.fileDestination.Replace(":", "").Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            #endregion

            // Tests the bit with value 2 in nFileFlags; Convert.ToBoolean is true for any nonzero
            // result of the mask.
            bool bFileOnFlight = System.Convert.ToBoolean(gsFile.nFileFlags & 2ul);

            // Non-archive files with that bit go to UploadCompressdOntheFlyChunkes and this method
            // does nothing more for them. Data archives take the chunked path below whatever the
            // bit says.
            if (gsFile.isDalvoniaDataArchive == false && bFileOnFlight) //coming from backup 
            {
                UploadCompressdOntheFlyChunkes(serverName,  userName,  password,  machineName,  GUID,  chunkSize,  bufferSize, gsFile,  tries,  sMachineID,  sUserID);
            }
            else {
                // Thumbnails upload fileSource instead of sBackupFileSource. The assignment writes
                // into gsFile, so it also holds for retries of this upload.
                gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;  //if Thumbnail, send original file

                _logger.LogToFile("     XspManager UploadChunks ", JalteTra.LogActionStatus.BEGIN_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);
                _logger.LogToFile("     XspManager UploadChunks URI: " + serverName, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);
                _logger.LogToFile("     XspManager UploadChunks fileName : " + gsFile.sBackupFileSource, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);

                try
                {

                    ComStreamWrapper cs = null;

                    IStream stm = null;
                    // SHCreateStreamOnFile opens sBackupFileSource as a COM IStream returned
                    // through stm. ComStreamWrapper wraps it below so chunks can be read with
                    // Length, Seek and Read.
                    LanreNor.SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref stm);

                    // In this branch the bit with value 2 can only be set on data archives, since
                    // non-archives with it took the on-the-fly path. A zero compressed size is
                    // filled from the length of fileSource, and a missing or empty file throws,
                    // which the outer catch reports as GenismSoftError. Example: fileSize 5,000,
                    // fileCompressedSize 0 and a 1,200-byte fileSource give fileCompressedSize
                    // 1,200.
                    if (gsFile.fileCompressedSize == 0 && gsFile.fileSize > 0 && (gsFile.nFileFlags & 2ul) == 2ul)
                    {
                        if (System.IO.File.Exists(gsFile.fileSource))
                        {
                            gsFile.fileCompressedSize = new FileInfo(gsFile.fileSource).Length;
                            if (gsFile.fileCompressedSize == 0)
                                throw new Exception("Invalid file size -- 0 bytes for file: " + gsFile.fileDestination);
                        }
                        else
                            throw new Exception("Invalid file size -- 0 bytes for file: " + gsFile.fileDestination);

                    }

                    // The using block disposes the wrapper on every return from inside the loop,
                    // including after a recursive retry, in addition to the explicit Close calls.
                    using (cs = new ComStreamWrapper(stm))
                    {


                        bool bComplete = false;
                        // Rounds up so a partial tail counts as a chunk: length 10,485,760 with
                        // chunkSize 4,194,304 gives 2.5, so 3 chunks. A zero-length file gives 0.
                        long nTotalChunk = (long)Math.Ceiling(((double)(cs.Length) / (double)chunkSize));
                        long currentPosition = gsFile.offset;
                        // Integer division picks the chunk that holds the resume offset: offset
                        // 8,388,608 gives chunk 2, and offset 5,000,000 gives chunk 1.
                        long currentChunk = currentPosition / chunkSize;
                        long bytesLeft = 0;
                        bool bLast = false;
                        int curChunkSize = chunkSize;
                        long TotalFileSize = cs.Length;
                        // totalCurChunk counts bytes taken as already on the server: the resume
                        // offset rounded down to a chunk boundary. Offset 5,000,000 with chunkSize
                        // 4,194,304 gives 4,194,304, so a partly sent chunk is sent again in full.
                        long totalCurChunk = (0 + (gsFile.offset / chunkSize * chunkSize));
                        long transferredLength = 0;
                        //dirty solution for 0KB file
                        byte[] sendBuffer;
                        // uriAddress is built once per call; the per-chunk WebException handler
                        // rebuilds it after switching to https, before retrying.
                        Uri uriAddress = new Uri(serverName);

                        _logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + nTotalChunk, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);
                        _logger.LogToFile("Chunk Size: " + chunkSize);

                        // The file-name part of fileSource is sent in the fileGUID header of every
                        // chunk.
                        string fileGUID = System.IO.Path.GetFileName(gsFile.fileSource);

                        // The loop starts at the resume chunk. For a zero-length file nTotalChunk
                        // is 0, so only the second clause lets a pass run; that pass sets bLast,
                        // which ends the loop after one empty request.
                        for (int z = (int)currentChunk; z < nTotalChunk || ((cs.Length == 0) && (bLast == false)); z++)
                        {

                            _logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", JalteTra.LogActionStatus.BEGIN_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);
                            _logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + z.ToString(), JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);

                            string timeStamp = GetTimeStamp();

                            // A new request is built for every chunk, each with its own timestamp
                            // and credential header.
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriAddress);
                            request.Method = "POST";
                            request.ContentType = "application/octet-stream";
                            request.KeepAlive = true;
                            request.Accept = "*/*";
                            request.UserAgent = _userAgent;

                            // A file no larger than one chunk goes out whole in one request marked
                            // isLast. A 3,000-byte file with chunkSize 4,194,304 sends 3,000
                            // bytes, and a zero-length file sends a zero-byte body.
                            if (curChunkSize >= cs.Length)
                            {
                                sendBuffer = new byte[cs.Length];
                                curChunkSize = (int)cs.Length;
                                bLast = true;
                            }
                            else if ((gsFile.offset + curChunkSize) >= cs.Length)
                            {
                                // gsFile.offset stays fixed within one call, so this case matches
                                // when a resumed call's offset already lies in the final chunk.
                                // Length 10,485,760 with offset 8,388,608 gives curChunkSize
                                // 2,097,152.
                                bLast = true;
                                curChunkSize = (int)(cs.Length - gsFile.offset);
                                sendBuffer = new byte[curChunkSize];
                                _logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);

                            }

                            // The buffer is allocated again at curChunkSize on every pass,
                            // replacing the allocations in the branches above. The finally block
                            // nulls sendBuffer after each request, so each chunk needs a fresh
                            // array.
                            sendBuffer = new byte[curChunkSize];

                            // The read position comes from the chunk index, not from
                            // gsFile.offset: chunk 2 with chunkSize 4,194,304 reads from byte
                            // 8,388,608. The same value is sent in the chunkOffset header.
                            currentPosition = (long)z * (long)chunkSize;

                            cs.Seek(currentPosition, 0);
                            cs.Read(sendBuffer, 0, curChunkSize);

                            // The destination path is sent as Base64 of its UTF-8 bytes, which
                            // keeps non-ASCII path characters out of the raw header value.
                            string b64FileName = Convert.ToBase64String(Encoding.UTF8.GetBytes(gsFile.fileDestination));

                            _logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);
                            _logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_OPERATION);

                            try
                            {
                                // The timeout depends only on chunkSize through GetRequestTimeout,
                                // so it is the same for every chunk of the file.
                                request.Timeout = GetRequestTimeout(chunkSize);
                                request.KeepAlive = true;
                                // With write buffering off, the body goes straight to the
                                // connection instead of being held in memory. HttpWebRequest then
                                // needs ContentLength before the request stream is opened, which
                                // is why it is set at the end of this block.
                                request.AllowWriteStreamBuffering = false;
                                request.Headers.Add("Email", userName);
                                // The passWord header holds SH1's result over the user name, the
                                // password and this request's timeStamp, which also goes out in
                                // the TimeStamp header. An InvalidTimeStamp reply is handled
                                // further down by FixTimeStamp and a restart.
                                request.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
                                // CompareTo returns 0 when the user name and password compare
                                // equal. That case, or the deployment setting, sends IsDeploy as
                                // True.
                                bool isDeployUser = userName.CompareTo(password) == 0;
                                request.Headers.Add("IsDeploy", Settings.GetInstance().IsDeployment() || isDeployUser ? "True" : "False");
                                request.Headers.Add("machineName", sEncodeBase64(machineName));
                                request.Headers.Add("MachineGUID", GUID);
                                request.Headers.Add("CheckDeletedStatus", "True");
                                request.Headers.Add("CheckUnConfirmed", "True");
                                request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
                                request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());

                                request.Headers.Add("Exif", gsFile.exifDataAsXML);

                                request.Headers.Add("fileCost", gsFile.fileCost.ToString());

                                request.Headers.Add("fileGUID", fileGUID.ToString());

                                // The hash of the destination path and file hash keys the
                                // FailedElasticDB entry. FailedES is 1 when an earlier upload of
                                // this file got ElasticInsertFailed and was added below; a later
                                // successful chunk removes the entry again.
                                ulong failedElasticHash = Classes.FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                                bool isFailedElastic = FailedElasticDB.Instance().IsFileFailed(failedElasticHash);
                                _logger.LogToFile("*SendChunks* Is Failed Elastic: " + isFailedElastic.ToString());
                                request.Headers.Add("FailedES", isFailedElastic ? "1" : "0");

                                // The CSE setting is read for every chunk and only affects files
                                // that are not data archives.
                                bool isCSEEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                                
                                // Action is chosen in this order. Data archives use PutData or
                                // SendLogs by archiveType, and other archive types send no Action
                                // header. Other files use PutCSEFile when CSE is on, else
                                // UploadSQLBackupFiles for SQL backups, else PutChunkedFile.
                                if (gsFile.isDalvoniaDataArchive)
                                {
                                    if (gsFile.archiveType == LanreNor.UploadArchiveType.Data)
                                    {
                                        request.Headers.Add("Action", "PutData");

                                        // MachineKey is sent only when it is not null, not empty
                                        // and not the string 0.
                                        if (!string.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                                            request.Headers.Add("MachineKey", gsFile.machineKey);
                                            
                                    }
                                    else if (gsFile.archiveType == LanreNor.UploadArchiveType.Log)
                                    {
                                        request.Headers.Add("Action", "SendLogs");
                                        request.Headers.Add("Name", gsFile.FileName);
                                        request.Headers.Add("Comments", "");
                                    }
                                }
                                else
                                {
                                    #region To change Request Header abased on CSE 
                                    // CSE uploads send gsFile's CSE GUID and encrypted password
                                    // fields together with the PutCSEFile action.
                                    if (isCSEEnabled)
                                    {
                                        request.Headers.Add("Action", "PutCSEFile");
                                        request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                                        request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                                    }
                                    else if (gsFile.IsSQLDBBackup)
                                        request.Headers.Add("Action", "UploadSQLBackupFiles");
                                    else
                                        request.Headers.Add("Action", "PutChunkedFile");
                                    #endregion

                                    // Setting a header through the indexer replaces the Exif value
                                    // added earlier instead of appending a second one, so the
                                    // header keeps a single value.
                                    request.Headers["Exif"] = gsFile.exifDataAsXML;
                                }

                                request.Headers.Add("TimeStamp", timeStamp);
                                
                                // fileSize is the length of the stream actually uploaded,
                                // sBackupFileSource or fileSource for thumbnails.
                                // fileCompressedSize and fileUnCompressedSize are taken from
                                // gsFile as they stand.
                                request.Headers.Add("fileSize", cs.Length.ToString());


                                request.Headers.Add("fileName", b64FileName);
                                request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
                                request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
                                request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());

                                
                                // chunkOffset is z * chunkSize, this chunk's byte position in the
                                // uploaded stream. isLast tells the server whether this chunk is
                                // the final one.
                                request.Headers.Add("chunkOffset", currentPosition.ToString());
                                request.Headers.Add("isLast", bLast.ToString());

                                // Clearing bit 0x4000000 writes into gsFile.nFileFlags, so the
                                // cleared bit also holds for later chunks, retries and anything
                                // else sharing this gsFile.
                                if (!Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                    gsFile.nFileFlags &= ~(ulong)0x4000000;

                                request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
                                // The OCR headers are added only when the setting is on and every
                                // bit of ocrFlag is set in the flags.
                                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() && (gsFile.nFileFlags & ocrFlag) == ocrFlag)
                                {
                                    request.Headers.Add("OCRLanguage", ((int)gsFile.OCRLanguage).ToString());
                                    request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
                                }
                                request.Headers.Add("DriveType", ((int)gsFile.DriveType).ToString());
                                request.Headers.Add("FileHash", gsFile.fileHash.ToString());
                                request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());

                                request.Headers.Add("isAbort", "False");
                                // SOAPAction stays PutChunkedFile whatever Action header was
                                // chosen above.
                                request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
                                request.Headers.Add("ChunkSize", chunkSize.ToString());
                                request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
                                request.Headers.Add("UserID", sUserID);
                                request.Headers.Add("MachineID", sEncodeBase64(sMachineID));
                                
                                #region Time Stamp


                                _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate.ToString(), JalteTra.LogActionStatus.BEGIN_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);

                                request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());                                
                                request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());

                                #endregion

                                // This value must equal the bytes written to the request stream
                                // below, which is the whole of sendBuffer.
                                request.ContentLength = sendBuffer.Length;
                            }
                            catch (Exception ex)
                            {
                                // Any failure while building headers, such as a header value the
                                // collection rejects, ends the whole upload with IOError and no
                                // retry.
                                if (cs != null) cs.Close();
                                _logger.LogException("     XspManager UploadChunks Filling headers Exception  " + ex.Message, ex);
                                UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);
                                return;
                            }
                            _logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);

                            //Writing data on requestStream
                            string uErrorCode = string.Empty;
                            string uErrorMessage = string.Empty;
                            string uTimeDiff = string.Empty;

                            // fs reads from sendBuffer itself, and each Read below copies the next
                            // slice to the front of that same array. The front bytes have already
                            // been sent by then, and the source range starts at or after
                            // BufferSize, so the two ranges never overlap. Write(sendBuffer, 0,
                            // readBytes) therefore sends the chunk in order. A 10,000-byte chunk
                            // with BufferSize 4,096 goes out as 4,096, 4,096 and 1,808 bytes.
                            Stream fs = new MemoryStream(sendBuffer);
                            try
                            {

                                #region timers

                                int readBytes = 0;
                                int readBuffer = 0;
                                int BufferSize = bufferSize;
                                // When bufferSize is at least the chunk length, BufferSize is cut
                                // to that length so the whole chunk goes out in one write.
                                if (BufferSize < sendBuffer.Length)
                                {
                                    readBytes = fs.Read(sendBuffer, 0, BufferSize);
                                }
                                else
                                {
                                    readBytes = fs.Read(sendBuffer, 0, sendBuffer.Length);
                                    BufferSize = sendBuffer.Length;
                                }

                                // writeLength is the number of bytes of this chunk still to write.
                                // Each pass subtracts the readBytes just written, so it reaches
                                // zero right after the last slice.
                                long writeLength = fs.Length;


                                // Starting at DateTime(0) makes the first progress check below
                                // pass at once.
                                DateTime dtCurentTimeDFF = new DateTime(0);

                                #endregion

                                _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);
                                // The connection is opened here, after ContentLength is set; a
                                // failure surfaces as WebException and goes to the retry handler
                                // below.
                                Stream dataStream = request.GetRequestStream();
                                _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);


                                int numberOfBytesSent = 0;
                                // Each pass checks for abort, writes the slice at the front of
                                // sendBuffer, loads the next slice, reports progress, throttles
                                // and checks for abort again.
                                while (writeLength != 0)
                                {
                                    // to abort
                                    if (_abortSignal == true)
                                    {
                                        // An abort between slices closes both streams and aborts
                                        // the request. A paused transfer returns without any
                                        // completion callback, while a plain stop reports
                                        // SyncStoped; the same steps repeat after the write and
                                        // after the loop.
                                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);
                                        cs.Close();

                                        fs.Close();

                                        if (request != null) request.Abort();
                                        if (!_bPause)
                                        {
                                            UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.SyncStoped);
                                        }
                                        _logger.LogToFile("     XspManager UploadChunks ", JalteTra.LogActionStatus.END_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);
                                        return;
                                    }

                                    // write to the body stream

                                    try
                                    {
                                        // readBytes is the size of the slice now at the front of
                                        // sendBuffer.
                                        dataStream.Write(sendBuffer, 0, readBytes);
                                    }
                                    catch (System.IO.IOException ex)
                                    {

                                        cs.Close();
                                        if (request != null) request.Abort();
                                        // A failed body write retries the same chunk after 5
                                        // seconds while tries is at most _maxNumberToTry, and
                                        // reports NotConnected once tries passes the limit. Either
                                        // way this call returns, so the recursive call owns the
                                        // rest of the upload.
                                        if (tries <= _maxNumberToTry)
                                        {
                                            _logger.LogException(ex.Message);
                                            _logger.LogException("     XspManager UploadChunks IOException 1 -- Number of Tries: " + tries.ToString(), ex);
                                            Thread.Sleep(5000);

                                            if (cs != null) cs.Close();

                                            if (request != null) request.Abort();
                                            // Setting the offset to z * chunkSize makes the
                                            // recursive call start at this same chunk and send it
                                            // again from its first byte.
                                            gsFile.offset = (long)z * (long)chunkSize;
                                            SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                                        }
                                        else
                                        {
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NotConnected, ex.Message.ToString());
                                        }



                                        return;
                                    }

                                    // readBuffer sums the bytes of this chunk written so far; the
                                    // guard stops adding once it reaches curChunkSize.
                                    if (readBuffer < curChunkSize)
                                        readBuffer += readBytes;

                                    writeLength = writeLength - readBytes;

                                    try
                                    {
                                        // A failed read is only logged, and readBytes then keeps
                                        // its previous value.
                                        readBytes = fs.Read(sendBuffer, 0, BufferSize);
                                    }
                                    catch (Exception ReadException) { _logger.LogException("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ReadException.Message, ReadException); }




                                    // transferredLength is progress through the whole file: bytes
                                    // of chunks already confirmed plus bytes written in this one.
                                    // Resuming at chunk 1 with chunkSize 4,194,304, after one
                                    // 4,096-byte slice, gives 4,194,304 + 4,096 = 4,198,400.
                                    transferredLength = totalCurChunk + readBuffer;
                                    numberOfBytesSent += readBytes;

                                    // Progress is raised at most once per 250 ms, and always once
                                    // the chunk's last slice is written, so each chunk's final
                                    // figure is reported.
                                    if (DateTime.Now - dtCurentTimeDFF > new TimeSpan(0, 0, 0, 0, 250) || writeLength == 0)
                                    {
                                        // BeginInvoke runs the progress delegate asynchronously,
                                        // so the loop doesn't wait for its handlers.
                                        // numberOfBytesSent is reset afterwards so the next report
                                        // counts from here.
                                        base.UploadProgressInner.BeginInvoke(gsFile.fileSource, transferredLength, TotalFileSize, 1, numberOfBytesSent, false, null, null);
                                        dtCurentTimeDFF = DateTime.Now;
                                        numberOfBytesSent = 0;
                                    }


                                    // Throttling
                                    ThrottleInner();

                                    // to abort
                                    if (_abortSignal == true)
                                    {
                                        // Checked again after the write and the throttle, so an
                                        // abort set during throttling stops the transfer before
                                        // the next slice.
                                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);
                                        cs.Close();

                                        fs.Close();

                                        if (request != null) request.Abort();
                                        if (!_bPause)
                                        {
                                            UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.SyncStoped);
                                        }
                                        _logger.LogToFile("     XspManager UploadChunks ", JalteTra.LogActionStatus.END_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);
                                        return;
                                    }

                                    // bComplete marks that the counted bytes reached the file
                                    // length, so an abort after this chunk is confirmed is still
                                    // reported as a successful upload.
                                    if (transferredLength == TotalFileSize)
                                    {
                                        bComplete = true;
                                    }

                                }

                                // to abort
                                if (_abortSignal == true)
                                {
                                    // An abort after the last slice still stops before the
                                    // response is read, so the server's answer for this chunk is
                                    // never examined.
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);
                                    cs.Close();

                                    fs.Close();

                                    if (request != null) request.Abort();



                                    if (!_bPause)
                                    {
                                        UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.SyncStoped);
                                    }
                                    _logger.LogToFile("     XspManager UploadChunks ", JalteTra.LogActionStatus.END_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);

                                    return;
                                }

                                // The whole body has been written here, so the memory stream is
                                // closed before waiting for the reply.
                                fs.Close();

                                _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + z, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);


                                // GetResponse throws WebException for HTTP error statuses as well
                                // as for network failures, so both reach the retry handler below.
                                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                                {

                                    _logger.LogToFile("     XspManager UploadChunks GetResponse END " + z, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ON_DATA);
                                    WebHeaderCollection headerColl = response.Headers;

                                    LogHeaders(headerColl);

                                    using (Stream receiveStream = response.GetResponseStream())
                                    {
                                        using (StreamReader readStream = new StreamReader(receiveStream, System.Text.Encoding.UTF8))
                                        {

                                            string srData = readStream.ReadToEnd();
                                            readStream.Close();

                                            #region ErrorCode Flags Related
                                            try
                                            {
                                                // A UserFlags header is parsed as an int and raised
                                                // through UserFlagsEventInner asynchronously. A
                                                // parse failure is swallowed by the empty catch and
                                                // does not affect the upload.
                                                if (headerColl["UserFlags"] != null)
                                                {
                                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headerColl["UserFlags"].ToString(),
                                                        JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                                    base.UserFlagsEventInner.BeginInvoke(int.Parse(headerColl["UserFlags"].ToString()),
                                                        null, null);
                                                }
                                                else
                                                {
                                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server",
                                                        JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                                }
                                            }

                                            catch { }
                                            #endregion

                                            // ParseMachineInfo reads the response headers only
                                            // after the last chunk; its failures are logged and
                                            // otherwise ignored.
                                            if (bLast)
                                            {
                                                try
                                                {
                                                    ParseMachineInfo(headerColl);

                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message,
                                                        JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                                }
                                            }
                                            #region Response Handling
                                            // Every response must carry errorCode. Its value,
                                            // errorMessage and TimeDifference are saved here and
                                            // acted on after the finally block. A missing
                                            // errorCode ends the upload as GenismSoftError without
                                            // a retry.
                                            if (headerColl["errorCode"] != null)
                                            {

                                                _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + headerColl["errorCode"].ToString(),
                                                    JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);

                                                uErrorCode = headerColl["errorCode"];

                                                uErrorMessage = headerColl["errorMessage"];

                                                if (headerColl["TimeDifference"] != null)
                                                {
                                                    uTimeDiff = headerColl["TimeDifference"];
                                                }
                                            }
                                            else
                                            {
                                                _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server",
                                                    JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                                cs.Close();
                                                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GenismSoftError, "Missing ErrorCode From XSP Server.");
                                                return;
                                            }
                                            #endregion

                                        }//using (StreamReader readStream = new StreamReader(receiveStream, System.Text.Encoding.UTF8))
                                        receiveStream.Close();
                                    }
                                    response.Close();
                                }//using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())

                                // When this call follows an http-to-https switch, a response that
                                // got this far records the forced-SSL marker through Settings. The
                                // same call is made again after the finally block.
                                if (sslChange)
                                {
                                    Settings.GetInstance().CreateForcedSSLMarker();
                                }
                            }// try
                            catch (WebException wex)
                            {
                                // The file stream is closed and the request aborted before any
                                // retry; the recursive call opens the source again.
                                cs.Close();

                                if (request != null)
                                {
                                    request.Abort();
                                }

                                _logger.LogException("Exception Status: " + wex.Status);
                              bool changeProtocolFlag = false;


                              // Timeouts, closed connections and keep-alive failures on an http
                              // address switch it to https. changeProtocolFlag then reaches the
                              // retry as sslChange, so a later success records the marker. Other
                              // statuses, or an address already on https, retry with the address
                              // unchanged.
                              if (wex.Status == WebExceptionStatus.Timeout || 
                                  wex.Status == WebExceptionStatus.ConnectionClosed || 
                                  wex.Status == WebExceptionStatus.KeepAliveFailure)
                                {

                                    if (serverName.StartsWith("http://"))
                                    {
                                        serverName = serverName.Replace("http://", "https://");
                                        uriAddress = new Uri(serverName);
                                        changeProtocolFlag = true;
                                    }

                                }

                                _logger.LogToFile("     XspManager UploadChunks WebException: " + wex.Message, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                // Retries restart from this chunk's start offset after 5 seconds;
                                // once tries passes _maxNumberToTry the upload stops with
                                // NotConnected.
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogException("     XspManager UploadChunks WebException 1 Number of Tries: " + tries.ToString(), wex);
                                    try
                                    {
                                        if (cs != null) cs.Close();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    try
                                    {
                                        if (request != null) request.Abort();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    Thread.Sleep(5000);
                                    gsFile.offset = (long)z * (long)chunkSize;
                                    // The recursive call uses the possibly rewritten serverName
                                    // and passes changeProtocolFlag as sslChange.
                                    SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, changeProtocolFlag);
                                }
                                else
                                {
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NotConnected, wex.Message.ToString());
                                }

                                return;
                            }
                            catch (IOException ex)
                            {
                                // IOExceptions that escape the write handler, for example from the
                                // response stream, end the upload with IOError and no retry.
                                cs.Close();
                                _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);

                                return;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogException("     XspManager UploadChunks :" + ex.Message, ex);
                                cs.Close();

                                // Only this exact message text is reported as NotConnected; every
                                // other exception becomes GenismSoftError, and neither is retried.
                                if (ex.Message == "Unable to connect to the remote server")
                                {
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NotConnected, ex.Message.ToString());
                                    return;
                                }

                                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GenismSoftError, ex.Message.ToString());
                                return;

                            }
                            finally
                            {
                                // finally runs after every request, including the early returns
                                // above. It closes the memory stream and drops the chunk buffer,
                                // and the next pass allocates a new one.
                                if (fs != null ){
                                    fs.Close();
                                    fs = null;
                                }
                                if(sendBuffer != null) sendBuffer = null;

                                // Forces a collection after each chunk, which can reclaim the
                                // dropped chunk buffer before the next one is allocated.
                                GC.Collect();

                            } //end try

                            if (sslChange)
                            {
                                Settings.GetInstance().CreateForcedSSLMarker();
                            }

                            // Only code 0 moves on to the next chunk. totalCurChunk grows by the
                            // bytes just confirmed, and the size of the next chunk is worked out.
                            if (uErrorCode == "0")
                            {
                                totalCurChunk += curChunkSize;
                                #region Calculate chunks
                                // Both branches give cs.Length minus the bytes through chunk z,
                                // since (z + 1) * chunkSize equals chunkSize when z is 0. Length
                                // 10,485,760 with chunkSize 4,194,304 leaves 6,291,456 after chunk
                                // 0, so chunk 1 stays full size, and leaves 2,097,152 after chunk
                                // 1.
                                if (z == 0)
                                {
                                    bytesLeft = cs.Length - (long)chunkSize;
                                }
                                else
                                {
                                    bytesLeft = cs.Length - ((long)(z + 1) * (long)chunkSize);
                                }

                                // When the rest fits in one chunk, the next request sends exactly
                                // that many bytes with isLast true: 2,097,152 bytes from offset
                                // 8,388,608 in the example. A value at or below zero after the
                                // true last chunk is never used, because the loop ends on
                                // nTotalChunk or bLast.
                                if (bytesLeft <= chunkSize)
                                {
                                    curChunkSize = (int)bytesLeft;
                                    bLast = true;
                                }
                                #endregion

                                try
                                {
                                    // A confirmed chunk clears any FailedElasticDB entry for this
                                    // file; failures while doing so are ignored.
                                    FailedElasticDB.Instance().TryRemoveItem(Classes.FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash));
                                }
                                catch (Exception)
                                {
                                }
                            }

                            else
                            {
                                // Any other code is cast to DalvoniaErrorCodes. A non-numeric code
                                // makes Convert.ToInt32 throw, and that exception reaches the
                                // outer catch as GenismSoftError. Every case returns, so no
                                // further chunks are sent.
                                switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(uErrorCode))
                                {
                                    #region Error Cases
                                    // The file is recorded in FailedElasticDB, so the next upload
                                    // of the same destination and hash sends FailedES as 1; the
                                    // server's code is then passed on.
                                    case LanreNor.DalvoniaErrorCodes.ElasticInsertFailed:
                                        _logger.LogToFile("     XspManager UploadChunks ElasticInsertFailed (Server Side): " + uErrorCode, JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        _logger.LogToFile("Adding file to failed elastic: " + gsFile.fileDestination);

                                        ulong hash = Classes.FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                                        FailedElasticDB.Instance().AddItem(hash);
                                        
                                        cs.Close();
                                        ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(uErrorCode), uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.InvalidTimeStamp:
                                        _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + uTimeDiff.ToString(), JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);

                                        // FixTimeStamp gets the server's TimeDifference and
                                        // _TempFolder. The upload then restarts at this chunk with
                                        // tries set to 0, so timestamp rejections don't count
                                        // against the retry limit.
                                        FixTimeStamp(uTimeDiff, _TempFolder);
                                        cs.Close();
                                        gsFile.offset = (long)z * (long)chunkSize;
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, 0, sMachineID, sUserID);
                                        return;
                                    // Server-side IOError, AccessDenied and UploadIDNotExists end
                                    // as a failed completion through UploadCompleteInner, while
                                    // account, machine and quota codes go to ErrorOccurredInner.
                                    case LanreNor.DalvoniaErrorCodes.IOError:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.AuthenticationError:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AuthenticationError, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.InvalidPassword:
                                        _logger.LogToFile("     XspManager UploadChunks InvalidPassword (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InvalidPassword, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.AccessDenied:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.AccessDenied);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.GenismSoftError:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GenismSoftError, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.MachineSuspended:
                                        _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineSuspended, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.AccountSuspended:
                                        _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountSuspended, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.UserSuspended:
                                        _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserSuspended, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.AccountExpired:
                                        _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountExpired, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.BlockedIpAddress:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks BlockedIpAddress (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.BlockedIpAddress, uErrorMessage);
                                        return;
                                    // DeletedMachine is reported as CheckAccountDeactivate, the
                                    // same as that code itself.
                                    case LanreNor.DalvoniaErrorCodes.DeletedMachine:
                                    case LanreNor.DalvoniaErrorCodes.CheckAccountDeactivate:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.CheckAccountDeactivate, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.UserDeleted:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UserDeleted (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserDeleted, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.UnconfirmedUser:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UnconfirmedUser (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        // MUST notify the user interface
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UnconfirmedUser, uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.UserQuotaExceeded:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(uErrorCode), uErrorMessage);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.AccountQuotaExceeded:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(uErrorCode), uErrorMessage);
                                        return;
                                    // DedupExist counts as success: the completion callback gets
                                    // true and 0, and no further chunks are sent.
                                    case LanreNor.DalvoniaErrorCodes.DedupExist:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        UploadCompleteInner(gsFile.fileSource, true, 0);
                                        return;
                                    case LanreNor.DalvoniaErrorCodes.UploadIDNotExists:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.UploadIDNotExists);
                                        return;
                                    // Codes without their own case are passed on unchanged to
                                    // ErrorOccurredInner.
                                    default:
                                        cs.Close();
                                        _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", JalteTra.LogActionStatus.NORMAL, JalteTra.LogActionType.ONLINE_EXCEPTION);
                                        ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(uErrorCode), uErrorMessage);
                                        return;
                                        #endregion
                                }
                            }// else



                            // An abort that arrives after a confirmed chunk ends the loop here.
                            // The upload is reported complete if the counted bytes already reached
                            // the file length, otherwise SyncStoped unless paused.
                            if (_abortSignal == true)
                            {

                                cs.Close();

                                if (bComplete)
                                {
                                    UploadCompleteInner(gsFile.fileSource, true, 0);
                                }
                                else if (!_bPause)
                                {

                                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.SyncStoped);
                                }

                                return;
                            }

                        }
                        // Reaching this point means every chunk from the starting one got code 0.
                        cs.Close();

                        _logger.LogToFile("     XspManager UploadChunks", JalteTra.LogActionStatus.END_METHOD, JalteTra.LogActionType.ONLINE_OPERATION);

                        // Success is reported only by the call that sent the final chunk; the
                        // earlier calls in a retry chain simply return.
                        UploadCompleteInner(gsFile.fileSource, true, 0);
                    } // using cs
                }
                catch (WebException wex)
                {
                    _logger.LogException("     XspManager UploadChunks WebException " + wex.Message, wex);
                    bool changeProtocolFlag = false;
                    _logger.LogException("Exception Status: " + wex.Status);

                    // WebExceptions that escape the per-chunk handler get the same http-to-https
                    // switch, but uriAddress is not rebuilt here because the retry builds its own.
                    if (wex.Status == WebExceptionStatus.Timeout || 
                       wex.Status == WebExceptionStatus.ConnectionClosed || 
                       wex.Status == WebExceptionStatus.KeepAliveFailure)
                    {

                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            changeProtocolFlag = true;
                        }

                    }
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager UploadChunks WebException 2 -- Number of Tries: " + tries.ToString(), wex);
                        Thread.Sleep(5000);
                        // This retry leaves gsFile.offset as it stands, so it resumes from
                        // whatever offset gsFile already holds.
                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, changeProtocolFlag);
                    }
                    else
                    {
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NotConnected, wex.Message.ToString());
                    }
                    return;
                }
                catch (IOException ex)
                {
                    // IO failures that escape the chunk handlers end the upload with IOError and
                    // no retry.
                    _logger.LogException("     XspManager UploadChunks IO Error " + ex.Message, ex);
                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);
                    return;
                }
                catch (Exception ex)
                {
                    // All other failures, including the zero-size exception and a non-numeric
                    // errorCode, are reported as GenismSoftError.
                    _logger.LogException("     XspManager UploadChunks : " + ex.Message, ex);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GenismSoftError, ex.Message.ToString());
                }
            }
        }
        #endregion
    }
}
