/*
 * Lists the backed-up files under one path for browsing, fetching the server's answer page by
 * page. GetFilesList normalises the path, resets the per-listing state, rebinds the handlers and
 * sends the first request. Each request queues a settings document and a MetaFunction "ListFiles"
 * action carrying the current _Index and _Limit. Each reply is parsed into FileInfoItem entries
 * that are appended to _Files. If the reply sets IsThereMore, _Index advances and the next request
 * is started asynchronously through _delSendReq; otherwise eventViewFilesComplete receives the
 * accumulated list. SetSettings must be called first, and server errors or unparseable replies go
 * to OnlineHandlerErrorEvent instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Dalvonia.RestoreManager;
using JalteTra;


namespace Dalvonia
{
    public class ListFilesForView : OnlineHandlerBase
    {
        #region Events
        public override event OnlineHandlerActionProgress    OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete    OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError             OnlineHandlerErrorEvent;
        public event ListViewFilesComplete                   eventViewFilesComplete;
        #endregion Events

        #region Constructors
        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// Must be called before any request; vSendOnlineHandlerRequest throws while thisSettings
        /// is null.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (this.thisSettings == null)
            {
                throw new Exception("Invalid Setttings specified");
            }

            // The action document reads _Index, _PathToBrowse, _bIsColdStorage and the GUID and
            // token fields, so GetFilesList must have set them before the first page is requested.
            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] 
            { 
                                          xDocCreateSettingsXMLforOMCall(this.thisSettings,false,false), 
                                          xDocCreateListFilesViewsActionXML(oMachineInfo) 
                                        }
                                          ,true);   
        }

        /// <summary>
        /// Starts a new listing. A null or empty path lists the root, and a path like C:\Data\Docs
        /// is sent as C/Data/Docs. The optional GUID and token only affect the request when the
        /// settings report a system backup.
        /// </summary>
        public void GetFilesList(
            Dalvonia.CommonTypes.MachineInfo Info, 
            string sPath, 
            bool bIsColdStorage,
            bool forceColdStorage, 
            bool isMobile,
            string sourceMachineGUID = "",
            string restoreToken = "")
        {
            if (string.IsNullOrEmpty(sPath))
            {
                sPath = string.Empty;
            }
            sPath = sPath.Replace(":", ""); //remove drive information
            sPath = sPath.Replace('\\', '/'); //replace back slash with with forwardslash
            _PathToBrowse = sPath;

            // The path prefixes "Cold Storage" and "Storage", as well as forceColdStorage, select
            // cold storage. The StartsWith checks are case-sensitive.
            if(sPath.StartsWith("Cold Storage") || sPath.StartsWith("Storage") || forceColdStorage)
            {
                _bIsColdStorage = true;
            }
            else
            {
                _bIsColdStorage = false;
            }
            // Clears the results of any earlier listing so its entries are not mixed into this
            // one. The list that earlier completion subscribers received is this same instance, so
            // they see it emptied.
            _Files.Clear();
            _info   = Info;
            _Index  = 0; // just in case we consider pagging
            _isMobile = isMobile;
            _sourceMachineGUID = sourceMachineGUID;
            _restoreToken = restoreToken;


            // Removing before adding leaves one subscription per handler, even when GetFilesList
            // is called repeatedly on the same object.
            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // _delSendReq is the self-invocation used for the following pages. Removing before
            // adding keeps it to a single target, so each page triggers exactly one next request.
            _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequest);
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            vSendOnlineHandlerRequest(Info);
            
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Invoked with BeginInvoke for the next page, so that request runs on a thread-pool thread
        /// rather than inside oBririRo's completion callback.
        /// </summary>
        private event SendRequestDel _delSendReq;
        /// <summary>
        /// Handles one page of the reply. A non-eOK ErrorCode stops the listing with an error
        /// event, and entries parsed from earlier pages remain in _Files. Otherwise every File node
        /// is turned into a FileInfoItem, and the method then either requests the next page or
        /// raises eventViewFilesComplete.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument responseDoc = new XmlDocument();
                responseDoc.LoadXml(sMetaActionResult);

                // Remains 0 when the reply has no ErrorCode element, and that value is what
                // eventViewFilesComplete receives.
                DalvoniaErrorCodes errorCode = 0;

                XmlNode errorCodeNode = responseDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                XmlNode messageNode = responseDoc.SelectSingleNode("/OnlineApi/Response/Message");
                if (errorCodeNode != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.eOK)
                    {
                        OnlineHandlerErrorEvent(errorCode, messageNode == null ? "" : messageNode.InnerText);
                        return;
                    }
                }

                // A missing Files element or IsThereMore attribute throws here, which the outer
                // catch reports as eOnlineInvalidResultString.
                XmlNode xNodeFilesList = responseDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                bool bIsThereMore = false;
                bIsThereMore = Convert.ToBoolean(xNodeFilesList.Attributes.GetNamedItem("IsThereMore").Value);

                foreach (XmlNode xNodeFile in xNodeFilesList.SelectNodes("File"))
                {
                    // populate file entry
                    #region read file entries from files
                    try
                    {
                        FileInfoItem fileInfo = new FileInfoItem();
                        
                        string fileAttribute = xNodeFile.Attributes.GetNamedItem("Path").Value;     

                        string meFullPath = string.Empty;
                        try
                        {
                             // Each File's Path is relative to the browsed path. Path.Combine can
                             // throw on characters it rejects, and in that case the two parts are
                             // joined with "/" instead.
                             meFullPath = Path.Combine(_PathToBrowse, fileAttribute);
                        }
                        catch(Exception)
                        {
                            meFullPath = _PathToBrowse + "/" + fileAttribute;
                        }
                        meFullPath.Replace('/', Path.AltDirectorySeparatorChar);
                        meFullPath.Replace('\\', Path.AltDirectorySeparatorChar);

                        // In mobile mode, an entry whose combined path contains a directory
                        // separator is kept only if it matches AllowedMobilePaths. Any other such
                        // entry is dropped without logging.
                        if (_isMobile && (meFullPath.Contains(System.IO.Path.AltDirectorySeparatorChar.ToString()) ||
                            meFullPath.Contains(System.IO.Path.DirectorySeparatorChar.ToString())))
                        {
                            if (!MobilePathPatterns.AllowedMobilePaths.IsMatch(meFullPath))
                            {
                                continue;
                            }
                        }
                        
                        fileInfo.FilePath = meFullPath;

                        {
                            // The combined path is empty only when both the browsed path and the
                            // entry's Path are empty.
                            if (string.IsNullOrEmpty(fileInfo.FilePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", LogActionStatus.eFailed, LogActionType.eNormal);
                                continue;
                            }
                        }
                        
                        // A missing or non-numeric Size throws and sends the entry to the inner
                        // catch, so that entry is skipped.
                        fileInfo.FileSize = Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("Size").Value);
                        
                        #region Mod date
                        try
                        {
                            // M_Date is read as a Windows file time (100-nanosecond ticks since
                            // 1601 UTC), and FromFileTime converts it to local time. A value of 0
                            // or less leaves modDate at MinValue, and a missing or unparseable
                            // value sets MinValue explicitly.
                            long utcTime = Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("M_Date").Value);
                            if (utcTime > 0)
                            {
                                fileInfo.modDate = DateTime.FromFileTime(utcTime);
                            }
                        }
                        catch(Exception)
                        {
                            fileInfo.modDate = DateTime.MinValue;
                        }
                        #endregion Mod date

                        #region File Flags
                        fileInfo.fileFlags = (FileFlags.FlagsNumbers)Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("Flag").Value);
                        // Folders get no modification date: their modDate is reset to MinValue
                        // whatever M_Date held.
                        if ((fileInfo.fileFlags & FileFlags.FlagsNumbers.Folder) == FileFlags.FlagsNumbers.Folder)
                        {
                            fileInfo.modDate = DateTime.MinValue;
                        }
                        #endregion File Flags

                        this._Files.Add(fileInfo);
                    }
                    catch (Exception exp)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.eFailed, LogActionType.eError);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + xNodeFile.ToString(), LogActionStatus.eFailed, LogActionType.eError);
                        CoreStaticMembers.ologger.LogException(exp.Message, exp);
                    }
                    
                    #endregion read file entries from files
                }
                // _info is set only by GetFilesList, so a listing started by calling
                // vSendOnlineHandlerRequest directly never fetches further pages. _Index counts
                // pages, so successive requests carry Index 1, 2 and so on.
                if (bIsThereMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    // Subscribers receive the _Files instance itself, holding every page parsed
                    // since GetFilesList last cleared it.
                    eventViewFilesComplete(errorCode, this._PathToBrowse, this._Files);
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.eFailed, LogActionType.eError);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.eFailed, LogActionType.eError);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + exp.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.eOnlineInvalidResultString, "");
            }
        }

        /// <summary>
        /// Builds the ListFiles request. The client XML is assembled as text and then parsed
        /// through InnerXml, so text that is not well-formed XML throws there. In that case the
        /// header document is returned without a ClientXml element.
        /// </summary>
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;
            try
            {
                string uniqueActionID = Guid.NewGuid().ToString();
                xDocAction = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                //add action params here
                XmlElement xNodeAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement xElemClientXML = xDocAction.CreateElement("ClientXml");
                
                StringBuilder sbClientXml = new StringBuilder();
                sbClientXml.Append("<Root><Settings>");
                sbClientXml.Append("<Action>ListFiles</Action>"); 

                // The email and password go through sEscapeCData before being placed inside CDATA
                // sections.
                sbClientXml.Append("<AccountEmail><![CDATA["      + sEscapeCData(oMachineInfo.AccountEmail)      + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA["   + sEscapeCData(oMachineInfo.AccountPassWord)   + "]]></AccountPassWord>");
                sbClientXml.Append("<Index><![CDATA["             + _Index                        + "]]></Index>");
                sbClientXml.Append("<Limit><![CDATA["             + _Limit                        + "]]></Limit>");
                sbClientXml.Append("<Path><![CDATA["              + _PathToBrowse                 + "]]></Path>");

                // bool.ToString writes "True" or "False".
                sbClientXml.Append("<IsForColdStorage>" + _bIsColdStorage.ToString() + "</IsForColdStorage>");
                // For a system backup, GUID names the source machine when one was given, and this
                // machine otherwise. TVDestMachinGUID carries this machine's GUID only when a
                // restore token is present and is empty otherwise.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!String.IsNullOrEmpty(_sourceMachineGUID))
                    {
                        sbClientXml.Append("<GUID><![CDATA[" + _sourceMachineGUID + "]]></GUID>");
                    }
                    else
                    {
                        sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                    }
                    sbClientXml.Append("<TVDestMachinGUID><![CDATA[" + (String.IsNullOrEmpty(_restoreToken) ? "" : oMachineInfo.MachineGUID) + "]]></TVDestMachinGUID>");
                    sbClientXml.Append("<TVRestoreToken><![CDATA[" + _restoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }

                sbClientXml.Append("</Settings></Root>");

                xElemClientXML.InnerXml = sbClientXml.ToString();
                xNodeAction.AppendChild(xElemClientXML);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + exp.Message, LogActionStatus.eFailed, LogActionType.eError);
            }
            return xDocAction;
        }
        #endregion Private Methods

        #region OverridedMethods
            /// <summary>
            /// Always reports a match, whatever node is passed.
            /// </summary>
            public override bool bComparePolicy(XmlNode xNodeData)
            {
                return true;
            }
        #endregion OverridedMethods

        #region Private Members
            private string _PathToBrowse = string.Empty;
            private bool _bIsColdStorage;
            private bool _isMobile;
            private string _sourceMachineGUID = "";
            private string _restoreToken = "";
            /// <summary>
            /// Page counter. It is reset to 0 by GetFilesList and advanced once for each reply that
            /// reports IsThereMore.
            /// </summary>
            private long _Index = 0;
            /// <summary>
            /// Page size sent as Limit with every request.
            /// </summary>
            private long _Limit = 1000;
            /// <summary>
            /// Accumulates entries across all pages of the current listing.
            /// </summary>
            private List<FileInfoItem> _Files = new List<FileInfoItem>();
            private MachineInfo _info = null;
            private Settings thisSettings = null;
        #endregion Private Members
        #region Public Classes
            /// <summary>
            /// One listed entry. modDate stays MinValue for folders and for entries with no usable
            /// M_Date.
            /// </summary>
            public class FileInfoItem
            {
                public string FilePath = string.Empty;
                public long FileSize;
                public DateTime modDate = DateTime.MinValue;
                public FileFlags.FlagsNumbers fileFlags;
            }
        #endregion Public Classes
        #region DELEGATE
            /// <summary>
            /// Signature of the completion event, which gets the error code, the normalised path
            /// that was browsed and the accumulated entries.
            /// </summary>
            public delegate void ListViewFilesComplete(DalvoniaErrorCodes code,
                                                        string sCurrentPath,
                                                        List<FileInfoItem> items);

            private delegate void SendRequestDel(MachineInfo info);
        #endregion DELEGATE
    }
}
