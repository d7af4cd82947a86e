/*
 * Part of the backup manager that copies each uploaded file into a local hybrid backup folder and
 * keeps a hybrid database record of it. It also relays online-handler errors, progress and
 * completion to the manager's own events, and saves and loads the last backup finish time as XML.
 * It reads hash and path values from GSXML files, stops or resumes backup when the network
 * changes, and holds Base64 helpers and fixed progress notices. ApplyHybridBackup checks settings,
 * filters and the size quota, picks the source from the file flags, copies the file and inserts
 * the record. Copy loops and cleanup read the shared abort and pause flags (bBackupManagerAborted,
 * bBackupManagerPaused, _bHybridReIndexStarted), and ApplyHybridBackup may close and null the
 * shared _hybridDB.
 */
using System;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using Microsoft.Win32;
using LanreNor;
using System.Management;
using System.IO;
using JalteTra;
using Dalvonia.WifiManager;
using System.Threading;
using System.Xml;
using System.Net.NetworkInformation;
using System.Data;
using System.Security.Cryptography;
using Dalvonia.HybridBackup;
using Dalvonia.DeltaManagers;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {



        #region HybridBackup

        /// <summary>
        /// Applies Hybrid backup On Given file
        /// </summary>
        /// <returns>destination file path</returns>
        public string ApplyHybridBackup(UploadedFileInfo info, string fullName, bool isCached, bool isCopyBLBase = false, bool purgeWhenNecessary = true, string BLCacheFileLocation = "")
        {
            // The early returns below come before the outer try, so they skip the finally block:
            // no abort handling and no cache-file deletion.
            Settings settings = Settings.GetInstance();
            string destination = string.Empty;
            if (!settings._Configurations.EnbaleHybridBackup)
            {
                return destination;
            }

            // A cached upload whose cache file has vanished cannot be copied, so it returns the
            // still-empty destination.
            if (!File.Exists(info.sCachePath) && isCached)
            {
                return destination;
            }


            // Set to true only when the configured folder exists or could be created; any other
            // case stops the method at the check below.
            bool bCanProceedHBackup = false;


            //The try block will fail if create directory failed,
            // in this case we only log the message about the failure.
            if (!string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
            {
                try
                {
                    if (!Directory.Exists(settings._Configurations.HybridBackupFolder))
                    {
                        Directory.CreateDirectory(settings._Configurations.HybridBackupFolder);
                    }
                    bCanProceedHBackup = true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating hybrid repo.");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    bCanProceedHBackup = false;
                }
            }

            // From here every exit runs the finally block, which handles abort or pause and
            // deletes the cache file and its ".GSXml" companion.
            try
            {
                if (string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder) || !bCanProceedHBackup)
                {
                    CoreStaticMembers.ologger.LogError("No path specified for hybrid backup");
                    return destination;
                }


                // The hash's string form is parsed back with UInt64.Parse when the record is
                // inserted, so a non-numeric string would throw there and be logged by the inner
                // catch.
                string fileHash = Platform.ComputeHashEx(fullName).ToString();

                FileFlags ff = new FileFlags(info.nFileFlags);
                //don't hybrid backup thumbs
                if (ff.IsSmallThumb || ff.IsLargeThumb)
                {
                    return destination;
                }

                // sFileName is stored as Base64 and decoded to the real source path; invalid
                // Base64 throws and is logged by the outer catch.
                string filename = sDecodeFrom64(info.sFileName);
                destination = GetHybridPath(filename, info.nFileFlags);
                ulong fileSize = 0;

                // An excluded file returns string.Empty, unlike the later skips, which return the
                // computed destination.
                if (!_hybridFiltersManager.IsFileIncludedInHybrid(filename))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is excluded from hybrid backup due to user rules", filename));
                    return string.Empty;
                }

                // The size comes from the cached copy when one is used, otherwise from the
                // original file.
                fileSize = (ulong)(isCached ? new FileInfo(info.sCachePath).Length : new FileInfo(filename).Length);

                //if the file already exists and its length is bigger
                //than the size we're going to write to the hybrid folder
                //we consider it pending to be replaced by the current operation
                //so we subtract this size from the original file's size 
                bool hybridDestinationFileBigger = false;
                // Net growth example: a new 1000-byte file over an existing 400-byte copy gives
                // fileSize 600, and that net value is also logged and stored in the record; an
                // existing 1500-byte copy sets the flag instead and fileSize stays 1000.
                if (File.Exists(destination))
                {
                    ulong existingHybridFileSize = (ulong)new FileInfo(destination).Length;
                    if (existingHybridFileSize > fileSize)
                    {
                        hybridDestinationFileBigger = true;
                    }
                    else
                    {
                        fileSize -= existingHybridFileSize;
                    }
                }

                // 260 characters is the classic Windows MAX_PATH limit; an empty destination is
                // also rejected here.
                if (string.IsNullOrEmpty(destination) || destination.Length > 260)
                {
                    CoreStaticMembers.ologger.LogError("Hybrid destination is longer than 260 characters, file will be skipped from hybrid backup");
                    return destination;
                }

                // lModificationDate is read as a UTC FILETIME value and later stamped onto the
                // copy.
                DateTime dtiLastWriteTime = DateTime.FromFileTimeUtc(info.lModificationDate);

                try
                {
                    // The quota check is skipped when the old copy is bigger, because overwriting
                    // it cannot grow the folder; purgeWhenNecessary is passed through to decide
                    // whether room may be made.
                    if (!hybridDestinationFileBigger && !AllowFileHybridBackup(fileSize, purgeWhenNecessary))
                    {
                        return destination;
                    }

                    // Each flag is one bit of nFileFlags; Convert.ToBoolean turns any nonzero
                    // masked value into true.
                    bool isCompressed = Convert.ToBoolean(info.nFileFlags & 2ul);
                    bool isEncrypted = Convert.ToBoolean(info.nFileFlags & 4ul);
                    bool isDelta = Convert.ToBoolean(info.nFileFlags & 8388608ul);
                    bool isBlBase = Convert.ToBoolean(info.nFileFlags & 64ul);
                    bool isModified = Convert.ToBoolean(info.nFileFlags & 1024ul);

                    CoreStaticMembers.ologger.LogToFile("\nHybrid File Info");
                    CoreStaticMembers.ologger.LogToFile("######################################");
                    CoreStaticMembers.ologger.LogToFile("Source: " + filename);
                    CoreStaticMembers.ologger.LogToFile("Destination: " + destination);
                    CoreStaticMembers.ologger.LogToFile("Flags: " + info.nFileFlags.ToString());
                    CoreStaticMembers.ologger.LogToFile("Is Compressed: " + isCompressed.ToString());
                    CoreStaticMembers.ologger.LogToFile("Is Encrypted: " + isEncrypted.ToString());
                    CoreStaticMembers.ologger.LogToFile("Size: " + fileSize.ToString());
                    CoreStaticMembers.ologger.LogToFile("######################################\n");
                    // The password is read only for encrypted files; unencrypted copies get an
                    // empty string.
                    string sPassword = "";
                    if (isEncrypted)
                    {
                        sPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                    }

                    //Get the File to Hybridize
                    string fileToHybridize = filename;
                    // Gates the copy: each branch below can clear it when no usable source file
                    // exists.
                    bool isHybridFileSetup = true;

                    // When copying a BL base, delta files are not set up here, and non-delta files
                    // take the given BL cache file as their source if it exists.
                    if (isCopyBLBase)
                    {
                        if (isDelta)
                        {
                            isHybridFileSetup = false;
                        }
                        else 
                        {
                            if (!string.IsNullOrEmpty(BLCacheFileLocation) && File.Exists(BLCacheFileLocation))
                            {
                                fileToHybridize = BLCacheFileLocation;
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Could not find file: " + BLCacheFileLocation);
                                isHybridFileSetup = false;
                            }
                        }
                    }

                        if (((isDelta & isBlBase) && !isModified))
                        {
                                RSyncManager deltaRsyncManager = new RSyncManager();
                                string BlCacheFileLocation = deltaRsyncManager.GetDeltaFilePath(filename);
                                if (string.IsNullOrEmpty(BlCacheFileLocation) || !File.Exists(BlCacheFileLocation))
                                {
                                    isHybridFileSetup = false;
                                }
                                else
                                {
                                    isHybridFileSetup = true;
                                    fileToHybridize = BlCacheFileLocation;
                                }
                        }

                    // A record is inserted only when the copy reports success, so failed or
                    // aborted copies leave the database unchanged.
                    if (isHybridFileSetup && CopyHybridFileEx(fileToHybridize, destination, filename, dtiLastWriteTime, isCompressed, isEncrypted, sPassword))
                    {
                        InsertHybridRecord(UInt64.Parse(fileHash), filename, (int)info.nFileFlags, fileSize);
                    }
                }
                catch (Exception ex)
                {
                    // This inner catch covers the copy and the record insert, so those failures
                    // are logged here and the method still returns the destination.
                    CoreStaticMembers.ologger.LogError("Failed copying Hybrid file");
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }


            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed taking file into hybrid backup");
                CoreStaticMembers.ologger.LogException("File: " + fullName);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
            }
            finally
            {
                // While reindexing runs, only the reindex abort state counts; otherwise the
                // manager's abort or pause flags do.
                if ((_bHybridReIndexStarted && IsHybridReindexingAborted())
                    || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted)
                    )
                {
                    // Pending hybrid DB transactions are committed before the disconnect; nulling
                    // the field keeps later calls from repeating this block.
                    if (_hybridDB != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort/Pause backup detected. Committing Hybrid DB entries and disconnecting");
                        _hybridDB.ForceCommitTransactions(false);
                        _hybridDB.DisconnectDB();
                        _hybridDB = null;
                    }
                }

                // Cache files are removed whatever the outcome, and delete errors are ignored.
                try
                {
                    File.Delete(info.sCachePath);
                    File.Delete(info.sCachePath + ".GSXml");
                }
                catch (Exception) { }
            }
            return destination;
        }

        /// <summary>
        /// Copies the given file into the hybrid repository and sets its modification date
        /// </summary>
        /// <returns>false if the copy was aborted or failed</returns>
        private bool CopyHybridFile(string source, string destination, string originalPath, DateTime modificationDateInUTC)
        {
            // GetDirectoryName returns null or empty for a root or bare path, which leaves no
            // folder to create.
            string destinationFolder = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(destinationFolder))
            {
                return false;
            }

            // CreateDirectory succeeds when the folder already exists, so this only fails if the
            // folder still isn't there afterwards.
            if (!Directory.CreateDirectory(destinationFolder).Exists)
            {
                return false;
            }

            // The old copy gets up to five delete attempts with no wait between them; if it
            // survives, only an error is logged and the copy goes on.
            if (File.Exists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                int deleteTrials = 0;
                do
                {
                    try
                    {
                        File.Delete(destination);
                    }
                    catch (Exception) { }
                    deleteTrials++;
                } while (File.Exists(destination) && deleteTrials < 5);

                if (File.Exists(destination))
                {
                    CoreStaticMembers.ologger.LogError(string.Format("Failed deleting \"{0}\"", destination));
                }
            }

            // CopyBufferSize sets both the stream buffers and the chunk size below; SequentialScan
            // hints that the source is read front to back once.
            FileStream sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan);
            FileStream destinationStream = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);
            bool bAborted = false;
            FileInfo sourceInfo = null;
            byte[] buffer = new byte[CopyBufferSize];
            int bytesRead = 0;
            ulong totalBytesCopied = 0;

            try
            {
                sourceInfo = new FileInfo(source);
                // The abort and pause flags are checked before each chunk is written, so a stop
                // takes effect at the next chunk boundary.
                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if ((_bHybridReIndexStarted && IsHybridReindexingAborted())
                        || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                    {
                        bAborted = true;
                        break;
                    }

                    destinationStream.Write(buffer, 0, bytesRead);
                    totalBytesCopied += (ulong)bytesRead;
                    // Example: a 3 MB source copied in 1 MB chunks reports about 33.3, 66.7 and
                    // 100; an empty source returns 0 on the first Read, so this division never
                    // runs.
                    double progress = (double)totalBytesCopied / (double)sourceInfo.Length * 100;
                    HybridProgress(originalPath, progress, 100);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying hybrid file: " + destination);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
            }

            // A final 100% is sent even when an exception ended the loop early.
            if (!bAborted)
            {
                HybridProgress(originalPath, 100, 100);
            }

            try
            {
                sourceStream.Close();
                sourceStream.Dispose();
                destinationStream.Close();
                destinationStream.Dispose();
            }
            catch (Exception) { }

            // Success means the destination length equals the source length; a mismatch, or a
            // source FileInfo that was never created, deletes the destination with up to five
            // attempts.
            bool bCopySucceeded = true;
            if (!bAborted)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");
                try
                {
                    FileInfo destinationInfo = new FileInfo(destination);
                    int deleteTrials = 0;
                    if (sourceInfo == null || destinationInfo.Length != sourceInfo.Length)
                    {
                        bCopySucceeded = false;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                File.Delete(destination);
                            }
                            catch (Exception) { }
                            deleteTrials++;
                        } while (File.Exists(destination) && deleteTrials < 5);
                    }
                }
                catch (Exception) { }

                // The timestamp gets up to five failed attempts, 500 ms apart; failing to set it
                // is logged but does not change the return value.
                if (bCopySucceeded)
                {
                    int setDateTrials = 0;
                    bool bDateSet = false;
                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc(destination, modificationDateInUTC);
                            bDateSet = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", ex);
                            Thread.Sleep(500);
                            setDateTrials++;
                        }

                        if (setDateTrials >= 5)
                        {
                            break;
                        }
                    } while (!bDateSet);
                }
            }
            else
            {
                // A partial file from an aborted copy gets one delete attempt.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                try
                {
                    File.Delete(destination);
                }
                catch (Exception) { }
            }

            // True only when the copy finished without abort and the lengths matched.
            return !bAborted && bCopySucceeded;
        }

        #endregion

        /// <summary>
        /// Logs the error code and forwards it to BackupManagerErrorOcurredEvent; any exception
        /// from raising the event is logged, not rethrown.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                CoreStaticMembers.ologger.LogError("OnlineHander Error: " + errorCode);
                this.BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }

        //just for the logger
        private void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            // Passes upload progress to BackupManagerProgressEvent unchanged, logging any
            // exception the subscribers raise.
            try
            {
                this.BackupManagerProgressEvent(oProgressInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }

        /// <summary>
        /// Thumbnail upload progress is discarded, so thumb uploads never reach
        /// BackupManagerProgressEvent.
        /// </summary>
        private void oThumbsUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Only logs each thumbnail's decoded name and error code; the two arrays are read by the
        /// same index, so errorCode must be at least as long as filesName.
        /// </summary>
        private void oThumbsUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.LAS_Failure, LogActionType.LAS_None);
            for (int i = 0; i < filesName.Length; i++)
            {
                string s_file_name = sDecodeFrom64(filesName[i].sFileName);
                CoreStaticMembers.ologger.LogToFile(" Thumbs Files Upload .... File Name ::: " + s_file_name + "  Error Code : " + errorCode[i], LogActionStatus.LAS_Failure, LogActionType.LAS_None);

            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.LAS_Failure, LogActionType.LAS_None);
        }


        /// <summary>
        /// Only raises the completion flag; the XML response is ignored.
        /// </summary>
        private void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" CheckDeDup Que Complete Rcecived ", LogActionStatus.LAS_Failure, LogActionType.LAS_None);
            this.bDedupQueCompleteRecieved = true;
        }

        /// <summary>
        /// Only raises the new-folder completion flag; the XML response is ignored.
        /// </summary>
        private void onewfolderOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" newfolder Que Complete Rcecived ", LogActionStatus.LAS_Failure, LogActionType.LAS_None);
            this.bnewfolderCompleteRecieved = true;
        }

        /// <summary>
        /// Forwards dedup errors without logging them first, unlike the upload error handler.
        /// </summary>
        private void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                this.BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }

        /// <summary>
        /// Forwards new-folder errors the same way as the dedup handler.
        /// </summary>
        private void onewfolderOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                this.BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }


        #region SaveAndLoad Last Backup Date
        private void vSaveLastBackupDate()
        {

            try
            {
                // XmlWriter.Create replaces the whole settings file, which holds only the finish
                // time as a FILETIME number.
                using (XmlWriter writer = XmlWriter.Create(this.oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    writer.WriteStartElement("BackupRun");
                    writer.WriteElementString("LastBackupDate", this.dtiBackupFinishTime.ToFileTime().ToString());
                    writer.WriteEndElement();
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vSaveLastBackupDate Exc: " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }

        }

        /// <summary>
        /// ToFileTime on save and FromFileTime here convert through UTC, so the saved time reads
        /// back as the same local time.
        /// </summary>
        private void vLoadBackupSettings()
        {
            try
            {
                if (File.Exists(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    XmlDocument oXMLdocument = new XmlDocument();
                    oXMLdocument.Load(this.oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath);
                    string sLastBackupDate = oXMLdocument.GetElementsByTagName("LastBackupDate").Item(0).InnerText;
                    dtiBackupFinishTime = DateTime.FromFileTime(Convert.ToInt64(sLastBackupDate));
                }
                else
                {
                    // With no saved file, the last finish time starts as now; a parse or load
                    // failure leaves dtiBackupFinishTime unchanged and is only logged.
                    dtiBackupFinishTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vLoadBackupSettings Exc: " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }

        #endregion SaveAndLoad Last Backup Date


        #region BLResync

        /// <summary>
        /// Only the stored hash is lowercased, so sNewHash must already be lowercase to match; any
        /// load or missing-node failure counts as a different hash.
        /// </summary>
        private bool bCompareFilesHashes(string sSourceGSXMLFilePath, string sNewHash)
        {
            try
            {
                XmlDocument oXMLSource = new XmlDocument();
                oXMLSource.Load(sSourceGSXMLFilePath);
                string sOldHash1 = oXMLSource.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;

                return (sOldHash1.ToLower() == sNewHash);
            }
            catch (Exception)
            {
                //assume hash is different
                return false;
            }

        }

        /// <summary>
        /// A missing CallbackPath node is thrown and caught here like any load error, so callers
        /// get an empty string for every failure.
        /// </summary>
        private string sGetFilePathFromGSXMl(string sSourceGSXMLFilePath)
        {
            try
            {
                XmlDocument oXMLSource = new XmlDocument();
                oXMLSource.Load(sSourceGSXMLFilePath);
                XmlNode oNode = oXMLSource.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                if (oNode != null)
                {
                    return oNode.InnerText;
                }
                else
                {
                    throw new Exception("Failed reading Callback path from GSXML");
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return string.Empty;
            }
        }


        #endregion


        #region Comman Methodes


        /// <summary>
        /// With no upload handler it returns the current time, so callers see progress as just
        /// updated.
        /// </summary>
        public DateTime GetLastUploadProgress()
        {
            if (oUploadOnlineHandler == null)
            {
                return DateTime.Now;
            }
            else
            {
                return ((Upload)(oUploadOnlineHandler)).LastProgressUpdate;
            }
        }

        #region Network
        /// <summary>
        /// Builds a fresh thumbnail uploader that shares the main upload's completion, error and
        /// speed handlers, ignores progress and only logs per-file results. It then starts the
        /// request with the local MachineInfo.
        /// </summary>
        private void vUploadThumbs()
        {
            try
            {
                this.oThumbsUploadOnlineHandler = new Upload(true,false,"");
                this.oThumbsUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.oUploadOnlineHandler_OnlineHandlerActionComplete);
                this.oThumbsUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.oUploadOnlineHandler_OnlineHandlerError);
                this.oThumbsUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.oThumbsUploadOnlineHandler_OnlineHandlerActionProgress);
                this.oThumbsUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(this.oThumbsUploadOnlineHandler_UploadFilesCompleteEvent);
                this.oThumbsUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(this.oUploadOnlineHandler_ReportSpeedEvent);
                oThumbsUploadOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(this.OCheckDeDupOnlineHandler_RemoveItemEvent);
                MachineInfo oMeMachineInfo = new MachineInfo();
                this.oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(oMeMachineInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, LogActionStatus.LAS_Failure, LogActionType.LAS_ExceptionOccurred);
            }
        }
        #endregion


        /// <summary>
        /// Sends a progress event carrying only a state and no file details.
        /// </summary>
        private void vSendGenericUIProgress(BackupProgressState enumState)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
            oBackupProgressInfo.enumProgressState = enumState;
            this.BackupManagerProgressEvent(oBackupProgressInfo);
        }

        /// <summary>
        /// Moves skipped files back into the backup list: files that still exist are re-added with
        /// their skip reason, and vanished ones are removed.
        /// </summary>
        private void vAddSkippedFilesToMainBackupList()
        {
            try
            {
                foreach (SkippedItems oSkippedFileInfo in this.DicSkippedFiles.Values)
                {
                    try
                    {


                        // Entries with no file info cannot be checked or added, so they are passed
                        // over.
                        if (oSkippedFileInfo.Item == null || oSkippedFileInfo.Item.fsiFile == null)
                        {
                            continue;
                        }
                        // The cast throws for any entry that isn't a FileInfo; the per-item catch
                        // then skips just that entry.
                        if (oSkippedFileInfo.Item.fsiFile != null && !CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)oSkippedFileInfo.Item.fsiFile))
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oSkippedFileInfo.Item.fsiFile.FullName));
                            continue;
                        }

                        if (File.Exists(oSkippedFileInfo.Item.fsiFile.FullName))
                        {
                            this.m_backupList.AddEntry(oSkippedFileInfo.Item.fsiFile, true, oSkippedFileInfo.Reason);
                        }
                        else
                        {
                            this.m_backupList.RemoveEntry(oSkippedFileInfo.Item.fsiFile);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                }
            }
            catch (Exception ex)
            {

            }
        }

        #region NetworkConnectivity

        /// <summary>
        /// Named bIsConnectionTypeAllowed, but it holds true when the connection was rejected and
        /// backup stopped, so the handler returns at once in that case.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, System.EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Network change Occured ", LogActionStatus.LAS_Failure, LogActionType.LAS_NetworkChange);

                bool bIsConnectionTypeAllowed = bHandleNetworkConnection();
                if (bIsConnectionTypeAllowed)
                {
                    return;
                }
                // When the connection is allowed, bHandleNetworkConnection may already have called
                // Resume; this also resumes the online handlers if a network is up and backup
                // isn't paused.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    CoreStaticMembers.ologger.LogToFile("Network change Occured .... Network Connected ", LogActionStatus.LAS_Failure, LogActionType.LAS_NetworkChange);

                    if (!bBackupManagerPaused)
                    {
                        vResumeOnlineHandlers(false);
                    }

                }


            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Call when wifi or lan are connected, to check the connection type and ssid
        /// </summary>
        /// <returns>false if connection is allowed, true if connection is not allowed</returns>
        public bool bHandleNetworkConnection(bool bCallResume = true)
        {
            ConnectionsType connectionsType = new ConnectionsType();
            if (!connectionsType.bIsConnectionTypeAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.LAS_Failure, LogActionType.LAS_NetworkChange);
                Stop(true,false);
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BACKUP_MANAGER_INVALID_CONNECTION_TYPE, "InvalidConnectionType");
                return true;
            }
            WifiManager.WifiManager wifi = new WifiManager.WifiManager();
            if (!wifi.IsSSIDAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("SSID is not allowed");
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.LAS_Failure, LogActionType.LAS_NetworkChange);
                Stop(true,false);
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BACKUP_MANAGER_INVALID_SSID, "InvalidConnectionType");
                return true;
            }

            CoreStaticMembers.ologger.LogToFile("BackupManager ........  Allowed Connection Type", LogActionStatus.LAS_Failure, LogActionType.LAS_NetworkChange);
            // bCallResume lets callers check the connection without resuming; a user pause is
            // never overridden.
            if (bCallResume && !bBackupManagerPaused)
            {
                Resume(false,false);
            }
            return false;
        }


        #endregion

        /// <summary>
        /// Inverse of sEncodeTo64: Base64 text to UTF-8 string; invalid Base64 throws
        /// FormatException to the caller.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes
                = System.Convert.FromBase64String(encodedData);
            string returnValue =
               System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Encodes the given data into Base64
        /// </summary>
        /// <param name="data"> string that need to convert </param>
        /// <returns> encoded string </returns>
        private string sEncodeTo64(string data)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
        }
        /// <summary>
        /// Reports a checking state for a single file marked as XDelta progress, with -99 as the
        /// percentage, the same value the VSS notice uses.
        /// </summary>
        private void vSendXDeltaOPorogress(string sFileName)
        {
            BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
            oBackupProgressInfo.sFullFileName = sFileName;
            oBackupProgressInfo.sFileName = Path.GetFileName(oBackupProgressInfo.sFullFileName);
            oBackupProgressInfo.enumProgressState = BackupProgressState.BPS_Checking;
            oBackupProgressInfo.dFileProgressPercentage = -99;
            oBackupProgressInfo.nFilesCount = 1;
            oBackupProgressInfo.bIsXDeltaProgress = true;
            this.BackupManagerProgressEvent(oBackupProgressInfo);

        }

        /// <summary>
        /// Sends a checking notice named "VSS snapshot" and marked as VSS progress, in place of a
        /// real file.
        /// </summary>
        private void _VSSManager_CreatingVssSnapshtEvent()
        {
            BackupProgressInfo progressInfo = new BackupProgressInfo();
            progressInfo.sFullFileName = "VSS snapshot";
            progressInfo.sFileName = "VSS snapshot";
            progressInfo.enumProgressState = BackupProgressState.BPS_Checking;
            progressInfo.dFileProgressPercentage = -99;
            progressInfo.bIsVssProgress = true;
            this.BackupManagerProgressEvent(progressInfo);
        }

        #endregion

    }
}
