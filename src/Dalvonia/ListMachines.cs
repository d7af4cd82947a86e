/*
 * Asks the server for the machines on an account and hands the raw reply to the caller.
 * vSendOnlineHandlerRequest requires SetSettings first. It rebinds the reply and error handlers,
 * calls ForceSettings, and queues a settings document plus a MetaFunction "ListMachines" action.
 * That action carries the credentials and the deployment, token and manual-login flags set earlier
 * through SetToken, ADFS and isManualLogin. The reply's ErrorCode decides whether it is reported
 * as an error or passed unparsed to OnlineHandlerActionCompleteEvent.
 */
using System;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class ListMachines : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError          OnlineHandlerErrorEvent;
        public bool DeploymentAuthentication { get; set; }

        private Settings thisSettings = null;
        private string _token = null;
        private bool _isManualLogin = false;
        /// <summary>
        /// A non-empty token marks the request as a deployment and is sent as AccountToken.
        /// </summary>
        public void SetToken(string token)
        {
            _token = token;
        }

        public bool ADFS { get; set; }
        public ListMachines()
        {
            DeploymentAuthentication = false;
            ADFS = false;
        }

        /// <summary>
        /// Sets the value sent as IsSigninRequest and, unless a token or ADFS is in use, as
        /// DiffUser.
        /// </summary>
        public void isManualLogin(bool value)
        {
            _isManualLogin = value;
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (this.thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }

            // Removing before adding keeps one subscription per handler when requests are repeated
            // on the same object.
            oBririRo.MetaFunctionCompleteEvent      -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred                  -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.MetaFunctionCompleteEvent      += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred                  += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.ForceSettings();
            
            oBririRo.vPrepareActions(
                                          new System.Xml.XmlDocument[] 
                                          { 
                                            xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false), 
                                            xDocCreateListMachinesActionXML(oMachineInfo) 
                                          },
                                          true);     
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Classifies the reply by its ErrorCode. No ErrorCode, eOK and eInvalidADUserCredentials
        /// all go to the completion event with the raw string, so the caller must check for the
        /// credentials case. Other codes are raised as errors with an empty message.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                System.Xml.XmlDocument respDoc = new System.Xml.XmlDocument();
                respDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes err = 0;
                XmlNode nodeErr = respDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (nodeErr != null)
                {
                    err = (DalvoniaErrorCodes)Convert.ToInt32(nodeErr.InnerText);
                    // A blocked-account reply becomes eUserBlockedFromWebPortal only when
                    // BlockedUser reads "true" in any letter case. Otherwise the reply is passed
                    // on as complete.
                    if (err == DalvoniaErrorCodes.eAccountBlockedFromWebPortal)
                    {
                        XmlNode nodeBlockedUser = respDoc.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
                        if (nodeBlockedUser != null && !string.IsNullOrEmpty(nodeBlockedUser.InnerText) && nodeBlockedUser.InnerText.ToLowerInvariant().CompareTo("true") == 0)
                        {
                            OnlineHandlerErrorEvent(DalvoniaErrorCodes.eUserBlockedFromWebPortal, "");
                        }
                        else
                        {
                            OnlineHandlerActionCompleteEvent(sMetaActionResult);
                        }
                        
                        return;
                    }

                    if (err != DalvoniaErrorCodes.eOK && err != DalvoniaErrorCodes.eInvalidADUserCredentials)
                    {
                        OnlineHandlerErrorEvent(err, "");
                        return;
                    }

                }

                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception)
            {
            }
        }

        private XmlDocument xDocCreateListMachinesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;
            try
            {
                string uniqueActionID = Guid.NewGuid().ToString();
                xDocAction = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                //add action params here
                XmlElement xNodeAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement xElemClientXML = xDocAction.CreateElement("ClientXml");

                System.Text.StringBuilder sbClientXml = new System.Text.StringBuilder();
                sbClientXml.Append("<Root><Settings>");
                sbClientXml.Append("<Action>ListMachines</Action>");
                sbClientXml.Append("<AccountEmail><![CDATA["    + sEscapeCData(oMachineInfo.AccountEmail)      + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord)   + "]]></AccountPassWord>");

                // "1" when a token is set or ADFS is on, otherwise "0".
                sbClientXml.Append("<IsDeploy><![CDATA[" + ((!string.IsNullOrEmpty(_token) || ADFS) ? "1" : "0") + "]]></IsDeploy>");
                sbClientXml.Append("<IsSigninRequest><![CDATA[" + _isManualLogin.ToString() + "]]></IsSigninRequest>");

                if (!string.IsNullOrEmpty(_token))//ADFS check
                {
                    sbClientXml.Append("<AccountToken><![CDATA[" + _token + "]]></AccountToken>");
                }
                // The reset is stored in the field, so later requests from this object also send
                // DiffUser "0". Example: with ADFS on and manual login set, IsSigninRequest has
                // already been written as "True", but DiffUser becomes "0".
                if (!string.IsNullOrEmpty(_token) || ADFS)
                {
                    _isManualLogin = false;
                }
                sbClientXml.Append("<DiffUser><![CDATA[" + (_isManualLogin ? "1" : "0") + "]]></DiffUser>");
                
                sbClientXml.Append("</Settings></Root>");

                xElemClientXML.InnerXml = sbClientXml.ToString();
                if (xNodeAction != null)
                {
                    xNodeAction.AppendChild(xElemClientXML);
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + exp.Message, JalteTra.LogActionStatus.eFailed, JalteTra.LogActionType.eError);
            }
            return xDocAction;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
