/*
 * Sends an ArchiveMachine request for the account and machine GUID, then relays the result.
 * vSendOnlineHandlerRequest attaches a completion handler and an error handler to oBririRo. It
 * then queues a settings document and an action document from xDocCreateGetUserInfoActionXML. Each
 * handler forwards to this class's matching event and then detaches both handlers, so a send
 * yields one outcome. The reply is passed on unparsed.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class ArchiveMachine : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public string sGetUserInfoXMLPath { get; set; }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(),
                this.xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Unlike ActivateSQLMachine, the reply is forwarded before detaching and without
            // checking any ErrorCode inside it.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        /// <summary>
        /// Writes the ArchiveMachine action with only the account email, password and machine GUID.
        /// On failure the exception is logged and the document comes back without ClientXml, or
        /// null if the header was not built.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionXML = null;
            try
            {

                xDocActionXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement action = (XmlElement)xDocActionXML.SelectSingleNode("OnlineApi/Action");

                XmlElement userinfo = xDocActionXML.CreateElement("ClientXml");
                StringBuilder stringEditor = new StringBuilder();

                System.Diagnostics.FileVersionInfo myFileVersionInfo =
                                System.Diagnostics.FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);


                stringEditor.Append("<Root><Settings>");
                stringEditor.Append("<Action>ArchiveMachine</Action>");
                stringEditor.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stringEditor.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stringEditor.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                stringEditor.Append("</Settings></Root>");
                // InnerXml parses the fragment, so text that is not well-formed throws here and
                // ClientXml is not appended.
                userinfo.InnerXml = stringEditor.ToString();
                action.AppendChild(userinfo);
            }
            catch (Exception ex)
            {
                //Error creating xml
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.AccountActions);
            }

            return xDocActionXML;
        }
    }
}
