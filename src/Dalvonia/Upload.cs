/*
 * Starts an upload through oBririRo and relays its callbacks as this handler's events. The
 * constructor picks the mode: thumbnail upload, CSE drive upload, or an ordinary backup upload. A
 * custom directory and a machine ID can be set before vSendOnlineHandlerRequest. That method
 * subscribes to oBririRo once per instance, then passes a settings document and an Upload action
 * document whose UploadDirectory follows the mode. Progress callbacks decode base64 file names
 * into BackupProgressInfo and record the time of the last update.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Resources;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    class Upload : OnlineHandlerBase
    {
        #region Members

        /// <summary>
        /// Set on the first request so that later requests on the same instance do not attach the
        /// handlers again, which would raise each event twice.
        /// </summary>
        private bool bEventsSubscribed;
        private string _sCESDriveGUID = string.Empty;
        private string _sCustomDirectory = string.Empty;
        private bool _bThumbsUpload;
        private bool _bCSEUpload;
        /// <summary>
        /// 0 means no MachineID element is written into the action document.
        /// </summary>
        private ulong _MachineID = 0;

        /// <summary>
        /// Starts at construction time and is refreshed by every progress callback. The property
        /// below reads and writes it only under _progressLock.
        /// </summary>
        private DateTime _lastProgressUpdate = DateTime.Now;
        private readonly object _progressLock = new object();

        public DateTime LastProgressUpdate
        {
            get
            {
                lock (_progressLock)
                {
                    return _lastProgressUpdate;
                }
            }
            set
            {
                lock (_progressLock)
                {
                    _lastProgressUpdate = value;
                }
            }
        }

        #endregion

        #region Public Methods
        public Upload() { }
        /// <summary>
        /// With the parameterless constructor every flag is false and every string empty, which
        /// gives an ordinary backup upload into BackupCacheFolderPath.
        /// </summary>
        public Upload(bool bThumbsUpload, bool bCSEUpload = false, string sCESDriveGUID = "")
        {
            _bThumbsUpload = bThumbsUpload;
            _bCSEUpload = bCSEUpload;
            _sCESDriveGUID = sCESDriveGUID;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oBririRo.UploadProgress += oBririRo_UploadProgress;
                oBririRo.UploadComplete += oBririRo_UploadComplete;
                oBririRo.UploadMultiFilesComplete += oBririRo_UploadMultiFilesComplete;
                oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
                oBririRo.WebDeletedFilesCompleteEvent += oBririRo_WebDeletedFilesCompleteEvent;
                oBririRo.UserFlagsUpdateEvent += oBririRo_UserFlagsUpdateEvent;
                oBririRo.ReportSpeedEvent += oBririRo_ReportSpeedEvent;
                oBririRo.RemoveItemEvent += OBririRo_RemoveItemEvent;
            }

            XmlDocument[] arrayXMLDocs = new XmlDocument[2];
            // Null is passed where ListVersions passes its Settings object.
            arrayXMLDocs[0] = xDocCreateSettingsXMLforOMCall(null);
            arrayXMLDocs[1] = xDocCreateUploadActionXML();
            // The second argument is true only for an ordinary backup upload, and false for
            // thumbnail or CSE uploads.
            oBririRo.vPrepareActions(arrayXMLDocs, !(_bThumbsUpload || _bCSEUpload));
        }

        private void OBririRo_RemoveItemEvent(string filePath, string guid)
        {
            // The null-conditional call drops the event when no one is subscribed.
            RemoveDeletedItemEvent?.Invoke(filePath, guid);
        }

        /// <summary>
        /// A non-empty directory takes priority over every other upload location and also adds
        /// ResumeFlag="True" to the action.
        /// </summary>
        public void SetCustomUploadDirectory(string sDirectory)
        {
            _sCustomDirectory = sDirectory;
        }

        public void SetMachineID(ulong machineID)
        {
            _MachineID = machineID;
        }
        #endregion

        #region Events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event ReportSpeedDelegate ReportSpeedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public override event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        /// <summary>
        /// Relays flag updates only when a subscriber exists.
        /// </summary>
        private void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            if (OnlineHandlerUserFlagsUpdatedEvent != null)
            {
                OnlineHandlerUserFlagsUpdatedEvent(nFlags);
            }
        }

        private void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            if (ReportSpeedEvent != null)
            {
                ReportSpeedEvent(dSpeedinBytes);
            }
        }

        void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            UploadFilesCompleteEvent(filesName, errorCode);
        }

        /// <summary>
        /// Per-file completion is received but not relayed; callers learn of completion through
        /// UploadFilesCompleteEvent.
        /// </summary>
        void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            
        }

        /// <summary>
        /// File names arrive base64-encoded as UTF-8 bytes. Convert.FromBase64String throws
        /// FormatException on invalid input, and nothing here catches it.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            var returnValue = System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Both branches build the same record and differ only in nFilesCount. Text after the first
        /// '|' is the display name ("x|photo.jpg" gives "photo.jpg"); otherwise Path.GetFileName is
        /// used. The percentage is computed in double, so 512 of 2048 gives 25, and a totalSize of
        /// 0 gives Infinity or NaN instead of an exception.
        /// </summary>
        void oBririRo_UploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID = 0, bool isVerify = false)
        {
            if (fileCount == 1)
            {
                BackupProgressInfo backupProgress = new BackupProgressInfo();
                backupProgress.sFullFileName = sDecodeFrom64(fileName);

                if (backupProgress.sFullFileName.Contains("|"))
                {
                    backupProgress.sFileName = backupProgress.sFullFileName.Substring(backupProgress.sFullFileName.IndexOf('|') + 1);
                }
                else
                {
                    backupProgress.sFileName = Path.GetFileName(backupProgress.sFullFileName);
                }
                
                backupProgress.enumProgressState = isVerify ? BackupProgressState.InVerification : BackupProgressState.InUpload;  
                backupProgress.dFileProgressPercentage = ((double)transferred / totalSize) * 100;
                backupProgress.nFilesCount = 1;
                if (OnlineHandlerActionProgressEvent != null)
                {
                    OnlineHandlerActionProgressEvent(backupProgress);
                }
            }
            else
            {
                BackupProgressInfo backupProgress = new BackupProgressInfo();
                backupProgress.sFullFileName = sDecodeFrom64(fileName); 

                if (backupProgress.sFullFileName.Contains("|"))
                {
                    backupProgress.sFileName = backupProgress.sFullFileName.Substring(backupProgress.sFullFileName.IndexOf('|') + 1);
                }
                else
                {
                    backupProgress.sFileName = Path.GetFileName(backupProgress.sFullFileName);
                }

                backupProgress.enumProgressState = isVerify ? BackupProgressState.InVerification : BackupProgressState.InUpload;  
                backupProgress.dFileProgressPercentage = ((double)transferred / totalSize) * 100;
                backupProgress.nFilesCount = fileCount;
                if (OnlineHandlerActionProgressEvent != null)
                {
                    OnlineHandlerActionProgressEvent(backupProgress);
                }
            }
            // Updated on every callback, even when nobody listens to the progress event.
            LastProgressUpdate = DateTime.Now;
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        #endregion

        #region Private Methods
        private XmlDocument xDocCreateUploadActionXML()
        {
            XmlDocument xActionUploadPolicy = null;

            try
            {
                // The header supplies the OnlineApi/Action node that the elements below are added
                // to.
                xActionUploadPolicy = xmlDocBuildActionHeader("Upload", 1);

                XmlElement xActionNode = (XmlElement)xActionUploadPolicy.SelectSingleNode("OnlineApi/Action");

                // Thumbnail and custom-directory uploads are marked resumable; ordinary and CSE
                // uploads get no ResumeFlag attribute.
                if (_bThumbsUpload || !string.IsNullOrEmpty(_sCustomDirectory)) // Thumbnail or custom upload
                {
                    XmlAttribute newa = xActionUploadPolicy.CreateAttribute("ResumeFlag");
                    newa.Value = "True";

                    xActionNode.Attributes.Append(newa);
                }

                XmlElement xFirstElem = xActionUploadPolicy.CreateElement("UploadDirectory");
                // Directory priority: a custom directory first, then the CSE location (which needs
                // both the CSE flag and a drive GUID), then the thumbnail cache or the backup
                // cache. For example, CESDrive "E:\" with GUID "abc" gives "E:\abc".
                if (!string.IsNullOrEmpty(_sCustomDirectory))
                {
                    xFirstElem.InnerText = _sCustomDirectory;
                }
                else if (_bCSEUpload && !string.IsNullOrEmpty(_sCESDriveGUID))
                {
                    string sCESLocationForGUID = Path.Combine(Settings.GetInstance()._DalvoniaCESConfig.CESDrive, _sCESDriveGUID);
                    xFirstElem.InnerText = sCESLocationForGUID;
                }
                else
                {
                    xFirstElem.InnerText = _bThumbsUpload ? CoreStaticMembers.oSettings.ThumbnailsCacheFolder : CoreStaticMembers.oSettings.BackupCacheFolderPath;
                }

                if (_MachineID != 0)
                {
                    XmlElement xMachineIDElem = xActionUploadPolicy.CreateElement("MachineID");
                    xMachineIDElem.InnerText = _MachineID.ToString();
                    xActionNode.AppendChild(xMachineIDElem);
                }

                // When both elements are present, MachineID comes before UploadDirectory under
                // Action.
                xActionNode.AppendChild(xFirstElem);
            }
            catch (Exception ex)
            {
                // After a logged failure the partly built document, or null, is still returned and
                // sent.
                CoreStaticMembers.ologger.LogToFile("Upload --- sCreateUploadActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
            }
            return xActionUploadPolicy;
        }

        #endregion
    }
}
