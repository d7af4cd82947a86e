/*
 * Sends the machine's encryption password and mode to the server as a SetMachineEncryption
 * MetaFunction, queued after a settings document built without a settings object. The ClientXml
 * carries the account credentials, the encryption password, the IsCustomEncryption flag, an
 * EnableStream value and the machine GUID. The reply and any error are forwarded unchanged to this
 * handler's completion and error events. The oBririRo subscriptions made on each send remain in
 * place afterwards.
 */
using System;
using System.Text;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    internal class SendEncryptionPassword : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public string sGetUserInfoXMLPath { get; set; }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            var xDocSettings = xDocCreateSettingsXMLforOMCall(null, false, false);
            var xDocGetUserInfo = xDocCreateGetUserInfoActionXML(oMachineInfo);

            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { xDocSettings, xDocGetUserInfo }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Forwards the raw reply; subscribers read from it whether the server accepted the
        /// password.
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
        /// Builds the SetMachineEncryption action document. Exceptions are logged and swallowed.
        /// The header-only document is returned if the failure comes after the header was built,
        /// otherwise null.
        /// </summary>
        private System.Xml.XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {

            System.Xml.XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");

                //send the enable stream setting
                System.Xml.XmlElement xAction = (System.Xml.XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");
                // Only the custom-encryption branch below reads from this singleton.
                Settings thisSettings = Settings.GetInstance();
                System.Xml.XmlElement xEle = xDocResult.CreateElement("ClientXml");
                StringBuilder stbXml = new StringBuilder();

                stbXml.Append("<Root><Settings>");
                stbXml.Append("<Action>" + "SetMachineEncryption" + "</Action>");
                stbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stbXml.Append("<EncryptionPassword><![CDATA[" + sEscapeCData(oMachineInfo.EncryptionPassWord) + "]]></EncryptionPassword>");
                // bool.ToString writes "True" or "False" inside the CDATA section.
                stbXml.Append("<IsCustomEncryption><![CDATA[" + oMachineInfo.IsCustomEncryption.ToString() + "]]></IsCustomEncryption>");
                // Example: with custom encryption and EnableStream false in the configuration,
                // "False" is sent. Without custom encryption, "True" is sent whatever the
                // configuration says.
                if (oMachineInfo.IsCustomEncryption)
                    stbXml.Append("<EnableStream><![CDATA[" + thisSettings._Configurations.EnableStream.ToString() + "]]></EnableStream>");
                else
                    stbXml.Append("<EnableStream><![CDATA[" + true.ToString() + "]]></EnableStream>");
                stbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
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
