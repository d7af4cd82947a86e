/*
 * Pages through the results of a remote ListingSQLJobs action for one machine and collects each
 * returned File element into a DatabaseInfoItem. GetDatabasesList resets the shared state
 * (_Databases, _Index, _info), hooks the oBririRo completion and error events, and sends the first
 * request. vSendOnlineHandlerRequest pairs a settings document with an action document that
 * carries the current index, the limit and the cold-storage flag. Each response returns through
 * oBririRo_MetaFunctionCompleteEvent, which appends rows and then either sends the next request
 * asynchronously or raises eventViewDatabasesComplete with the whole list. SetSettings must be
 * called before any request is sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{

    public class ListDatabasesForView : OnlineHandlerBase
    {

        #region Constructor(s)

        #endregion

        #region SubClasses

        /// <summary>
        /// One row per File element; the defaults (empty strings, DateTime.MaxValue dates) remain
        /// when the row had no positive LastBackupDate or its attributes failed to parse.
        /// </summary>
        public class DatabaseInfoItem
        {
            public string ServerName = "";
            public string DatabaseName = "";
            public string JobID = "";
            public DateTime LastBackupDate = DateTime.MaxValue;
            public DateTime FirstBackupDate = DateTime.MaxValue;
        }

        #endregion

        #region Events

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        public delegate void ListViewDatabasesComplete(DalvoniaErrorCodes code, List<DatabaseInfoItem> items);
        public event ListViewDatabasesComplete eventViewDatabasesComplete;

        /// <summary>
        /// Used to re-send the request asynchronously for the next page from inside the response
        /// handler.
        /// </summary>
        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;

        #endregion

        #region Public Method(s)

        /// <summary>
        /// Written into the IsForColdStorage element of every request in the current listing.
        /// </summary>
        private bool _bIsColdStorage = false;
        private Settings thisSettings;

        public void GetDatabasesList(MachineInfo Info, bool bIsColdStorage, bool forceColdStorage)
        {
            _bIsColdStorage = bIsColdStorage;
            // Rows from earlier listings are discarded, and the index restarts at zero, so each
            // call begins a fresh paged listing.
            _Databases.Clear();

            _info = Info;
            _Index = 0;
            // Each handler is removed before it is added, so repeated calls leave exactly one
            // subscription; removing a handler that was never attached does nothing.
            this.oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            _delSendReq -= new SendRequestDel(this.vSendOnlineHandlerRequest);
            _delSendReq += new SendRequestDel(this.vSendOnlineHandlerRequest);
            this.vSendOnlineHandlerRequest(Info);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the response.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes code = DalvoniaErrorCodes.NoError;
                XmlNode node = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (node != null)
                {
                    // The element text is parsed as an integer and cast to the error-code enum.
                    code = (DalvoniaErrorCodes)Convert.ToInt32(node.InnerText);
                    if (code != DalvoniaErrorCodes.NoError)
                    {
                        // The error is reported, but parsing continues, and the same code is later
                        // passed to the completion event.
                        OnlineHandlerErrorEvent(code, "");
                    }
                }
                // If the Files node or its IsThereMore attribute is missing, the resulting
                // exception goes to the outer catch, which reports UnknownOnlineHandlerException.
                XmlNode nodeFiles = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                bool bContinue = false;

                bContinue = Convert.ToBoolean(nodeFiles.Attributes.GetNamedItem("IsThereMore").Value);
                foreach (XmlNode oFile in nodeFiles.SelectNodes("File"))
                {
                    try
                    {
                        DatabaseInfoItem item = new DatabaseInfoItem();
                        try
                        {
                            string ServerName = Convert.ToString(oFile.Attributes.GetNamedItem("ServerName").Value);
                            string DBName = Convert.ToString(oFile.Attributes.GetNamedItem("DBName").Value);
                            string JobID = Convert.ToString(oFile.Attributes.GetNamedItem("JobID").Value);
                            long lngModificationTimeStamp = Convert.ToInt64(oFile.Attributes.GetNamedItem("LastBackupDate").Value);
                            long lngCreationTimeStamp = Convert.ToInt64(oFile.Attributes.GetNamedItem("BackupDate").Value);

                            // A timestamp of 0 or less skips the assignments; for example,
                            // LastBackupDate="0" yields a row with empty names and MaxValue dates
                            // that is still added.
                            if(lngModificationTimeStamp>0)
                            {
                                item.ServerName = ServerName;
                                // FromFileTime reads the value as a Windows file time and converts
                                // it to local time; one second is then added to the last backup
                                // date only.
                                item.LastBackupDate = DateTime.FromFileTime(lngModificationTimeStamp).AddSeconds(1);
                                item.DatabaseName = DBName;
                                item.JobID = JobID;
                                item.FirstBackupDate = DateTime.FromFileTime(lngCreationTimeStamp);
                            }
                        }
                        catch (Exception)
                        {
                            // Any missing attribute or unparsable number resets the dates and
                            // name, but the row is still added below.
                            item.LastBackupDate = DateTime.MaxValue;
                            item.FirstBackupDate = DateTime.MaxValue;
                            item.DatabaseName = "";
                        }

                        _Databases.Add(item);
                    }
                    catch (Exception exTemp)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation", JalteTra.LogActionStatus.Notice, JalteTra.LogActionType.HName);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + oFile.ToString(), JalteTra.LogActionStatus.Notice, JalteTra.LogActionType.HName);
                        CoreStaticMembers.ologger.LogException(exTemp.Message, exTemp);
                    }
                }

                // More pages are requested only while the server reports IsThereMore and a machine
                // is known; each follow-up request advances _Index by one.
                if (bContinue && _info != null)
                {
                    _Index += 1;
                    // BeginInvoke runs vSendOnlineHandlerRequest on a thread-pool thread; its
                    // response re-enters this handler, which appends to the same _Databases list.
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    // Receives the error code from the last response only, together with the rows
                    // accumulated across all pages.
                    eventViewDatabasesComplete(code, _Databases);
                }

            }
            catch (Exception exTemp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Notice, JalteTra.LogActionType.HName);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Notice, JalteTra.LogActionType.HName);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + exTemp.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.UnknownOnlineHandlerException, "");
            }
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Requires a prior SetSettings call; otherwise the first and every later request
            // throws here.
            if (this.thisSettings == null) { throw new Exception("Invalid Settings specified"); }

            // The settings document is placed first, followed by the listing action for the given
            // machine.
            XmlDocument[] xDocs = new XmlDocument[] 
            {   
                xDocCreateSettingsXMLforOMCall(this.thisSettings, false,false),
                xDocCreateListDatabasesViewsActionXML(oMachineInfo)
            };

            this.oBririRo.vPrepareActions(xDocs, true);
        }

        #endregion

        #region Private Method(s)

        /// <summary>
        /// Page counter sent as Index; reset by GetDatabasesList and incremented once per follow-up
        /// page.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Sent unchanged as Limit in every request.
        /// </summary>
        private long _Limit = 1000;
        private List<DatabaseInfoItem> _Databases = new List<DatabaseInfoItem>();
        /// <summary>
        /// The machine of the current listing, reused for every follow-up page.
        /// </summary>
        private MachineInfo _info;

        /// <summary>
        /// Builds a MetaFunction action whose ClientXml child holds the listing settings, the
        /// current index and limit, and the cold-storage flag.
        /// </summary>
        private XmlDocument xDocCreateListDatabasesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                string sRandomGUID = Guid.NewGuid().ToString();

                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement elmAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement elmClientDetails = xDoc.CreateElement("ClientXml");
                StringBuilder sbClientXML = new StringBuilder();
                sbClientXML.Append("<Root><Settings>");
                sbClientXML.Append("<Action>ListingSQLJobs</Action>");
                // The account email and password pass through sEscapeCData before being wrapped in
                // CDATA sections.
                sbClientXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXML.Append("<ServerName><![CDATA[" + oMachineInfo.MachineName + "]]></ServerName>");
                sbClientXML.Append("<Index><![CDATA[" + this._Index + "]]></Index>");
                sbClientXML.Append("<Limit><![CDATA[" + this._Limit + "]]></Limit>");
                sbClientXML.Append("<IsForColdStorage>" + this._bIsColdStorage.ToString() + "</IsForColdStorage>");
                sbClientXML.Append("</Settings></Root>");
                // InnerXml parses the built string into child nodes, so the string must be
                // well-formed XML or the catch below is taken.
                elmClientDetails.InnerXml = sbClientXML.ToString();
                elmAction.AppendChild(elmClientDetails);
            }
            catch (Exception exTemp)
            {
                // On failure the exception is logged and xDoc is returned as far as it was built,
                // which is null if the header could not be created.
                CoreStaticMembers.ologger.LogToFile(@"ListMachines --- sCreateListMachinesActionXML Exception ::: " + exTemp.Message
                                                    , JalteTra.LogActionStatus.Notice, JalteTra.LogActionType.HName);
            }

            return xDoc;
        }

        /// <summary>
        /// Accepts any node without inspecting it.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }

        /// <summary>
        /// Parses a fixed inline document and returns its five Database elements; none of these
        /// values come from the server.
        /// </summary>
        XmlNodeList CreateCodedXMLFile()
        {
            XmlDocument oDoc = new XmlDocument();
            string strXMLcontent = @"<?xml version=""1.0""?><Databases ><Database Name = ""School"" DatabaseID = """" LastBackupDate = ""131171890786827423"" FirstBackupDate = ""131171890786827423"" /><Database Name = ""Database 2"" DatabaseID = """" LastBackupDate = ""131171890786827423"" FirstBackupDate = ""131171890786827423"" /><Database Name = ""Database 3"" DatabaseID = """" LastBackupDate = ""131171890786827423"" FirstBackupDate = ""131171890786827423"" /><Database Name = ""Database 4"" DatabaseID = """" LastBackupDate = ""131171890786827423"" FirstBackupDate = ""131171890786827423"" /><Database Name = ""Database 5"" DatabaseID = """" LastBackupDate = ""131171890786827423"" FirstBackupDate = ""131171890786827423"" /></Databases >";
            oDoc.LoadXml(strXMLcontent);
            return oDoc.SelectNodes("/Databases/Database");
        }
        #endregion

    }
}
