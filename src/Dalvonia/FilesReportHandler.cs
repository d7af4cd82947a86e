/*
 * Defines the data for a file report (each file's outcome, storage kind and backup date) and the
 * online request that sends a batch of these to the server. FilesReportOnlineHandler is set up
 * with SetSettings, SetFiles and SetPendingCount. vSendOnlineHandlerRequest then builds a settings
 * document and a files-report document and hands both to oBririRo. The reply comes back through
 * OnReportSent or OnReportError, which raise eventFilesReportComplete or eventFilesReportError.
 * The RequestType given at construction picks FilesReport or FilesReportFailed as the Action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class FilesReportHelper
    {
        /// <summary>
        /// Each state is sent as its integer value. AddFile queues only Success as backed up; the
        /// three failure values go to the failed list.
        /// </summary>
        public enum FileState
        {
            Success = 0,
            Fail_Locked = 1,
            Fail_Copy = 2,
            Fail_Upload = 3
        }

        public enum StorageType
        {
            Instant = 0,
            /// <summary>
            /// Sent as the integer Type attribute; Cold comes from the ColdStorage file flag.
            /// </summary>
            Cold = 1
        }

        public struct ReportFileInfo
        {
            public DateTime BackupDate { get; set; }

            public string FilePath { get; set; }

            public FileState State { get; set; }

            public StorageType StoreType { get; set; }
        }

        /// <summary>
        /// The date comparison is negated so that sorting puts the newest BackupDate first. For
        /// example, comparing today's file with yesterday's returns a negative value.
        /// </summary>
        public class ReportFileInfoDateDescendingComparer : IComparer<ReportFileInfo>
        {
            public int Compare(ReportFileInfo X, ReportFileInfo Y)
            {
                return X.BackupDate.CompareTo(Y.BackupDate) * (-1);
            }
        }
    }

    public class FilesReportOnlineHandler : OnlineHandlerBase
    {
        #region Events/Delegates

        public delegate void FilesReportCompleteDelegate(DalvoniaErrorCodes code);

        public delegate void FilesReportErrorDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// These overrides come from the base class but are not raised in this class; results go
        /// out through the two events below.
        /// </summary>
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event FilesReportCompleteDelegate eventFilesReportComplete;

        public event FilesReportErrorDelegate eventFilesReportError;

        #endregion

        #region Enums
        public enum RequestType
        {
            BackedUp = 0,
            Failed = 1
        }
        #endregion

        #region instances
        private Settings _thisSettings;

        /// <summary>
        /// Null until SetFiles is called, and vSendOnlineHandlerRequest will not send while it is
        /// null.
        /// </summary>
        private List<FilesReportHelper.ReportFileInfo> _files;
        private int _pendingCount;
        private RequestType _type;
        #endregion

        #region constructor
        public FilesReportOnlineHandler(Settings thisSettings, RequestType type)
        {
            _thisSettings = thisSettings;
            _type = type;
        }

        #endregion

        #region Overriden Methods
        /// <summary>
        /// Returns true for any node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #endregion

        public void SetSettings(Settings settings)
        {
            _thisSettings = settings;
        }

        public void SetFiles(List<FilesReportHelper.ReportFileInfo> files)
        {
            // Copies the caller's list into a new one, so later changes by the caller do not reach
            // the request. A null argument leaves an empty list, which sends an empty Files
            // element.
            _files = new List<FilesReportHelper.ReportFileInfo>();
            if (files == null)
                return;
            _files.AddRange(files);
        }

        public void SetPendingCount(int pendingCount)
        {
            _pendingCount = pendingCount;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            try
            {
                // Both checks throw into the catch below, so a missing value is only logged and
                // neither event is raised.
                if (_thisSettings == null)
                    throw new Exception("Invalid settings specified");

                if (_files == null)
                    throw new Exception("files collection not initialized");

                // Removing the handlers before adding them keeps each one attached only once, even
                // when the same instance sends repeatedly.
                oBririRo.MetaFunctionCompleteEvent -= OnReportSent;
                oBririRo.ErrorOccurred -= OnReportError;

                oBririRo.MetaFunctionCompleteEvent += OnReportSent;
                oBririRo.ErrorOccurred += OnReportError;

                // The settings document goes first, followed by the files-report document.
                oBririRo.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(_thisSettings, false), CreateFilesReportRequest(oMachineInfo) }, true);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Exception sending files report request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", exp);
            }
        }

        /// <summary>
        /// A failure reported by oBririRo is passed on with its code; the message is only logged.
        /// </summary>
        void OnReportError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogError("received failed files report complete response: " + errorCode + " " + errorMessage);
            eventFilesReportError(errorCode);
        }

        void OnReportSent(string sMetaActionResult)
        {
            try
            {
                XmlDocument rspDoc = new XmlDocument();
                rspDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes resultCode = DalvoniaErrorCodes.Success;

                // A reply without an ErrorCode node is treated as success. Any code other than
                // Success goes to the error event instead.
                XmlNode errorCodeNode = rspDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCodeNode != null)
                {
                    resultCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (resultCode != DalvoniaErrorCodes.Success)
                    {
                        eventFilesReportError(resultCode);
                        return;
                    }
                }
                // This point is reached only with Success, so completion subscribers never see
                // another code.
                eventFilesReportComplete(resultCode);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing Files report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", exp);   
                // XML that fails to parse, or an ErrorCode that is not a number, ends here and is
                // reported as FailedComputingProperty.
                eventFilesReportError(DalvoniaErrorCodes.FailedComputingProperty); //should not happen anyway
            }
        }

        private XmlDocument CreateFilesReportRequest(MachineInfo oMachineInfo)
        {
            XmlDocument docMF = null;
            try
            {
                docMF = xmlDocBuildActionHeader("MetaFunction", 1, "");
                // If the header has no OnlineApi/Action element, the ClientXml is built but never
                // attached.
                XmlElement xeClientAction = ((XmlElement)docMF.SelectSingleNode("OnlineApi/Action"));
                XmlElement xeClientXml = docMF.CreateElement("ClientXml");

                StringBuilder strXml = new StringBuilder();
                strXml.Append("<Root><Settings>");
                strXml.Append(_type == RequestType.BackedUp ?
                                "<Action>FilesReport</Action>" : "<Action>FilesReportFailed</Action>");
                // Credentials pass through sEscapeCData before going into their CDATA sections.
                // The GUID, machine name and pending count are inserted unchanged.
                strXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                strXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                strXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                strXml.Append("<MachineName><![CDATA[" + Environment.MachineName + "]]></MachineName>");
                strXml.Append("<PendingCount><![CDATA[" + _pendingCount + "]]></PendingCount>");

                //Adding collection of backed-up files...
                strXml.Append("<Files>");

                // Entries with a null or empty path are skipped. If formatting one entry fails,
                // the failure is logged and the remaining entries still go out.
                foreach (FilesReportHelper.ReportFileInfo file in _files)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(file.FilePath))
                            continue;

                        //EXAMPLE:
                        //<File Date="date" State="1" Type="1">file path</File>
                        string entryFormat = string.Format("<File Date=\"{0}\" State=\"{1}\" Type=\"{2}\"><![CDATA[{3}]]></File>",
                                                           file.BackupDate.ToFileTimeUtc(), //0
                                                           Convert.ToInt32(file.State), //1
                                                           Convert.ToInt32(file.StoreType), //2
                                                           file.FilePath); //3

                        strXml.Append(entryFormat);
                    }
                    catch (Exception exp)
                    {
                        CoreStaticMembers.ologger.LogException("Failed adding file to online request report list: " +
                                                               file.FilePath, exp);
                    }
                }

                strXml.Append("</Files>");

                strXml.Append("</Settings></Root>");

                // Setting InnerXml parses the built string, so malformed content throws into the
                // catch below.
                xeClientXml.InnerXml = strXml.ToString();
                       
                if (xeClientAction != null)
                    xeClientAction.AppendChild(xeClientXml);
            }
            catch (Exception exp)
            {
                // After a failure the returned document may be null, or a header without
                // ClientXml, and the caller receives it either way.
                CoreStaticMembers.ologger.LogException(exp.Message, exp);
            }
            return docMF;
        }
    }
}
