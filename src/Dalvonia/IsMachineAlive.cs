/*
 * Sends an IsMachineAlive query for one machine through the shared oBririRo object and reports the
 * outcome as this handler's complete or error event. vSendOnlineHandlerRequest subscribes two
 * handlers, then passes oBririRo a settings document followed by the action document built here.
 * Whichever handler runs first raises the matching event and then unsubscribes both, so each
 * request gets one reply. The action document carries the account email, password and machine GUID
 * inside a ClientXml element under OnlineApi/Action.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Xml;
using Dalvonia.CommonTypes;
using System.Text;
using LanreNor;

namespace Dalvonia
{
    class IsMachineAlive : OnlineHandlerBase
    {

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        /// <summary>
        /// Raised by oBririRo_MetaFunctionCompleteEvent with the result string passed through
        /// unchanged.
        /// </summary>
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        /// <summary>
        /// Raised by oBririRo_ErrorOccurred with oBririRo's error code and message.
        /// </summary>
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //Register to handle bririro events
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // The settings document comes first in the array and the action document second;
            // subscribing before this call means both handlers are in place whenever oBririRo
            // reports back.
            oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(null, false, false),this.xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);
            // Removing a freshly created delegate works because delegate removal matches on method
            // and target. This detaches the subscriptions made in vSendOnlineHandlerRequest, so a
            // later request on the same oBririRo will not call this instance again.
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
            //Unregister handle bririro events
            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The same unsubscribe step follows the success path, so the two handlers are removed
            // whichever one fires.
            this.OnlineHandlerActionCompleteEvent(sMetaActionResult);
            //Unregister handle bririro events
            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        /// <summary>
        /// Returns the header document with ClientXml appended. If any step throws, the message is
        /// logged and the document is returned as far as it got, or null if building the header
        /// itself failed.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xmldoc = null;
            try
            {
                // create the header structure
                xmldoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xMainAction = (XmlElement)xmldoc.SelectSingleNode("OnlineApi/Action");

                // Create action parameters element
                XmlElement xActionParams = xmldoc.CreateElement("ClientXml");

                StringBuilder sActionParams = new StringBuilder();

                // If the concatenated executable path does not exist, GetVersionInfo throws, and
                // the catch returns the document without its ClientXml parameters.
                FileVersionInfo FileVersion = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                sActionParams.Append("<Root><Settings>");
                sActionParams.Append("<Action>IsMachineAlive</Action>");
                sActionParams.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sActionParams.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sActionParams.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sActionParams.Append("</Settings></Root>");

                // Setting InnerXml parses the built string, so a value that makes it malformed
                // throws here and ClientXml is never appended.
                xActionParams.InnerXml = sActionParams.ToString();
                xMainAction.AppendChild(xActionParams);
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("IsMachineAlive --- sCreateGetUserInfoActionXML Exception ::: " + oEx.Message);
            }
            return xmldoc;
        }



        public string sGetUserInfoXMLPath { get; set; }
    }
}
