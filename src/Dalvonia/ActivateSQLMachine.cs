/*
 * Sends the ActivateSQLMachine request and turns the reply into either a completion or an error.
 * vSendOnlineHandlerRequest attaches two handlers to oBririRo, then queues a settings document
 * followed by an action document. The action document carries account, machine GUID, machine name,
 * OS and build fields. Each handler detaches both handlers when it runs, so one send yields one
 * outcome. The completion handler parses the reply and reports an ErrorCode other than NO_ERROR as
 * an error instead of a completion.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class ActivateSQLMachine : OnlineHandlerBase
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
                this.xDocCreateActivateSQLMachineActionXML(oMachineInfo) }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            // Removing with new delegate instances works because delegates compare equal by target
            // and method. Both handlers are dropped so later events from oBririRo no longer reach
            // this instance.
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Handlers are detached before the reply is examined, so a parse failure still leaves
            // them removed.
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            try
            {
                XmlDocument xDocMeta = new XmlDocument();
                xDocMeta.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.NO_ERROR;
                // A missing ErrorCode node counts as success. A present value other than NO_ERROR
                // is cast to DalvoniaErrorCodes and raised with an empty message, and the
                // completion event is skipped.
                XmlNode nodeErrorCode = xDocMeta.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (nodeErrorCode != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(nodeErrorCode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.NO_ERROR)
                    {
                        OnlineHandlerErrorEvent(errorCode, "");
                        return;
                    }
                }
                OnlineHandlerActionCompleteEvent(sMetaActionResult);

            }
            catch (Exception ex)
            {
                // Reached when the reply is invalid XML or ErrorCode is not numeric. The failure
                // is reported as eOnlineInvalidResultString with the exception message.
                CoreStaticMembers.ologger.LogToFile("ActivateSQLMachine --- oBririRo_MetaFunctionCompleteEvent Exception ::: " + ex.Message, JalteTra.LogActionStatus.FAILURE, JalteTra.LogActionType.STACK_TRACE);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.eOnlineInvalidResultString, ex.Message);
            }
        }

        /// <summary>
        /// Builds the MetaFunction document with a ClientXml fragment for this action. If anything
        /// throws, the error is logged and the document is returned without ClientXml, or null if
        /// the header was not built.
        /// </summary>
        private XmlDocument xDocCreateActivateSQLMachineActionXML(MachineInfo oMachineInfo)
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
                stringEditor.Append("<Action>ActivateSQLMachine</Action>");
                stringEditor.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stringEditor.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stringEditor.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                stringEditor.Append("<SystemAccount><![CDATA[" + sEscapeCData(oMachineInfo.SystemAccount) + "]]></SystemAccount>");
                stringEditor.Append("<MachineName><![CDATA[" + sEscapeCData(oMachineInfo.MachineName) + "]]></MachineName>");
                // An OSInfo failure yields an empty WinVersion element instead of abandoning the
                // fragment.
                try
                {
                    stringEditor.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                }
                catch
                {
                    stringEditor.Append("<WinVersion></WinVersion>");
                }
                stringEditor.Append("<BuildNumber><![CDATA[" + myFileVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");
                stringEditor.Append("</Settings></Root>");
                // The text is parsed into ClientXml here, so content that is not well-formed
                // throws into the catch below and nothing is appended.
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

        /// <summary>
        /// UTF-8 bytes to Base64, the same encoding Activate uses for WinVersion.
        /// </summary>
        private String vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue
                  = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }
    }
}
