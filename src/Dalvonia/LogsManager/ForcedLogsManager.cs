/*
 * Collects log files from two folders into a zip in a temp subfolder of the logs folder, writes a
 * metadata file for it, then hands that folder to an Upload handler that sends it to the server.
 * SendLogs is the entry point: CompressLogs must report that the zip exists before UploadLogs
 * runs, and exceptions along that path are logged or swallowed rather than passed to the caller.
 * The outcome of the upload comes back through event callbacks. On success the upload date is
 * recorded, and in every case the archive temp folder is emptied. The zip path and its folder are
 * fixed when the object is constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using LanreNor;

namespace Dalvonia.LogsManager
{
    /// <summary>
    /// Used to compress and force the upload of the logs
    /// </summary>
    public class ForcedLogsManager
    {
        /// <summary>
        /// Holds the most recent Upload handler; each SendLogsToServer call replaces it with a new
        /// instance and wires its events.
        /// </summary>
        Upload _uploadHandler = null;

        private string _compLogsFile { get; set; }

        private string _compLogsDir { get; set; }

        public ForcedLogsManager()
        {
            // The zip lives in a "temp" subfolder, which is created here if absent so that the
            // archive can be written later; CompressLogs reads only the top level of the logs
            // folder, so this subfolder and its zip are never packed into themselves.
            this._compLogsDir = Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "temp");
            if (!Directory.Exists(this._compLogsDir))
            {
                Directory.CreateDirectory(this._compLogsDir);
            }
            this._compLogsFile = Path.Combine(_compLogsDir, "logs.zip");
        }

        public void SendLogs()
        {
            try
            {
                if (!CompressLogs())
                    return;
                // The bool returned by UploadLogs is not checked; its failures are already logged
                // inside it.
                UploadLogs(_compLogsFile);
            }
            catch (Exception)
            {
            }
        }

        private bool UploadLogs(string compressedLogPath)
        {
            try
            {
                // The metadata file is generated for the zip path as a SysLog archive; a false
                // result becomes an exception so it takes the same log-and-return-false path as
                // any other failure.
                if (!BackupDataArchiveManager.GenerateSystemMetaData(compressedLogPath, UploadArchiveType.SysLog))
                {
                    throw new Exception("Failed Generating Meta File");
                }

                // The folder containing the zip is passed, not the zip itself, because the upload
                // handler is given a directory to send.
                SendLogsToServer(Path.GetDirectoryName(compressedLogPath));
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            return true;
        }

        private void SendLogsToServer(string CompressedLogsPath)
        {
            // Create the Upload system
            _uploadHandler = new Upload(false, true,CompressedLogsPath);
            // Sets the event handlers
            this._uploadHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.OnUploadError);
            this._uploadHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(this.OnUploadComplete);
            this._uploadHandler.UploadProgress += new LanreNor.SharedEvents.FileProgressDelegate(this.OnUploadProgress);

            // Sets the file to be uploaded
            this._uploadHandler.SetCustomUploadDirectory(CompressedLogsPath);

            // Sends it
            this._uploadHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        /// <summary>
        /// Logs the error code and empties the archive temp folder; any failure while emptying is
        /// ignored.
        /// </summary>
        private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());

            try//Delete the archive temp files here
            {                
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }
        }

        private void OnUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify)
        {
        }

        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            // Only the first error code is examined; an empty array counts as failure. Only on
            // AmazonS3Success is the last upload date set to now and the archive config saved.
            if (errorCode.Length > 0 && errorCode[0] == DalvoniaErrorCodes.AmazonS3Success)
            {
                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = System.DateTime.Now;
                Settings.GetInstance().SaveArchiveConfig();
            }

            // Cleanup runs on both success and failure paths.
            try//Delete the archive temp files here
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }
        }

        private bool CompressLogs()
        {
            try
            {
                // Any previous zip is deleted so the new archive starts empty instead of adding to
                // old contents.
                if (File.Exists(_compLogsFile))
                {
                    File.Delete(_compLogsFile);
                }

                List<string> _LogFiles = new List<string>();
                // Takes every file, of any extension, in the top level of the logs folder;
                // subfolders are not searched.
                foreach (string logFile in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.LogsFolder))
                {
                    _LogFiles.Add(logFile);
                }

                // Only .txt files from the Logs folder under the root directory; if that folder
                // does not exist, GetFiles throws and the outer catch returns false.
                foreach (string rootLogFile in Directory.GetFiles(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "Logs"), "*.txt"))
                {
                    _LogFiles.Add(rootLogFile);
                }

                ZipArchive oZipArchive = new ZipArchive(new DiskFile(_compLogsFile));
                oZipArchive.DefaultCompressionLevel = CompressionLevel.Normal;
                oZipArchive.DefaultCompressionMethod = CompressionMethod.Deflated;
                oZipArchive.AllowSpanning = true;


                foreach (string _file in _LogFiles)
                {
                    try
                    {
                        DiskFile disk = new DiskFile(_file);
                        // Each file is copied into the archive on its own; one that cannot be
                        // copied, for example because it is locked, is skipped and the rest still
                        // go in.
                        disk.CopyTo(oZipArchive, true);
                    }
                    catch (Exception)
                    {
                        // Just skip what we cant copy
                        continue;
                    }
                } // End foreach


                // Success is judged only by the zip existing on disk after the copies.
                if (File.Exists(_compLogsFile))
                {
                    return true;
                }

            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed compressing logs: ", exp);
                return false;
            }
            return false;
        }
    }
}
