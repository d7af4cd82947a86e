using System;
using System.Collections.Generic;
using Dalvonia.Core.OCR.Languages;
using JalteTra;
using LanreNor;

namespace Timeline.Online
{
    /// <summary>
    /// The storage plugin contract. DalvoniaOnlineManager.CreateOnlineInstance loads %DIR%\%Name%.dll,
    /// creates Timeline.Online.%Name% with a (LogSettings) constructor and drives it through these members.
    /// A plugin raises the events through the *Inner delegates.
    /// </summary>
    public abstract class OnlineHandlerBase : IDisposable
    {
        public static Logger oLogger;

        public struct GSFile
        {
            public string fileSource;
            public string fileDestination;
            public long fileSize;
            public byte[] hashData;
            public bool isSystemFile;
            public long offset;
            public int nTries;
            public string fileHash;
            public long fileCost;
            public long fileUnCompressedSize;
            public long fileCompressedSize;
            public long lModificationDate;
            public long lCreationDate;
            public bool IsThumbnail;
            public ulong nFileFlags;
            public string smallThumbHash;
            public string exifDataAsXML;
            public uint nFilesAttributes;
            public string largeThumbHash;
            public string sCSEEncPWD;
            public string sCSEGGUID;
            public string sCallBackPath;
            public LanguagesEnum OCRLanguage;
            public int OCRPageCount;
            public DalvoniaDriveTypes DriveType;
            public bool IsSQLDBBackup;
            public string sBackupFileSource;
            public string machineKey;
            public UploadArchiveType archiveType;
            public bool isDalvoniaDataArchive;
            public DalvoniaErrorCodes errorCode;

            public string FileName
            {
                get { return System.IO.Path.GetFileName(fileSource); }
            }

            public GSFile(string _fileSource, string _fileDestination, long _fileSize) : this()
            {
                fileSource = _fileSource;
                fileDestination = _fileDestination;
                fileSize = _fileSize;
            }

            public GSFile(string _fileSource, string _fileDestination, long _fileSize, byte[] _hashData, bool _isSystemFile, long _offset, int _nTries,
                string _fileHash, long _fileCost, long _fileUnCompressedSize, long _fileCompressedSize, long _lModificationDate, long _lCreationDate,
                bool _IsThumbnail, ulong _nFileFlags, string _smallThumbHash, string _exifDataAsXML, uint _nFilesAttributes, string _largeThumbHash,
                string _sCSEEncPWD, string _sCSEGGUID, string _sCallBackPath, LanguagesEnum _OCRLanguage, int _OCRPageCount, DalvoniaDriveTypes _DriveType, bool _IsSQLDBBackup)
                : this(_fileSource, _fileDestination, _fileSize)
            {
                hashData = _hashData;
                isSystemFile = _isSystemFile;
                offset = _offset;
                nTries = _nTries;
                fileHash = _fileHash;
                fileCost = _fileCost;
                fileUnCompressedSize = _fileUnCompressedSize;
                fileCompressedSize = _fileCompressedSize;
                lModificationDate = _lModificationDate;
                lCreationDate = _lCreationDate;
                IsThumbnail = _IsThumbnail;
                nFileFlags = _nFileFlags;
                smallThumbHash = _smallThumbHash;
                exifDataAsXML = _exifDataAsXML;
                nFilesAttributes = _nFilesAttributes;
                largeThumbHash = _largeThumbHash;
                sCSEEncPWD = _sCSEEncPWD;
                sCSEGGUID = _sCSEGGUID;
                sCallBackPath = _sCallBackPath;
                OCRLanguage = _OCRLanguage;
                OCRPageCount = _OCRPageCount;
                DriveType = _DriveType;
                IsSQLDBBackup = _IsSQLDBBackup;
            }
        }

        public struct MachineStatusInfo
        {
            public bool IsMachinePaused;
            public bool IsMachineUpdate;
            public bool IspolicyUpdate;
        }

        #region delegates
        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void MachineStatusInfoDelegate(MachineStatusInfo oMachineInfo);
        public delegate void FilesOperationsCompleteDelegate(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames);
        public delegate void DeleteCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void UserFlagsDelegate(int flags);
        public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesIDz);
        public delegate void RemoveDedupEntry(string filesName, string sFilesIDz);
        public delegate void DeletedFilesFromWebDelegate(string sFilesAsXMLString);
        public delegate void RemoveItemDelegate(GSFile file);
        public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long transferredBuffer, bool isVerify);
        public delegate void ProgressCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode);
        public delegate void MultiFilesCompleteDelegate(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] nServerFileSizes);
        public delegate void ThrottleDelegate();
        public delegate void DownloadAbortedDelegate(string fileNames);
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode, long lFileSizeFromServer);
        public delegate void ListFilesCompleteDelegate(List<GSFile> lstFiles);
        #endregion

        #region events
        public event ErrorDelegate ErrorOccurred;
        public event MachineStatusInfoDelegate GetMachineInfoEvent;
        public event FilesOperationsCompleteDelegate RenameMultiFilesComplete;
        public event FilesOperationsCompleteDelegate RemoveMultiFilesComplete;
        public event FilesOperationsCompleteDelegate DeleteMultiFilesComplete;
        public event DeleteCompleteDelegate DeleteFilesComplete;
        public event UserFlagsDelegate UserFlagsEvent;
        public event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public event DeDuplicationCheckDelegate NewFolderCheck;
        public event RemoveDedupEntry RemoveDedupEntryEvent;
        public event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent;
        public virtual event RemoveItemDelegate RemoveItemEvent;
        public event FileProgressDelegate UploadProgress;
        public event FileProgressDelegate DownloadProgress;
        public event ProgressCompleteDelegate UploadComplete;
        public event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public event MultiFilesCompleteDelegate DownloadMultiFilesComplete;
        public event ThrottleDelegate Throttle;
        public event DownloadAbortedDelegate DownloadAborted;
        public event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public event ListFilesCompleteDelegate ListFilesComplete;
        #endregion

        #region raisers used by the plugin
        protected ErrorDelegate ErrorOccurredInner;
        protected MachineStatusInfoDelegate MachineStatusInfoInner;
        protected FilesOperationsCompleteDelegate RenameMultiFilesCompleteInner;
        protected FilesOperationsCompleteDelegate RemoveMultiFilesCompleteInner;
        protected FilesOperationsCompleteDelegate DeleteMultiFilesCompleteInner;
        protected DeleteCompleteDelegate DeleteFilesCompleteInner;
        protected UserFlagsDelegate UserFlagsEventInner;
        protected DeDuplicationCheckDelegate FilesDeDuplicationCheckInner;
        protected DeDuplicationCheckDelegate NewFoldersCheckInner;
        protected RemoveDedupEntry RemoveDedupEntryInner;
        protected DeletedFilesFromWebDelegate DeletedfilesFromWebInner;
        protected FileProgressDelegate UploadProgressInner;
        protected FileProgressDelegate DownloadProgressInner;
        protected ProgressCompleteDelegate UploadCompleteInner;
        protected MultiFilesCompleteDelegate UploadMultiFilesCompleteInner;
        protected MultiFilesCompleteDelegate MultiFilesCompleteInner;
        protected ThrottleDelegate ThrottleInner;
        protected DownloadAbortedDelegate DownloadAbortedInner;
        protected ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleCompleteInner;
        protected ListFilesCompleteDelegate ListFilesCompleteInner;
        #endregion

        protected OnlineHandlerBase()
        {
            ErrorOccurredInner = (c, m) => { if (ErrorOccurred != null) ErrorOccurred(c, m); };
            MachineStatusInfoInner = i => { if (GetMachineInfoEvent != null) GetMachineInfoEvent(i); };
            RenameMultiFilesCompleteInner = (c, m, f) => { if (RenameMultiFilesComplete != null) RenameMultiFilesComplete(c, m, f); };
            RemoveMultiFilesCompleteInner = (c, m, f) => { if (RemoveMultiFilesComplete != null) RemoveMultiFilesComplete(c, m, f); };
            DeleteMultiFilesCompleteInner = (c, m, f) => { if (DeleteMultiFilesComplete != null) DeleteMultiFilesComplete(c, m, f); };
            DeleteFilesCompleteInner = s => { if (DeleteFilesComplete != null) DeleteFilesComplete(s); };
            UserFlagsEventInner = f => { if (UserFlagsEvent != null) UserFlagsEvent(f); };
            FilesDeDuplicationCheckInner = (f, c, i) => { if (FilesDeDuplicationCheck != null) FilesDeDuplicationCheck(f, c, i); };
            NewFoldersCheckInner = (f, c, i) => { if (NewFolderCheck != null) NewFolderCheck(f, c, i); };
            RemoveDedupEntryInner = (f, i) => { if (RemoveDedupEntryEvent != null) RemoveDedupEntryEvent(f, i); };
            DeletedfilesFromWebInner = x => { if (DeletedfilesFromWebEvent != null) DeletedfilesFromWebEvent(x); };
            UploadProgressInner = (f, t, s, n, b, v) => { if (UploadProgress != null) UploadProgress(f, t, s, n, b, v); };
            DownloadProgressInner = (f, t, s, n, b, v) => { if (DownloadProgress != null) DownloadProgress(f, t, s, n, b, v); };
            UploadCompleteInner = (f, s, c) => { if (UploadComplete != null) UploadComplete(f, s, c); };
            UploadMultiFilesCompleteInner = (f, s, c, z) => { if (UploadMultiFilesComplete != null) UploadMultiFilesComplete(f, s, c, z); };
            MultiFilesCompleteInner = (f, s, c, z) => { if (DownloadMultiFilesComplete != null) DownloadMultiFilesComplete(f, s, c, z); };
            ThrottleInner = () => { if (Throttle != null) Throttle(); };
            DownloadAbortedInner = f => { if (DownloadAborted != null) DownloadAborted(f); };
            ProgressDownloadSingleCompleteInner = (f, s, c, z) => { if (ProgressDownloadSingleComplete != null) ProgressDownloadSingleComplete(f, s, c, z); };
            ListFilesCompleteInner = l => { if (ListFilesComplete != null) ListFilesComplete(l); };
        }

        #region operations the online manager calls
        public abstract void SetSettings(string sPluginSettings);
        public abstract void Upload(GSFile file);
        public abstract void Upload(GSFile[] files);
        public abstract void Delete(string fileName, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize);
        public abstract void Delete(List<string> filesNames, string[] filesHash, long[] filesCost, long[] filesCompressedSize, long[] filesUnCompressedSize);
        public abstract void ListFiles(string directory, bool listSubdirectories);
        public abstract bool CreateUser(string sClientXML, out DalvoniaErrorCodes errorCode, out string sMessage);
        public abstract bool GeneralSOAPFunction(string sClientXML, out DalvoniaErrorCodes errorCode, out string sMessage, out string sMeta);
        public abstract void DeDuplicationCheck(GSFile[] files);
        public abstract void newfolder(GSFile[] files);
        public abstract void Rename(Dictionary<string, string> paths);
        public abstract void Remove(List<string> paths);
        public abstract bool RemoteSyncRequest(string sRequestsXML, out DalvoniaErrorCodes errorCode, out string sResultXML);
        public abstract void Abort(int nReason);
        public abstract void Dispose();
        #endregion
    }
}
