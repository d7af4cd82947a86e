/*
 * Requests the list of deleted files for one machine by queuing two XML documents on the shared
 * oBririRo object. The first is a settings document built without a settings object. The second is
 * a MetaFunction action whose ClientXml names GetDeletedFiles and carries the account email,
 * password and machine GUID. Replies arrive asynchronously: oBririRo's completion and error events
 * are relayed unchanged to this handler's own events, so subscribers receive the raw result
 * string. bCheckStatus lets a caller poll a lock file to learn whether work is still pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    internal class GetDeletedFiles : OnlineHandlerBase
    {
        #region IOnlineHandler Members
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            var xDocSettings = xDocCreateSettingsXMLforOMCall(null, false, false);
            var xDocGetDeleted = xDocCreateActivateActionXML(oMachineInfo);

            // The settings document comes before the action document in the array. Every handler
            // in these files passes them to vPrepareActions in this same order.
            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { xDocSettings, xDocGetDeleted }, true);
        }

        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// The raw response XML string is passed through untouched; parsing it is left to whoever
        /// subscribes to OnlineHandlerActionCompleteEvent.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// Returns false while the lock file exists and true once it is gone. File.Exists also
        /// returns false for a null, empty or invalid path, so such a path reports true.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (File.Exists(sLockFilePath))
            {
                return false;
            }
            return true;
        }
        #endregion
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Builds the header with xmlDocBuildActionHeader and appends a ClientXml element holding a
        /// Root/Settings fragment under OnlineApi/Action. Email and password pass through
        /// sEscapeCData before going into CDATA sections. Any exception is logged and swallowed: if
        /// it happens after the header was built, the header without ClientXml is returned,
        /// otherwise null.
        /// </summary>
        private System.Xml.XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {

            System.Xml.XmlDocument xDocResult = null;
            try
            {
                string sActivationCode = Guid.NewGuid().ToString();
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");

                System.Xml.XmlElement xAction = (System.Xml.XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");

                System.Xml.XmlElement xEle = xDocResult.CreateElement("ClientXml");
                StringBuilder stbXml = new StringBuilder();

                stbXml.Append("<Root><Settings>");
                stbXml.Append("<Action>" + "GetDeletedFiles" + "</Action>");
                stbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                stbXml.Append("</Settings></Root>");

                // Assigning InnerXml parses the fragment, so malformed content throws here and is
                // handled by the catch below.
                xEle.InnerXml = stbXml.ToString();
                xAction.AppendChild(xEle);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
            }

            return xDocResult;

        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        #region Private Methods

        /// <summary>
        /// Encodes the string's UTF-8 bytes as Base64; for example "ab" becomes "YWI=".
        /// </summary>
        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.ASCIIEncoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        #endregion
    }
}
