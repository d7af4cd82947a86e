/*
 * Asks the server for information about the user's machines, sending a GetUserMachinesInfo
 * MetaFunction for the account and machine GUID after a settings document. The settings document
 * is built from a Settings object: the singleton by default, or whatever SetSettings supplied
 * beforehand. The reply string and any error are relayed unchanged to this handler's own
 * completion and error events. The oBririRo subscriptions stay in place after a reply arrives.
 */
using System;
using System.Text;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class GetUserMachinesInfo : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Takes effect only if called before vSendOnlineHandlerRequest, since the settings
        /// document is built from _Settings at send time.
        /// </summary>
        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// Initialised from the singleton when the instance is created, so a request works without
        /// SetSettings.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            var xDocSettings = xDocCreateSettingsXMLforOMCall(_Settings, false, false);
            var xDocGetUserInfo = xDocCreateGetUserInfoActionXML(oMachineInfo);

            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { xDocSettings, xDocGetUserInfo }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Passes the raw response through; no parsing happens here.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {

            OnlineHandlerActionCompleteEvent(sMetaActionResult);

        }

        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the action document. Exceptions are logged, and the header-only document, or null
        /// if the header failed, is returned.
        /// </summary>
        private System.Xml.XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {

            System.Xml.XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");

                System.Xml.XmlElement xAction = (System.Xml.XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");

                System.Xml.XmlElement xEle = xDocResult.CreateElement("ClientXml");
                StringBuilder stbXml = new StringBuilder();


                stbXml.Append("<Root><Settings>");
                stbXml.Append("<Action>" + "GetUserMachinesInfo" + "</Action>");
                stbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are always sent as empty CDATA sections.
                stbXml.Append("<MachineName><![CDATA[" + string.Empty + "]]></MachineName>");
                stbXml.Append("<IsOneMachine><![CDATA[" + string.Empty + "]]></IsOneMachine>");
                stbXml.Append("</Settings></Root>");

                xEle.InnerXml = stbXml.ToString();
                xAction.AppendChild(xEle);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
            }

            return xDocResult;

        }

    }
}
