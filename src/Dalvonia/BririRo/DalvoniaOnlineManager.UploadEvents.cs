/*
 * Handles the callbacks from the online transfer layer: single and multi-file upload completion,
 * upload progress and delete completion. Each handler resolves OnlineFile entries from
 * lstActionFiles by path and updates the shared lists and the _uploadProgressTable. It deletes the
 * local file and its .GSxml companion, or renames the companion to ._GSxml. It builds an XML reply
 * from XmlTemplates and sends it with vSendPipeMessage. The upload-complete handlers do their
 * sending and cleanup in finally, so even after an exception they send a reply, release
 * oUploadSemaphore, may set UploadOperationCompletedSignal and drop the calling thread from
 * oCurrentlyRunnigActionThreads. The progress handler keeps byte counters, throttles its messages
 * by MinUpdateRate and serializes itself on oUploadProgressLock.
 */
namespace BririRo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.IO.Pipes;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using LanreNor;
    using VSSManager;

    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// track the status of each file upload process and send the response update to FR
        /// </summary>
        /// <param name="fileName">
        /// upload file path which was sent to upload process
        /// </param>
        /// <param name="succeeded">
        /// success upload flag
        /// </param>
        /// <param name="errorCode">
        /// error code of upload status 
        /// </param>
        private void onlineObject_UploadComplete(string fileName, bool succeeded, DalvoniaErrorCodes errorCode)
        {

            // The raw event arguments are logged before any state changes, so the entry appears
            // even when later processing throws.
            ologger.LogToFile(" Upload  File Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::  ...  FileName :::--->" + fileName + "Success Flag :: " + succeeded.ToString() + "Error Code ::" + errorCode
                , JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Normal);


            // Collects one completion fragment per finished file; finally wraps it in
            // CompleteHeader and sends it even when it is empty or was only partly filled before
            // an exception.
            StringBuilder oXmlList = new StringBuilder();
            OnlineFile ActionFile = null;
            // Non-archive entries are gathered here so they are removed from the lists and their
            // local files deleted only after the pipe message has been sent.
            List<OnlineFile> completedActionFiles = new List<OnlineFile>();

            try
            {

                // The progress marker may hold a '|'-joined list; only its first name is compared,
                // e.g. "a|b|" gives "a", and the marker is cleared when that matches the completed
                // name.
                if (sUploadProgressedFilePath.TrimEnd(new char[] { '|' }).Split(new char[] { '|' })[0] == fileName)
                {
                    sUploadProgressedFilePath = string.Empty;
                }

                string UploadFileName = fileName;

                // A grouped completion arrives as "first|second|..."; the first name is the key
                // used for the progress table and the archive lookup, e.g. "x.zip|a|b" gives
                // "x.zip".
                if (fileName.Contains(@"|"))
                {
                    UploadFileName = fileName.Split(new[] { '|' })[0];
                }

                // Dropping the progress entry stops this file's LastTransferred from being summed
                // into later aggregate progress; the lock matches the one the progress handler
                // uses.
                lock (_uploadProgressTable)
                {
                    _uploadProgressTable.Remove(UploadFileName);
                }


                string sqlmsqlfile = string.Empty;
                OnlineFile zipfilesname = null;
                // An entry with SubFilesNames is an archive carrying several files. Each sub file
                // that is still registered is removed from both lists and its local files are
                // handled by outcome. Each such sub file also gets its own completion fragment,
                // and then the archive entry itself is removed.
                lstActionFiles.TryGetValue(UploadFileName, out zipfilesname);
                if (zipfilesname != null && !string.IsNullOrEmpty(zipfilesname.SubFilesNames.Trim()))
                {
                    // Trimming the trailing '|' avoids an empty last name, e.g. "a|b|" splits into
                    // "a" and "b".
                    string[] sZipFileNames = zipfilesname.SubFilesNames.TrimEnd(new char[] { '|' }).Split(new char[] { '|' });
                    foreach (string item in sZipFileNames)
                    {
                        OnlineFile onlinezipfiles = null;
                        if (lstActionFiles.TryGetValue(item, out onlinezipfiles))
                        {
                            sqlmsqlfile = onlinezipfiles.SQLQuery;
                            // Removal takes oLockObject and then each list's own lock, the same
                            // order the other handlers use when they touch both lists.
                            lock (oLockObject)
                            {

                                lock (lstActionFiles) lstActionFiles.Remove(item);
                                lock (lstFilesToBeUploaded) lstFilesToBeUploaded.Remove(onlinezipfiles);
                            }
                            if (succeeded)
                            {
                                try
                                {
                                    // On success the companion .GSxml and the file are both
                                    // deleted; only IOException is handled here, and any other
                                    // exception falls through to the outer catch.
                                    File.Delete(onlinezipfiles.FileName + ".GSxml");
                                    File.Delete(onlinezipfiles.FileName);
                                }
                                catch (IOException ex)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: "
                                                   + onlinezipfiles.FileName
                                                   + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                                }

                            }
                            else
                            {
                                try
                                {
                                    // On failure the local file is kept and its .GSxml is renamed
                                    // to ._GSxml; File.Move throws IOException if the ._GSxml name
                                    // already exists, which is logged here.
                                    File.Move(onlinezipfiles.FileName + ".GSxml", onlinezipfiles.FileName + "._GSxml");
                                }
                                catch (IOException ex)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: "
                                                   + onlinezipfiles.FileName
                                                   + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                                }
                            }
                            StringBuilder oSqlListByPath = null;
                            // SQL fragments are emitted only for a successful upload that carries
                            // stored queries; a failed sub file still gets a fragment, but with an
                            // empty SQL part.
                            if (!string.IsNullOrEmpty(sqlmsqlfile) & succeeded)
                            {

                                oSqlListByPath = new StringBuilder();
                                // Each stored query is a base64 piece separated by
                                // sUploadQueriesSeperator. It is decoded, $$RedirectPath$$ is
                                // replaced by the file's destination, and it is re-encoded and
                                // wrapped as <SQL><![CDATA[...]]></SQL>. Empty pieces are skipped.
                                foreach (string sSql_i in sqlmsqlfile.Split(new[] { sUploadQueriesSeperator },
                                                                            StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string SqlDecoded = sDecodeFrom64(sSql_i);
                                    SqlDecoded = SqlDecoded.Replace("$$RedirectPath$$", onlinezipfiles.FileDestination);
                                    oSqlListByPath.Append("<SQL><![CDATA[");
                                    oSqlListByPath.Append(sEncodeTo64(SqlDecoded));
                                    oSqlListByPath.Append("]]></SQL>");
                                }
                            }

                            // The reported path is the CallBackPath when one is set, otherwise the
                            // sub file's own name, base64-encoded; the argument order must match
                            // the placeholders of UploadFileComplete.
                            oXmlList.Append(string.Format(XmlTemplates.UploadFileComplete,
                                                     string.IsNullOrEmpty(onlinezipfiles.CallBackPath)
                                                         ? sEncodeBase64(item)
                                                         : sEncodeBase64(onlinezipfiles.CallBackPath),
                                                     sEncodeBase64(onlinezipfiles.FileSource),
                                                     oSqlListByPath != null ? oSqlListByPath.ToString() : string.Empty,
                                                     succeeded, Convert.ToInt32(errorCode), onlinezipfiles.FileFlags, onlinezipfiles.IsSystemFile ,onlinezipfiles.FileSize, onlinezipfiles.FileModifcationDate, item));
                        }
                    }
                    // The archive entry goes only after all of its sub files, and its FileSource
                    // is deleted whatever the outcome; if this throws, the outer catch logs it and
                    // finally still sends the collected fragments.
                    lock (oLockObject)
                    {
                        lstActionFiles.Remove(UploadFileName);
                        lstFilesToBeUploaded.Remove(zipfilesname);
                    }
                    File.Delete(zipfilesname.FileSource);
                }
                else
                {
                    // Non-archive completion: each '|'-separated name is looked up, and names with
                    // no entry in lstActionFiles produce no fragment and no cleanup.
                    foreach (string sFileName in fileName.TrimEnd(new Char[] { '|' }).Split(new char[] { '|' }))
                    {
                        ActionFile = null;
                        if (lstActionFiles.ContainsKey(sFileName))
                        {
                            ActionFile = lstActionFiles[sFileName];
                        }


                        if (ActionFile != null)
                        {
                            // Listing the entry here defers its removal from lstActionFiles and
                            // lstFilesToBeUploaded, and the deletion of its local file, until
                            // after the reply is sent.
                            completedActionFiles.Add(ActionFile);
                            sqlmsqlfile = ActionFile.SQLQuery;
                            // On failure other than ERR_TOO_BIG_FILE and ERR_FILE_NOT_FINALIZED,
                            // the .GSxml is renamed to ._GSxml unless a ._GSxml already exists,
                            // and the file's state files are deleted.
                            if (!succeeded && errorCode != DalvoniaErrorCodes.ERR_TOO_BIG_FILE  && errorCode != DalvoniaErrorCodes.ERR_FILE_NOT_FINALIZED)
                            {
                                
                                if (!File.Exists(ActionFile.FileName + "._GSxml"))
                                    {
                                        try
                                        {
                                            File.Move(ActionFile.FileName + ".GSxml", ActionFile.FileName + "._GSxml");
                                            ologger.LogToFile(" Renamig the file  ::: " + ActionFile.FileName + ".GSxml  to the ._GSXML"
                                                           , JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Normal);

                                        }
                                        catch (IOException ex)
                                        {
                                            ologger.LogToFile(" Cannot Move the Files or its GSXML ::: "
                                                           + ActionFile.FileName
                                                           + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                                        }
                                    }
                                

                                try
                                {
                                    vDeleteStateFilesOnComplete(ActionFile.FileSource);
                                }
                                catch (Exception ex)
                                {
                                    ologger.LogException("Failed to delete state file for: " + ActionFile.FileSource);
                                    ologger.LogException("Exception Message: " + ex.Message);
                                }
                            }
                            // Takes this file's size back out of the running total that the
                            // progress handler raised when the file first reported progress; this
                            // happens whether or not the upload succeeded.
                            Interlocked.Add(ref TotalUploadedSize, -ActionFile.FileSize);
                            StringBuilder oSqlList = null;
                            if (!string.IsNullOrEmpty(sqlmsqlfile) & succeeded)
                            {


                                oSqlList = new StringBuilder();
                                foreach (string sSql_i in sqlmsqlfile.Split(new[] { sUploadQueriesSeperator },
                                                                            StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string SqlDecoded = sDecodeFrom64(sSql_i);
                                    SqlDecoded = SqlDecoded.Replace("$$RedirectPath$$", ActionFile.FileDestination);
                                    oSqlList.Append("<SQL><![CDATA[");
                                    oSqlList.Append(sEncodeTo64(SqlDecoded));
                                    oSqlList.Append("]]></SQL>");
                                }
                            }
                            // ERR_FILE_NOT_FINALIZED produces no completion fragment; only the
                            // state files are deleted, and an exception from that call goes to the
                            // outer catch.
                            if (errorCode != DalvoniaErrorCodes.ERR_FILE_NOT_FINALIZED)
                            {
                            // SQL database backups use the UploadMSSQLFileComplete template, which
                            // takes one extra argument: the base64-encoded FileDestination.
                            if (ActionFile.IsSQLDBBackup)
                            {
                                    oXmlList.Append(string.Format(XmlTemplates.UploadMSSQLFileComplete,
                                         string.IsNullOrEmpty(ActionFile.CallBackPath)
                                             ? sEncodeBase64(sFileName)
                                             : sEncodeBase64(ActionFile.CallBackPath),
                                         sEncodeBase64(ActionFile.FileSource),
                                         oSqlList != null ? oSqlList.ToString() : string.Empty,
                                         succeeded, Convert.ToInt32(errorCode), ActionFile.FileFlags, ActionFile.IsSystemFile,
                                         ActionFile.FileSize, ActionFile.FileModifcationDate, sFileName, sEncodeBase64(ActionFile.FileDestination)));
                                }
                                else
                                {
                                oXmlList.Append(string.Format(XmlTemplates.UploadFileComplete,
                                                         string.IsNullOrEmpty(ActionFile.CallBackPath)
                                                             ? sEncodeBase64(sFileName)
                                                             : sEncodeBase64(ActionFile.CallBackPath),
                                                         sEncodeBase64(ActionFile.FileSource),
                                                         oSqlList != null ? oSqlList.ToString() : string.Empty,
                                                             succeeded, Convert.ToInt32(errorCode),
                                                             ActionFile.FileFlags, ActionFile.IsSystemFile,ActionFile.FileSize,
                                                             ActionFile.FileModifcationDate,sFileName));
                                }
                            }
                            else
                            {
                                vDeleteStateFilesOnComplete(ActionFile.FileSource);
                            }
                        }
                    }
                }

                ologger.LogToFile(" End Processing File (File Upload Complete)::: " + fileName + " Upload Status ---" + succeeded.ToString() + "   list files count :: " + lstFilesToBeUploaded.Count
                                       , JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Normal);
                
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here; the finally block still sends whatever
                // fragments were built and releases the upload slot.
                ologger.LogToFile("Error creating the upload complete message! Continuing to next file... Ex Message :::" + ex.Message,
                    JalteTra.LogActionStatus.FatalError, JalteTra.LogActionType.Aggregate);
            }
            finally
            {
                ologger.LogToFile(" BEGIN SENDING COMPLETE USING PIPE", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Mask);
                // CompleteHeader receives the session GUID, the ID and the accumulated fragments,
                // which are formatted through the StringBuilder's ToString.
                string sCompleteXml =
                    string.Format(XmlTemplates.CompleteHeader, sGUID, nID, oXmlList);
                vSendPipeMessage(sCompleteXml, true);
                ologger.LogToFile(" END SENDING COMPLETE USING PIPE", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Mask);

                // Deferred cleanup for the non-archive case; entries are removed from
                // lstActionFiles by their FileSource key and from lstFilesToBeUploaded by
                // reference.
                foreach (OnlineFile completedFile in completedActionFiles)
                {
                    ActionFile = completedFile;
                    lock (oLockObject)
                    {
                        lock (lstActionFiles) lstActionFiles.Remove(ActionFile.FileSource);
                        lock (lstFilesToBeUploaded)
                        {
                            lstFilesToBeUploaded.Remove(ActionFile);
                        }
                    }
                    if (succeeded)
                    {
                        try
                        {
                            // With EnbaleHybridBackup set, the local file and its .GSxml are kept
                            // after a successful upload.
                            if (!_Settings._Configurations.EnbaleHybridBackup)
                            {
                                File.Delete(ActionFile.FileName);
                                File.Delete(ActionFile.FileName + ".GSxml");
                            }
                        }
                        catch (IOException ex)
                        {
                            ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: "
                                           + ActionFile.FileName
                                           + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                        }
                    }
                }
                
                bSemaphoreWaiting = false;
                lock (UploadAppend)
                {
                    // The completion signal is raised when nothing is left to upload or when
                    // either the appended flag or the working-list flag is set; the check is made
                    // under UploadAppend.
                    if (lstFilesToBeUploaded.Count == 0 || bUploadAppended || bWorkingListCompleted)
                        UploadOperationCompletedSignal.Set();
                }
               

                try
                {
                   
                    // Frees one upload slot for the next transfer; SemaphoreFullException, thrown
                    // when the count is already at its maximum, is ignored.
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException) { }

                lock (oCurrentlyRunnigActionThreads)
                {
                    // Removes the thread this handler runs on, so the handler is expected to be
                    // raised on the thread that was registered for the upload.
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }
        }

        /// <summary>
        /// track the number of bytes which transferred in upload process and send the update to FR
        /// </summary>
        /// <param name="fileName">
        /// upload file path which was sent to upload process
        /// </param>
        /// <param name="uploaded">
        /// total number of uploaded bytes
        /// </param>
        /// <param name="totalSize">
        /// total file size
        /// </param>
        /// <param name="uploadCount">
        /// number of uploaded chunks
        /// </param>
        /// <param name="TransferredBuffer">
        /// number of bytes which transferred from last update
        /// </param>
        private void onlineObject_UploadProgress(string fileName, long uploaded, long totalSize, int uploadCount
                                               , long TransferredBuffer, bool isVerify)
        {
            
            // Once an online error has been flagged, progress reports are ignored entirely, and
            // the byte counters are not updated either.
            if (bOnlineErrorOccured)
                return;

            // Both counters add the bytes moved since the last report atomically, before any
            // filtering, so they also count reports that are later throttled or dropped.
            Interlocked.Add(ref actualTotalUpload, TransferredBuffer);
            Interlocked.Add(ref _byteCount, TransferredBuffer);
            ProgressInfo info;
            // The whole update runs under oUploadProgressLock, so concurrent progress callbacks
            // are processed one at a time and their pipe messages go out in that order.
            lock (oUploadProgressLock)
            {
                bool issubZiponProgress = false;
                OnlineFile file;
                if (lstActionFiles.TryGetValue(fileName , out file))
                {
                    // Chunk size is derived from the uncompressed size and decides which offsets
                    // count as chunk boundaries.
                    int chunksize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)file.FileUnCompressedSize);

                    // A report with uploadCount 1 marks the start of the upload. The entry and its
                    // copy in lstFilesToBeUploaded are set to Processing, and for an archive so
                    // are its sub files.
                    if (uploadCount == 1)
                    {
                        //upload started

                        file.FileStatus = OnlineFileStatus.Processing;
                        lock (lstFilesToBeUploaded) if (lstFilesToBeUploaded.IndexOf(file) != -1) lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(file)].FileStatus = OnlineFileStatus.Processing;
                        // The resume offset is saved and the list is serialized only on an exact
                        // chunk boundary; e.g. with a chunk of 1000, an upload of 3000 is saved
                        // and one of 3500 is not.
                        if (uploaded % chunksize == 0)
                        {
                            lock (lstActionFiles) file.FileOffset = Convert.ToInt64(uploaded);

                            lock (lstFilesToBeUploaded) if (lstFilesToBeUploaded.IndexOf(file) != -1) lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(file)].FileOffset = Convert.ToInt64(uploaded);
                            nSerializeActionFileList();
                        }

                        // For an archive, issubZiponProgress makes the later reporting step take
                        // the archive branch.
                        if (file.SubFilesNames.Trim() != string.Empty)
                        {
                            issubZiponProgress = true;
                            string[] subfiles = file.SubFilesNames.TrimEnd(new char[] { '|' }).Split(new char[] { '|' });
                            OnlineFile subfile = null;

                            foreach (string subFile in subfiles)
                            {
                                if (lstActionFiles.TryGetValue(subFile, out subfile))
                                {
                                    lock (lstActionFiles) subfile.FileStatus = OnlineFileStatus.Processing;
                                    lock (lstFilesToBeUploaded) if (lstFilesToBeUploaded.IndexOf(subfile) != -1) lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(subfile)].FileStatus = OnlineFileStatus.Processing;
                                }
                            }
                        }
                    }
                }
                

                // Progress for a path with no entry in lstActionFiles sends no message, although
                // the counters above have already been updated.
                if (file == null)
                {
                    return;
                }
                //progress

                int chunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)file.FileUnCompressedSize);

                lock (_uploadProgressTable)
                {


                    // On a file's first report, its entry is created with the current byte count
                    // and start time, and its totalSize is added to TotalUploadedSize, which the
                    // complete handlers later reduce by FileSize.
                    if (!_uploadProgressTable.TryGetValue(fileName, out info))
                    {
                        info.LastTransferred = (uint)uploaded;
                        info.TimeStart = DateTime.Now;
                        Interlocked.Add(ref TotalUploadedSize, totalSize);

                        if (ologger != null)
                        { ologger.LogToFile("Adding FIle to Upload Dictionary ::: FileName :::" + fileName
                                                           + "File Size ::: " + totalSize + "   Total Uploaded Size ::: " + TotalUploadedSize, JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Normal); }

                        _uploadProgressTable.Add(fileName, info);
                    }

                    
                        // For offsets off the StreamingBufferSize boundary, a report older than
                        // the stored one is dropped so progress never moves backwards. Otherwise
                        // the stored value is reset, e.g. with chunk 1000 and buffer 100, an
                        // upload of 2100 gives remainder 100 and is stored.
                        if (_uploadProgressTable.TryGetValue(fileName, out info) && uploaded % chunkSize != oSettings.StreamingBufferSize)
                        {
                            if (info.LastTransferred > uploaded)
                                return; //setteling concurrency message problem
                        }
                        else
                        {
                            info.LastTransferred = (uint)uploaded;
                            info.TimeStart = DateTime.Now;
                            _uploadProgressTable[fileName] = info;
                        }

                }

                // not too often, please...
                if ((DateTime.UtcNow - _lastUpdate).Duration() < new TimeSpan(0, 0, 0, 0, oSettings.MinUpdateRate).Duration())
                    return;
                // _lastUpdate is shared across all files, so the MinUpdateRate throttle limits the
                // total message rate, not each file's.
                _lastUpdate = DateTime.UtcNow;

                // The latest non-boundary value is stored only when a message will be sent, since
                // throttled reports returned above.
                if (uploaded % chunkSize != oSettings.StreamingBufferSize)
                {
                    info.LastTransferred = (uint)uploaded;
                    info.TimeStart = DateTime.Now;
                    lock (_uploadProgressTable)
                    {
                        _uploadProgressTable[fileName] = info;
                    }
                }

                fileName = fileName.Trim();
            
                double Ratio = 0;
                long SentSizeOrTransferred = 0;
                long GroupCount = 0;
                string filepathOrCallbackpath = string.Empty;

                // if the type of uploaded file is zip-based

                if ( file != null)
                {
                    // Archive progress is reported only while the first sub file is still queued.
                    // With MaxTransfer > 1, the sent size sums every table entry, the path field
                    // carries the sub file count and the group count is the table size. Otherwise
                    // it uses this upload's bytes and 2*uploadCount-1, e.g. 3 gives 5.
                    if (issubZiponProgress)
                    {
                        string[] sZipFileNames = file.SubFilesNames.TrimEnd(new char[] { '|' }).Split(new char[] { '|' });

                        if (lstFilesToBeUploaded.Find(p => p.FileSource == sZipFileNames[0]) != null)
                        {


                            if (oSettings.MaxTransfer > 1)
                            {
                                lock (_uploadProgressTable)
                                foreach (ProgressInfo item in _uploadProgressTable.Values)
                                {

                                    SentSizeOrTransferred = SentSizeOrTransferred + item.LastTransferred;
                                }
                                lock (_uploadProgressTable)
                                foreach (string lll in _uploadProgressTable.Keys)
                                {
                                    filepathOrCallbackpath = sZipFileNames.Length.ToString();
                                    break;
                                }
                                GroupCount = _uploadProgressTable.Keys.Count;
                            }
                            else
                            {
                                SentSizeOrTransferred = uploaded;
                                filepathOrCallbackpath = sZipFileNames.Length.ToString();
                                GroupCount = uploadCount + uploadCount - 1;
                            }
                        }
                    }
                    else
                    {
                        bool IsSQLDBBackup = false;
                        // With parallel transfers, the sent size sums LastTransferred over all
                        // entries and is capped at TotalUploadedSize. Only the first table key is
                        // inspected for the path: its destination or callback when registered,
                        // else the key itself. Group count is the key count plus uploadCount-1,
                        // e.g. 3 keys and uploadCount 2 give 4.
                        if (oSettings.MaxTransfer > 1)
                        {
                            lock (_uploadProgressTable)
                            foreach (ProgressInfo item in _uploadProgressTable.Values)
                            {
                                SentSizeOrTransferred = SentSizeOrTransferred + item.LastTransferred;
                            }
                            lock (_uploadProgressTable)
                            {

                                OnlineFile OnlineFileInst = null;

                                foreach (string lll in _uploadProgressTable.Keys)
                                {

                                    if (lstActionFiles.TryGetValue(lll, out OnlineFileInst))
                                    {
                                        filepathOrCallbackpath = OnlineFileInst.IsSQLDBBackup
                                                                     ? OnlineFileInst.FileDestination
                                                                     : OnlineFileInst.CallBackPath;
                                        IsSQLDBBackup = OnlineFileInst.IsSQLDBBackup;

                                        break;
                                    }
                                    filepathOrCallbackpath = lll;
                                    break;
                                }
                                GroupCount = _uploadProgressTable.Keys.Count + uploadCount - 1;

                                if (SentSizeOrTransferred > TotalUploadedSize)
                                {
                                    SentSizeOrTransferred = TotalUploadedSize;
                                }
                            }
                        }
                        else
                        {
                            // With a single transfer, the message describes just this file: its
                            // bytes so far, its own path and uploadCount as the group count.
                            SentSizeOrTransferred = uploaded;
                            if (file != null)
                            {
                                filepathOrCallbackpath = file.IsSQLDBBackup ? file.FileDestination : file.CallBackPath;
                                IsSQLDBBackup = file.IsSQLDBBackup;
                            }
                            GroupCount = uploadCount;

                        }

                        // A SQL backup path is cut at its second '/', e.g. "a/b/c/d" becomes "a/b"
                        // and "/x/y" becomes "/x"; with only one slash, IndexOf returns -1 and the
                        // path is kept as is.
                        if(IsSQLDBBackup)
                        {
                            try
                            {
                                int rootPathIndex = filepathOrCallbackpath.IndexOf("/", filepathOrCallbackpath.IndexOf("/") + 1);
                                if (rootPathIndex != -1)
                                {
                                    filepathOrCallbackpath = filepathOrCallbackpath.Substring(0 ,rootPathIndex);
                                }
                            }
                            catch(Exception ex)
                            {
                                // In some scenarios the file destination arrives with one slash instead of two;
                                // in such cases the file destination is left unchanged and sent as is
                            }                            
                        }
                    }
                }


                // Ratio is always 0 here. The total is the aggregate TotalUploadedSize with
                // parallel transfers and this file's totalSize otherwise, and the path is
                // base64-encoded.
                string pipeMessage = string.Format(XmlTemplates.UploadProgress,
                        this.sGUID,
                        this.nID,
                        Ratio,
                        (GroupCount).ToString(),
                        isVerify,                        
                        sEncodeBase64(filepathOrCallbackpath),
                        SentSizeOrTransferred,
                        oSettings.MaxTransfer > 1 ? TotalUploadedSize : totalSize,
                        file.IsSystemFile
                    );
                this.vSendPipeMessage(pipeMessage, true);

            }
        }

        /// <summary>
        /// track the status of each file deletion 
        /// </summary>
        /// <param name="errorCode">
        /// error code of deletion status 
        /// </param>
        /// <param name="errorMessage">
        ///  error message of deletion, i.e. File doesn't exist 
        /// </param>
        /// <param name="filesNames">
        /// name of the deleted file 
        /// </param>
        private void onlineObjectDelete_DeleteMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage ,
                                                                        string [] filesNames)
        {
            try
            {

                // One DeleteComplete response carries a File element per name, each with Path and
                // Success. Success holds the name of the single errorCode, so every file reports
                // the same outcome.
                XmlDocument outputXML = xmlDocBuildResponse("DeleteComplete", sGUID, nID);
                XmlElement Respondelement = (XmlElement)outputXML.SelectSingleNode(@"OnlineApi/Response");

                for(int i = 0 ; i < filesNames.Length ; i++)
                {
                    if (ologger != null)
                    { ologger.LogToFile("Delete Complete for the file ::: " + filesNames[i] + "Error Code ::: " + errorCode.ToString() + "Error Message ::: " + errorMessage, JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Enqueue); }

                    XmlElement element = outputXML.CreateElement("File");
                    Respondelement.AppendChild(element);

                    XmlElement pathelement = outputXML.CreateElement("Path");
                    pathelement.InnerText = filesNames[i];
                    element.AppendChild(pathelement);

                    XmlElement Sucuelement = outputXML.CreateElement("Success");
                    Sucuelement.InnerText = errorCode.ToString();
                    element.AppendChild(Sucuelement);

                    OnlineFile deletedFile = null;
                    // Each deleted name is removed from lstActionFiles if present, and its queued
                    // delete entry is removed from lstFilesToBeDeleted and lstDeletedFilesNames.
                    if (lstActionFiles.TryGetValue(filesNames[i], out deletedFile))
                    {
                        lock (lstActionFiles)
                        {
                            if (ologger != null) { ologger.LogToFile("Deleting the file from lstActionFiles :::  " + filesNames[i], JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Enqueue); }
                            lstActionFiles.Remove(filesNames[i]);
                        }
                    }

                    lock (lstFilesToBeDeleted)
                    {
                        // The lambda captures i, but Find runs at once, so it uses the current
                        // index.
                        OnlineFile ofile = lstFilesToBeDeleted.Find(p => p.FileSource == filesNames[i]);
                        if (ofile != null)
                        {
                            if (ologger != null)
                            { ologger.LogToFile("Deleting the file from lstFilesToBeDeleted :::  " + filesNames[i], JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Enqueue); }
                            lstFilesToBeDeleted.Remove(ofile);
                            lock (lstDeletedFilesNames)
                            {
                                lstDeletedFilesNames.Remove(ofile.FileSource);
                            }
                        }
                    }

                }
                

                try
                {
                    // The delete slot is released before the reply is sent; if anything above
                    // throws, the catch only logs, so neither the release nor the send happens.
                    oDeleteSemaphore.Release();
                }
                catch (SemaphoreFullException) { }

                this.vSendPipeMessage(outputXML.OuterXml, true);
            }
            catch(Exception ex)
            {
                if (ologger != null)
                { ologger.LogToFile("Error While Sending Delete Complete to the Service ::: Ex message " + ex.Message, JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Enqueue); }
            }
        }

        /// <summary>
        /// Completes a batch of uploads reported in one event. filesName, isSucceded and errorCode
        /// are parallel arrays read by the same index, so the last two must be at least as long as
        /// the first, or the outer catch is reached.
        /// </summary>
        private void onlineObject_UploadMultiFilesComplete(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, object CallerEvent)
        {
            OnlineFile ActionFile = null;
            StringBuilder oXmlList = new StringBuilder();

            string firstFileInList = string.Empty;


            try
            {
                
                // With an empty array, nothing is logged or cleared, and firstFileInList stays
                // empty for the progress-table removal in finally.
                if (filesName.Length > 0)
                {
                    firstFileInList = filesName[0];

                    if (ologger != null)
                    {
                        ologger.LogToFile(" Upload Multi Files Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::  ...  FileNames[0] :::--->" + firstFileInList + "    Files Count :::--->  " + filesName.Length
                                           , JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Mask);
                    }
                    // Unlike the single-file handler, the marker here must equal the first name
                    // exactly, with no '|' split.
                    if (sUploadProgressedFilePath == firstFileInList)
                    {
                        sUploadProgressedFilePath = string.Empty;
                        if (ologger != null)
                        {
                            ologger.LogToFile("sUploadProgressedFilePath ::::: -------------> @ Complete Event :::::   " + firstFileInList
                                               , JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Mask);
                        }
                    }
                }
                string sqlmsqlfile = string.Empty;
                for (int fileloop = 0; fileloop < filesName.Length; fileloop++)
                {

                    if (lstActionFiles.TryGetValue(filesName[fileloop], out ActionFile))
                    {
                        sqlmsqlfile = ActionFile.SQLQuery;
                        // Any failed file has its .GSxml renamed to ._GSxml unless one exists
                        // already; there are no error-code exclusions and no state-file deletion
                        // here.
                        if (!isSucceded[fileloop])
                        {
                            if (!File.Exists
                                    (ActionFile.FileName + "._GSxml")
                                )
                            {
                                try
                                {
                                    File.Move(ActionFile.FileName + ".GSxml", ActionFile.FileName + "._GSxml");
                                    ologger.LogToFile(" Renamig the file  ::: " + ActionFile.FileName + ".GSxml  to the ._GSXML"
                                                   , JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Normal);

                                }
                                catch (IOException ex)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: "
                                                   + ActionFile.FileName
                                                   + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                                }
                            }
                        }
                        // The file's size is taken back out of the running total whatever its
                        // outcome.
                        Interlocked.Add(ref TotalUploadedSize, -ActionFile.FileSize);


                        StringBuilder oSqlList = null;
                        if (!string.IsNullOrEmpty(sqlmsqlfile) && isSucceded[fileloop])
                        {


                            oSqlList = new StringBuilder();
                            foreach (string sSql_i in sqlmsqlfile.Split(new[] { sUploadQueriesSeperator },
                                                                        StringSplitOptions.RemoveEmptyEntries))
                            {
                                string SqlDecoded = sDecodeFrom64(sSql_i);
                                SqlDecoded = SqlDecoded.Replace("$$RedirectPath$$", ActionFile.FileDestination);
                                oSqlList.Append("<SQL><![CDATA[");
                                oSqlList.Append(sEncodeTo64(SqlDecoded));
                                oSqlList.Append("]]></SQL>");
                            }
                        }


                        // Every registered file gets a fragment, failed ones too; their SQL part
                        // is empty and the success flag and error code come from the same index.
                        oXmlList.Append(string.Format(XmlTemplates.UploadFileComplete,
                                                 string.IsNullOrEmpty(ActionFile.CallBackPath)
                                                     ? sEncodeBase64(filesName[fileloop])
                                                     : sEncodeBase64(ActionFile.CallBackPath),
                                                 sEncodeBase64(ActionFile.FileSource),
                                                 oSqlList != null ? oSqlList.ToString() : string.Empty,
                                                 isSucceded[fileloop], Convert.ToInt32(errorCode[fileloop]), ActionFile.FileFlags, ActionFile.IsSystemFile,
                                                 ActionFile.FileSize, ActionFile.FileModifcationDate, filesName[fileloop]));
                    }
                    else
                    {
                        // Names with no entry are only logged and produce no fragment.
                        if (ologger != null) { ologger.LogToFile("OM Upload MultiFiles Complete ::: Cannot Find the File ------>" + filesName[fileloop] + "  in the generic List", JalteTra.LogActionStatus.Request, JalteTra.LogActionType.Mask); 
                        }
                    }
                }
                if (ologger != null)
                {
                    ologger.LogToFile(" End Processing Multiple files (File Upload Complete)::: list files count :: " + lstFilesToBeUploaded.Count
                                       , JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Mask);
                }




                

            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error creating the upload complete message! Continuing to next file.Ex Message :::" + ex.Message + "      Ex StackTrace :: " + ex.StackTrace,
                    JalteTra.LogActionStatus.FatalError, JalteTra.LogActionType.Aggregate);
            }
            finally
            {
                ologger.LogToFile(" BEGIN SENDING COMPLETE USING PIPE", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Mask);
                string sCompleteXml =
                    string.Format(XmlTemplates.CompleteHeader, sGUID, nID, oXmlList.Length == 0 ? string.Empty : oXmlList.ToString());
                vSendPipeMessage(sCompleteXml, true);
                ologger.LogToFile(" END SENDING COMPLETE USING PIPE", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Mask);
                lock (_uploadProgressTable)
                {
                    // Only the progress entry keyed by the first name in the batch is removed.
                    _uploadProgressTable.Remove(firstFileInList);
                }


                // Removal runs after the reply is sent; each name is looked up again and removed
                // from both lists under oLockObject.
                for (int fileloop = 0; fileloop < filesName.Length; fileloop++)
                {

                    if (lstActionFiles.TryGetValue(filesName[fileloop], out ActionFile))
                    {
                        lock (oLockObject)
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Remove(filesName[fileloop]);
                            }

                            lock (lstFilesToBeUploaded)
                            {
                                lstFilesToBeUploaded.Remove(ActionFile);
                            }

                        }

                        if (isSucceded[fileloop])
                        {

                            // With hybrid backup on, local copies of successful uploads are kept,
                            // except thumbnail files, which are always deleted.
                            if (!_Settings._Configurations.EnbaleHybridBackup || ActionFile.IsThumbnailFile)
                            {
                                try
                                {

                                    File.Delete(ActionFile.FileName + ".GSxml");
                                    File.Delete(ActionFile.FileName);
                                }
                                catch (IOException ex)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: "
                                                   + ActionFile.FileName
                                                   + "ex Message ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Normal);
                                }
                            }
                        }
                    }
                }


                lock (UploadAppend)
                {
                    // Same completion-signal condition as the single-file handler, checked under
                    // UploadAppend.
                    if (lstFilesToBeUploaded.Count == 0 || bUploadAppended || bWorkingListCompleted)
                        UploadOperationCompletedSignal.Set();
                }
                

                try
                {
                    // Frees one upload slot; here bSemaphoreWaiting is cleared after the release,
                    // not before it.
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException) { }

                bSemaphoreWaiting = false;


                lock (oCurrentlyRunnigActionThreads)
                {
                    // Removes the thread this handler runs on from the set of running action
                    // threads.
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }
        }


  
    }
}
