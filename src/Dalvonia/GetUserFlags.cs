/*
 * Sends a GetUserFlags MetaFunction request for one machine and relays the reply to this handler's
 * completion or error event. The request carries the account credentials and machine GUID,
 * optional totals of backed-up and pending files taken from the two public properties, and the
 * file version of the main executable as a build number. Both oBririRo handlers are detached as
 * soon as either a result or an error arrives, so one reply ends the subscription made by the
 * send.
 */
using System;
using System.Diagnostics;
using System.Text;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    internal class GetUserFlags : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public string sGetUserInfoXMLPath { get; set; }
        /// <summary>
        /// Set both totals before sending. Each is sent only when greater than -1, so the default
        /// of 0 is included and a caller sets -1 to leave the element out.
        /// </summary>
        public long TotalFilesBackedUp { get; set; }
        public long TotalPendingFiles { get; set; }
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

            // The subscriber is notified before the handlers are detached. Removing with a freshly
            // constructed delegate works because delegates with the same target and method compare
            // equal.
            OnlineHandlerErrorEvent(errorCode, errorMessage);

            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Follows the same order as the error path: relay the result first, then detach both
            // handlers so later oBririRo events no longer reach this instance.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);

            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

        }

        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the action in the same shape as the other handlers and adds the totals and a
        /// build number. An exception is logged, and the document is returned without its ClientXml
        /// element, or null if the header itself failed. One example is FileVersion being null for
        /// an executable without a version resource.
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

                // The path is a plain concatenation of RootDirectory and MainExecName.
                // GetVersionInfo throws FileNotFoundException when no file exists there, which
                // ends in the catch.
                FileVersionInfo sVersionInfo = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                stbXml.Append("<Root><Settings>");
                stbXml.Append("<Action>" + "GetUserFlags" + "</Action>");
                stbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                // Example: TotalFilesBackedUp = 250 appends the element with CDATA 250, while -1
                // omits it. The element name keeps its trailing space.
                if (TotalFilesBackedUp > -1)
                    stbXml.Append("<TotalBackedUpFiles ><![CDATA[" + TotalFilesBackedUp + "]]></TotalBackedUpFiles >");

                if (TotalPendingFiles > -1)
                    stbXml.Append("<TotalPendingFiles><![CDATA[" + TotalPendingFiles + "]]></TotalPendingFiles>");

                stbXml.Append("<BuildNumber><![CDATA[" + sVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");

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
