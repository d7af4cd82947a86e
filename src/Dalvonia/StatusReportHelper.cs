/*
 * Describes one client event, such as a backup starting, pausing or being throttled, and sends it
 * to the server as a StatusReport request. StatusReport holds the event type, the UTC time, and
 * run and pending counters whose getters return 0 when the value does not apply.
 * StatusReportOnlineHandler receives the report through SetStatus and builds the request in
 * vSendOnlineHandlerRequest. OnReportSent parses the server's reply and passes it on as
 * eventStatusReportComplete or eventStatusReportError.
 */
using System;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Linq;
using System.Text;

namespace Dalvonia
{
    public class StatusReport
    {
        #region Enums

        public enum ReportType
        {
            /// <summary>
            /// This is the value the constructor sets, so a report whose Type is never changed is
            /// sent as -1.
            /// </summary>
            Undefined = -1,
            BackupStarted = 0,
            BackupStopped = 1,
            BackupPaused = 2,
            BackupResumed = 3,

            RestoreStarted = 4,
            RestoreCompleted = 5,

            ThrottlingStarted = 6,
            ThrottlingEnded = 7
        }

        #endregion

        #region Properties

        public ReportType Type { get; set; }

        public DateTime ReportDateUTC { get; set; }

        /// <summary>
        /// Returns the machine's current zone at the moment of reading, not a zone stored with the
        /// report.
        /// </summary>
        public TimeZone TimeZone
        {
            get { return TimeZone.CurrentTimeZone; }
        }

        /// <summary>
        /// This value and TotalBackupCount are stored and returned as set, but the request built
        /// below does not send them.
        /// </summary>
        public long TotalBackupSize { get; set; }

        public long TotalBackupCount { get; set; }

        /// <summary>
        /// Reported only for BackupStopped, BackupPaused and RestoreCompleted, and only when the
        /// value is not negative. For example, 500 on a BackupStarted report reads as 0, and -1 on
        /// BackupStopped also reads as 0.
        /// </summary>
        public long JobRunSize
        {
            get
            {
                if (
                    (Type == ReportType.BackupStopped || Type == ReportType.BackupPaused || Type == ReportType.RestoreCompleted)
                    && _backupRunSize >= 0)
                    return _backupRunSize;
                return 0;
            }
            set { _backupRunSize = value; }
        }

        /// <summary>
        /// Applies the same rule as JobRunSize to the run count.
        /// </summary>
        public long JobRunCount
        {
            get
            {
                if (
                    (Type == ReportType.BackupStopped || Type == ReportType.BackupPaused || Type == ReportType.RestoreCompleted)
                    && _backupRunCount >= 0)
                    return _backupRunCount;
                return 0;
            }
            set { _backupRunCount = value; }
        }

        /// <summary>
        /// Negative values read as 0, whatever the report type.
        /// </summary>
        public long PendingCount
        {
            get
            {
                if (_pendingCount >= 0)
                    return _pendingCount;
                return 0;
            }
            set { _pendingCount = value; }
        }

        #endregion

        #region Instance Variables

        private long _backupRunSize;
        private long _backupRunCount;
        private long _pendingCount;

        #endregion

        /// <summary>
        /// Stamps the creation time in UTC; callers set Type and the counters afterwards.
        /// </summary>
        public StatusReport()
        {
            Type = ReportType.Undefined;
            ReportDateUTC = DateTime.UtcNow;
            JobRunCount = 0;
            JobRunSize = 0;
            PendingCount = 0;
        }
    }

    /// <summary>
    /// Online request that informs the server about client side events
    /// Events such as backup start and stop
    /// </summary>
    public class StatusReportOnlineHandler : OnlineHandlerBase
    {
        #region Events/Delegates

        public delegate void StatusReportCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void StatusReportErrorDelegate(DalvoniaErrorCodes code);

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event StatusReportCompleteDelegate eventStatusReportComplete;
        public event StatusReportErrorDelegate eventStatusReportError;
       
        #endregion

        #region Instance Variables

        private readonly Settings _thisSettings;

        private StatusReport _status;

        #endregion

        #region Constructor

        public StatusReportOnlineHandler(Settings thisSettings)
        {
            _thisSettings = thisSettings;
        }

        #endregion

        #region Overriden Methods
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Keeps the reference, so changes made to the report before vSendOnlineHandlerRequest runs
        /// are included in the request.
        /// </summary>
        public void SetStatus(StatusReport status)
        {
            _status = status;
        }

        /// <summary>
        /// Create an online request with a non-blocking notification mode
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            try
            {
                // Either failure is thrown into the catch below and logged, and no event is
                // raised.
                if (_thisSettings == null)
                    throw new Exception("Invalid settings specified");

                if (_status == null)
                    throw new Exception("No Status specified");

                // Detaching first and then attaching leaves exactly one subscription per handler,
                // however often this instance sends.
                oBririRo.MetaFunctionCompleteEvent -=OnReportSent;
                oBririRo.ErrorOccurred -=OnReportError;

                oBririRo.MetaFunctionCompleteEvent += OnReportSent;
                oBririRo.ErrorOccurred += OnReportError;

                // The settings document comes first, then the status document.
                oBririRo.vPrepareActions(new[]
                                                  {
                                                      xDocCreateSettingsXMLforOMCall(_thisSettings, false),
                                                      CreateReportRequest(oMachineInfo)
                                                  }, true);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Exception sending status report request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", exp);
            }
        }

        void OnReportError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogError("received failed status report complete response: " + errorCode + " " +
                                               errorMessage);
            // The event is raised only when it has a subscriber.
            if (eventStatusReportError != null)
                eventStatusReportError(errorCode);
        }

        void OnReportSent(string sMetaActionResult)
        {
            try
            {
                XmlDocument rspDoc = new XmlDocument();
                rspDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes resultCode = DalvoniaErrorCodes.Success;

                // A missing ErrorCode node means success. Any other code goes to the error event,
                // and processing stops there.
                XmlNode errorCodeNode = rspDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCodeNode != null)
                {
                    resultCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (resultCode != DalvoniaErrorCodes.Success)
                    {
                        eventStatusReportError(resultCode);
                        return;
                    }
                }

                if(eventStatusReportComplete != null)
                    eventStatusReportComplete(resultCode);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", exp);
                if (eventStatusReportError != null)
                    eventStatusReportError(DalvoniaErrorCodes.FailedComputingProperty); //should not happen anyway
            }
        }

        private XmlDocument CreateReportRequest(MachineInfo oMachineInfo)
        {
            XmlDocument docMF = null;
            try
            {
                docMF = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xeClientAction = ((XmlElement) docMF.SelectSingleNode("OnlineApi/Action"));
                XmlElement xeClientXml = docMF.CreateElement("ClientXml");

                StringBuilder strXml = new StringBuilder();
                strXml.Append("<Root><Settings>");
                strXml.Append("<Action>StatusReport</Action>");
                strXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                strXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                strXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                strXml.Append("<StatusType><![CDATA[" + (int)_status.Type + "]]></StatusType>");
                // For a value taken from DateTime.UtcNow, ToFileTime gives the same UTC file-time
                // ticks as ToFileTimeUtc.
                strXml.Append("<StatusTimeUTC><![CDATA[" + _status.ReportDateUTC.ToFileTime() + "]]></StatusTimeUTC>");
                // Only the Hours part of the current offset is sent. For example, +5:30 is sent as
                // 5, and -3:30 as -3.
                strXml.Append("<TimeZoneOffset><![CDATA[" + _status.TimeZone.GetUtcOffset(DateTime.Now).Hours + "]]></TimeZoneOffset>");
                // These values are read through the getters, so values that do not apply, and
                // negative ones, go out as 0.
                strXml.Append("<BackupRunSizeBytes><![CDATA[" + _status.JobRunSize + "]]></BackupRunSizeBytes>");
                strXml.Append("<BackupRunCount><![CDATA[" + _status.JobRunCount + "]]></BackupRunCount>");
                strXml.Append("<BackupRunPendingCount><![CDATA[" + _status.PendingCount + "]]></BackupRunPendingCount>");
                strXml.Append("<MachineName><![CDATA[" + Environment.MachineName + "]]></MachineName>");
                strXml.Append("</Settings></Root>");

                // The built string is parsed here, so malformed values throw and are logged below.
                // The header document is then returned without ClientXml.
                xeClientXml.InnerXml = strXml.ToString();
                       
                if (xeClientAction != null)
                    xeClientAction.AppendChild(xeClientXml);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException(exp.Message, exp);
            }
            return docMF;
        }
    }
}
