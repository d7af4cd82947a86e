/*
 * Lists the SQL backup files recorded for one database of a machine. It fetches them from the
 * server page by page with a limit of 1000 per request and raises eventViewBackupTypesComplete
 * once with every parsed item. GetBackupTypesList is the entry point: it stores the query,
 * reshapes the database name with PrepareDatabaseName, clears earlier results, resets the page
 * index and sends the first request. Each reply is parsed in oBririRo_MetaFunctionCompleteEvent,
 * which appends File entries to the shared list. While the server reports IsThereMore, it raises
 * the index and sends the next request asynchronously through _delSendReq. SetSettings must be
 * called first, because vSendOnlineHandlerRequest throws without settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Security;
using static Dalvonia.SQLBackupManager.SharedClass;
namespace Dalvonia
{
    public class ListBackupTypesForView : OnlineHandlerBase
    {
        private Settings thisSettings;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// One backup file from a reply. LastBackupDate keeps DateTime.MaxValue when the reply
        /// gives no positive date or its attributes could not be read.
        /// </summary>
        public class BackupTypeInfoItem
        {
            public BackupType BackupType;

            public string DatabaseID = "";
            public DateTime LastBackupDate = DateTime.MaxValue;

            public string FullPath = "";
            public ulong FileSize;
            public ulong FileID;
            public string MurmerHash = "";
        }

        /// <summary>
        /// Raised after the last page with the error code of the final reply and the accumulated
        /// list. That list is this handler's own field and is cleared again by the next
        /// GetBackupTypesList call.
        /// </summary>
        public event ListVieBackupTypesComplete eventViewBackupTypesComplete;
        public delegate void ListVieBackupTypesComplete(DalvoniaErrorCodes code, List<BackupTypeInfoItem> items);


        private bool _bIsColdStorage = false;
        private MachineInfo _info;
        /// <summary>
        /// _Index starts at 0 and grows by one per page; _Limit is sent unchanged as the page size
        /// on every request.
        /// </summary>
        private long _Index = 0;
        private long _Limit = 1000;
        private DateTime _Date;
        private string _jobID;
        private string _DBName;
        
        List<BackupTypeInfoItem> _BackupTypes = new List<BackupTypeInfoItem>();
        /// <summary>
        /// Resets state before the first page so a repeated call does not mix results or start at a
        /// later page. Handlers are removed before being added, which keeps one subscription even
        /// when this is called several times, because removing a delegate that is not subscribed
        /// does nothing.
        /// </summary>
        public void GetBackupTypesList(MachineInfo Info, bool bIsColdStorage, bool forceColdStorage , DateTime LastBackupDate, string jobID , string DBName)
        {
            _bIsColdStorage = bIsColdStorage;          
            _Date = LastBackupDate;
            _jobID = jobID;
            _DBName = PrepareDatabaseName(DBName);
            
            _BackupTypes.Clear();
            _info = Info;
            _Index = 0;

            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // _delSendReq gets the same remove-then-add treatment; the response handler invokes it
            // to fetch later pages.
            _delSendReq -= vSendOnlineHandlerRequest;
            _delSendReq += vSendOnlineHandlerRequest;
            // The first page is sent synchronously on the caller's thread; later pages are started
            // from the response handler.
            vSendOnlineHandlerRequest(Info);
        }
        private delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Holds vSendOnlineHandlerRequest so that follow-up page requests can be started with
        /// BeginInvoke.
        /// </summary>
        private event SendRequestDel _delSendReq;





        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Parses one page of results. A non-success ErrorCode raises the error event, but parsing
        /// continues, and the same code is later passed to the completion event. A reply without a
        /// Files element or IsThereMore attribute throws a NullReferenceException, which the outer
        /// catch reports as INFORMATION_XML_FILE_PARSE_ERROR, and no completion event follows.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {

            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                
                DalvoniaErrorCodes zeInternalActionResult = DalvoniaErrorCodes.RESULT_SUCCESS;

                System.Xml.XmlNode xNodeError = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeError != null)
                {
                    // The number is cast straight to the enum, so a value with no named member
                    // still becomes a DalvoniaErrorCodes value.
                    zeInternalActionResult = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    if (zeInternalActionResult != DalvoniaErrorCodes.RESULT_SUCCESS)
                        OnlineHandlerErrorEvent(zeInternalActionResult, "");
                }

                System.Xml.XmlNode xFolders = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                
                bool bIsThereMore = false;
                // Convert.ToBoolean accepts "True" or "False" in any letter case. Other text such
                // as "1" throws and ends in the outer catch.
                bIsThereMore = Convert.ToBoolean( xFolders.Attributes.GetNamedItem("IsThereMore").Value);

                foreach (System.Xml.XmlNode xNode in xFolders.SelectNodes("File"))
                {
                    try
                    {
                        BackupTypeInfoItem fi = new BackupTypeInfoItem();
                        // All attributes are read before any field is assigned. A missing
                        // attribute, an unparsable number or an out-of-range date therefore leaves
                        // the item at its defaults: empty path and hash, zero size and ID, a
                        // MaxValue date and type Complete. Such an item is still added to the
                        // list.
                        try
                        {
                            long lastDate = Convert.ToInt64(xNode.Attributes.GetNamedItem("BackUpDate").Value);
                            int backupType = Convert.ToInt32(xNode.Attributes.GetNamedItem("Type").Value);
                            string fullPath = xNode.Attributes.GetNamedItem("FullPath").Value;
                            ulong size = Convert.ToUInt64(xNode.Attributes.GetNamedItem("FileSize").Value);
                            ulong fileId = Convert.ToUInt64(xNode.Attributes.GetNamedItem("FileID").Value);
                            string murmer = xNode.Attributes.GetNamedItem("MurmerHash").Value;
                            // A value of 0 or below keeps LastBackupDate at MaxValue. A positive
                            // FILETIME is converted to local time by FromFileTime.
                            if (lastDate > 0)
                                fi.LastBackupDate = DateTime.FromFileTime(lastDate);
                            // The integer is cast without a range check, so a number outside
                            // BackupType still produces an item.
                            fi.BackupType = (BackupType)backupType;
                            fi.FullPath = fullPath;
                            fi.FileSize = size;
                            fi.FileID = fileId;
                            fi.MurmerHash = murmer;
                        
                        }
                        catch (Exception)
                        {
                            fi.LastBackupDate = DateTime.MaxValue;
                            fi.BackupType = BackupType.Complete;
                        }
                        _BackupTypes.Add(fi);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation", JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + xNode.ToString(), JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    }
                }

                // Paging continues only while the server says more remain and a MachineInfo was
                // stored. _Index is raised before the call so the next request asks for the
                // following page. BeginInvoke starts the send asynchronously and returns at once.
                // Otherwise the completion event fires with every item gathered across all pages.
                if (bIsThereMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                    eventViewBackupTypesComplete(zeInternalActionResult, _BackupTypes);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
                CoreStaticMembers.ologger.LogToFile("Exception message: "+ex.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.INFORMATION_XML_FILE_PARSE_ERROR, "");
            }
        }

        /// <summary>
        /// Builds and queues one page request from the current _Index, _Date, _jobID and _DBName,
        /// and throws if SetSettings has not supplied settings. It adds no oBririRo subscriptions
        /// itself; those come from GetBackupTypesList.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid Settings specified");

            var xDocSettings = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            var xDocListFolder = xDocCreateListDatabasesViewsActionXML(oMachineInfo);

            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { xDocSettings, xDocListFolder }, true);
        }

        /// <summary>
        /// Builds the ListSQLBackupFiles action. _DBName is split at '|': the first piece becomes
        /// the server name, and the remaining pieces are rejoined with '/' as the database name.
        /// Example: "srv/inst|db" gives ServerName "srv/inst" and DatabaseName "db"; "srv/inst|a|b"
        /// gives "a/b"; with no '|' the database name stays empty.
        /// </summary>
        private System.Xml.XmlDocument xDocCreateListDatabasesViewsActionXML(MachineInfo oMachineInfo)
        {

            System.Xml.XmlDocument xDocResult = null;
            try
            {
                // A null _DBName, which PrepareDatabaseName returns on failure, throws here; the
                // catch logs it and null is returned.
                string[] unitsOfNameSpli = _DBName.Split('|');
                string ServerName = "";
                string DatabaseName = "";
                for (int i = 0; i < unitsOfNameSpli.Length; i++)
                {
                    if (i < 1)
                        ServerName += unitsOfNameSpli[i];
                    else
                        DatabaseName += unitsOfNameSpli[i] + '/';
                }
                // Drops the '/' appended after the last piece.
                if ( !string.IsNullOrEmpty(DatabaseName))
                    DatabaseName = DatabaseName.Substring(0, DatabaseName.Length - 1);

                string sActivationCode = Guid.NewGuid().ToString();
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");

                System.Xml.XmlElement xAction = (System.Xml.XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");

                System.Xml.XmlElement xEle = xDocResult.CreateElement("ClientXml");
                StringBuilder stbXml = new StringBuilder();


                stbXml.Append("<Root><Settings>");
                stbXml.Append("<Action>" + "ListSQLBackupFiles" + "</Action>");
                stbXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                stbXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stbXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Index and Limit tell the server which page to return, and the backup date goes
                // out as a UTC FILETIME.
                stbXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                stbXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
                stbXml.Append("<BackupDate><![CDATA[" + _Date.ToFileTimeUtc().ToString() + "]]></BackupDate>");
                stbXml.Append("<ServerName><![CDATA[" + ServerName + "]]></ServerName>");
                stbXml.Append("<DBName><![CDATA[" + DatabaseName + "]]></DBName>");
                stbXml.Append("<JobID><![CDATA[" + _jobID + "]]></JobID>");
                // Written without CDATA; bool.ToString gives "True" or "False".
                stbXml.Append("<IsForColdStorage>"+_bIsColdStorage.ToString()+"</IsForColdStorage>");
                stbXml.Append("</Settings></Root>");

                xEle.InnerXml = stbXml.ToString();
                xAction.AppendChild(xEle);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus._FAILURE, JalteTra.LogActionType._DEBUG);
            }

            return xDocResult;

        }

        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            return true;
        }

        /// <summary>
        /// Stores the settings used to build the settings document of every page request; call this
        /// before GetBackupTypesList.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        #region Could be deleted

        /// <summary>
        /// Parses a fixed XML string and returns the nodes under /Databases/Database/BackupType.
        /// </summary>
        private System.Xml.XmlNodeList CreateCodedXMLFile()
        {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            string xmlString = "<?xml version=\"1.0\"?><Databases><Database DatabaseID =\"\"><BackupType Type = \"0\" LastBackupDate = \"131171890786827423\" /><BackupType Type = \"1\" LastBackupDate = \"131171890786827423\"/><BackupType Type = \"2\" LastBackupDate = \"131171890786827423\"/><BackupType Type = \"2\" LastBackupDate = \"131171890786827423\"/><BackupType Type = \"2\" LastBackupDate = \"131171890786827423\"/><BackupType Type = \"2\" LastBackupDate = \"131171890786827423\"/><BackupType Type = \"2\" LastBackupDate = \"131171890786827423\"/></Database ></Databases > ";
            xDoc.LoadXml(xmlString);

            return xDoc.SelectNodes("/Databases/Database/BackupType");
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Encodes the input's UTF-8 bytes as Base64.
        /// </summary>
        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.ASCIIEncoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Reshapes a slash-separated name so that '|' separates the first two segments from the
        /// rest. Segments 0 and 1 stay joined by '/', a '|' is inserted before segment 2, and later
        /// segments are joined by '/'. Example: "srv/inst/db/x" builds "srv/inst|db/x/", and the
        /// final trim gives "srv/inst|db/x"; a single segment "srv" builds "srv/" and returns
        /// "srv". A null input throws at Split, is logged, and null is returned.
        /// </summary>
        private string PrepareDatabaseName(string _fullName)
        {
            try
            {
                System.Text.StringBuilder strSB = new System.Text.StringBuilder();
                string[] splittedName = _fullName.Split('/');
                for (int i = 0; i < splittedName.Length; i++)
                {
                    if (i == 0)
                    {
                        strSB.Append(splittedName[i]);
                        strSB.Append('/');
                    }
                    else if (i == 1)
                    {
                        strSB.Append(splittedName[i]);
                    }
                    else if (i == 2)
                    {
                        strSB.Append('|');
                    }
                    if (i >= 2)
                    {
                        strSB.Append(splittedName[i]);
                        strSB.Append('/');
                    }
                }
                string fullName = strSB.ToString();
                if (!string.IsNullOrEmpty(fullName))
                {
                    fullName = fullName.Substring(0, fullName.Length - 1);
                }

                return fullName;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogError(ex.Message);
                return null;
            }

        }
        #endregion
    }
}
