using System;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class AbortCSJobHandler : OnlineHandlerBase
    {
        #region Events
        /// <summary>
        /// Delegate for the cold storage abort restore job complete event
        /// </summary>
        public delegate void ColdStorageAbortJobCompleteDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Event notifying the core class that abort restore job is complete
        /// </summary>
        public event ColdStorageAbortJobCompleteDelegate eventAbortCSJobComplete;
        /// <summary>
        /// Event notifying the core class that abort restore job has failed
        /// </summary>
        public delegate void ColdStorageAbortJobErrorDelegate(DalvoniaErrorCodes code);
        /// <summary>
        /// Event notifying the core class of failure
        /// </summary>
        public event ColdStorageAbortJobErrorDelegate eventAbortCSJobError;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        /// <summary>
        /// Settings for the generic online manager operations
        /// </summary>
        private Settings thisSettings;

        /// <summary>
        /// Reference to the restore worker instance that is active at the moment
        /// </summary>
        private RestoreWorkers _worker;

        /// <summary>
        /// Store the current job id to abort
        /// </summary>
        private string _coldJobID = "";
        
        /// <summary>
        /// Stores the current source machine GUID to abort
        /// </summary>
        private string _sourceMachineGUID = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public AbortCSJobHandler()
        {
            _delSendReq += vSendOnlineHandlerRequest;
        }

        /// <summary>
        /// Set the settings to be used in OnlineManager operations
        /// </summary>
        /// <param name="settings"></param>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Set the worker instance to be used to retrieve data used in this operation
        /// </summary>
        /// <param name="worker"></param>
        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// Overwritten function to precent it being created
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
        }

        /// <summary>
        /// Send the meta action to the server to abort the cold storage restore job
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <param name="coldJobId"></param>
        /// <param name="sourceGUID"></param>
        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, string coldJobId, string sourceGUID)
        {
            try
            {
                if (thisSettings == null)
                    throw new Exception("Invalid settings specified");

                if (_worker == null)
                    throw new Exception("No Worker is specified");

                if (String.IsNullOrEmpty(coldJobId))
                    throw new Exception("No job ID specified to abort");

                if (string.IsNullOrEmpty(sourceGUID))
                    throw new Exception("No machine GUID specified to abort");

                _coldJobID = coldJobId;
                _sourceMachineGUID = sourceGUID;

                //unregister as this class better not to check for 'bOnlyOnlyBase' as it'll cause unwanted operations in shutdown
                oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;

                oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

                //Invoke online manager process to send the abort job request
                oBririRo.vPrepareActions(new[] {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                xDocCreateCSAbortJobActionXml(oMachineInfo)
            }, true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception sending abort request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
            }
        }
        #region Event Handling
        /// <summary>
        /// Event received when errors occured during performing abort job operations
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Send error back to the listener
            eventAbortCSJobError(errorCode);
        }

        /// <summary>
        /// Event Received when the result to our meta function is available
        /// </summary>
        /// <param name="sMetaActionResult"></param>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received abort job complete response");
            try
            {
                XmlDocument xResult = new XmlDocument();
                xResult.LoadXml(sMetaActionResult);

                //Select network error code
                DalvoniaErrorCodes networkErrorCode = DalvoniaErrorCodes.DALVONIA_ERR_SUCCESS;
                XmlNode networkError = xResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (networkError != null)
                {
                    networkErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(networkError.InnerText);
                    if (networkErrorCode != DalvoniaErrorCodes.DALVONIA_ERR_SUCCESS)
                    {
                        eventAbortCSJobError.Invoke(networkErrorCode);
                        //Send error request back to the handler
                        return;
                    }
                }

                // Represent success
                eventAbortCSJobComplete.Invoke(networkErrorCode);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing abort cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                eventAbortCSJobError.Invoke(DalvoniaErrorCodes.DALVONIA_ERR_BAD_XML_FORMAT);
            }
        }
        #endregion

        #region Xml Section
        /// <summary>
        /// Delegate for SendRequest
        /// </summary>
        /// <param name="info"></param>
        private delegate void SendRequestDel(MachineInfo info);

        /// <summary>
        /// Event handler for calling this function to send a request to OM
        /// </summary>
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Creates an xml message to request aborting the cold storage restore job
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        private XmlDocument xDocCreateCSAbortJobActionXml(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                string sSessionID = Guid.NewGuid().ToString();

                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement clientDataElement = xDoc.CreateElement("ClientXml");
                StringBuilder clientXml = new StringBuilder();

                clientXml.Append("<Root><Settings>");
                clientXml.Append("<Action>AbortJob</Action>");
                clientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                clientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                clientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                clientXml.Append("<JobID><![CDATA[" + _coldJobID + "]]></JobID>");

                if (Settings.GetInstance().IsIntelli())
                {
                    clientXml.Append("<SourceMachinGUID><![CDATA[" + _sourceMachineGUID + "]]></SourceMachinGUID>");
                }

                clientXml.Append("</Settings></Root>");

                clientDataElement.InnerXml = clientXml.ToString();

                if (xAction != null)
                {
                    xAction.AppendChild(clientDataElement);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Misc);
            }
            return xDoc;
        }

        /// <summary>
        /// No policy action is checked on this handler
        /// </summary>
        /// <param name="xNodeData"></param>
        /// <returns></returns>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
        #endregion
    }
}
