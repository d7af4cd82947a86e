/*
 * Sends a change-email request to the server as a meta function over the inherited oBririRo
 * channel and reports the result through the base class events. SetSettings and SetNewEmail must
 * be called first, or vSendOnlineHandlerRequest throws. Two XML documents go out: a settings
 * document, then an action document carrying the account credentials, machine GUID and the new
 * address. The reply is parsed for an error code, which is kept in ErrorCode and decides whether
 * the error or the completion event fires.
 */
using System;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
    public class ChangeEmail : OnlineHandlerBase
    {
        private Settings thisSettings;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private string _newEmail;

        /// <summary>
        /// Starts as UnknownServerResponse and is overwritten by a transport error or by an
        /// ErrorCode node in the reply; a reply without that node leaves it unchanged.
        /// </summary>
        public DalvoniaErrorCodes ErrorCode { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ChangeEmail()
        {
            ErrorCode = DalvoniaErrorCodes.UnknownServerResponse;
        }

        public void SetNewEmail(string newMail)
        {
            this._newEmail = newMail;
        }

        /// <summary>
        /// Sets the settings sent with the request
        /// </summary>
        /// <param name="settings">Settings to send</param>
        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }

        /// <summary>
        /// Sends the change email request as meta function   
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }

            if (string.IsNullOrEmpty(_newEmail))
            {
                throw new Exception("No new email specified");
            }

            // Handlers are removed before being added so repeated sends on one instance keep a
            // single subscription; otherwise each reply would raise the events once per earlier
            // send.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            oBririRo.ForceSettings();
            // The settings document is sent first and the change-email action second.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings, false, false), CreateChangeEmailDoc(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            // The event is raised only if a subscriber exists.
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sMetaActionResult);

                // The local shadows the property and defaults to success, so a reply with no
                // ErrorCode node is treated as completed.
                DalvoniaErrorCodes ErrorCode = DalvoniaErrorCodes.AmazonS3Success;

                XmlNode responseNode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (responseNode != null)
                {
                    // The node text is parsed as an integer; non-numeric text such as "abc" throws
                    // FormatException, which the catch below swallows, so neither event fires.
                    ErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(responseNode.InnerText);
                    this.ErrorCode = ErrorCode;
                    if (ErrorCode != DalvoniaErrorCodes.AmazonS3Success)
                    {
                        if (OnlineHandlerErrorEvent != null)
                            OnlineHandlerErrorEvent(ErrorCode, "");
                        return;
                    }
                }

                // Subscribers receive the raw reply XML string.
                if (OnlineHandlerActionCompleteEvent != null)
                    OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception)
            {
                // Parse failures are swallowed, leaving ErrorCode as it was and raising no event.
                ;
            }
        }

        private XmlDocument CreateChangeEmailDoc(MachineInfo oMachineInfo)
        {
            XmlDocument doc = null;

            try
            {
                doc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xActionNode = (XmlElement)doc.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientNode = doc.CreateElement("ClientXml");

                System.Text.StringBuilder sbXML = new System.Text.StringBuilder();
                sbXML.Append("<Root><Settings>");
                sbXML.Append("<Action>ChangeEmail</Action>");

                // Credential and address values are escaped with sEscapeCData before being wrapped
                // in CDATA; the GUID is inserted as is.
                sbXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sbXML.Append("<NewEmail><![CDATA[" + sEscapeCData(this._newEmail) + "]]></NewEmail>");

                sbXML.Append("</Settings></Root>");

                // Assigning InnerXml parses the built string; a parse failure throws and is logged
                // below.
                xClientNode.InnerXml = sbXML.ToString();

                if (xActionNode != null)
                    xActionNode.AppendChild(xClientNode);
            }
            catch (Exception exXML)
            {
                // On failure the document is returned as far as it was built, which is null if the
                // header itself failed.
                CoreStaticMembers.ologger.LogToFile("ChangeEmail --- CreateChangeEmailDoc Exception ::: " + exXML.Message, LogActionStatus.Error, LogActionType.File);
            }
            return doc;
        }

        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
