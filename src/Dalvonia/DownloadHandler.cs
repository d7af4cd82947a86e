/*
 * Downloads a list of files through oBririRo and forwards its per-file completion, progress, speed
 * and error notifications as this class's own events. DoDownload checks its arguments, stores the
 * machine info and list, and calls vSendOnlineHandlerRequest. That method sets the download thread
 * count, subscribes to oBririRo's events, and submits a settings document followed by a Download
 * action with one File element per entry. Every forwarding handler raises its event while holding
 * _globalLock, so subscriber callbacks never overlap. The completion, progress and speed handlers
 * swallow subscriber exceptions; the error handler does not.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

#endregion

namespace Dalvonia
{
    /// <summary>
    ///     Here we handle download request
    /// </summary>
    public class DownloadHandler : OnlineHandlerBase
    {
        /// <summary>
        /// When raised by this class, bNeedCopy is always true, and error is Success only when code
        /// is DalvoniaErrorCodes.Success.
        /// </summary>
        public delegate void DownloadCompleteDelegate(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error,
            bool bNeedCopy);

        public delegate void DownloadErrorDelegate(DalvoniaErrorCodes code);

        public delegate void DownloadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount,
            long UploadedBuffer, ulong FileID);

        /// <summary>
        /// Taken by every forwarding handler so events raised from concurrent download threads
        /// reach subscribers one at a time.
        /// </summary>
        private readonly object _globalLock = new object();
        private MachineInfo _info;
        /// <summary>
        /// Read by the XML builder. If vSendOnlineHandlerRequest is called without DoDownload, this
        /// is null, so the foreach throws; the exception is caught and logged, and a header-only
        /// action is sent.
        /// </summary>
        private List<RestoreWorkers.DownloadFileInfo> _DownloadList;
        private Settings thisSettings;

        /// <summary>
        ///     Default constructor
        /// </summary>
        public DownloadHandler()
        {
            // Both flags default to false and are written into every File element as "0" or "1".
            IsRestore = false;
            IsRemoteRestore = false;
        }

        /// <summary>
        /// The three overridden base events are not raised in this class; only the
        /// download-specific events and ReportSpeedEvent are used.
        /// </summary>
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;

        public override event ReportSpeedDelegate ReportSpeedEvent;

        /// <summary>
        /// When true, the thread count comes from the settings; when false, it is forced to 1.
        /// </summary>
        public bool MultiThreadedDownload
        {
            get;
            set;
        }

        public bool IsRestore { get; set; }

        public bool IsRemoteRestore { get; set; }

        public XmlDocument xdocDownloadAction { get; set; }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        ///     Initiates the download process
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Thread count is written into the shared settings before the settings XML is created,
            // so the settings document carries the chosen count.
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            if (MultiThreadedDownload)
            {
                thisSettings.SetDownloadThreadCount(thisSettings.GetDownloadThreadsCountFromSettings());
            }
            else
            {
                thisSettings.SetDownloadThreadCount(1);
            }

            // Handlers are added with no prior removal, so each call adds a further subscription
            // to each oBririRo event.
            oBririRo.ProgressDownloadSingleComplete +=
                new LanreNor.SharedEvents.ProgressDownloadSingleCompleteDelegate(
                    oBririRo_ProgressDownloadSingleComplete);
            oBririRo.ErrorOccurred +=
                new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.DownloadProgress +=
                new LanreNor.SharedEvents.FileProgressDelegate(oBririRo_DownloadProgress);
            oBririRo.ReportSpeedEvent +=
                new LanreNor.SharedEvents.ReportSpeedDelegate(oBririRo_ReportSpeedEvent);
            // The settings document comes first, then the download action listing every file.
            XmlDocument[] arrActions = new XmlDocument[2]
            {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, true),
                xDocCreateListFilesDownloadActionXML(oMachineInfo)
            };
            oBririRo.vPrepareActions(arrActions, true);
        }

        /// <summary>
        /// Maps any code other than Success to RestoreErrors.DownloadFailed; fileName and succeded
        /// are not forwarded. Exceptions from subscribers are swallowed so they do not reach
        /// oBririRo.
        /// </summary>
        void oBririRo_ProgressDownloadSingleComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode, ulong lFiledID)
        {
            try
            {
                lock (_globalLock)
                {
                    if (eventDownloadComplete != null)
                    {
                        eventDownloadComplete(errorCode, lFiledID,
                            errorCode == DalvoniaErrorCodes.Success ? RestoreErrors.Success : RestoreErrors.DownloadFailed, true);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            try
            {
                lock (_globalLock)
                {
                    if (ReportSpeedEvent != null)
                    {
                        ReportSpeedEvent(dSpeedinBytes);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A null or empty list, or null Info, is reported through eventDownloadError as
        /// ArgumentNull instead of throwing. Missing settings still throw from
        /// vSendOnlineHandlerRequest.
        /// </summary>
        public void DoDownload(MachineInfo Info, List<RestoreWorkers.DownloadFileInfo> downloadList)
        {
            if (downloadList == null || downloadList.Count == 0 || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.ArgumentNull, "Invalid argument specified to download");
                return;
            }
            _info = Info;
            _DownloadList = downloadList;
            vSendOnlineHandlerRequest(Info);
        }

        /// <summary>
        /// Forwards progress unchanged except that isverify is dropped.
        /// </summary>
        private void oBririRo_DownloadProgress(string fileName, long transferred, long totalSize, int fileCount,
            long UploadedBuffer, ulong lFileID, bool isverify)
        {
            try
            {
                lock (_globalLock)
                {
                    if (eventDownloadProgress != null)
                    {
                        eventDownloadProgress(fileName, transferred, totalSize, fileCount, UploadedBuffer, lFileID);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Logs the message, then raises eventDownloadError with the code only. It has no
        /// try/catch, so a subscriber exception propagates to whichever caller triggered it,
        /// including DoDownload.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            lock (_globalLock)
            {
                CoreStaticMembers.ologger.LogToFile("Download error: " + errorMessage,
                    LogActionStatus.Failure, LogActionType.wSync);
                if (eventDownloadError != null)
                {
                    eventDownloadError(errorCode);
                }
            }
        }

        private void oBririRo_DownloadCompleteEvent(string fileName, bool succeded,
            DalvoniaErrorCodes errorCode)
        {
        }

        /// <summary>
        ///     Create the actual xml for the download request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                string strActionGUID = Guid.NewGuid().ToString();

                xDoc = xmlDocBuildActionHeader("Download", 1, "");
                XmlElement xelActionHeader = (XmlElement) xDoc.SelectSingleNode("OnlineApi/Action");

                foreach(var fileToDownload in _DownloadList)
                {
                    StringBuilder strClientXml = new StringBuilder();
                    string strFileName = fileToDownload.sURL;
                    strClientXml.Append("<Source><![CDATA[" + strFileName + "]]></Source>");
                    strClientXml.Append("<Destination><![CDATA[" + fileToDownload.sDownloadDestination + "]]></Destination>");
                    strClientXml.Append("<FiledID>" + fileToDownload.fileID + "</FiledID>");
                    strClientXml.Append("<FileSize>" + fileToDownload.size + "</FileSize>");
                    strClientXml.Append("<IsRestore>" + (IsRestore ? "1" : "0") + "</IsRestore>");
                    strClientXml.Append("<IsRemoteRestore>" + (IsRemoteRestore ? "1" : "0") + "</IsRemoteRestore>");
                    XmlElement xelActionElement = xDoc.CreateElement("File");
                    xelActionElement.InnerXml = strClientXml.ToString();
                    xelActionHeader.AppendChild(xelActionElement);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(
                    "DownloadFiles --- xDocCreateListFilesDownloadActionXML Exception ::: " + ex.Message,
                    LogActionStatus.Failure, LogActionType.wSyncDereference);
            }
            return xDoc;
        }

        /// <summary>
        /// Accepts every policy node unconditionally.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
