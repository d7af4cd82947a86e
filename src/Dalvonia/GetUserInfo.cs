/*
 * Fetches user information from the online service. It builds a settings document from the stored
 * Settings object and a MetaFunction action whose client XML names GetUserInfo, passes both to the
 * request engine in that order, and relays the engine's completion string and errors to its own
 * events. The Settings instance starts as the shared Settings.GetInstance() object and can be
 * swapped with SetSettings, which only affects requests sent afterwards.
 */
using System;
using System.Xml;
using System.Text;

using LanreNor;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia
{
    public class GetUserInfo : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { get; set; }
        /// <summary>
        /// Defaults to the shared instance, so a request sent without calling SetSettings still has
        /// settings to build from.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public void SetSettings(Settings AppSettings)
        {
            // Replaces the settings used by the next vSendOnlineHandlerRequest; documents already
            // built and handed to the engine are not rebuilt.
            _Settings = AppSettings;
        }
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // Unlike the policy and statistics requests, the settings document here is built from
            // _Settings rather than from null.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(_Settings, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocReturn = null;
            try
            {
                xdocReturn = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xdocAction = (XmlElement)xdocReturn.SelectSingleNode("OnlineApi/Action");

                XmlElement xel_ClientXml = xdocReturn.CreateElement("ClientXml");

                StringBuilder str_ClientXmlContent = new StringBuilder();
                str_ClientXmlContent.Append("<Root><Settings>");
                str_ClientXmlContent.Append("<Action>GetUserInfo</Action>");
                str_ClientXmlContent.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                str_ClientXmlContent.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                str_ClientXmlContent.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are sent as empty CDATA elements, so the fragment
                // keeps these tags with no content.
                str_ClientXmlContent.Append("<MachineName><![CDATA[" + string.Empty + "]]></MachineName>");
                str_ClientXmlContent.Append("<IsOneMachine><![CDATA[" + string.Empty + "]]></IsOneMachine>");
                str_ClientXmlContent.Append("</Settings></Root>");
                // InnerXml parses the string; a malformed fragment throws here and is handled by
                // the catch, leaving ClientXml off the action.
                xel_ClientXml.InnerXml = str_ClientXmlContent.ToString();

                xdocAction.AppendChild(xel_ClientXml);
            }
            catch (Exception Ex)
            {


                // The exception is logged, and the method returns null or the bare header,
                // depending on where it failed.
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + Ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Online);

            }

            return xdocReturn;
        }
    }
}
