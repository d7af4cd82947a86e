/*
 * Declares the callback delegates and status enums used by backup plugins, and the IBackupPlugin
 * contract. A plugin processes files or VSS files, generates metadata files, takes settings as
 * XML, pauses, resumes and aborts, and raises speed, progress, completion and error events. It
 * also exposes hash values.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;


namespace Dalvonia.BackupManager
{
    /// <summary>
    /// bIsBlockLevelFile is optional, so a raiser may omit it and handlers then receive false.
    /// </summary>
    internal delegate void FileProcessingCompleted(string sFileName, LanreNor.DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevelFile = false);
    internal delegate void ReportProgress(string sFileName, double dPercentage, double dWholePercentage);
    internal delegate void ReportSpeed(double dSpeed);
    internal delegate void BakupPluginErrorOcurred(LanreNor.DalvoniaErrorCodes enumErrorCode, string sErrorMessage);

    /// <summary>
    /// Pending reasins if one file was not backed up due to any error 
    /// </summary>
    public enum PendingReason : int
    {
        /// <summary>
        /// Values are implicit and sequential from zero: FailedCopy 1, FailedUpload 2, RetryVSS 3,
        /// LongPath 4. Inserting a member shifts the numbers of every member after it.
        /// </summary>
        NotBackedUp = 0,
        FailedCopy,
        FailedUpload,
        RetryVSS,
        LongPath,
    }

    /// <summary>
    /// A default instance holds a null path and the reason NotBackedUp (0).
    /// </summary>
    public struct FileIndexInfo
    {
        public string lowPath;
        public PendingReason reason;
    }

    /// <summary>
    /// processed status in DB and BackupList
    /// </summary>
    public enum BackupItemStatus 
    {
        Processed = 0,
        NotProcessed = 1,
    }

    /// <summary>
    /// The members without explicit values follow on: ResetDontStart 1, Continue 2, None 3.
    /// </summary>
    public enum ScanType
    {
        Reset = 0,      // reset then scan // replaced by older code "bFileListIntegerityMode"
        ResetDontStart, // deprecated
        Continue,       // not reset then scan
        None,
    }

    /// <summary>
    /// FilesOnly is an alias of defaultMode; both are 0. ToString can't tell them apart, and a
    /// switch can't list both as separate cases.
    /// </summary>
    public enum ViewMode
    {
        defaultMode,    // means other status not skipped
        skippedMode,    // status is skipped
        FilesOnly = defaultMode,
    }

    internal interface IBackupPlugin
    {
        event ReportSpeed ReportedSpeedEvent;
        event ReportProgress ReportedProgressEvent;
        event FileProcessingCompleted FileProcessingCompletedEvent;
        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// The three vProcessFile overloads take the source as a FileSystemInfo, as a file name
        /// plus volume path, or as a CompressorFileInfo. They share the same trailing optional
        /// parameters, which default to null or false, and report an abort through the out flag
        /// alongside the returned string.
        /// </summary>
        string vProcessFile(System.IO.FileSystemInfo fsiSourceFile,
                                 string sDestinationPath, bool bGenerateMetaData,
                                 out bool bAborted,
                                 LanreNor.ColdStorageValidator CSVal = null,
                                 LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(string sFileName,
                                 string sVolumePath,
                                 string sDestinationPath, bool bGenerateMetaData,
                                 out bool bAborted,
                                 LanreNor.ColdStorageValidator CSVal = null,
                                 LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(Dalvonia.CommonTypes.CompressorFileInfo file,
                                 string sDestinationPath, bool bGenerateMetaData, out bool bAborted,
                                 LanreNor.ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        /// <summary>
        /// Takes the same file name, volume path and optional parameters as the second vProcessFile
        /// overload.
        /// </summary>
        string sProcessVSSFileForCES(string sFileName,
                                        string sVolumePath,
                                        string sDestination,
                                        bool bGenerateMetaData, out bool bAborted,
                                        LanreNor.ColdStorageValidator CSVal = null,
                                        LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        /// <summary>
        /// ExtraFileInfo and OCRVal are optional and default to null.
        /// </summary>
        bool bGenerateMetaDataFile(string sMetaDataFilePath,
                                    bool bIsThumbnail, string sThumbnailExtension,
                                    bool bIsColdStorage,
                                    Dalvonia.CommonTypes.CompressorFileInfo ExtraFileInfo = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null);

        bool bSetSettings(System.Xml.XmlDocument xdocSettings);

        void vPause();
        void vResume();

        /// <summary>
        /// Logs performance every X0 seconds into Log file..
        /// </summary>
        void ThMonitor();
        void vAbortFile(string sFilePath);

        /// <summary>
        /// Hash is read-only through this interface, the two thumbnail hashes can be read and set,
        /// and DicStreamingRulesExtensionsTypes can only be assigned, never read.
        /// </summary>
        string Hash
        {
            get;
        }

        string SmallThumbnailHash
        {
            get;
            set;
        }

        string LargeThumbnailHash
        {
            get;
            set;
        }

        Dictionary<Dalvonia.DataXMlHandler.FilesExtensionsTypes, Dalvonia.DataXMlHandler.FilesExtensions> DicStreamingRulesExtensionsTypes
        {
            set;
        }
    }
}
