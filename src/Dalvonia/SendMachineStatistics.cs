/*
 * Sends machine statistics to the online service. It hands the request engine a settings document
 * built with no Settings object, then a MetaFunction action whose client XML names
 * SendMachineStatistics, carries credentials and the machine GUID, and sets EnableStreaming to 1
 * and CustomEnc to 0. The engine's completion string and errors are passed straight to this
 * handler's events.
 */
using System;
using System.Xml;
using System.Text;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    internal class SendMachineStatistics : OnlineHandlerBase
    {

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The settings document precedes the statistics action document in the array passed to
            // the engine, as in the other handlers.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xdocCreateSendMachineStatisticsActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);

        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private XmlDocument xdocCreateSendMachineStatisticsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocReturn = null;
            try
            {
                string sActionGUID = Guid.NewGuid().ToString();

                xdocReturn = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xdocAction = (XmlElement)xdocReturn.SelectSingleNode("OnlineApi/Action");

                XmlElement xel_ClientXml = xdocReturn.CreateElement("ClientXml");

                StringBuilder oStrbclientxmlContent = new StringBuilder();
                oStrbclientxmlContent.Append("<Root><Settings>");
                oStrbclientxmlContent.Append("<Action>SendMachineStatistics</Action>");
                // Credentials use the Username and Password element names here rather than
                // AccountEmail and AccountPassWord, and both values pass through sEscapeCData
                // before being wrapped in CDATA.
                oStrbclientxmlContent.Append("<Username><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></Username>");
                oStrbclientxmlContent.Append("<Password><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></Password>");

                oStrbclientxmlContent.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // EnableStreaming and CustomEnc are fixed literals, not taken from oMachineInfo or
                // from settings.
                oStrbclientxmlContent.Append("<EnableStreaming>1</EnableStreaming>");
                oStrbclientxmlContent.Append("<CustomEnc>0</CustomEnc>");
                oStrbclientxmlContent.Append("</Settings></Root>");
                // Parsing happens on this assignment, so a malformed fragment throws here and the
                // ClientXml element is never appended.
                xel_ClientXml.InnerXml = oStrbclientxmlContent.ToString();

                xdocAction.AppendChild(xel_ClientXml);
            }
            catch (Exception Ex)
            {


                // Logs the exception and returns null or a header without ClientXml, depending on
                // where the failure occurred.
                CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateSendMachineStatisticsActionXML Exception ::: " + Ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Online);

            }

            return xdocReturn;
        }

    }
}
