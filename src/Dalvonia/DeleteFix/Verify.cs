/*
 * Works out which locally cached files are still delete candidates by comparing them with the file
 * list the online service returns for one machine. The constructor takes a snapshot of the
 * versioning cache's record hashes, and GetFilesList sends a ListAllFiles request and blocks until
 * the response handler signals that the last batch is done. Each response removes from the
 * snapshot every file whose online copy is newer, or has the same date and size, and asks for the
 * next batch while the service reports more. Errors stop the wait and are kept in _lastError.
 * VerifyDone then reports that error and whatever hashes remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using System.IO;
using System.Threading;
using LanreNor;

namespace Dalvonia.DeleteFix
{
    class Verify : OnlineHandlerBase
    {
        /// <summary>
        /// Batch counter sent as &lt;Index&gt;: 0 for the first request, increased by one each time
        /// a response reports more files.
        /// </summary>
        private long _Index = 0;
        private const long _Limit = 1000;  // max num of files per rerquest

        /// <summary>
        /// Set by GetFilesList; while it is null, the response and error handlers neither release
        /// the wait nor request further batches.
        /// </summary>
        private MachineInfo _info = null;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public event VerifyComplete eventVerifyComplete;
        // delete candidates
        private List<ulong> _filesRef;
        /// <summary>
        /// Sent as &lt;IsColdStorage&gt;; GetFilesList sets it to the inverse of its Instant
        /// argument.
        /// </summary>
        private bool isColdStorage = false;
        /// <summary>
        /// Manual-reset, so once set it stays set until GetFilesList resets it for the next run;
        /// every terminal path of the handlers sets it.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        private DalvoniaErrorCodes _lastError = DalvoniaErrorCodes.Dalvonia_No_Error;
        private Settings thisSettings;
        public Verify()
            : base()
        {
            // The keys are copied under the cache's own lock, so later removals change only this
            // snapshot and never the shared dictionary.
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                _filesRef = new List<ulong>(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Keys);
            }
           

            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // Routing the re-send through an event lets the response handler queue the next batch
            // request with BeginInvoke instead of calling it on its own stack.
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {   
                // Settings are reread from the singleton on every request, including each
                // follow-up batch.
                this.SetSettings(Settings.GetInstance());          
                // The settings document is placed before the list action, and both go to oBririRo
                // together; the list XML reads _Index and isColdStorage at this moment.
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings, false, false), xDocCreateListFilesViewsActionXML(oMachineInfo) }, true);
        }

        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;

        public delegate void VerifyComplete(DalvoniaErrorCodes code, List<ulong> items);

        /// <summary>
        /// Blocks the calling thread until every batch is processed or an error arrives; results
        /// are read afterwards through VerifyDone.
        /// </summary>
        public void GetFilesList(MachineInfo Info, bool Instant)
        {
            _info = Info;
            _Index = 0;
            this.isColdStorage = !Instant;
            _batchCompleteEvent.Reset();
            vSendOnlineHandlerRequest(Info);            
            // WaitOne(0) does not wait, so the loop polls every 500 ms and returns up to half a
            // second after the event is set.
            while (!_batchCompleteEvent.WaitOne(0))
            {
                Thread.Sleep(500);
            }
        }

        public void VerifyDone()
        {
            // Whatever is left in _filesRef has no matching online entry, an older online date, or
            // the same date with a different size.
            eventVerifyComplete(_lastError, _filesRef);
        }

        private void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_info != null)
            {
                // Recording the code before setting the event makes it visible to VerifyDone once
                // GetFilesList returns.
                _lastError = errorCode;
                _batchCompleteEvent.Set();
                OnlineHandlerErrorEvent(errorCode, errorMessage);
            }
            else
            {
                OnlineHandlerErrorEvent(errorCode, errorMessage);
            }
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);

                /// checking for the errors in online handler response
                XmlNode errorCodeNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // A nonzero ErrorCode ends the whole run, and that number is cast straight into
                // _lastError.
                if (errorCodeNode != null && Convert.ToInt32(errorCodeNode.InnerText) != 0)
                {
                    if (_info != null)
                    {
                        CoreStaticMembers.ologger.LogError("Online handler returned error code: " + errorCodeNode.InnerText);
                        _lastError = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                        _batchCompleteEvent.Set();
                    }

                    return;
                }

                XmlNode xMsgNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (xMsgNode != null && xMsgNode.Attributes != null)
                {
                    bool isThereMore = false;
                    // Missing IsThereMore throws here and ends in the catch below with
                    // eOnlineInvalidResultString.
                    isThereMore = Convert.ToBoolean(xMsgNode.Attributes.GetNamedItem("IsThereMore").Value);
                    
                    XmlNodeList notes = xMsgNode.SelectNodes("File");
                    if (notes != null)
                    {
                        foreach (XmlNode note in notes)
                        {
                            if (note.Attributes != null)
                            {
                                string path = note.Attributes.GetNamedItem("Path").Value;
                                if (string.IsNullOrEmpty(path))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + path, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionEnd);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionEnd);
                                    continue;
                                }
                                // One pass collapses doubled slashes, so "a//b" becomes "a/b"
                                // before the path is mapped to a local path and hashed the same
                                // way as the cache keys.
                                path = path.Replace("//", "/");
                                path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(path);
                                var pathComputedHash = Platform.ComputeHashEx(path);
                                UInt64 size = Convert.ToUInt64(note.Attributes.GetNamedItem("O_Size").Value);
                                // M_date is a Windows file time (100 ns ticks since 1601, UTC); a
                                // value of 0 or below leaves fileDate at MaxValue, so any cached
                                // date is older and the candidate is removed.
                                long date = Convert.ToInt64(note.Attributes.GetNamedItem("M_date").Value);
                                DateTime fileDate = DateTime.MaxValue;
                                if (date > 0)
                                {
                                    fileDate = DateTime.FromFileTimeUtc(date);
                                }
                                if (_filesRef.Contains(pathComputedHash))
                                {
                                    try
                                    {
                                        var vererInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[pathComputedHash];
                                        // Example: cached 10:00, online 10:05, so the file is
                                        // dropped. Cached 10:05, online 10:00, so it stays a
                                        // candidate.
                                        if (vererInfo.m_ModDate < fileDate)
                                        {
                                            /// newer file online   => local file modified
                                            _filesRef.Remove(pathComputedHash);
                                        }
                                        else if (vererInfo.m_ModDate == fileDate)
                                        {
                                            // Equal dates alone are not enough; the cached size
                                            // must also match O_Size for the file to be dropped.
                                            if (vererInfo.m_llSize == (long)size)
                                            {
                                                _filesRef.Remove(pathComputedHash);
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            }
                        }
                        // With 1000 files per request, a response with IsThereMore true triggers
                        // another request with _Index one higher. The wait ends only when a batch
                        // arrives without more, or when an error occurs.
                        if (isThereMore && _info != null)
                        {
                            _Index++;
                            _delSendReq.BeginInvoke(_info, null, null);
                        }
                        else
                        {
                            _batchCompleteEvent.Set();
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                        _lastError = DalvoniaErrorCodes.eOnlineInvalidResultString;
                        _batchCompleteEvent.Set();
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    _lastError = DalvoniaErrorCodes.eOnlineInvalidResultString;
                    _batchCompleteEvent.Set();
                }
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure in the response, including a missing attribute,
                // lands here and ends the run.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FatalError);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FatalError);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                _lastError = DalvoniaErrorCodes.eOnlineInvalidResultString;
                _batchCompleteEvent.Set();
            }
        }

        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                string sActionRelativePath = ""; // no use of this..
                // The action header is built with an empty relative path.
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, sActionRelativePath);
                XmlElement oActionTag = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                if (oActionTag == null) { throw new Exception("No Action tag in master XML"); }
                XmlElement clientXmlTag = xDoc.CreateElement("ClientXml");
                StringBuilder nxStringsb = new StringBuilder();
                nxStringsb.Append("<Root><Settings>");
                nxStringsb.Append("<Action>ListAllFiles</Action>");
                // Credentials are escaped for CDATA, but the GUID, flag and numbers are inserted
                // as they are.
                nxStringsb.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                nxStringsb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                nxStringsb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                nxStringsb.Append("<IsColdStorage><![CDATA[" + (this.isColdStorage ? "True" : "False") + "]]></IsColdStorage>");
                nxStringsb.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                nxStringsb.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
                nxStringsb.Append("</Settings></Root>");
                clientXmlTag.InnerXml = nxStringsb.ToString();
                oActionTag.AppendChild(clientXmlTag);
            }
            catch (Exception ex)
            {
                // On failure, the document returned may be null or only partly built; the
                // exception is logged and not rethrown.
                CoreStaticMembers.ologger.LogToFile("ListFiles --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FatalError);
            }
            return xDoc;

        }
    }
}
