using System.Collections.Generic;

namespace LanreNor
{
    /// <summary>
    /// Delegates and events shared by the online manager, the online handlers and the backup engine.
    /// The online manager overrides the events it raises; the handlers subscribe to them.
    /// </summary>
    public class SharedEvents
    {
        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void BackupManagerSendUIStatusDelegate(BackupStatus oBackupStatus);
        public delegate void BackupProgressDelegate(BackupProgressInfo oProgressInfo);
        public delegate void CheckCacheDelegate();
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);

        public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify);
        public delegate void ProgressCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode);
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode, ulong lFiledID);
        public delegate void MultiFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public delegate void RemoveItemDelegate(string filePath, string guid);
        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void ReportSpeedDelegate(double dSpeedinBytes);
        public delegate void DownloadAbortedDelegate(string fileNames);
        public delegate void userInfoCompleteDelegate(string userInfoXML);
        public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer);
        public delegate void MetaFunctionsCompleteDelegate(string sMetaActionResult);
        public delegate void CheckDeDpQueComplete();
        public delegate void WebDeletedFilesComplete(List<string> lstWebDeletedFiles);
        public delegate void UserFlagsUpdate(int nFlags);
        public delegate void DeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void RenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);

        public virtual event FileProgressDelegate DownloadProgress;
        public virtual event ProgressCompleteDelegate DownloadComplete;
        public virtual event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public virtual event FileProgressDelegate UploadProgress;
        public virtual event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public virtual event ProgressCompleteDelegate UploadComplete;
        public virtual event RemoveItemDelegate RemoveItemEvent;
        public virtual event ErrorDelegate ErrorOccurred;
        public virtual event ReportSpeedDelegate ReportSpeedEvent;
        public virtual event DownloadAbortedDelegate DownloadAborted;
        public virtual event userInfoCompleteDelegate userInfoComplete;
        public virtual event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public virtual event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;
        public virtual event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;
        public virtual event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;
        public virtual event UserFlagsUpdate UserFlagsUpdateEvent;
        public virtual event DeleteFilesCompleteDelegate DeleteFilesComplete;
        public virtual event RenameFilesCompleteDelegate RenameFilesComplete;
    }
}
