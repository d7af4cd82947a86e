/*
 * Sends a CMF meta-function request to the online manager and reports the server's numeric error
 * code through CMFComplete. vSendOnlineHandlerRequest attaches two handlers to oBririRo, builds a
 * settings document and an action document with the account email, password and machine GUID, and
 * passes both to vPrepareActions. The reply comes to oBririRo_MetaFunctionCompleteEvent, which
 * reads only /OnlineApi/Response/ErrorCode. A failure comes to oBririRo_ErrorOccurred, which
 * forwards it and detaches both handlers.
 */
using System;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using System.IO;
using System.Windows.Forms;
using LanreNor;
using System.Xml;

///////////////////////////////////////////////////////////////////////////////
namespace Dalvonia
{
    internal class CMF : OnlineHandlerBase
    {
        /// <summary>
        /// Receives the parsed code, or Server_Exception_Explicit_Gvie_Msg when the reply has no
        /// ErrorCode element.
        /// </summary>
        public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);
         /// <summary>
        /// this event uses to get confirmation back.
        /// </summary>
        public event ReauthConfirmCompleteDelegate CMFComplete;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        /// <summary>
        /// in this function send Re-Authentication request to server.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Handlers are attached on every call and only the error path detaches them, so after
            // a successful reply they stay attached and a second call adds a second copy of each.
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            XmlDocument[] oXDocs = {xDocCreateSettingsXMLforOMCall(null, false, false), //default Settings xml
                                    xDocCreateGetUserInfoActionXML(oMachineInfo) //create XML here ...
                                   }; //send both or either of the two XML data to OM

            oBririRo.vPrepareActions(oXDocs, true);
           
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: "+errorCode+" "+errorMessage);
            // Raising the event directly throws NullReferenceException when
            // OnlineHandlerErrorEvent has no subscriber, and then the two detach lines below do
            // not run.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            #region XML
            /////////////////////  XML  /////////////////////
            //<OnlineApi>
            //  <Response Id="5a60e210">
            //    <ErrorCode>0</ErrorCode>
            //    <Message>
            //      <Files IsThereMore="True">
            //        <File Path="18530" Size="3936366" />
            //        <File Path="14726" Size="4751413" />
            //      </Files>
            //    </Message>
            //  </Response>
            //</OnlineApi>
            //////////////////////////////////////////////////
            #endregion
            XmlDocument xDocResponse = new XmlDocument();
            
                // LoadXml has no try around it here, so malformed reply text throws XmlException
                // out of this handler and CMFComplete is not raised.
                xDocResponse.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes returnCodes = DalvoniaErrorCodes.NoError;//ErrorCode property
                XmlNode xNodeError = xDocResponse.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if(xNodeError != null)
                {
                    // Non-numeric text throws FormatException; a number such as 3 becomes the
                    // member with value 3, or an unnamed enum value if there is none.
                    returnCodes = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    // Raised for every parsed code, success included, so CMFComplete needs a
                    // subscriber or this throws NullReferenceException.
                    CMFComplete(returnCodes);
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
                    CMFComplete((DalvoniaErrorCodes)LanreNor.DalvoniaErrorCodes.Server_Exception_Explicit_Gvie_Msg);
                }
            
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the MetaFunction action document: a header from xmlDocBuildActionHeader, then a
        /// ClientXml element whose content is assembled as text and parsed in one step.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            #region XML
            //<OnlineApi>
            //  <Action Type="MetaFunction" ActionId="1">
            //    <ClientXml>
            //      <Root>
            //        <Settings>
            //          <Action>CMF</Action>
            //          <AccountEmail><![CDATA[...]]></AccountEmail>
            //          <AccountPassWord><![CDATA[...]]></AccountPassWord>
			//          <GUID><![CDATA[...]]></GUID>
            //        </Settings>
            //      </Root>
            //    </ClientXml>
            //  </Action>
            //</OnlineApi>
            #endregion
            XmlDocument xdoc = null;
            // Failures are logged and swallowed, so the caller gets null or a header document
            // without ClientXml instead of an exception.
            try
            {
                //Create XML Template to ask for server response
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xNodeAction = (XmlElement)xdoc.SelectSingleNode("OnlineApi/Action");
                if (xNodeAction == null)
                {
                    throw new Exception("Failed getting action node");
                }

                XmlElement xNodeClientXml = xdoc.CreateElement("ClientXml");

                //here creat xml by using string type
                StringBuilder sbXml = new StringBuilder();
                sbXml.Append("<Root><Settings>");

                sbXml.Append("<Action>CMF</Action>");
                // Email and password go through sEscapeCData before being wrapped in CDATA; the
                // GUID is inserted as it is.
                sbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sbXml.Append("</Settings></Root>");

                // Assigning InnerXml parses the built string, so text that is not well-formed
                // raises XmlException here and lands in the catch below.
                xNodeClientXml.InnerXml = sbXml.ToString();
                xNodeAction.AppendChild(xNodeClientXml);
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("ReauthConfirm --- sCreateGetUserInfoActionXML Exception ::: " + oEx.Message,JalteTra.LogActionStatus.Error,JalteTra.LogActionType.WriteToFile);
            }
            return xdoc;
        }

        public string sGetUserInfoXMLPath
        {
            get; set;
        }
    }
}
