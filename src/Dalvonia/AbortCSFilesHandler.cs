/*
 * Sends a cold-storage "AbortFiles" request for a set of file IDs under one job, then reports the
 * outcome through this class's own events. Callers configure it with SetSettings, SetWorker and
 * SetFiles, then call the two-argument vSendOnlineHandlerRequest. That method checks these values,
 * subscribes to oBririRo's completion and error events, and submits a settings document followed
 * by the abort action document. The completion handler reads the response's ErrorCode, records the
 * result in _abortResult, and raises eventAbortCSFilesComplete or eventAbortCSFilesError.
 * GetAbortResult returns whatever result was last recorded.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;

#endregion

namespace Dalvonia
{
    /// <summary>
    ///     Here we handle abort request
    /// </summary>
    public class AbortCSFilesHandler : OnlineHandlerBase
    {
        /// <summary>
        /// Outcome of the last abort request; AbortSucess is 0, so it is also the default value.
        /// </summary>
        public enum AbortFilesResult
        {
            AbortSucess = 0,
            AbortFailed = 1
        }

        /// <summary>
        /// Receives the response code, which is always DalvoniaErrorCodes.Success when raised by
        /// this class.
        /// </summary>
        public delegate void ColdStorageAbortFilesCompleteDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Receives the failing code from the response, from oBririRo, or ColdStorageAbortFailed
        /// when the response cannot be handled.
        /// </summary>
        public delegate void ColdStorageAbortFilesErrorDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Holds AbortSucess as its default until a response or error sets it, so GetAbortResult
        /// reports success before any request completes.
        /// </summary>
        private AbortFilesResult _abortResult;
        /// <summary>
        /// Set just before the action XML is built, because xDocCreateCSAbortJobActionXml reads the
        /// job ID from here rather than taking it as a parameter.
        /// </summary>
        private string _coldJobID = "";

        /// <summary>
        /// Within this class it is only checked for null before a request is sent.
        /// </summary>
        private RestoreWorkers _worker;
        /// <summary>
        /// IDs accumulate across SetFiles calls and are never cleared here, so a second request
        /// resends the earlier IDs too.
        /// </summary>
        private List<ulong> _filesToAbort;
        private Settings thisSettings;

        private delegate void SendRequestDel(MachineInfo info);

        /// <summary>
        /// The three overridden base events are not raised in this class; callers get results
        /// through eventAbortCSFilesComplete and eventAbortCSFilesError instead.
        /// </summary>
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event ColdStorageAbortFilesCompleteDelegate eventAbortCSFilesComplete;
        public event ColdStorageAbortFilesErrorDelegate eventAbortCSFilesError;

        private event SendRequestDel _delSendReq;

        /// <summary>
        /// returns the abort files result
        /// </summary>
        /// <returns></returns>
        public AbortFilesResult GetAbortResult()
        {
            return _abortResult;
        }

        /// <summary>
        ///     Constructor for the class, initializes the events to send online handler requests
        /// </summary>
        public AbortCSFilesHandler()
        {
            // The method group binds to the one-argument overload, the only one matching
            // SendRequestDel.
            _delSendReq += vSendOnlineHandlerRequest;
            _filesToAbort = new List<ulong>();
        }

        public  void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// A null list is ignored. Otherwise the IDs are appended, keeping duplicates; for example,
        /// passing [5, 9] and then [9] leaves [5, 9, 9].
        /// </summary>
        public void SetFiles(List<ulong> files)
        {
            if (files == null)
            {
                return;
            }
            _filesToAbort.AddRange(files);
        }

        /// <summary>
        ///     This handler does not comply with this specification
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
        }


        /// <summary>
        /// Checks settings, then worker, then job ID, throwing on the first one missing; an empty
        /// file list only logs and returns, so neither result event is raised.
        /// </summary>
        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, string coldJobID)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");
            if (_worker == null)
                throw new Exception("No Worker is specified");

            if (string.IsNullOrEmpty(coldJobID))
            {
                throw new Exception("No job ID specified to abort");
            }

            if (_filesToAbort.Count == 0)
            {
                CoreStaticMembers.ologger.LogToFile("No files specified to abort");
                return;
            }

            // This must be assigned before the documents are built at the array below, because the
            // action builder reads it.
            _coldJobID = coldJobID;

            // Removing the handlers before adding them keeps repeated requests from attaching a
            // second copy; removing a handler that was never added does nothing.
            oBririRo.MetaFunctionCompleteEvent -=
                new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(
                    oBririRo_MetaFunctionCompleteEvent);

            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.MetaFunctionCompleteEvent +=
                new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(
                    oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred +=
                new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // The settings document comes first, then the abort action carrying account, machine
            // GUID, job ID and file list.
            XmlDocument[] arrActions = new XmlDocument[2]
            {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                xDocCreateCSAbortJobActionXml(oMachineInfo),
            };
            oBririRo.vPrepareActions(arrActions, true);
        }

        /// <summary>
        /// Marks the abort as failed and forwards only the code; the message is not passed on. The
        /// handler is copied to a local so an unsubscribe between the check and the call cannot
        /// leave it null.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _abortResult = AbortFilesResult.AbortFailed;
            ColdStorageAbortFilesErrorDelegate handler = eventAbortCSFilesError;
            if (handler != null)
                handler(errorCode);
        }

        /// <summary>
        /// A response with no /OnlineApi/Response/ErrorCode node counts as success. A non-numeric
        /// code, malformed XML, or an exception thrown by a completion subscriber is caught below
        /// and reported as ColdStorageAbortFailed.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage abort files complete response");
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes res = DalvoniaErrorCodes.Success;
                XmlNode nodeError = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (nodeError != null)
                {
                    res = (DalvoniaErrorCodes) Convert.ToInt32(nodeError.InnerText);

                    if (res != DalvoniaErrorCodes.Success)
                    {
                        _abortResult = AbortFilesResult.AbortFailed;
                        oBririRo_ErrorOccurred(res, "");
                        return;
                    }
                }

                _abortResult = AbortFilesResult.AbortSucess;
                ColdStorageAbortFilesCompleteDelegate completeHandler = eventAbortCSFilesComplete;
                if (completeHandler != null)
                    completeHandler(res);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing abort files cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                _abortResult = AbortFilesResult.AbortFailed;
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.ColdStorageAbortFailed, "");
            }
        }

        /// <summary>
        /// On any exception the failure is only logged, and the document is returned as far as it
        /// was built, or null if the header failed.
        /// </summary>
        private XmlDocument xDocCreateCSAbortJobActionXml(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                string strActionGUID = Guid.NewGuid().ToString();

                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xelActionHeader = (XmlElement) xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xelActionElement = xDoc.CreateElement("ClientXml");
                StringBuilder strClientXml = new StringBuilder();

                strClientXml.Append("<Root><Settings>");

                strClientXml.Append("<Action>AbortFiles</Action>");

                // The account email and password pass through sEscapeCData before being wrapped;
                // the GUID, job ID and file list are inserted as they are.
                strClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                strClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                strClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                strClientXml.Append("<JobID><![CDATA[" + _coldJobID + "]]></JobID>");


                StringBuilder filesBuilder = new StringBuilder();
                foreach (var fileID in _filesToAbort)
                {
                    // Joins the IDs with "|" and no trailing separator; IDs 12, 7 and 30 become
                    // "12|7|30".
                    filesBuilder.Append(filesBuilder.Length == 0 ? fileID.ToString() : "|" + fileID);
                }
                strClientXml.Append("<Files><![CDATA[" + filesBuilder.ToString() + "]]></Files>");
                strClientXml.Append("</Settings></Root>");
                
                // Setting InnerXml parses the fragment, so a malformed string throws here and is
                // caught below; the element is only attached if the Action node was found.
                xelActionElement.InnerXml = strClientXml.ToString();
                if (xelActionHeader != null) xelActionHeader.AppendChild(xelActionElement);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(
                    "ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message,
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
