/*
 * Computes an MD5 hash of one file per call for a backup plugin, then writes an XML metadata
 * record describing that file. vProcessFile reads the content either through a FileStream on the
 * path or, in the second overload, through a shell IStream opened on a volume path. It feeds each
 * buffer to a HashGenerator and stores the result in sHash. bGenerateMetaDataFile then reads
 * sHash, the thumbnail hashes, the streamable decision and the volume path left by the last
 * vProcessFile call, so the two must run in that order on the same instance. bSetSettings and the
 * extension-rule dictionary must be supplied before the first file, and vPause, vResume and
 * vAbortFile set flags that the read loop checks once per buffer.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using System.Security.Cryptography;
using System.Threading;

using Dalvonia.BackupManager;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using JalteTra;                                                                                                                                                                                                                                         

namespace Dalvonia.BackupManager
{
    partial class FilesHashGenerator : IBackupPlugin
    {
        #region members

        /// <summary>
        /// Holds the result of the latest successful hash. Every catch path resets it to empty, and
        /// an empty value makes the Hash property throw and makes bGenerateMetaDataFile return
        /// false for a non-directory file.
        /// </summary>
        string sHash = string.Empty;
        string sSmallThumbnailHash = string.Empty;
        string sLargeThumbnailHash = string.Empty;
        /// <summary>
        /// Volume path given to the IStream overload. bGenerateMetaDataFile writes it once into
        /// VssPath and then clears it, and the FileStream overload clears it at the start of each
        /// call.
        /// </summary>
        string sVssSourcePath = String.Empty;


        /// <summary>
        /// Comes from CopyBufferSize in bSetSettings. It sizes both the FileStream's internal
        /// buffer and the array filled on each loop pass, so it is also the step of progress
        /// reports and of each ThMonitor pause.
        /// </summary>
        private int nCopyBufferSize;
        /// <summary>
        /// Set only when the IsEncrypted setting is exactly "True". It decides whether FileHash
        /// gets the hashed password appended and whether the Encrypted flag can be set.
        /// </summary>
        private bool bIsMachineEncrypted;
        private string sFlatEncryptionPassWord;
        private string sHashedEncryptionPassWord;

        /// <summary>
        /// File of the current or last call. bGenerateMetaDataFile and vAbortFile both read it, and
        /// it is null until the first vProcessFile, so metadata generation must not come first.
        /// </summary>
        private FileSystemInfo fsiSourceFile = null;
        private byte[] buffer;
        private HashGenerator oHashGenerator;

        /// <summary>
        /// Read-loop state. bIsFinalBlock turns true once Read returns zero, and that last
        /// zero-byte pass is still handed to vComputeSubHash before the loop breaks.
        /// </summary>
        static volatile private bool bIsFinalBlock = false;
        static private int nBytesRead;

        /// <summary>
        /// Set by vPause and vAbortFile, and cleared by vResume or by the loop itself after an
        /// abort. It is checked before every Read.
        /// </summary>
        private bool bOperationPaused;
        private bool bIsStreamableFile;
        /// <summary>
        /// Extension rules consulted by both vProcessFile overloads and by bGenerateMetaDataFile.
        /// </summary>
        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicStreamingRulesExtensionsTypes;
        /// <summary>
        /// Tells the loop whether a pause came from vAbortFile, which skips this file and carries
        /// on, or from vPause, which reports the file as aborted and stays paused.
        /// </summary>
        private bool bAbrotFileCalled;

        //this dll import is used for Creating IStream wrapper around shared files that are being used by other applications
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern void SHCreateStreamOnFile(string fileName, uint mode, ref IStream stream);
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint STGM_DELETEONRELEASE = 0x04000000;
        /// <summary>
        /// STGM_READ is zero, so passing only this value opens the stream read-only while denying
        /// write sharing to other openers.
        /// </summary>
        private const uint STGM_SHARE_DENY_WRITE = 0x00000020;
        private const uint STGM_SHARE_DENY_NONE = 0x00000040;
        private const uint STGM_READ = 0x00000000;
        #endregion
        #region IBackupPlugin Members

        string IBackupPlugin.Hash
        {
            // Reading the hash before any successful vProcessFile, or after one that failed,
            // throws InvalidOperationException instead of returning an empty string.
            get { if (sHash == "")
                    {
                        throw new InvalidOperationException("Hash is not ready");
                    }
                else
                {
                    return sHash;
                } }
        }

        string IBackupPlugin.SmallThumbnailHash
        {
            get { return sSmallThumbnailHash; }
            set { sSmallThumbnailHash = value; }
        }

        /// <summary>
        /// Only assigned by callers; nothing in this class computes it. bGenerateMetaDataFile
        /// copies it into LargeThumbHash.
        /// </summary>
        string IBackupPlugin.LargeThumbnailHash
        {
            get { return sLargeThumbnailHash; }
            set { sLargeThumbnailHash = value; }
        }
        Dictionary<FilesExtensionsTypes, FilesExtensions>  IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            // Write-only. It must be assigned before the first file, because every extension
            // lookup in this class reads it.
            set { _DicStreamingRulesExtensionsTypes = value; }

        }
        #endregion

        /// <summary>
        /// Hashes a file opened by path and returns oHashGenerator.ToString() on success. It
        /// returns empty for directories, open failures, read failures and pauses. bAborted is true
        /// only when a vPause stops the read. Every outcome except a pause raises
        /// FileProcessingCompletedEvent.
        /// </summary>
        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bIsStreamableFile = false;
            sVssSourcePath = string.Empty;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + fsiFile.FullName, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.FileStart);
            fsiSourceFile = fsiFile;
            
            // A directory has no content to hash. It is reported as processed and returns empty
            // without touching sHash, and bGenerateMetaDataFile later writes zero sizes for it.
            if ((fsiFile.Attributes & FileAttributes.Directory) > 0)
            {
                bAborted = false;
               FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.DALVONIA_FileProcessed_SUCCESSED, false);
                return String.Empty;
            }
            // Clears any earlier abort marker. A vPause made before this call still leaves
            // bOperationPaused set, so the loop below exits on its first pass with bAborted true.
            bAbrotFileCalled = false;
            FilesExtensions oCurrentExtensions = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(),_DicStreamingRulesExtensionsTypes);
            bool bGenerateThumb = false;
             // The cast to FileInfo relies on directories having returned above. The file length
             // feeds Settings.NeedGenerateThumb.
             bGenerateThumb = FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb(((FileInfo)fsiSourceFile).Length);
            // For example, a rule with both bIsStreamable and bGenerateThumbnail true, on a file
            // whose length fails NeedGenerateThumb, ends with bIsStreamableFile false. That false
            // value later turns on the Compressed flag, and the Encrypted flag when the machine is
            // encrypted.
            if (oCurrentExtensions != null)
            {
                bIsStreamableFile = oCurrentExtensions.bIsStreamable;
                if (oCurrentExtensions.bGenerateThumbnail && !bGenerateThumb)//in case we have a video file and we need to generate thumbnails only for files wt extensions in thumbnails extensins list but the file is image file, we dont need geneate thumb for image file so we dealwith it as we do with nthumbnails extensions files
                {
                    bIsStreamableFile = false;
                }
            }
            
            bGenerateThumb = false;
            // Each call creates a new generator. The thumbnail step below reuses this same
            // instance, but only after sHash has been read from it.
            oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

            FileStream iInputStream = null;
            string sBucketSelected = string.Empty;
            try
            {
                // Progress starts at 0 of 100. The events are invoked without null checks, so
                // handlers must be attached before processing.
                ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                // Opened with FileShare.Read, so a file that another process holds open for
                // writing fails here. SequentialScan tells the OS the file is read front to back.
                iInputStream = new FileStream(fsiSourceFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan);

            }
            catch (FileNotFoundException exNotFound)
            {
                // FileNotFoundException derives from IOException, so it must be caught first. All
                // three open failures report the same not-found code and clear sHash through the
                // always-empty sBucketSelected. They are not counted as aborts.
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing :::  exNotFound" + exNotFound.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                sHash = sBucketSelected;
                bAborted = false;
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                return string.Empty;
            }
            catch (UnauthorizedAccessException exUnAccess)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing :: UnauthorizedAccessException  " + exUnAccess.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                bAborted = false;
                sHash = sBucketSelected;
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                return string.Empty;
            }
            catch (IOException exIO)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing ::: IOException " + exIO.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                sHash = sBucketSelected;
                bAborted = false;
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                return string.Empty;
            }

            try
            {
                if (iInputStream != null)
                {
                    // Counts only the bytes read before the final zero-length read. It drives the
                    // percentage below.
                    long nBytesReadTotal = 0;
                    buffer = new byte[nCopyBufferSize];
                    nBytesRead = 0;
                    bIsFinalBlock = false;
                    while (true)
                    {
                        // Throttles before each buffer. Outside TurboMode, a 100 MB file with a 64
                        // KB buffer takes 1600 reads × 50 ms, which is about 80 s of sleeping.
                        ThMonitor();

                        // A pause is honoured only between buffers. The stream is closed and empty
                        // is returned, and the finally block still logs END.
                        if (bOperationPaused)
                        {
                            // With no abort request (a plain vPause), the file is reported as
                            // aborted and the pause flag stays set, so later calls also stop at
                            // once until vResume. After vAbortFile, the flag is cleared so the
                            // next file runs.
                            if (!bAbrotFileCalled)
                            {
                                bAborted = true;
                            }
                            else
                            {
                                bAborted = false;
                                bOperationPaused = false;

                            }
                            iInputStream.Close();


                            return String.Empty;
                        }
                        // Read can return fewer bytes than requested, and only the returned count
                        // is hashed.
                        nBytesRead = iInputStream.Read(buffer, 0, buffer.Length);

                        // A zero count means end of stream. An empty file gets here on the first
                        // pass and breaks before the progress division, so its zero length never
                        // divides.
                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }

                        // Called once per buffer, including the final zero-byte call that carries
                        // bIsFinalBlock. The hash is taken from the generator only after that
                        // call.
                        oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                        if (bIsFinalBlock)
                        {
                            break;
                        }
                        nBytesReadTotal += (long)nBytesRead;

                        if (System.IO.Directory.Exists(fsiSourceFile.FullName))
                        {
                            ReportedProgressEvent(fsiSourceFile.FullName, 100, 100);
                        }
                        else
                        {
                            // For example, 3,145,728 of 12,582,912 bytes read reports 25. Length
                            // is the value cached in fsiSourceFile, so a file that grows while
                            // being read can report more than 100.
                            ReportedProgressEvent(fsiSourceFile.FullName, ((double)nBytesReadTotal / (double)((FileInfo)fsiSourceFile).Length) * 100, 100);
                        }
                    }
                  
                }

                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                // Stored before the thumbnail step, because that step reuses oHashGenerator on the
                // thumbnail file.
                sHash = oHashGenerator.ToString();
                // When enabled, a 90×90 thumbnail is written into the backup cache folder under a
                // name built from the path hash, the same path bGenerateMetaDataFile uses. It is
                // then hashed with the same generator. Any failure only empties
                // sSmallThumbnailHash and is logged, so the file hash and the return value are
                // unaffected.
                if (bGenerateThumb)
                {
                    try
                    {
                        string sSmallThumbFilePath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(fsiSourceFile.FullName) + ".Sgsthumb");
                        BririRo.ThumbnailsGenerator Thumbgenerator = new BririRo.ThumbnailsGenerator();
                        Thumbgenerator.vGenerateThumbnail(fsiSourceFile.FullName, sSmallThumbFilePath, 90, 90, 40, null);
                        FileStream fssmallthumb = new FileStream(sSmallThumbFilePath, FileMode.Open);
                        oHashGenerator.byteArrComputeHash(fssmallthumb);
                        sSmallThumbnailHash = oHashGenerator.ToString();
                        fssmallthumb.Close();
                    }
                    catch (Exception)
                    {
                        sSmallThumbnailHash = String.Empty;
                        CoreStaticMembers.ologger.LogToFile("Exception while trying to  Geberate Hash or Thumbnail for the File : " + fsiFile.FullName, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.FileStart);
                    }
                }
                // Success is reported before returning the hash. The finally block closes the
                // stream again and logs END.
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.DALVONIA_FileProcessed_SUCCESSED, false);
                bAborted = false;
                return sHash;
            }
            catch (IOException exIO)
            {

                // An IOException during reading reports the same not-found code as the open
                // failures. Any other exception reports the general failure code. Both paths empty
                // sHash.
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + exIO.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                bAborted = false;
                sHash = string.Empty;
                return String.Empty;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_GENERAL_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                bAborted = false;
                sHash = String.Empty;
                return string.Empty;
            }
            finally
            {
                // Runs on every exit, including the pause return and the success return.
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                iInputStream = null;
               CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + fsiFile.FullName, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.FileStart);
            }
        }
        /// <summary>
        /// Follows the same hashing flow, but reads the content through a shell IStream opened on
        /// sVolumePath. fsiSourceFile, the logging and the events use sOriginalFilePath. There is
        /// no directory check. On success the hash stays only in sHash and the method returns
        /// empty, so callers of this overload read the result through the Hash property.
        /// </summary>
        public string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bIsStreamableFile = false;
            // Remembered so that the next bGenerateMetaDataFile writes it as VssPath for this
            // file.
            sVssSourcePath = sVolumePath;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + sOriginalFilePath, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.FileStart);
            // Built from the original path, so extension rules, length, dates and attributes come
            // from it rather than from the volume path.
            fsiSourceFile = new FileInfo(sOriginalFilePath);
            bAbrotFileCalled = false;
            FilesExtensions oCurrentExtensions = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
            bool bGenerateThumb =  FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb(((FileInfo)fsiSourceFile).Length);
            if (oCurrentExtensions != null)
            {
                bIsStreamableFile = oCurrentExtensions.bIsStreamable;
                if (!bGenerateThumb && oCurrentExtensions.bGenerateThumbnail)//in case we have a video file and we need to generate thumbnails only for files wt extensions in thumbnails extensins list but the file is image file, we dont need geneate thumb for image file so we dealwith it as we do with nthumbnails extensions files
                {
                    bIsStreamableFile = false;
                }
            }
            bGenerateThumb =false;
            oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

            ComStreamWrapper iInputStream = null;
            IStream mInStream = null;
            string sBucketSelected = string.Empty;
            try
            {
                ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                // PreserveSig = false turns a failing HRESULT into a .NET exception, which the
                // catches below sort by type.
                SHCreateStreamOnFile(sVolumePath, STGM_SHARE_DENY_WRITE, ref mInStream);
                iInputStream = new ComStreamWrapper(mInStream);

            }
            catch (FileNotFoundException exNotFound)
            {
                // Unlike the FileStream overload, a missing file reports COPIER_FILE_NOT_FOUND
                // here, and each open failure raises the event before logging.
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_FILE_NOT_FOUND, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exNotFound.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                sHash = sBucketSelected;
                bAborted = false;
                return string.Empty;
            }
            catch (UnauthorizedAccessException exUnAccess)
            {
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUnAccess.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                bAborted = false;
                sHash = sBucketSelected;
                return string.Empty;
            }
            catch (IOException exIO)
            {
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                sHash = sBucketSelected;
                bAborted = false;
                return string.Empty;

            }

            try
            {
                if (iInputStream != null)
                {
                    long nBytesReadTotal = 0;
                    buffer = new byte[nCopyBufferSize];
                    nBytesRead = 0;
                    bIsFinalBlock = false;
                    while (true)
                    {
                        ThMonitor();

                        if (bOperationPaused)
                        {
                            if (!bAbrotFileCalled)
                            {
                                bAborted = true;
                            }
                            else
                            {
                                bAborted = false;
                                bOperationPaused = false;

                            }
                            iInputStream.Close();


                            return String.Empty;
                        }
                        // Reads through the wrapper. As above, any count of zero or less ends the
                        // loop with the final hash call.
                        nBytesRead = iInputStream.Read(buffer, 0, buffer.Length);

                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }

                        oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                        if (bIsFinalBlock)
                        {
                            break;
                        }
                        nBytesReadTotal += (long)nBytesRead;

                        if (System.IO.Directory.Exists(fsiSourceFile.FullName))
                        {
                            ReportedProgressEvent(fsiSourceFile.FullName, 100, 100);
                        }
                        else
                        {
                            ReportedProgressEvent(fsiSourceFile.FullName, ((double)nBytesReadTotal / (double)((FileInfo)fsiSourceFile).Length) * 100, 100);
                        }
                    }
                 
                }
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                // The result is kept only in sHash. Control then leaves the try and reaches the
                // closing return with an empty string.
                sHash = oHashGenerator.ToString();
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.DALVONIA_FileProcessed_SUCCESSED, false);
                bAborted = false;
            }
            catch (IOException exIO)
            {
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_SOURCE_FILE_NOT_FOUND_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + exIO.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                bAborted = false;
                sHash = string.Empty;
                return String.Empty;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_GENERAL_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                bAborted = false;
                sHash = String.Empty;
                return String.Empty;
            }
            finally
            {
                if (iInputStream != null)
                {
                    iInputStream.Close();
                }
                iInputStream = null;
                CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + sOriginalFilePath, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.FileStart);
            }
            // Reached only on success. The hash is available through Hash, not through this return
            // value.
            return string.Empty;
        }

        /// <summary>
        /// Builds and saves the XML record for the file from the last vProcessFile call, or for its
        /// thumbnail when bIsThumbnail is set. Returns false when a non-directory file has an empty
        /// hash or when any exception occurs. Only the exception path raises
        /// FileProcessingCompletedEvent.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null)
        {
            // Reloads size, times and attributes so the record reflects the file now, not the
            // values cached when fsiSourceFile was created.
            fsiSourceFile.Refresh();
            try
            {
                XmlDocument xdocFinal = new XmlDocument();
                XmlNode xnDecl = xdocFinal.CreateXmlDeclaration("1.0", "utf-8", null);
                xdocFinal.AppendChild(xnDecl);

                // The layout is OnlineApi > GSXml, with one child element per field in the order
                // they are appended below.
                XmlElement xeApi = xdocFinal.CreateElement("OnlineApi");
                xdocFinal.AppendChild(xeApi);

                XmlElement xeRoot = xdocFinal.CreateElement("GSXml");
                xeApi.AppendChild(xeRoot);

                XmlElement xeTemp = null;
                bool isDir = Directory.Exists(fsiSourceFile.FullName);
                xeTemp = xdocFinal.CreateElement("SourcePath");
                // The same cache path the thumbnail step writes to. In a thumbnail record it
                // becomes SourcePath and also names the saved file.
                string st = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(fsiSourceFile.FullName) + ".Sgsthumb");
                xeTemp.InnerText = bIsThumbnail ? st : Path.GetFileNameWithoutExtension(sMetaDataFilePath);
                xeRoot.AppendChild(xeTemp);

                XmlElement xeDestinationPath = xdocFinal.CreateElement("DestinationPath");
                string st1 = LanreNor.PathHelper.GetWindowsPhysicalPath(fsiSourceFile.FullName);
                // Backslashes become slashes and colons are dropped. If the physical path is
                // C:\Docs\a.txt, this gives C/Docs/a.txt, with sThumbnailExtension appended for a
                // thumbnail record.
                xeDestinationPath.InnerText = st1.Replace("\\", "/").Replace(":", "")+ (bIsThumbnail?sThumbnailExtension:string.Empty);
                xeRoot.AppendChild(xeDestinationPath);

                XmlElement xeSystemFile = xdocFinal.CreateElement("IsSystemFile");
                xeSystemFile.InnerText = (false).ToString();
                xeRoot.AppendChild(xeSystemFile);

                XmlElement xeThumb = xdocFinal.CreateElement("IsThumbnail");
                
                xeThumb.InnerText = bIsThumbnail.ToString();
                xeRoot.AppendChild(xeThumb);
                // Recomputed from the extension rules and the refreshed length. The thumbnail
                // elements appear only in the main record of a qualifying file, so GenerateThumb
                // is True whenever it is present.
                bool bGenerateThumb = FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb(((FileInfo)fsiSourceFile).Length);
                if (bGenerateThumb && !bIsThumbnail)
                {
                    XmlElement xeGenerateThumb = xdocFinal.CreateElement("GenerateThumb");
                    xeGenerateThumb.InnerText = bGenerateThumb ? "True" : "False";
                    xeRoot.AppendChild(xeGenerateThumb);


                    XmlElement xeSmallThumbHash = xdocFinal.CreateElement("SmallThumbHash");
                    xeSmallThumbHash.InnerText = bGenerateThumb ? sSmallThumbnailHash : String.Empty;
                    xeRoot.AppendChild(xeSmallThumbHash);
                    XmlElement xeLargeThumbHash = xdocFinal.CreateElement("LargeThumbHash");
                    xeLargeThumbHash.InnerText = bGenerateThumb ? sLargeThumbnailHash : String.Empty;
                    xeRoot.AppendChild(xeLargeThumbHash);
                }
                // All four size fields carry the same uncompressed length, and directories get 0.
                XmlElement xeff = xdocFinal.CreateElement("UploadSize");
                xeff.InnerText = isDir ? "0" : ((FileInfo)fsiSourceFile).Length.ToString();
                xeRoot.AppendChild(xeff);

                XmlElement xeFileUnCompressedSize = xdocFinal.CreateElement("UncompressedSize");
                xeFileUnCompressedSize.InnerText = isDir ? "0" : ((FileInfo)fsiSourceFile).Length.ToString();
                xeRoot.AppendChild(xeFileUnCompressedSize);

                XmlElement xeFileCompressedSize = xdocFinal.CreateElement("CompressedSize");
                xeFileCompressedSize.InnerText = isDir ? "0" : ((FileInfo)fsiSourceFile).Length.ToString();
                xeRoot.AppendChild(xeFileCompressedSize);

                XmlElement xeFileStorageSize = xdocFinal.CreateElement("FileCost");
                xeFileStorageSize.InnerText = isDir ? "0" : ((FileInfo)fsiSourceFile).Length.ToString();
                xeRoot.AppendChild(xeFileStorageSize);

                XmlElement xeFil = xdocFinal.CreateElement("FileHash");
                // In the main record this is the upper-case hash, followed by "_" and the hashed
                // password when the machine is encrypted and the file is non-streamable or
                // streaming is off. The same content therefore gets a different value under
                // another password. In a thumbnail record it is the small thumbnail hash.
                xeFil.InnerText = !bIsThumbnail ? 
                                            (bIsMachineEncrypted && (!bIsStreamableFile || !Settings.GetInstance()._Configurations.EnableStream))
                                            ? sHash.ToUpper() + "_" + sHashedEncryptionPassWord : sHash.ToUpper()
                                            : sSmallThumbnailHash.ToUpper();
                xeRoot.AppendChild(xeFil);


                XmlElement xeFileDate = xdocFinal.CreateElement("FileModificationDate");
                // Both dates are written as Windows FILETIME values: 100 ns ticks since 1601, in
                // UTC.
                xeFileDate.InnerText = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                xeRoot.AppendChild(xeFileDate);

                XmlElement xeCreationDate = xdocFinal.CreateElement("FileCreationDate");
                xeCreationDate.InnerText = fsiSourceFile.CreationTimeUtc.ToFileTimeUtc().ToString();
                xeRoot.AppendChild(xeCreationDate);

                XmlElement xeAttribute = xdocFinal.CreateElement("FileAttributes");
                // Written as the integer value of the attributes. For example, ReadOnly plus
                // Archive gives 1 + 32 = 33.
                xeAttribute.InnerText = Convert.ToInt32(fsiSourceFile.Attributes).ToString();
                xeRoot.AppendChild(xeAttribute);

                XmlElement xeFlags = xdocFinal.CreateElement("Flags");
                FileFlags fg = new FileFlags();
                // The first-pass flags follow the streaming rules. Streamable files are neither
                // compressed nor encrypted, and folders never are.
                fg.IsEncrypted = (bIsMachineEncrypted && !bIsStreamableFile && !isDir);
                fg.IsCompressed =  (!bIsStreamableFile && !isDir);
                fg.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup && !isDir;
                fg.IsHasThumb = false;
                fg.IsFolder = isDir;
                // HasThumb needs both a qualifying file and a non-empty small thumbnail hash.
                if (bGenerateThumb && !string.IsNullOrEmpty(sSmallThumbnailHash))
                {
                    fg.IsHasThumb = true;
                }
                bool bSkippedCompression = false;
                 if(!isDir){
                     // A false result from CompressFile counts as skipped compression. It runs for
                     // every non-directory file, but its result only changes the flags when
                     // streaming is off.
                     bSkippedCompression = !Dalvonia.BackupManager.FileCompressor.CompressFile(
                         FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes), new FileInfo(fsiSourceFile.FullName), bIsMachineEncrypted);
                 }
                //in case Streaming is disnable 
                if (!Settings.GetInstance()._Configurations.EnableStream)
                {
                    // With streaming off, compression and encryption follow the CompressFile
                    // result instead of the streamable decision. For example, an encrypted machine
                    // with skipped compression gives both Compressed and Encrypted false.
                    fg.IsCompressed = !isDir && !bSkippedCompression;
                    fg.IsHasThumb = false;//in case Streaming is disable and the file has thumb store the thumb hash but set the flag to false
                    fg.IsEncrypted = (bIsMachineEncrypted && !isDir && !bSkippedCompression);
                }
                fg.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup && !isDir;
                // The OCR elements and flag need all of the following: the OCR setting on, a
                // validator passed in that accepts the file (and yields its language), IsOCRFile
                // true, and a record that is not cold storage.
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() == true)
                {
                    Dalvonia.Core.OCR.Languages.LanguagesEnum selectedLanguage = 0;

                    if (OCRVal != null && OCRVal.ISOCRFile(fsiSourceFile.FullName, out selectedLanguage, !Settings.GetInstance()._Configurations.DontFollowJunctions) == true)
                    {
                        if (Settings.GetInstance()._OnlineSettings.IsOCRFile(fsiSourceFile.FullName) && !bIsColdStorage)
                        {
                            fg.IsOCR = true;
                            XmlElement xeOCRLanguage = xdocFinal.CreateElement("OCRLanguage");
                            xeOCRLanguage.InnerText = ((int)selectedLanguage).ToString();
                            xeRoot.AppendChild(xeOCRLanguage);
                            XmlElement xeOCRPageCount = xdocFinal.CreateElement("OCRPageCount");
                            xeOCRPageCount.InnerText = LanreNor.OCR.PageCounter.GetInstance().GetPageCount(fsiSourceFile.FullName).ToString();
                            xeRoot.AppendChild(xeOCRPageCount);
                        }
                        else
                            fg.IsOCR = false;
                    }
                }
                XmlElement DriveType = xdocFinal.CreateElement("DriveType");
                // Stored as the integer value of the drive type returned for the source path.
                DriveType.InnerText = ((int)(LocalDrivesEnumHandler.ForceGetDriveType(fsiSourceFile.FullName))).ToString();
                xeRoot.AppendChild(DriveType);
                
                // Cold storage is flagged only when requested and the file is not marked OCR.
                fg.IsColdStorage = (bIsColdStorage && !fg.IsOCR);
                xeFlags.InnerText = fg.Flags.ToString();
                xeRoot.AppendChild(xeFlags);
                CoreStaticMembers.ologger.LogToFile("Flags for the file :" + fsiSourceFile.FullName+" --- "+fg.Flags.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileGeneral);

                XmlElement xeSourcePath = xdocFinal.CreateElement("CallbackPath");
                // Always the original path, even when the content was read from a volume path.
                xeSourcePath.InnerText = fsiSourceFile.FullName;
                xeRoot.AppendChild(xeSourcePath);

                XmlElement xeSourceOriginalPath = xdocFinal.CreateElement("VssPath");
                // The volume path is written once and then cleared, so a later record for a file
                // read through FileStream falls back to its own path.
                if (!string.IsNullOrEmpty(sVssSourcePath))
                {
                    xeSourceOriginalPath.InnerText = sVssSourcePath;
                    sVssSourcePath = string.Empty;
                }
                else
                    xeSourceOriginalPath.InnerText = fsiSourceFile.FullName;

                xeRoot.AppendChild(xeSourceOriginalPath);
                // Checked after the document is built and after CompressFile has run, but before
                // saving, so a file whose hash failed gets no record. Directories pass without a
                // hash.
                if(string.IsNullOrEmpty(sHash) && !isDir)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to calculate hash for file:" + fsiSourceFile.FullName, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileGeneral);
                    return false;
                }
                if (bIsThumbnail)
                {
                    // A thumbnail record is saved beside sMetaDataFilePath under the cache
                    // thumbnail's file name, for example dir/pathhash.Sgsthumb.gsxml.
                    sMetaDataFilePath = Path.Combine(Path.GetDirectoryName( sMetaDataFilePath),  Path.GetFileName(st)) + ".gsxml";
                }

                //Save
                Settings.SaveXml(xdocFinal, sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from saving, reports the general failure for the
                // file and returns false.
                FileProcessingCompletedEvent((fsiSourceFile.FullName), LanreNor.DalvoniaErrorCodes.COPIER_GENERAL_FAILURE, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for File: " + fsiSourceFile.FullName + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileError);
                return false;
            }

        }

        #region IOperationPlugin Members

        public event ReportSpeed ReportedSpeedEvent;

        public event ReportProgress ReportedProgressEvent;

        public event FileProcessingCompleted FileProcessingCompletedEvent;
        
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// Reads four values under Root/Settings. A missing node throws inside the try and is
        /// reported through BakupPluginErrorOcurredEvent with false returned, and any fields read
        /// before it keep their new values.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                bIsMachineEncrypted = (xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True" ? true : false);
                sFlatEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                sHashedEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText;
                return true;
            }
            catch (Exception ex)
            {
            BakupPluginErrorOcurredEvent((DalvoniaErrorCodes.PLUGIN_SETTINGS_FAILURE), ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Stops the current read at its next buffer with bAborted true. The flag stays set across
        /// files until vResume.
        /// </summary>
        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }

        /// <summary>
        /// Only clears the flag. A file already stopped by a pause is not resumed; it has to be
        /// processed again.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }

        /// <summary>
        /// Called once per buffer by both read loops. In TurboMode it returns immediately;
        /// otherwise each buffer costs an extra 50 ms.
        /// </summary>
        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
            {
                return;
            }
            Thread.Sleep(50);
        }
        #endregion

        #region IBackupPlugin Members


        /// <summary>
        /// Matches the path case-insensitively against the current or last file. On a match, the
        /// loop drops that file with bAborted false and clears the pause so the next file runs. A
        /// call for any other path does nothing.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile != null && fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
            {
                bAbrotFileCalled = true;
                bOperationPaused = true;
            }
        }

        #endregion
    }
}
