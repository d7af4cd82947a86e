/*
 * Asks an online service for the stored versions of one file and turns the reply into a list of
 * RestoreVersionInfo records. A caller sets settings with SetSettings and sets FilePath, then
 * calls GetVersions. GetVersions stores the optional source machine GUID and restore token and
 * calls vSendOnlineHandlerRequest. That method checks its inputs, attaches OnComplete and OnError
 * to oBririRo, and hands it a settings document and a ListFileVersions action document. OnComplete
 * checks the reply's error code, reads each Version node, and either raises ListVersionsComplete
 * or reports an error through OnlineHandlerErrorEvent.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using System.Xml;
using LanreNor;
using System.Text;

namespace Dalvonia
{
    public class ListVersions : OnlineHandlerBase
    {
        // machine guid for FileVersioning and TimeVault backups
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Restore token for TimeVault restores; a non-empty value also makes the request carry
        /// this machine's GUID as TVDestMachinGUID.
        /// </summary>
        private string _restoreToken = "";
        /// <summary>
        /// Must be set through SetSettings before a request; while null, the request is refused
        /// with ElementStructureError.
        /// </summary>
        private Settings _thisSettings;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Path whose versions are requested. XDocCreateListMachinesActionXML rewrites it in place,
        /// so after a request it holds the normalized form: "Storage\Docs\a.txt" becomes
        /// "Docs/a.txt" before the rooted-path check.
        /// </summary>
        public string FilePath { get; set; }

        public delegate void ListVersionsCompleteDelegate(List<RestoreVersionInfo> versions);
        /// <summary>
        /// Raised only with a non-empty list; every failure goes to OnlineHandlerErrorEvent
        /// instead.
        /// </summary>
        public event ListVersionsCompleteDelegate ListVersionsComplete;

        public void SetSettings(Settings settings)
        {
            _thisSettings = settings;
        }

        /// <summary>
        /// Empty defaults mean the requesting machine's own GUID is sent and the restore token is
        /// empty.
        /// </summary>
        public void GetVersions(MachineInfo machineInfo, string sourceMachineGUID = "", string restoreToken = "")
        {
            _sourceMachineGUID = sourceMachineGUID;
            _restoreToken = restoreToken;
            vSendOnlineHandlerRequest(machineInfo);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Both checks report ElementStructureError with an empty message and send nothing to
            // oBririRo.
            if (_thisSettings == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid settings specified");
                OnError(DalvoniaErrorCodes.OnlineApi_ElementStructureError, "");
                return;
            }

            if (string.IsNullOrEmpty(FilePath))
            {
                CoreStaticMembers.ologger.LogError("No file specified to get versions for");
                OnError(DalvoniaErrorCodes.OnlineApi_ElementStructureError, "");
                return;
            }

            // Handlers are attached before vPrepareActions, so the reply and any failure reach
            // OnComplete and OnError.
            oBririRo.MetaFunctionCompleteEvent += OnComplete;
            oBririRo.ErrorOccurred += OnError; 

            // The settings document goes first and the action document second, in the order passed
            // to vPrepareActions.
            XmlDocument[] arrayXMLDocs = new XmlDocument[2];
            arrayXMLDocs[0] = xDocCreateSettingsXMLforOMCall(_thisSettings);
            arrayXMLDocs[1] = XDocCreateListMachinesActionXML(oMachineInfo);
            oBririRo.vPrepareActions(arrayXMLDocs);
        }

        void OnError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Errors are forwarded only when a subscriber exists; otherwise they are dropped.
            if (OnlineHandlerErrorEvent != null)
            {
                OnlineHandlerErrorEvent(errorCode, errorMessage);
            }
        }

        void OnComplete(string sMetaActionResult)
        {
            List<RestoreVersionInfo> versions = new List<RestoreVersionInfo>();

            try
            {
                XmlDocument documentRoot = new XmlDocument();
                // Malformed reply text makes LoadXml throw, and the outer catch turns that into
                // ElementStructureError.
                documentRoot.LoadXml(sMetaActionResult);

                // needs to check if the operation was success
                XmlNode xErrorCode = documentRoot.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                XmlNode xErrorMessage = documentRoot.SelectSingleNode("/OnlineApi/Response/Message");

                // A missing ErrorCode node is not treated as a failure: parsing goes on, and a bad
                // structure shows up as an exception below. Any code other than OperationSuccess
                // is passed on with the service's message, or "" if there is no Message node.
                if (xErrorCode != null)
                {
                    // Non-numeric ErrorCode text makes Convert.ToInt32 throw, which ends in the
                    // outer catch.
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.Onlineapi_OperationSuccess)
                    {
                        OnlineHandlerErrorEvent(errorCode, xErrorMessage != null ? xErrorMessage.InnerText : "");
                        return;
                    }
                }
                // else - it will continue in the following code, and throw exception if the structure is wrong

                // parse message with detailed result of the operation, fill the return list and return
                XmlNode rootNode = documentRoot.SelectSingleNode("/OnlineApi/Response/Message/Versions");

                // A missing Versions node and a Versions node with no Version children are both
                // errors, so an empty result is never delivered as an empty list.
                if(rootNode == null)
                    throw new Exception("No Versions node found in result");

                XmlNodeList versionNodes = rootNode.SelectNodes("Version");
                if (versionNodes == null || versionNodes.Count == 0)
                    throw new Exception("No Versions returned for the file");

                foreach (XmlNode versionNode in versionNodes)
                {
                    try
                    {
                        // Nodes without attributes are skipped and add nothing to the list.
                        if (versionNode.Attributes == null) continue;

                        // GetNamedItem returns null for a missing Size, V_Number or M_Date
                        // attribute, so .Value throws. This inner catch logs the failure and skips
                        // only that node, keeping the others.
                        try
                        {
                            RestoreVersionInfo versionInfo = new RestoreVersionInfo()
                            {
                                FileSize = Convert.ToUInt64(versionNode.Attributes.GetNamedItem("Size").Value),
                                VersionNumber = Convert.ToInt32(versionNode.Attributes.GetNamedItem("V_Number").Value)
                            };

                            // M_Date is read as a Windows file time (100-nanosecond ticks since
                            // 1601 UTC), which FromFileTime converts to local time. A value of 0
                            // or less leaves ModificationDate at its default.
                            long modifTicks = Convert.ToInt64(versionNode.Attributes.GetNamedItem("M_Date").Value);
                            if (modifTicks > 0)
                                versionInfo.ModificationDate = DateTime.FromFileTime(modifTicks);

                            versions.Add(versionInfo);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Could not get version info", ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile(
                            "Exception while parsing node, possible xml malformation or invalid windows path", JalteTra.LogActionStatus.Error,
                            JalteTra.LogActionType.Other);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + versionNode.ToString(),
                            JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    }
                }

                // If every node was skipped, the reply is treated as malformed rather than as an
                // empty result.
                if (versions.Count == 0)
                    throw new Exception("Could not populate any version info. Possible XML malformation");

                if (ListVersionsComplete != null)
                {
                    ListVersionsComplete(versions);
                }
            }
            catch (Exception ex)
            {
                // log
                CoreStaticMembers.ologger.LogException("Exception parsing ListVersions XML", ex);
                // Every parse failure reaches subscribers as ElementStructureError with an empty
                // message; the detail is only in the log.
                OnError(DalvoniaErrorCodes.OnlineApi_ElementStructureError, "");
            }
        }

        /// <summary>
        /// Builds the MetaFunction action document with a ClientXml child that holds the
        /// ListFileVersions settings. If building fails partway, the exception is logged and the
        /// partly built document is returned. If the header itself failed, null is returned.
        /// </summary>
        private XmlDocument XDocCreateListMachinesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xActionMetaPolicy = null;
            try
            {
                xActionMetaPolicy = xmlDocBuildActionHeader("MetaFunction", 1);

                XmlElement xActionNode = (XmlElement)xActionMetaPolicy.SelectSingleNode("OnlineApi/Action");

                XmlElement xClientXmlElement = xActionMetaPolicy.CreateElement("ClientXml");

                StringBuilder clientXmlSB = new StringBuilder();
                clientXmlSB.Append("<Root><Settings>");
                clientXmlSB.Append("<Action>ListFileVersions</Action>");
                // Account email and password are sent inside CDATA sections after passing through
                // sEscapeCData.
                clientXmlSB.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                clientXmlSB.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");

                // Backslashes become forward slashes and trailing slashes are dropped before the
                // prefix checks. For example, "Cold Storage\Pics\" becomes "Cold Storage/Pics" and
                // then "Pics".
                FilePath = FilePath.Replace('\\', '/');
                FilePath = FilePath.TrimEnd('/');

                if (FilePath.StartsWith("Cold Storage"))
                {
                    FilePath = FilePath.Substring("Cold Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }
                else if (FilePath.StartsWith("Storage"))
                {
                    FilePath = FilePath.Substring("Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }

                // If IsRootedLocalPath accepts the path, any run of leading slashes becomes
                // exactly one. The trailing comment says this matches how the backup names the
                // path.
                if (VerifyRestoreRequirements.IsRootedLocalPath(FilePath))
                    FilePath = "/" + FilePath.TrimStart('/'); //hashed rooted, as its backup names it
                // Only the hash is sent, not the path, so the normalized form above decides which
                // hash the server receives. Machines with the IsMac flag bit use
                // HashGenerator.sComputeHashForString; all others use Platform.ComputeHashEx.
                bool isMac = (oMachineInfo.Flags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
                ulong pathHash = isMac ? HashGenerator.sComputeHashForString(FilePath, isMac) : Platform.ComputeHashEx(FilePath);

                clientXmlSB.Append("<FILE_HASH><![CDATA[" + pathHash + "]]></FILE_HASH>");

                // For system backups, GUID is the source machine GUID when one was given, and
                // otherwise this machine's GUID. TVDestMachinGUID is this machine's GUID only when
                // a restore token is present, and empty otherwise. TVRestoreToken is always
                // written, even when empty.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!string.IsNullOrEmpty(_sourceMachineGUID))
                    {
                        clientXmlSB.Append("<GUID><![CDATA[" + _sourceMachineGUID + "]]></GUID>");
                    }
                    else
                    {
                        clientXmlSB.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                    }

                    clientXmlSB.Append("<TVDestMachinGUID><![CDATA[" + (string.IsNullOrEmpty(_restoreToken) ? "" : oMachineInfo.MachineGUID) + "]]></TVDestMachinGUID>");
                    clientXmlSB.Append("<TVRestoreToken><![CDATA[" + _restoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    clientXmlSB.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }


                clientXmlSB.Append("</Settings></Root>");
                // Assigning InnerXml parses the built string. Text that does not parse throws, and
                // the catch logs it, leaving ClientXml unattached.
                xClientXmlElement.InnerXml = clientXmlSB.ToString();

                // If the header has no OnlineApi/Action node, ClientXml is not attached and the
                // document is still returned.
                if (xActionNode != null)
                {
                    xActionNode.AppendChild(xClientXmlElement);
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
            }
            return xActionMetaPolicy;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Always reports a match, whatever node is passed.
            return true;
        }
    }
}
