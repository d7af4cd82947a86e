/*
 * Collects the server's file list for one machine, one page per request, and hands the whole set
 * to eventLMFComplete. GetFilesList resets the shared state (_Files, _Index, _info), attaches the
 * reply and error handlers and the private _delSendReq event, then sends the first request. Each
 * reply stores every File Path as a local path in _Files; while the server sets IsThereMore, the
 * handler bumps _Index and starts the next request through _delSendReq. Start a listing with
 * GetFilesList, since vSendOnlineHandlerRequest alone attaches nothing and, with _info unset,
 * stops after one page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;
using Dalvonia.Scheduler;

namespace Dalvonia
{
    public class LMF : OnlineHandlerBase
    {
        public delegate void LMFComplete(DalvoniaErrorCodes code, Dictionary<string, ItemType> items);

        private delegate void SendRequestDel(MachineInfo info);

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event LMFComplete eventLMFComplete;

        /// <summary>
        /// Keyed by local path; the indexer assignment keeps a path listed twice, even across
        /// pages, only once and never throws.
        /// </summary>
        private readonly Dictionary<string, ItemType> _Files = new Dictionary<string, ItemType>();
        /// <summary>
        /// Page counter sent as Index: 0 on the first request, then 1, 2 and so on after each reply
        /// with IsThereMore set.
        /// </summary>
        private long _Index = 0;
        private const long _Limit = 1000L;

        /// <summary>
        /// Set only by GetFilesList; while it is null a reply never triggers a further page.
        /// </summary>
        private MachineInfo _info;

        private Settings thisSettings;
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // The Settings singleton is fetched on every send, so a value given earlier to
            // SetSettings is replaced before use.
            Settings oSettings = Settings.GetInstance();
            SetSettings(oSettings);

            XmlDocument[] oXDocs = {xDocCreateSettingsXMLforOMCall(thisSettings, false, false), //default Settings xml
                                    xDocCreateListFilesViewsActionXML(oMachineInfo) //create XML here ...
                                   }; //send both or either of the two XML data to OM

            oBririRo.vPrepareActions(oXDocs, true);
        }

        public void GetFilesList(MachineInfo Info)
        {
            // Clears the same dictionary a previous eventLMFComplete handed out, so a receiver
            // needing the old list must copy it.
            _Files.Clear();
            _info = Info;
            _Index = 0;

            // Removing before adding keeps one subscription however often a listing starts;
            // removing an absent handler does nothing.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequest);
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            vSendOnlineHandlerRequest(Info);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }


        /// <summary>
        /// Holds vSendOnlineHandlerRequest so the reply handler can start the next page without
        /// calling it inline.
        /// </summary>
        private event SendRequestDel _delSendReq;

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

            try
            {
                XmlDocument xDocResponse = new XmlDocument();
                // Any exception from here on, malformed XML included, ends in the catch at the
                // bottom.
                xDocResponse.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes returnCodes = DalvoniaErrorCodes.NoError;//ErrorCode property
                XmlNode xNodeError = xDocResponse.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeError != null)
                {
                    returnCodes = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    // A non-zero code raises the error event with an empty message, but parsing
                    // continues, so a reply that also carries Files still adds entries and can
                    // page or complete.
                    if(returnCodes != DalvoniaErrorCodes.NoError)
                    {
                        OnlineHandlerErrorEvent.Invoke(returnCodes, "");
                    }
                }

                XmlNode xNodeFiles = xDocResponse.SelectSingleNode("/OnlineApi/Response/Message/Files");
                // This lands in the catch below, so an error reply without Files raises the error
                // event twice: with the server code, then with Server_Exception_Explicit_Gvie_Msg.
                if (xNodeFiles == null)
                {
                    throw new Exception("No Files tag specified in response");
                }
                if (xNodeFiles.Attributes == null)
                {
                    throw new Exception("No attributes found in Files tag in response");
                }

                // IsThereMore is required: if absent, GetNamedItem returns null and reading Value
                // throws; Convert.ToBoolean accepts True or False in any case.
                bool IsThereMore = false;
                //get All paths stored on servers

                IsThereMore = Convert.ToBoolean(xNodeFiles.Attributes.GetNamedItem("IsThereMore").Value);

                // Selects only direct File children; no matches gives an empty list, so the loop
                // simply runs zero times.
                XmlNodeList xNodeFileList = xNodeFiles.SelectNodes("File");
                if (xNodeFileList == null)
                {
                    throw new Exception("No Files tag specified in response");
                }
                foreach (XmlNode xNodeFile in xNodeFileList)
                {
                    // Each entry has its own try, so a File without a Path attribute is logged and
                    // skipped while the rest are read.
                    try
                    {
                        if (xNodeFile.Attributes == null)
                        {
                            CoreStaticMembers.ologger.LogError("No attribute in File node");
                            continue;
                        }
                        string sPath = xNodeFile.Attributes.GetNamedItem("Path").Value;

                        // A remote path mapped to null or empty is logged and left out.
                        sPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(sPath);
                        if(String.IsNullOrEmpty(sPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.WriteToFile);
                            continue;
                        }
                        
                        _Files[sPath] = ItemType.TypeFile;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("LMF, failed reading path", e);
                    }
                }
                // Example: a first reply with IsThereMore="True" moves _Index from 0 to 1 and
                // requests Index 1; IsThereMore="False", or any reply while _info is null, raises
                // eventLMFComplete instead.
                if (IsThereMore && _info != null)
                {
                    _Index += 1;
                    // BeginInvoke runs the request on a thread-pool thread, so this handler
                    // returns before the next reply; delegate BeginInvoke works only on .NET
                    // Framework.
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    // Passes this last reply's code, which can be non-zero, and the live _Files
                    // instance.
                    eventLMFComplete(returnCodes, _Files);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.WriteToFile);
                CoreStaticMembers.ologger.LogToFile("Returned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.WriteToFile);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);
                OnlineHandlerErrorEvent.Invoke(DalvoniaErrorCodes.Server_Exception_Explicit_Gvie_Msg, "");
            }
        }

        /// <summary>
        /// Same shape as the CMF action plus Index and Limit; failures are logged and may yield
        /// null or no ClientXml.
        /// </summary>
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            #region XML
            //<OnlineApi>
            //  <Action Type="MetaFunction" ActionId="1">
            //    <ClientXml>
            //      <Root>
            //        <Settings>
            //          <Action>LMF</Action>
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
            try
            {
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xNodeAction = (XmlElement)xdoc.SelectSingleNode("OnlineApi/Action");
                if (xNodeAction == null)
                {
                    throw new Exception("No Action tag in master XML");
                }
                XmlElement xNodeClientXml = xdoc.CreateElement("ClientXml");

                //here creat xml by using string type
                StringBuilder sbXml = new StringBuilder();
                sbXml.Append("<Root><Settings>");

                sbXml.Append("<Action>LMF</Action>");
                sbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // _Index is read when the document is built, which is why the reply handler
                // increments it before starting the next request.
                sbXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                sbXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");

                sbXml.Append("</Settings></Root>");

                xNodeClientXml.InnerXml = sbXml.ToString();
                xNodeAction.AppendChild(xNodeClientXml);
            }
            catch (Exception oEx)
            {                
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: "+ oEx.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.WriteToFile);
            }
            
            return xdoc;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
