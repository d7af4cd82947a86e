/*
 * Sends an InsertAudit request and reports its outcome. Callers first call SetSettings and set the
 * ActionType, FileName and SQLBackupType properties. vSendOnlineHandlerRequest then registers with
 * oBririRo and passes it a settings document followed by the audit document. The completion
 * handler parses the response and turns any ErrorCode other than NoERROR into an error event, so
 * callers see completion only for responses without a failing code.
 */
using System;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using LanreNor;

namespace Dalvonia
{
    public partial class Audit : OnlineHandlerBase
    {
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        Settings thisSettings;
        /// <summary>
        /// ActionType and SQLBackupType are written into the request as integer values; FileName is
        /// written as text inside CDATA.
        /// </summary>
        public AuditActionTypes.ActionType ActionType
        {
            get;
            set;
        }

        public string FileName{ get; set; }
        public SharedClass.BackupType SQLBackupType{ get; set; }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(global::Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // Settings must be supplied through SetSettings before sending; without them, nothing
            // is wired or prepared.
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            // Removing before adding keeps exactly one subscription per handler, even when the
            // same instance sends several requests.
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.ForceSettings();

            oBririRo.vPrepareActions(new XmlDocument[] 
            { 
                xDocCreateSettingsXMLforOMCall(thisSettings,false, false),
                xDocCreateServerURLActionXML(oMachineInfo)
            }, true);
        }

        #region Events

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// A response with no /OnlineApi/Response/ErrorCode node counts as success. A code other
        /// than NoERROR raises the error event with an empty message and skips completion.
        /// Unparseable XML or a non-integer code is reported as eOnlineInvalidResultString,
        /// carrying the exception message.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.NoERROR;
                var errorCodeNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCodeNode != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.NoERROR)
                    {
                        OnlineHandlerErrorEvent(errorCode, "");
                        return;
                    }
                }
                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception Exp)
            {
                CoreStaticMembers.ologger.LogToFile("Audit --- oBririRo_MetaFunctionCompleteEvent Exception ::: " + Exp.Message, JalteTra.LogActionStatus.FAILURE, JalteTra.LogActionType.STACK_TRACE);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.eOnlineInvalidResultString, Exp.Message);
            }
        }

        #endregion

        #region Create XML

        /// <summary>
        /// Builds the InsertAudit body. The credentials pass through sEscapeCData, while the GUID
        /// and file name go into CDATA as they are. On failure the exception is logged and the
        /// method returns the header, or null if the header itself failed.
        /// </summary>
        private XmlDocument xDocCreateServerURLActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocClientXMLData = null;
            
            try
            {
                /////////////////Create xml data-----------------
                StringBuilder xmlStrinb = new StringBuilder();

                Guid.NewGuid().ToString();
                xDocClientXMLData = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement actionElement = (XmlElement)xDocClientXMLData.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientXml = xDocClientXMLData.CreateElement("ClientXml");

                xmlStrinb.Append("<Root><Settings>");
                xmlStrinb.Append("<Action>InsertAudit</Action>");

                xmlStrinb.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                xmlStrinb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                xmlStrinb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xmlStrinb.Append("<ActionType><![CDATA[" + (int)ActionType + "]]></ActionType>");
                xmlStrinb.Append("<FileName><![CDATA[" + FileName + "]]></FileName>");
                xmlStrinb.Append("<SQLType><![CDATA[" + (int)SQLBackupType + "]]></SQLType>");

                xmlStrinb.Append("</Settings></Root>");
                xClientXml.InnerXml = xmlStrinb.ToString();

                // The body is attached only when the header contains OnlineApi/Action; otherwise
                // the header goes out without ClientXml.
                if (actionElement != null)
                    actionElement.AppendChild(xClientXml);
            }
            catch (Exception Exp)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + Exp.Message, JalteTra.LogActionStatus.FAILURE, JalteTra.LogActionType.STACK_TRACE);
            }
            return xDocClientXMLData;
        }
        #endregion


        /// <summary>
        /// Always reports a match, whatever node is passed.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;            
        }
    }
}
