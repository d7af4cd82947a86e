/*
 * Sends a ResetLogsFlags meta-function request carrying the account email, password and machine
 * GUID, with null passed to the settings document builder. Handlers are attached on each send and
 * detached after the first error or completion callback, so each request gets one notification.
 * Both events are invoked without a null check, so callers must subscribe to the completion and
 * error events before sending.
 */
using System;
using System.Xml;
using System.Diagnostics;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
    /// <summary>
    /// Asks the server to reset the log flags
    /// </summary>
    public class ResetLogFlags : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Sends the reset log flags request as meta function   
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Handlers are added once per send and removed in whichever callback fires, so the
            // subscription lasts for one reply.
            oBririRo.MetaFunctionCompleteEvent += this.oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += this.oBririRo_ErrorOccurred;

            // The settings document is built with null settings, then followed by the reset action
            // document.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending ResetLogFlags request: " + errorCode + " " + errorMessage);
            // The error event is raised before the handlers are detached.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= this.oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= this.oBririRo_ErrorOccurred;
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Subscribers get the raw reply string; the reply is not checked for an error code
            // here.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);

            oBririRo.MetaFunctionCompleteEvent -= this.oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= this.oBririRo_ErrorOccurred;
        }

        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument doc = null;
            try
            {
                doc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // If the header lacks OnlineApi/Action, the AppendChild below throws and the catch
                // logs it, returning the document without ClientXml.
                XmlElement xActionNode = (XmlElement)doc.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientNode = doc.CreateElement("ClientXml");

                System.Text.StringBuilder sbXML = new System.Text.StringBuilder();

                FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                sbXML.Append("<Root><Settings>");
                sbXML.Append("<Action>ResetLogsFlags</Action>");

                sbXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbXML.Append("</Settings></Root>");

                xClientNode.InnerXml = sbXML.ToString();
                xActionNode.AppendChild(xClientNode);
            }
            catch (Exception exXML)
            {
                CoreStaticMembers.ologger.LogToFile("IsMachineAlive --- sCreateGetUserInfoActionXML Exception ::: " + exXML.Message, LogActionStatus.Error, LogActionType.File);
            }
            // Returns null if the header could not be built.
            return doc;
        }

        public string sGetUserInfoXMLPath { get; set; }

        public ResetLogFlags()
        {
        }
    }
}
