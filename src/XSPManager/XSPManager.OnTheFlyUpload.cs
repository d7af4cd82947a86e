/*
 * Uploads one file as a series of compressed chunks, compressing the source while it is read and
 * cutting the compressed output into chunkSize pieces for oUploadCompressedStream.
 * UploadCompressdOntheFlyChunkes reads the source through a COM stream and feeds each block to an
 * OntheflyZipStreamXceedClass. Whenever its output stream passes chunkSize, it splits off one
 * chunk, sends it, and saves a CompressedFileInfo state so a later run can skip chunks already
 * sent. bParseResult turns each server reply into either "continue" (true) or a final outcome
 * reported through UploadCompleteInner or ErrorOccurredInner (false). UploadMultiFiles clears the
 * abort flag and hands a batch of files to SendFullFilesThread.
 */
#region

using System;
using System.Xml;
using System.IO;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.Timers;
using System.Security.Cryptography;
using System.Net.Sockets;
using JalteTra;
using LanreNor;

using Timeline.Online.Classes;

using Xceed.Compression;
using Xceed.Zip;
using Xceed.FileSystem;

#endregion

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        private void UploadCompressdOntheFlyChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID)
        {
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes ... FileName : " + gsFile.sBackupFileSource, LogActionStatus.LAS_NONE, LogActionType.LAT_NOERROR);
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes URI: " + serverName, LogActionStatus.LAS_INTERNAL, LogActionType.LAT_NOERROR);


            // Thumbnails are read from fileSource itself, so every later read of
            // sBackupFileSource, including the COM stream opened below, uses that path for them.
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;
            // The compressor gets a boolean taken from the bit with value 4 in nFileFlags, plus
            // the file name; it owns oCompressedOutputStream, which every branch below reads,
            // splits and resets.
            OntheflyZipStreamXceedClass oRemeaningFileCompression = new OntheflyZipStreamXceedClass(Convert.ToBoolean(gsFile.nFileFlags & 4UL), gsFile.FileName);
            CompressedFileInfo ompressdFileInfo = new CompressedFileInfo("", 0, 0, 0, "");
            // Fills ompressdFileInfo with any resume state saved by an earlier run for this
            // fileSource, including the saved hash and the compressed chunk offset used below.
            oRemeaningFileCompression.oReadRemaingFromDisk(gsFile.fileSource, out ompressdFileInfo);
            XmlDocument xmlDoc = new XmlDocument();
            string fileHash = string.Empty;


            // try load hash
            try
            {
                // The hash recorded for this file is read from its .gsxml entry in the backup
                // cache directory and compared below with the hash kept in the resume state.
                xmlDoc.Load(Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, gsFile.fileSource + ".gsxml"));
                fileHash = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;
            }
            catch (Exception)
            {
                // Any failure here leaves the literal text "Not Found" as the hash, whether the
                // file is missing, unreadable or lacks the node (a null node throws on InnerText).
                // That text is then compared like any other hash.
                fileHash = "Not Found";
            }
            long systemfileDate = 0;
            try
            {
                // The last write time of sCallBackPath is turned into a UTC file time so it can be
                // compared directly with the stored lModificationDate.
                systemfileDate = new FileInfo(gsFile.sCallBackPath).LastWriteTimeUtc.ToFileTimeUtc();
            }
            catch (Exception)
            {
                // If the file cannot be read, the date falls to 0. A non-system, non-SQL file is
                // then reported as modified unless its stored date is also 0.
                systemfileDate = 0;
            }

            // A file that changed since it was queued is ended with ZEC_FILE_MODIFIED before any
            // data is read. System files and SQL database backups skip this check.
            if (!gsFile.isSystemFile && !gsFile.IsSQLDBBackup && systemfileDate != gsFile.lModificationDate)
            {
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_FILE_MODIFIED);
                return;
            }

            // If the hashes differ, the saved state belongs to other content, so the offset
            // becomes 0 and every chunk is uploaded. If they match, the offset drops by one so the
            // last recorded chunk is sent again, because chunks are uploaded when nChunkCounter >=
            // offset. For example, a saved offset of 5 becomes 4, so chunks 0–3 are skipped and
            // upload resumes at chunk 4.
            if (ompressdFileInfo._sFileHash != fileHash)
                ompressdFileInfo._nCompressedChunckOffset = 0;
            else
                ompressdFileInfo._nCompressedChunckOffset--;

            try
            {
                // Stays 0, so source reading always starts at the first part. Resuming works by
                // comparing nChunkCounter with the offset, not by skipping source bytes.
                long nFirstUnuploadedChunck = 0;
                int nBytesRead = 0;
                long nTotalBytesRead = 0;
                bool reachedEOS = false;


                // Index of the next compressed chunk. It is kept apart from pCounter because the
                // compressed chunks do not line up with source parts, and it is sent with every
                // upload and stored in each saved state.
                int nChunkCounter = 0;

                byte[] bDataBuffer;
                ComStreamWrapper fsSource = null;
                System.Runtime.InteropServices.ComTypes.IStream comStream = null;
                // 32 = STGM_READ | STGM_SHARE_DENY_WRITE
                SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref comStream);
                // The using block releases the COM stream wrapper on every path out of the loop,
                // including the early returns after bParseResult.
                using (fsSource = new ComStreamWrapper(comStream))
                {
                    // True at this point only for an empty file, where the length 0 equals the
                    // bytes read so far.
                    reachedEOS = (nTotalBytesRead == fsSource.Length);
                    // Number of source reads of chunkSize bytes. For example, a 2500-byte file
                    // with chunkSize 1000 gives ceil(2.5) = 3 reads of 1000, 1000 and 500 bytes.
                    long numberOfParts = (long)Math.Ceiling((double)fsSource.Length / (double)chunkSize);

                    // An empty file gets a single empty stream sent as its last chunk.
                    // bParseResult returns false for a last chunk whatever the outcome, so this
                    // branch always ends the method after closing the source.
                    if (fsSource.Length == 0)
                    { 
                        ErrorInfo oEmptyChunck = oUploadCompressedStream(new MemoryStream(), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", true, fsSource.Length, false);
                        nChunkCounter++;
                        if (!bParseResult(oEmptyChunck, true, oRemeaningFileCompression, fsSource))
                        {
                            try
                            {
                                fsSource.Close();
                            }
                            catch
                            {
                            }
                            return;
                        }
                    }


                    
                    _logger.LogToFile_DEBUG("Begin compressing file: " + gsFile.sBackupFileSource);
                    _logger.LogToFile_DEBUG("Starting from part: " + nFirstUnuploadedChunck);
                    _logger.LogToFile_DEBUG("Number of parts: " + numberOfParts);
                    _logger.LogToFile_DEBUG("Chunk size: " + chunkSize);
                    // Runs at least numberOfParts times. Once reachedEOS is set it keeps running
                    // past that count until the end-of-file branch breaks or returns, so leftover
                    // compressed data larger than a chunk is drained over several more passes.
                    for (long pCounter = nFirstUnuploadedChunck; pCounter < numberOfParts || reachedEOS; pCounter++)
                    {
                        _logger.LogToFile_DEBUG("begin processing part/chunk: " + pCounter);
                        // The final branch is taken only after all source bytes are read and the
                        // buffered compressed data fits in one chunk. Until then the else branch
                        // keeps splitting off full chunks without reading, because the remaining
                        // byte count is 0.
                        if (reachedEOS && oRemeaningFileCompression.oCompressedOutputStream.Position <= chunkSize)
                        {
                            _logger.LogToFile_DEBUG("Reached end of file");
                            _logger.LogToFile_DEBUG("Stream Position: " + oRemeaningFileCompression.oCompressedOutputStream.Position);
                            MemoryStream bRemaining = new MemoryStream();
                            // Splits off what fits in one chunk into oLeftChunk and puts the
                            // excess in bRemaining. bRemaining is not used again on this path
                            // apart from logging.
                            MemoryStream oLeftChunk = oSplitCompressedStream(oRemeaningFileCompression.oCompressedOutputStream, out bRemaining, chunkSize);
                            _logger.LogToFile("Compressed stream split, remaining stream position: " + bRemaining.Position + " bytes. And length: " + bRemaining.Length);
                            oRemeaningFileCompression.oCompressedOutputStream.Seek(0, SeekOrigin.End);
                            long positionBuffer = oRemeaningFileCompression.oCompressedOutputStream.Position;//Postion in unsubmitted byte previously read from source, 0 for brand new entries/memoryStream, 
                            _logger.LogToFile_DEBUG("compressed stream position reset: " + positionBuffer);
                           

                            // The output length is set to the bytes already sent as chunks plus
                            // the left piece, e.g. 3 chunks of 1000 plus 400 gives 3400, just
                            // before the compressor is closed. The data that closing adds after
                            // the recorded end position is what gets copied next.
                            oRemeaningFileCompression.oCompressedOutputStream.SetLength((long)nChunkCounter * chunkSize + oLeftChunk.Length);
                            oRemeaningFileCompression.vCloseCompressedStream();
                            oRemeaningFileCompression.oCompressedOutputStream.SetLength(-1);
                            oRemeaningFileCompression.oCompressedOutputStream.Seek(0, SeekOrigin.Begin);
                            // Positions the output at the offset recorded before closing, so
                            // vCopyStream appends to oLeftChunk only what was written from that
                            // point on.
                            oRemeaningFileCompression.oCompressedOutputStream.Seek(positionBuffer, SeekOrigin.Begin);
                            vCopyStream(oRemeaningFileCompression.oCompressedOutputStream, ref oLeftChunk, true);


                            // Closing the compressor can push the last piece past chunkSize. It is
                            // then sent as two uploads: a full non-final chunk, then the rest
                            // marked as the last chunk.
                            if (oLeftChunk.Position > chunkSize)
                            {
                                _logger.LogToFile_DEBUG("XX Last chunk is larger than chunk size");
                                _logger.LogToFile_DEBUG("XX Last chunk size: " + oLeftChunk.Position);
                                MemoryStream remaingMemoryStream = new MemoryStream();
                                _logger.LogToFile_DEBUG("XX begin splitting compressed stream");
                                MemoryStream remeaningStream = oSplitCompressedStream(oLeftChunk, out remaingMemoryStream, chunkSize);
                                _logger.LogToFile_DEBUG("XX Compressed stream split, remaining stream position: " + bRemaining.Position + " bytes. And length: " + bRemaining.Length);
                                ErrorInfo uploadStatus = null;
                                // A chunk is sent only if its index has reached the resume offset,
                                // or there is no offset. Otherwise it is discarded and only
                                // progress is reported.
                                if (nChunkCounter >= ompressdFileInfo._nCompressedChunckOffset || ompressdFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("XX Uploading compressed stream of size: " + oLeftChunk.Length + " bytes. And position: " + oLeftChunk.Position);
                                    uploadStatus = oUploadCompressedStream(remeaningStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", false, fsSource.Length, false);
                                    _logger.LogToFile_DEBUG("XX Upload compressed stream finished, with error: " + uploadStatus.enumErrorCode.ToString());
                                }
                                else
                                {
                                    remeaningStream.Close();
                                    // Progress for a skipped chunk is given as chunkSize times the
                                    // chunk index, against the source length; for example chunk 3
                                    // with chunkSize 1000 reports 3000.
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * nChunkCounter), fsSource.Length, 1, chunkSize, true);
                                }
                                nChunkCounter += 1;
                                if (uploadStatus != null)
                                {
                                    // For a non-final chunk bParseResult returns true only on
                                    // success, so any error reply ends the method here after it
                                    // has been reported.
                                    if (!bParseResult(uploadStatus, false, oRemeaningFileCompression, fsSource))
                                        return;
                                }
                                uploadStatus = null;
                                if (nChunkCounter >= ompressdFileInfo._nCompressedChunckOffset || ompressdFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("XX Uploading remaining compressed stream of size: " + remaingMemoryStream.Length + " bytes. And position: " + remaingMemoryStream.Position);
                                    // The second piece is sent with the last-chunk flag set. On
                                    // success bParseResult finishes the whole file and returns
                                    // false.
                                    uploadStatus = oUploadCompressedStream(remaingMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", true, fsSource.Length, false);
                                    _logger.LogToFile_DEBUG("XX Upload remaining compressed stream finished, with error: " + uploadStatus.enumErrorCode.ToString());
                                }
                                else
                                {
                                    remaingMemoryStream.Close();
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * nChunkCounter), fsSource.Length, 1, chunkSize, true);
                                }
                                nChunkCounter++;
                                oRemeaningFileCompression.vClear();
                                // A skipped final chunk (null status) breaks out of the loop
                                // without a completion report. A sent one always ends through
                                // return, because bParseResult returns false for a last chunk.
                                if (uploadStatus == null || bParseResult(uploadStatus, true, oRemeaningFileCompression, fsSource))
                                {
                                        break;
                                }
                                else
                                    return;
                            }
                            else
                            {
                                _logger.LogToFile_DEBUG("YY Last chunk is less or equal than chunk size");
                                _logger.LogToFile_DEBUG("YY Last chunk size: " + oLeftChunk.Position);


                                
                                ErrorInfo uploadStatus = null;

                                if (nChunkCounter >= ompressdFileInfo._nCompressedChunckOffset || ompressdFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("YY Uploading compressed stream of size: " + oLeftChunk.Length + " bytes. And position: " + oLeftChunk.Position);
                                    // Here the left piece fits in one chunk, so it is sent alone
                                    // with the last-chunk flag set.
                                    uploadStatus = oUploadCompressedStream(oLeftChunk, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", true, fsSource.Length, false);
                                    _logger.LogToFile_DEBUG("YY Upload compressed stream finished, with error: " + uploadStatus.enumErrorCode.ToString());
                                }
                                else
                                {
                                    oLeftChunk.Close();
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * nChunkCounter), fsSource.Length, 1, chunkSize, true);
                                }
                                nChunkCounter += 1;
                                oRemeaningFileCompression.vClear();
                                // Same exit as the two-piece case: break when the chunk was
                                // skipped, otherwise return after bParseResult has reported the
                                // outcome.
                                if (uploadStatus == null || bParseResult(uploadStatus, true, oRemeaningFileCompression, fsSource))
                                {
                                    break;
                                }
                                else
                                    return;
                            }
                        }
                        else
                        {
                            // Source bytes still unread. The buffer is chunkSize long, or just the
                            // remainder on the final read. For example, with length 2500,
                            // chunkSize 1000 and 2000 already read, the buffer is 500 bytes.
                            long bufferSizeToRead = fsSource.Length - nTotalBytesRead;
                            
                            _logger.LogToFile_DEBUG("Total bytes read (flat): " + nTotalBytesRead);
                            _logger.LogToFile_DEBUG("Remaining bytes: " + bufferSizeToRead);

                            if (bufferSizeToRead >= chunkSize)
                            {
                                bDataBuffer = new byte[chunkSize];
                                _logger.LogToFile_DEBUG("Buffer size: " + chunkSize);
                            }

                            else
                            {
                                bDataBuffer = new byte[bufferSizeToRead];
                                _logger.LogToFile_DEBUG("buffer size: " + bufferSizeToRead);
                            }

                            // Skipped once the source is exhausted, so passes that only drain
                            // buffered compressed data read nothing.
                            if (bufferSizeToRead > 0)
                            {
                                nBytesRead = fsSource.Read(bDataBuffer, 0, bDataBuffer.Length);
                                nTotalBytesRead += nBytesRead;
                                _logger.LogToFile_DEBUG("Bytes read this run: " + nBytesRead);
                                _logger.LogToFile_DEBUG("Total bytes read so far: " + nTotalBytesRead);
                                // Set from the running total, so it turns true on the read that
                                // consumes the last byte and the next pass can take the
                                // end-of-file branch.
                                reachedEOS = (nTotalBytesRead == fsSource.Length);
                                _logger.LogToFile_DEBUG("Reached EOS: " + reachedEOS.ToString());
                                _logger.LogToFile_DEBUG("Begin compressing buffer");
                                // Only nBytesRead bytes are passed, so a short read compresses
                                // just the bytes actually filled.
                                oRemeaningFileCompression.vCompress(bDataBuffer, nBytesRead);
                                _logger.LogToFile_DEBUG("END compressing buffer");
                                _logger.LogToFile_DEBUG("Compressed stream length: " + oRemeaningFileCompression.oCompressedOutputStream.Position);
                            }


                            // The buffer reference is dropped and a collection forced before the
                            // next read, so no more than about one chunk-sized buffer is kept
                            // alive between passes.
                            bDataBuffer = null;
                            GC.Collect();
                            // The compressed output has passed chunkSize, so one chunk is split
                            // off and sent. The excess stays in the compressor as the start of the
                            // next chunk.
                            if (oRemeaningFileCompression.oCompressedOutputStream.Position > chunkSize)
                            {
                                _logger.LogToFile_DEBUG("Compressed stream is larger than chunk size. Must split compressed stream");
                                MemoryStream remaingMemoryStream = new MemoryStream();
                                MemoryStream remeaningStream = oSplitCompressedStream(oRemeaningFileCompression.oCompressedOutputStream, out remaingMemoryStream, chunkSize);
                                _logger.LogToFile_DEBUG("Compressed stream split, remaining stream position: " + remaingMemoryStream.Position + " bytes. And length: "+ remaingMemoryStream.Length);
                                ErrorInfo uploadStatus = null;

                                // In this branch the chunk index must be strictly greater than the
                                // offset. The other branches also accept an index equal to it.
                                bool inRange = nChunkCounter > ompressdFileInfo._nCompressedChunckOffset || ompressdFileInfo._nCompressedChunckOffset == 0;
                                if (inRange)
                                {
                                    // COMMENT upload splitted compressed memoryStream chunk (bitween chuncks..)
                                    _logger.LogToFile_DEBUG("Uploading compressed stream of size: " + remeaningStream.Length + " bytes. And position: " + remeaningStream.Position);
                                    uploadStatus = oUploadCompressedStream(remeaningStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", false, fsSource.Length, false);
                                    _logger.LogToFile_DEBUG("Upload compressed stream finished, with error: " + uploadStatus.enumErrorCode.ToString());
                                }
                                else
                                {
                                    remeaningStream.Close();
                                    UploadProgressInner(gsFile.fileSource, ((long)chunkSize * nChunkCounter), fsSource.Length, 1, chunkSize, true);
                                }
                                nChunkCounter += 1;
                                if (uploadStatus != null)
                                {
                                    if (!bParseResult(uploadStatus, false, oRemeaningFileCompression, fsSource))
                                        return;
                                }
                                // Resume state saved after each full chunk: the source path, the
                                // compressed position, source bytes read, the next chunk index and
                                // the file hash.
                                CompressedFileInfo state = new CompressedFileInfo(gsFile.fileSource, oRemeaningFileCompression.oCompressedOutputStream.Position, nTotalBytesRead, nChunkCounter, gsFile.fileHash);
                                _logger.LogToFile_DEBUG("Moving remaining of compressed stream to original stream");
                                // Refills the compressor's output with the excess bytes and passes
                                // the saved state and whether the chunk was in range, so
                                // compression goes on from where the split left off.
                                oRemeaningFileCompression.vResetZipMemoryStream(0, remaingMemoryStream, state, inRange);
                                
                            }
                            else if (oRemeaningFileCompression.oCompressedOutputStream.Position >= chunkSize)
                            {

                                // The output is exactly one chunk long, so it is copied out whole
                                // and no split is needed.
                                if (oRemeaningFileCompression.oCompressedOutputStream.Position == chunkSize)
                                {
                                    _logger.LogToFile_DEBUG("compressed stream reached chunk size: " + chunkSize);

                                    ErrorInfo uploadStatus = null;
                                    MemoryStream memoryStreamBuffer = new MemoryStream();
                                    if (nChunkCounter >= ompressdFileInfo._nCompressedChunckOffset || ompressdFileInfo._nCompressedChunckOffset == 0)
                                    {
                                        vCopyStream(oRemeaningFileCompression.oCompressedOutputStream, ref memoryStreamBuffer, false);
                                        _logger.LogToFile_DEBUG("Uploading compressed stream of size: " + memoryStreamBuffer.Length + " bytes. And position: " + memoryStreamBuffer.Position);
                                        uploadStatus = oUploadCompressedStream(memoryStreamBuffer, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkCounter, "", false, fsSource.Length, false);
                                        _logger.LogToFile_DEBUG("Upload compressed stream finished, with error: " + uploadStatus.enumErrorCode.ToString());
                                    }
                                    else
                                    {
                                        // A skipped exact-size chunk is discarded without a
                                        // progress report, unlike skipped chunks in the other
                                        // branches.
                                        memoryStreamBuffer.Close();
                                    }
                                    nChunkCounter++;
                                    if (uploadStatus != null)
                                        if (!bParseResult(uploadStatus, false, oRemeaningFileCompression, fsSource))
                                            return;

                                    CompressedFileInfo state = new CompressedFileInfo(gsFile.fileSource, oRemeaningFileCompression.oCompressedOutputStream.Position, nTotalBytesRead, nChunkCounter, gsFile.fileHash); 
                                    // The output restarts empty, since the whole chunk went out.
                                    // The last argument is true only if the chunk was actually
                                    // uploaded.
                                    oRemeaningFileCompression.vResetZipMemoryStream(0, new MemoryStream(), state, uploadStatus != null);
                                }
                            }
                        }
                        // Reset each pass so a pass that reads nothing does not carry over the
                        // previous read count.
                        nBytesRead = 0;
                    }
                }
                return;
            }
            catch (IOException ex)
            {
                // Read failures on the source end the file with
                // ZEC_INTERNAL_LOCAL_ERROR_IN_READING_FILE through the completion callback.
                _logger.LogException("     XspManager UploadChunks IO Error " + ex.Message, ex);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_INTERNAL_LOCAL_ERROR_IN_READING_FILE);
                return;
            }

            catch (Exception ex)
            {
                _logger.LogException("     XspManager UploadChunks : " + ex.Message, ex);

                // Any other exception is raised as a general error rather than as a per-file
                // completion.
                ErrorOccurredInner(DalvoniaErrorCodes.ZEC_INTERNAL_EXCEPTION_SERVER_SIDE, ex.Message);
                return;
            }
            finally
            {
                // The compressor is cleared on every exit, including the normal return and the
                // early returns inside the loop.
                oRemeaningFileCompression.vClear();
            }
        }
        /// <summary>
        /// Maps one upload reply to the next step. It returns true only for ZEC_SUCCESS on a
        /// non-final chunk, meaning the caller should go on. Every other case returns false after
        /// reporting the outcome, so the caller must stop uploading this file. The file record
        /// comes from the reply itself (gsfFile), not from the caller.
        /// </summary>
        private bool bParseResult(ErrorInfo oErrorInfo, bool bisLastChunck, OntheflyZipStreamXceedClass OntheflyZipStream, ComStreamWrapper fsSource)
        {
            GSFile gsFile = oErrorInfo.gsfFile;
            string strMessage = oErrorInfo.sErrorMessage;
            switch (oErrorInfo.enumErrorCode)
            {
                case DalvoniaErrorCodes.ZEC_SUCCESS:

                    _logger.LogToFile("     XspManager UploadChunks .... Success", LogActionStatus.LAS_SUCCESS, LogActionType.LAT_NOERROR);

                    // On the last chunk, success closes the source and removes the file's entry
                    // from FailedElasticDB, keyed by a hash of the destination and file hash. It
                    // then reports completion and deletes the resume state files. It still returns
                    // false so the caller stops.
                    if (bisLastChunck)
                    {
                        try
                        {
                            // Close failures are swallowed so that a close error cannot stop the
                            // completion report below.
                            fsSource.Close();
                        }
                        catch
                        {
                        }
                        ulong fileHash = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                        FailedElasticDB.Instance().TryRemoveItem(fileHash);

                        string completeduploadFileSource = gsFile.fileSource;
                        UploadCompleteInner(completeduploadFileSource, true, DalvoniaErrorCodes.ZEC_SUCCESS);
                        OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
                        return false;
                    }
                    return true;
                // This and the other per-file failures (access denied, upload cancel, upload ID
                // not found) end only this file through UploadCompleteInner. Account, machine and
                // user problems go through ErrorOccurredInner instead.
                case DalvoniaErrorCodes.ZEC_INTERNAL_LOCAL_ERROR_IN_READING_FILE:
                    _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_INTERNAL_LOCAL_ERROR_IN_READING_FILE);
                    return false;
                case DalvoniaErrorCodes.ZEC_INVALID_ACCOUNT:
                    _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_INVALID_ACCOUNT, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_INVALID_PASSWORD:
                    _logger.LogToFile("     XspManager ploadChunks InvalidPassword (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_INVALID_PASSWORD, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_ACCESS_DENIED:
                    _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_ACCESS_DENIED); //sendback error code
                    return false;
                case DalvoniaErrorCodes.ZEC_INTERNAL_EXCEPTION_SERVER_SIDE:
                    _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_INTERNAL_EXCEPTION_SERVER_SIDE, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_MACHINE_SUSPENDED:
                    _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_MACHINE_SUSPENDED, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_ACCOUNT_SUSPENDED:
                    _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_ACCOUNT_SUSPENDED, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_USER_SUSPENDED:
                    _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_USER_SUSPENDED, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_ACCOUNT_EXPIRED:
                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_ACCOUNT_EXPIRED, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_MACHINE_QUOTA_EXCEEDED:
                    _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_MACHINE_QUOTA_EXCEEDED, strMessage);
                    return false;
                  case DalvoniaErrorCodes.ZEC_INVALID_IP_ADDRESS:
                    _logger.LogToFile("     XspManager UploadChunks BlockedIpAddress (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_INVALID_IP_ADDRESS, strMessage);
                    return false;
                    // Both deleted-machine and invalid-machine-ID replies are reported as
                    // ZEC_NOT_VALID_MACHINEID.
                    case DalvoniaErrorCodes.ZEC_DELETED_MACHINE:
                case DalvoniaErrorCodes.ZEC_NOT_VALID_MACHINEID:
                    _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_NOT_VALID_MACHINEID, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_USER_DELETED:
                    _logger.LogToFile("     XspManager UploadChunks UserDeleted (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_USER_DELETED, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_UNCONFIRMED_USER:
                    _logger.LogToFile("     XspManager UploadChunks UnconfirmedUser (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(DalvoniaErrorCodes.ZEC_UNCONFIRMED_USER, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_USER_QUOTA_EXCEEDED:
                    _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    // The quota codes, password-modified and the default case all forward the
                    // received code as it is.
                    ErrorOccurredInner(oErrorInfo.enumErrorCode, strMessage);
                    return false;
                case DalvoniaErrorCodes.ZEC_ACCOUNT_QUOTA_EXCEEDED:
                    _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(oErrorInfo.enumErrorCode, strMessage);
                    return false;
                // A skipped reply is treated as a successful upload: completion is reported with
                // ZEC_SUCCESS and the resume state files are deleted, just as on the final chunk.
                case DalvoniaErrorCodes.ZEC_ACCOUNT_SKIPPED:
                    _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.ZEC_SUCCESS);
                    OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
                    return false;
                case DalvoniaErrorCodes.ZEC_INVALID_UPLOAD_CANCEL:
                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_INVALID_UPLOAD_CANCEL);
                    _logger.LogToFile("     XspManager UploadChunks FileAborted ... ", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    return false;
                case DalvoniaErrorCodes.ZEC_UPLOAD_ID_NOT_FOUND:
                    _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ZEC_UPLOAD_ID_NOT_FOUND);
                    return false;
                case DalvoniaErrorCodes.ZEC_USER_PASSWORD_MODIFIED:
                    ErrorOccurredInner(oErrorInfo.enumErrorCode, strMessage);
                    return false;
                // A paused reply is only logged. No completion or error is reported and the resume
                // state files are kept.
                case DalvoniaErrorCodes.ZEC_INVALID_PAUSED_TOKEN:
                    _logger.LogToFile("     XspManager UploadChunks FilePaused ... ", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    return false;
                default:
                    _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.LAS_ERROR, LogActionType.LAT_ERROR);
                    ErrorOccurredInner(oErrorInfo.enumErrorCode, strMessage);
                    return false;
            }
        }
        /// <summary>
        /// Clears _abortSignal before starting, so an abort left over from an earlier batch does
        /// not stop this one. Then it passes the batch to SendFullFilesThread with a tries value of
        /// 0.
        /// </summary>
        public void UploadMultiFiles(string serverName, string userName, string password, string machineName, string GUID,
                                  int maxFilestoUpload, int bufferSize, GSFile[] gsFiles, string sMachineID, string sUserID)
        {
            _abortSignal = false;
            SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID, false);
        }

    }
}
