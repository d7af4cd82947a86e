using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using JalteTra;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The compressor backup plugin: puts a file into the backup cache, zipped (Deflated) and, when the machine
    /// has an encryption password, WinZip AES-256 encrypted: one zip item, read back by RestoreCopyManager's ZipReader.
    /// </summary>
    class FileCompressor : IBackupPlugin
    {
        private int nCopyBufferSize = 65536;
        private string sDestinationFolder = string.Empty;
        private bool bIsMachineEncrypted;
        private string sEncryptionPassWord = string.Empty;
        private string sHash = string.Empty;
        private string sSmallThumbnailHash = string.Empty;
        private string sLargeThumbnailHash = string.Empty;
        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicStreamingRulesExtensionsTypes;
        private ManualResetEvent mrePause = new ManualResetEvent(true);
        private string sAbortFilePath = null;

        // Metadata of the last processed file
        private FileInfo fiLastSource;
        private string sLastOriginalPath;
        private string sLastVssPath;
        private string sLastDestination;
        private bool bLastCompressed;
        private bool bLastEncrypted;
        private CompressorFileInfo oLastExtraInfo;

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// Whether the file goes into the cache compressed: encrypted files always (the encryption is the zip's),
        /// else unless its extension's rule skips compression or streams it.
        /// </summary>
        public static bool CompressFile(FilesExtensions oExtension, FileInfo fiFile, bool bIsMachineEncrypted)
        {
            if (bIsMachineEncrypted || oExtension == null || oExtension.bForceCompress)
                return true;
            return !(oExtension.bSkipCompression || oExtension.bIsStreamable);
        }

        public string Hash
        {
            get { return sHash; }
        }

        public string SmallThumbnailHash
        {
            get { return sSmallThumbnailHash; }
            set { sSmallThumbnailHash = value; }
        }

        public string LargeThumbnailHash
        {
            get { return sLargeThumbnailHash; }
            set { sLargeThumbnailHash = value; }
        }

        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes
        {
            set { _DicStreamingRulesExtensionsTypes = value; }
        }

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                sDestinationFolder = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                bIsMachineEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True";
                sEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                return true;
            }
            catch (Exception ex)
            {
                if (BakupPluginErrorOcurredEvent != null)
                    BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.PLUGIN_SETTINGS_FAILURE, ex.Message);
                return false;
            }
        }

        public string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sProcess(fsiSourceFile.FullName, fsiSourceFile.FullName, null, sDestinationPath, bGenerateMetaData, bCopyOnly, null, out bAborted);
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return sProcess(sFileName, string.IsNullOrEmpty(sVolumePath) ? sFileName : sVolumePath, sVolumePath, sDestinationPath, bGenerateMetaData, bCopyOnly, null, out bAborted);
        }

        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            string sOriginal = string.IsNullOrEmpty(file.sOriginalFilePath) ? file.SourceFileInfo.FullName : file.sOriginalFilePath;
            string sRead = string.IsNullOrEmpty(file.sVolumeSource) ? file.SourceFileInfo.FullName : file.sVolumeSource;
            return sProcess(sOriginal, sRead, file.sVolumeSource, sDestinationPath, bGenerateMetaData, bCopyOnly, file, out bAborted);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
        }

        /// <summary>
        /// Copies sReadPath (the file, or its snapshot) into the cache file sDestinationPath (in the destination
        /// folder when relative; the source's extension added when it has none). Returns the cache file's path.
        /// </summary>
        private string sProcess(string sOriginalPath, string sReadPath, string sVssPath, string sDestinationPath, bool bGenerateMetaData, bool bCopyOnly, CompressorFileInfo oExtraInfo, out bool bAborted)
        {
            bAborted = false;
            sAbortFilePath = null;
            if (Directory.Exists(sReadPath))
            {
                FileProcessingCompletedEvent(sOriginalPath, DalvoniaErrorCodes.DALVONIA_FileProcessed_SUCCESSED, false);
                return string.Empty;
            }

            FileInfo fiSource = new FileInfo(sReadPath);
            string sExtension = (oExtraInfo != null && !string.IsNullOrEmpty(oExtraInfo.sCustomExtension)) ? oExtraInfo.sCustomExtension : Path.GetExtension(sOriginalPath);
            string sDestination = Path.IsPathRooted(sDestinationPath) ? sDestinationPath : Path.Combine(sDestinationFolder, sDestinationPath);
            if (string.IsNullOrEmpty(Path.GetExtension(sDestination)))
                sDestination += sExtension;

            bool bCompress = !bCopyOnly && CompressFile(FilesExtensions.oSearchForExtensionOnFilesLists(sExtension.ToLower(), _DicStreamingRulesExtensionsTypes), fiSource, bIsMachineEncrypted);
            bool bEncrypt = bCompress && bIsMachineEncrypted && !string.IsNullOrEmpty(sEncryptionPassWord);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sDestination));
                HashGenerator oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                using (FileStream fsIn = new FileStream(sReadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, nCopyBufferSize, FileOptions.SequentialScan))
                using (FileStream fsOut = new FileStream(sDestination, FileMode.Create, FileAccess.ReadWrite, FileShare.None, nCopyBufferSize))
                {
                    ZipWriter zipWriter = null;
                    if (bCompress)
                    {
                        ZipItemLocalHeader headerData = new ZipItemLocalHeader();
                        headerData.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                        headerData.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                        headerData.FileName = String.Concat("\\", Path.GetFileName(sOriginalPath));
                        if (bEncrypt)
                        {
                            headerData.EncryptionMethod = EncryptionMethod.WinZipAes256;
                            headerData.EncryptionPassword = sEncryptionPassWord;
                        }
                        zipWriter = new ZipWriter(fsOut, true);
                        zipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8;
                        zipWriter.WriteItemLocalHeader(headerData);
                    }

                    byte[] buffer = new byte[nCopyBufferSize];
                    long lTotal = 0;
                    DateTime dtStart = DateTime.Now;
                    int nRead;
                    while ((nRead = fsIn.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        mrePause.WaitOne();
                        if (sAbortFilePath != null && string.Compare(sAbortFilePath, sOriginalPath, true) == 0)
                        {
                            bAborted = true;
                            break;
                        }
                        oHashGenerator.vComputeSubHash(buffer, nRead, false);
                        if (zipWriter != null)
                            zipWriter.WriteItemData(buffer, 0, nRead);
                        else
                            fsOut.Write(buffer, 0, nRead);
                        lTotal += nRead;
                        if (ReportedProgressEvent != null)
                            ReportedProgressEvent(sOriginalPath, fiSource.Length == 0 ? 100 : (double)lTotal / fiSource.Length * 100, 100);
                        double dSeconds = (DateTime.Now - dtStart).TotalSeconds;
                        if (ReportedSpeedEvent != null && dSeconds > 0)
                            ReportedSpeedEvent(lTotal / dSeconds);
                    }
                    oHashGenerator.vComputeSubHash(buffer, 0, true);
                    if (zipWriter != null)
                    {
                        zipWriter.CloseZipFile();
                        zipWriter.Dispose();
                    }
                }

                if (bAborted)
                {
                    File.Delete(sDestination);
                    FileProcessingCompletedEvent(sOriginalPath, DalvoniaErrorCodes.FileCopyFailure, false);
                    return string.Empty;
                }

                sHash = oHashGenerator.ToString();
                fiLastSource = new FileInfo(sOriginalPath);
                sLastOriginalPath = sOriginalPath;
                sLastVssPath = sVssPath;
                sLastDestination = sDestination;
                bLastCompressed = bCompress;
                bLastEncrypted = bEncrypt;
                oLastExtraInfo = oExtraInfo;
                if (bGenerateMetaData && !bGenerateMetaDataFile(sDestination + ".gsxml", false, string.Empty, false, oExtraInfo))
                {
                    return string.Empty;
                }
                FileProcessingCompletedEvent(sOriginalPath, DalvoniaErrorCodes.DALVONIA_FileProcessed_SUCCESSED, oExtraInfo != null && oExtraInfo.bIsBlockLevel);
                return sDestination;
            }
            catch (FileNotFoundException ex)
            {
                CoreStaticMembers.ologger.LogToFile("FileCompressor: source not found " + ex.Message, LogActionStatus.Error, LogActionType.FileError);
                FileProcessingCompletedEvent(sOriginalPath, DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("FileCompressor: failed compressing " + sOriginalPath + " " + ex.Message, LogActionStatus.Error, LogActionType.FileError);
                FileProcessingCompletedEvent(sOriginalPath, DalvoniaErrorCodes.COPIER_GENERAL_FAILURE, false);
            }
            try
            {
                File.Delete(sDestination);
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the GSXml of the last processed file: its cache file, sizes, content hash and flags.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement xeRoot = xdoc.CreateElement("GSXml");
                xdoc.AppendChild(xdoc.CreateElement("OnlineApi")).AppendChild(xeRoot);

                long lCompressed = new FileInfo(sLastDestination).Length;
                FileFlags fg = new FileFlags();
                fg.IsCompressed = bLastCompressed;
                fg.IsXCeedCompressed = bLastCompressed;
                fg.IsEncrypted = bLastEncrypted;
                fg.IsColdStorage = bIsColdStorage;
                fg.IsBlockLevel = ExtraFileInfo != null && ExtraFileInfo.bIsBlockLevel;
                fg.IsBlockSource = ExtraFileInfo != null && ExtraFileInfo.bIsBlockSource;

                string[,] values =
                {
                    { "SourcePath", Path.GetFileName(sLastDestination) },
                    { "DestinationPath", PathHelper.GetWindowsPhysicalPath(sLastOriginalPath).Replace("\\", "/").Replace(":", "") + (ExtraFileInfo != null ? ExtraFileInfo.sCustomExtension : string.Empty) },
                    { "IsSystemFile", false.ToString() },
                    { "IsThumbnail", bIsThumbnail.ToString() },
                    { "UploadSize", lCompressed.ToString() },
                    { "UncompressedSize", fiLastSource.Length.ToString() },
                    { "CompressedSize", lCompressed.ToString() },
                    { "FileCost", (ExtraFileInfo != null && ExtraFileInfo.bUseThisFileCost ? ExtraFileInfo.nFileCost : lCompressed).ToString() },
                    { "FileHash", sHash.ToUpper() },
                    { "FileModificationDate", fiLastSource.LastWriteTimeUtc.ToFileTimeUtc().ToString() },
                    { "FileCreationDate", fiLastSource.CreationTimeUtc.ToFileTimeUtc().ToString() },
                    { "FileAttributes", Convert.ToInt32(fiLastSource.Attributes).ToString() },
                    { "Flags", fg.Flags.ToString() },
                    { "DriveType", ((int)LocalDrivesEnumHandler.ForceGetDriveType(sLastOriginalPath)).ToString() },
                    { "CallbackPath", sLastOriginalPath },
                    { "VssPath", string.IsNullOrEmpty(sLastVssPath) ? sLastOriginalPath : sLastVssPath }
                };
                for (int i = 0; i < values.GetLength(0); i++)
                {
                    xeRoot.AppendChild(xdoc.CreateElement(values[i, 0])).InnerText = values[i, 1];
                }
                xdoc.Save(sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("FileCompressor: failed writing GSXml " + sMetaDataFilePath + " " + ex.Message, LogActionStatus.Error, LogActionType.FileError);
                return false;
            }
        }

        public void vPause()
        {
            mrePause.Reset();
        }

        public void vResume()
        {
            mrePause.Set();
        }

        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
            {
                return;
            }
            Thread.Sleep(50);
        }

        public void vAbortFile(string sFilePath)
        {
            sAbortFilePath = sFilePath;
        }
    }
}
