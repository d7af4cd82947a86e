/*
 * Requests the machine policy from the online service. It hands the request engine two XML
 * documents: a settings document built with no Settings object, then a MetaFunction action whose
 * client XML names GetMachinePolicy and carries the account credentials and machine GUID. The
 * engine's completion string and errors are relayed unchanged to this handler's own events. Policy
 * comparison reports a match without checking anything.
 */
using System;
using System.Xml;
using System.Text;

using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class GetPolicy : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The settings document comes first in the array, ahead of the GetMachinePolicy
            // action, and null settings and the two false flags are passed as they are.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserPolicyActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private XmlDocument xDocCreateGetUserPolicyActionXML(MachineInfo oMachineInfo)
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
                oStrbclientxmlContent.Append("<Action>GetMachinePolicy</Action>");
                // Email and password go through sEscapeCData before being wrapped in CDATA
                // sections, while the machine GUID is inserted as it is.
                oStrbclientxmlContent.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oStrbclientxmlContent.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                oStrbclientxmlContent.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                oStrbclientxmlContent.Append("</Settings></Root>");
                // Assigning InnerXml parses the built string, so the Root/Settings fragment must
                // be well-formed or this line throws into the catch below.
                xel_ClientXml.InnerXml = oStrbclientxmlContent.ToString();

                xdocAction.AppendChild(xel_ClientXml);
            }
            catch (Exception Ex)
            {


                // On failure the error is logged and the method returns whatever was built: null
                // if the header call failed, or a header without ClientXml if a later step failed.
                CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateGetUserPolicyActionXML Exception ::: " + Ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Online);

            }

            return xdocReturn;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Reports true without reading xNodeData.
            return true;
        }
    }
}
