/*
 * Requests remote-restore parameters from the online service, checks the reply, and writes the
 * result to a marker XML file that the later restore uses. vSendOnlineHandlerRequest subscribes to
 * oBririRo's completion and error events, then queues a settings document and a RemoteRestore
 * action document. When the reply arrives, oBririRo_MetaFunctionCompleteEvent chooses
 * ParseIntelliReturnedXML or ParseDalvoniaReturnedXML based on Settings.IsIntelli(). Each parser
 * builds a RemoteRestoreInfo, writes it with the matching CreateRemoteRestoreMarker method to the
 * singleton's RemoteRestoreInfoPath, and raises RemoteRestoreComplete, or raises
 * RemoteRestoreError with a code when a check fails. Both parsers write to the same marker path,
 * so the latest successful reply replaces any earlier marker.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanreNor;
using JalteTra;
using System.Text;
using System.IO;
using Dalvonia.CommonTypes;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// Instances hold no parsed state between calls: the result exists only in the
    /// RemoteRestoreInfo built during one parse and in the marker file written from it.
    /// </summary>
    public class GetRemoteRestoreParams : OnlineHandlerBase
    {	
        /// <summary>
        /// Raised with no arguments once the marker file has been written; consumers get the parsed
        /// values only by reading that file.
        /// </summary>
        public delegate void RemoteRestoreCompleteDelegate();
        /// <summary>
        /// The code is either the server's own ErrorCode from the reply when it is not
        /// ZERR_NO_ERROR, or ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE for any local check or parsing
        /// failure.
        /// </summary>
        public delegate void RemoteRestoreErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        /// <summary>
        /// Both events are raised without a null check, so each needs a subscriber before the reply
        /// arrives. If RemoteRestoreComplete has none, the NullReferenceException is caught by the
        /// parser's outer catch and turned into a RemoteRestoreError call, which throws again if
        /// that event is also empty.
        /// </summary>
        public event RemoteRestoreCompleteDelegate RemoteRestoreComplete;
        public event RemoteRestoreErrorDelegate RemoteRestoreError;

        /// <summary>
        /// Starts as the singleton and can be replaced through SetSettings. Only the settings
        /// document in vSendOnlineHandlerRequest reads this field; the reply handler and both
        /// marker writers call Settings.GetInstance() directly.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

		public GetRemoteRestoreParams()
		{
		}

        /// <summary>
        /// Full path to GetUserInfo XML location
        /// </summary>
        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// Affects a request only when called before vSendOnlineHandlerRequest. It does not change
        /// which parser runs or where the marker is written.
        /// </summary>
        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        /// <summary>
        /// Sends the needed online xml
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //subscribe to the appropriate BririRo events
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Each call adds another pair of handlers to oBririRo, and this class has no matching
            // removal. Sending twice on one instance therefore runs both handlers twice for every
            // later event, so the reply is parsed and the marker written twice.
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            //request the remote restore parameters from the OM 
            oBririRo.vPrepareActions(new XmlDocument[] { 
                  this.xDocCreateSettingsXMLforOMCall(_Settings, false, false),
                  this.xDocCreateGetUserInfoActionXML(oMachineInfo)}, true);
        }

        /// <summary>
        /// Forwards oBririRo's error through OnlineHandlerErrorEvent, not RemoteRestoreError, so a
        /// caller must listen to both to see transport errors as well as reply errors. Invoke
        /// throws NullReferenceException if nothing is subscribed.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }
        
        /// <summary>
        /// Parses the non-Intelli reply, where a single MachineInfo block under
        /// /OnlineApi/Response/Message/root describes the source machine for every item. Required:
        /// a GUID, at least one usable Item, RestoreLocation and ReplaceOption, plus a non-empty
        /// AlternativePath when the location is RL_ALTERNATIVE. A missing one raises
        /// ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE and no marker is written. Optional values fall back
        /// to the RemoteRestoreInfo defaults, and any exception not caught locally reaches the
        /// outer catch, which reports the same code.
        /// </summary>
        private void ParseDalvoniaReturnedXML(string sMetaActionResult)
        {
            try
            {
                //Load return XML into XmlDocument
                var xdoc = new XmlDocument();
                // Malformed reply text makes LoadXml throw, which goes straight to the outer
                // catch.
                xdoc.LoadXml(sMetaActionResult);

                //check to see if its an error message
                XmlNode errorMessage = xdoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorMessage != null)
                {
                    // Only a code other than ZERR_NO_ERROR stops the parse, so a reply with an
                    // ErrorCode element holding the no-error value goes on to the checks below.
                    // Non-numeric text makes Convert.ToInt32 throw, and the outer catch then
                    // reports ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE instead of the server's code.
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorMessage.InnerText);
                    if (errorCode != DalvoniaErrorCodes.ZERR_NO_ERROR)
                    {
                        RemoteRestoreError(errorCode);
                        return;
                    }
                }

                //check for machine info
                if (xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo") == null)
                {
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo node is missing");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //get machine info GUID
                XmlNode machineInfoGUIDNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/GUID");
                // An empty GUID element has an empty InnerText, so it fails here just like a
                // missing one.
                if (machineInfoGUIDNode == null || string.IsNullOrEmpty(machineInfoGUIDNode.InnerText))
                {
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo GUID node is missing");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //initialize restore info
                RemoteRestoreInfo remoteInfo = new RemoteRestoreInfo();
                remoteInfo.MachineGUID = machineInfoGUIDNode.InnerText;

                //get machine encryption password
                XmlNode EncryptionPasswordNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/EncryptionPassword");
                // When EncryptionPassword is absent the field stays null, because the
                // RemoteRestoreInfo constructor never assigns it.
                if (EncryptionPasswordNode != null)
                    remoteInfo.EncryptionPassword = EncryptionPasswordNode.InnerText;

                //get machine flags
                XmlNode machineFlagsNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Flags");
                if (machineFlagsNode != null)
                {
                    // A non-numeric Flags value is only logged; MachineFlags keeps its constructor
                    // value of 0 and parsing continues.
                    try { remoteInfo.MachineFlags = Convert.ToInt32(machineFlagsNode.InnerText); }
                    catch (Exception eex) { CoreStaticMembers.ologger.LogException("Failed parsing machine flags", eex); }
                }

                //get machine paths
                XmlNode pathsNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Paths");
                // Machine paths are optional: every failure in this block, including a missing
                // Paths element, is only logged. GetNamedItem returns null for an absent
                // attribute, so a missing attribute throws on .Value and stops at that point.
                // Attributes assigned before it keep their values and later ones stay null. The
                // reply names ProgramFilesx64 and ProgramFilesx86 here, while the marker writes
                // ProgFiles64 and ProgFiles86.
                try
                {
                    if (pathsNode != null)
                    {
                        if (pathsNode.Attributes != null)
                        {
                            remoteInfo.PredefinedMachinePaths.Desktop = pathsNode.Attributes.GetNamedItem("Desktop").Value;
                            remoteInfo.PredefinedMachinePaths.Documents = pathsNode.Attributes.GetNamedItem("Documents").Value;
                            remoteInfo.PredefinedMachinePaths.Music = pathsNode.Attributes.GetNamedItem("Music").Value;
                            remoteInfo.PredefinedMachinePaths.Pictures = pathsNode.Attributes.GetNamedItem("Pictures").Value;
                            remoteInfo.PredefinedMachinePaths.Videos = pathsNode.Attributes.GetNamedItem("Videos").Value;
                            remoteInfo.PredefinedMachinePaths.Windows = pathsNode.Attributes.GetNamedItem("Windows").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramData = pathsNode.Attributes.GetNamedItem("ProgramData").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramFiles64 = pathsNode.Attributes.GetNamedItem("ProgramFilesx64").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramFiles86 = pathsNode.Attributes.GetNamedItem("ProgramFilesx86").Value;
                        }
                        else throw new Exception("Invalid or no machine paths specified");
                    }
                    else throw new Exception("Invalid or no machine paths specified");
                }
                catch (Exception eex) { CoreStaticMembers.ologger.LogException("Failed parsing machine paths: " + eex.Message, eex); }

                //parse the nodes to find out which paths to restore
                XmlNode itemsNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/Items");
                // Unlike machine paths, a missing Items element is fatal.
                if (itemsNode == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - Items node is missing");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                // An Items element with no Item children gives an empty node list, so the loop
                // adds nothing and the count check after it reports the error.
                var items = itemsNode.SelectNodes("Item");
                if (items == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - No Item node in response");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                // Bad items are skipped one at a time. A missing Path or IsFolder attribute throws
                // on .Value, and IsFolder text other than True or False in any letter case makes
                // Convert.ToBoolean throw. So IsFolder="1" drops that item with a log entry and
                // keeps the rest. Items with an empty Path are skipped without logging, duplicate
                // paths each get their own entry, and every RemoteFileInfo keeps FileVersion -1.
                foreach (XmlNode node in items)
                {
                    try
                    {
                        if (node.Attributes == null)
                            continue;

                        string path = node.Attributes.GetNamedItem("Path").Value;
                        bool isFolder = Convert.ToBoolean(node.Attributes.GetNamedItem("IsFolder").Value);

                        if (string.IsNullOrEmpty(path))
                            continue;
                        
                        RemoteFileInfo info = new RemoteFileInfo();
                        info.Path = path;
                        info.IsFolder = isFolder;
                        remoteInfo.PathsToRestore.Add(info);
                    }
                    catch (Exception eex) { CoreStaticMembers.ologger.LogException("Failed parsing node information", eex); }
                }

                // Also reached when every Item was skipped above, so a reply whose items all
                // failed to parse is rejected as a whole.
                if (remoteInfo.PathsToRestore.Count == 0)
                {
                    CoreStaticMembers.ologger.LogError("No paths specified for restore");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //get parent dir path (will be empty in case the root node has be selected)
                XmlNode parentPathNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/ParentPath");
                // An empty ParentPath element yields the same empty string as a missing one, which
                // the log message treats as a root selection.
                if (parentPathNode != null)
                    remoteInfo.ParentPath = parentPathNode.InnerText;
                else
                {
                    CoreStaticMembers.ologger.LogError("No parent path tag found in XML, assuming root selection");
                    remoteInfo.ParentPath = string.Empty;
                }

                //parse restore location 
                XmlNode locationNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RestoreLocation");
                if (locationNode == null)
                {
                    CoreStaticMembers.ologger.LogError("Location type not specified");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                // Casting an int to an enum does not check that the value is defined, so any
                // integer is accepted here. Only empty or non-numeric text fails, and that is
                // fatal; ReplaceOption below follows the same rule.
                try { remoteInfo.RestoreLocationType = (RestoreOptions.RestoreLocation)Convert.ToInt32(locationNode.InnerText); }
                catch (Exception eex) 
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no location type specified", eex);
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //parse alternative path
                XmlNode alternativePathNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/AlternativePath");
                // AlternativePath is required only for RL_ALTERNATIVE; for any other location a
                // missing or empty one is accepted, and a missing one leaves the field as
                // string.Empty.
                if (alternativePathNode == null || string.IsNullOrEmpty(alternativePathNode.InnerText))
                {
                    if (remoteInfo.RestoreLocationType == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
                    {
                        CoreStaticMembers.ologger.LogException("No alternative location specified");
                        RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                        return;
                    }
                }

                //store alternative path
                if (alternativePathNode != null)
                    remoteInfo.AlternativePath = alternativePathNode.InnerText;

                // ReplaceOption has no fallback: a missing element ends the parse with an error,
                // even though the constructor sets RO_DONT_REPLACE.
                XmlNode replaceOptionNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/ReplaceOption");
                if (replaceOptionNode == null)
                {
                    CoreStaticMembers.ologger.LogException("No file replacement option specified");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                try { remoteInfo.ReplaceOption = (RestoreOptions.ReplaceOptions)Convert.ToInt32(replaceOptionNode.InnerText); }
                catch (Exception eex) 
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no file replace option specified", eex);
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //get version option
                XmlNode fileVersionNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/FileVersion");
                // A numeric FileVersion such as "7" gives FileVersion 7 and VersionRestore true.
                // Unparsable text or a missing element gives -1 and false, which the log message
                // calls reverting to the latest version.
                if (fileVersionNode != null)
                {
                    try 
                    { 
                        remoteInfo.FileVersion = Convert.ToInt32(fileVersionNode.InnerText); 
                        remoteInfo.VersionRestore = true;
                    }
                    catch (Exception eex) 
                    {
                        CoreStaticMembers.ologger.LogException("Could not parse version information, will revert to latest version", eex);
                        remoteInfo.FileVersion = -1;
                        remoteInfo.VersionRestore = false;
                    }
                }
                else
                {
                    remoteInfo.FileVersion = -1;
                    remoteInfo.VersionRestore = false;
                }

                //get multi-thread download option
                XmlNode multiThreadQuantumNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MultiThreadedRestore");
                // A missing or non-boolean MultiThreadedRestore falls back to a single-threaded
                // download. Convert.ToBoolean accepts "true" or "False" but throws on "1".
                if (multiThreadQuantumNode == null)
                {
                    CoreStaticMembers.ologger.LogError("No multi-thread option specified, reverting to single thread");
                    remoteInfo.MultiThreadedDownload = false;
                }
                else
                {
                    try { remoteInfo.MultiThreadedDownload = Convert.ToBoolean(multiThreadQuantumNode.InnerText); }
                    catch (Exception eex) 
                    { 
                        CoreStaticMembers.ologger.LogException("Failed parsing multi thread options value. Reverting to single threaded download", eex);
                        remoteInfo.MultiThreadedDownload = false;
                    }
                }

                //get retrieve deleted files option
                XmlNode showDeleted = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/IsShowDeleted");

                // If IsShowDeleted is absent or not a boolean, IsRestoreDeletedFiles stays false.
                if (showDeleted != null)
                {
                    try { remoteInfo.IsRestoreDeletedFiles = Convert.ToBoolean(showDeleted.InnerText); }
                    catch (Exception) { remoteInfo.IsRestoreDeletedFiles = false; }
                }

                //get range restore options
                bool restoreIsRange = true;
                // restoreIsRange becomes false only when the IsRangeRestore element is missing; it
                // does not mirror RangeRestore. Unlike the options above, non-boolean
                // IsRangeRestore text and non-numeric RangeStart or RangeEnd text are not caught
                // here, so they fail the whole parse through the outer catch.
                XmlNode isRangeNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/IsRangeRestore");
                if (isRangeNode != null)
                {
                    remoteInfo.RangeRestore = Convert.ToBoolean(isRangeNode.InnerText);
                    if (remoteInfo.RangeRestore)
                    {
                        XmlNode restoreOptionNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeOptions");
                        if (restoreOptionNode != null)
                        {
                            // RangeOption keeps its constructor value of -1 when the element is
                            // absent, and is set to -1 when the text is unparsable.
                            try { remoteInfo.RangeOption = Convert.ToInt32(restoreOptionNode.InnerText); }
                            catch (Exception) { remoteInfo.RangeOption = -1; }
                        }

                        //get the range restore start date
                        XmlNode rangeStartNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeStart");
                        if (rangeStartNode != null)
                        {
                            // RangeStart and RangeEnd are Windows file times, counted in
                            // 100-nanosecond ticks since 1601-01-01 UTC. For example, 864000000000
                            // is one day and gives 1601-01-02 00:00 UTC. Zero or a negative value
                            // means unset and is stored as DateTime.MinValue; a value beyond
                            // DateTime's range makes FromFileTimeUtc throw into the outer catch.
                            Int64 rangeStart = Convert.ToInt64(rangeStartNode.InnerText);
                            if (rangeStart > 0)
                                remoteInfo.RangeStart = DateTime.FromFileTimeUtc(rangeStart);
                            else
                                remoteInfo.RangeStart = DateTime.MinValue;  
                        }

                        //get the range restore end date
                        XmlNode rangeEndNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeEnd");
                        if (rangeEndNode != null)
                        {
                            Int64 rangeEnd = Convert.ToInt64(rangeEndNode.InnerText);
                            if (rangeEnd > 0)
                                remoteInfo.RangeEnd = DateTime.FromFileTimeUtc(rangeEnd);
                            else
                                remoteInfo.RangeEnd = DateTime.MinValue;
                        }

                        // A range restore survives with only one bound: a start without an end
                        // keeps RangeRestore true with RangeEnd at MinValue. It is dropped only
                        // when both bounds are unset, including when both elements are missing.
                        if (remoteInfo.RangeStart == DateTime.MinValue && remoteInfo.RangeEnd == DateTime.MinValue)
                        {
                            CoreStaticMembers.ologger.LogError("No start or end date is specified for date range restore. Reverting to normal restore");
                            remoteInfo.RangeRestore = false;
                        }
                    }
                    else
                    {
                        // These are already MinValue from the constructor, so IsRangeRestore false
                        // just restates the default.
                        remoteInfo.RangeStart = DateTime.MinValue;
                        remoteInfo.RangeEnd = DateTime.MinValue;
                    }
                }
                else restoreIsRange = false;

                // A missing IsRangeRestore element ends in the same state as IsRangeRestore set to
                // false: RangeRestore false and no dates.
                if (restoreIsRange == false)
                {
                    CoreStaticMembers.ologger.LogError("No range restore option tag was found in response. Assuming a full range restore");
                    remoteInfo.RangeRestore = false;
                    remoteInfo.RangeStart = DateTime.MinValue;
                    remoteInfo.RangeEnd = DateTime.MinValue;
                }

                // The marker is written before the completion event. If writing throws, the outer
                // catch raises RemoteRestoreError instead of RemoteRestoreComplete.
                CreateRemoteRestoreMarker(remoteInfo);

                //send callback
                RemoteRestoreComplete();
            }
            catch (Exception eex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing remote restore response", eex);
                RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
            }
        }

        /// <summary>
        /// Parses the Intelli reply, where each Item carries its own MachineInfo and VersionNumber,
        /// so items can name different machine GUIDs. Top-level values (location, replace option,
        /// alternative path, multi-thread, deleted files, date range) follow the same rules as
        /// ParseDalvoniaReturnedXML. This reply has no top-level MachineInfo, Paths, ParentPath or
        /// FileVersion, so those RemoteRestoreInfo fields keep their defaults. Results go into
        /// IntelliPathsToRestore, and PathsToRestore stays empty.
        /// </summary>
        private void ParseIntelliReturnedXML(string sMetaActionResult)
        {
            try
            {
                //Load return XML into XmlDocument
                var xdoc = new XmlDocument();
                xdoc.LoadXml(sMetaActionResult);

                //check to see if its an error message
                XmlNode errorMessage = xdoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorMessage != null)
                {
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorMessage.InnerText);
                    if (errorCode != DalvoniaErrorCodes.ZERR_NO_ERROR)
                    {
                        RemoteRestoreError(errorCode);
                        return;
                    }
                }

                RemoteRestoreInfo remoteInfo = new RemoteRestoreInfo();

                //parse the nodes to find out which paths to restore
                XmlNode itemsNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/Items");
                if (itemsNode == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - Items node is missing");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                var items = itemsNode.SelectNodes("Item");
                if (items == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - No Item node in response");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                // Item failures have two different reaches. A missing Path, IsFolder or
                // VersionNumber attribute, a non-boolean IsFolder, or a non-numeric VersionNumber
                // or MachineFlag throws, and the catch below skips only that item. A missing
                // MachineInfo, GUID or MachineFlag instead returns from the whole method with the
                // error and discards the items already collected.
                foreach (XmlNode node in items)
                {
                    try
                    {
                        if (node.Attributes == null)
                            continue;

                        string path = node.Attributes.GetNamedItem("Path").Value;
                        bool isFolder = Convert.ToBoolean(node.Attributes.GetNamedItem("IsFolder").Value);
                        int version = Convert.ToInt32(node.Attributes.GetNamedItem("VersionNumber").Value);

                        //check for machine info
                        if (node.SelectSingleNode(".//MachineInfo") == null)
                        {
                            CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo node is missing for node: " + path);
                            RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                            return;
                        }

                        //get machine info GUID
                        XmlNode machineInfoGUIDNode = node.SelectSingleNode(".//MachineInfo/GUID");
                        if (machineInfoGUIDNode == null || string.IsNullOrEmpty(machineInfoGUIDNode.InnerText))
                        {
                            CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo GUID node is missing for Node: " + path);
                            RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                            return;
                        }

                        //get machine flags node
                        XmlNode machineFlagNode = node.SelectSingleNode(".//MachineInfo/MachineFlag");
                        if (machineFlagNode == null || string.IsNullOrEmpty(machineFlagNode.InnerText))
                        {
                            CoreStaticMembers.ologger.LogError("No machine flag information specified in remote restore request - MachineInfo MachineFlag node is missing for Node: " + path);
                            RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                            return;
                        }

                        // The empty-Path check comes after the machine checks, so an Item with an
                        // empty Path still ends the whole parse if its MachineInfo is incomplete.
                        if (string.IsNullOrEmpty(path))
                            continue;

                        RemoteFileInfoIntelli info = new RemoteFileInfoIntelli();
                        info.Path = path;
                        info.IsFolder = isFolder;
                        info.FileVersion = version;
                        // VersionNumber "3" gives FileVersion 3 and VersionRestore true; -1 or
                        // below gives false. These assignments set the fields declared on
                        // RemoteFileInfoIntelli.
                        info.VersionRestore = (version > -1);                        
                        info.MachineGUID = machineInfoGUIDNode.InnerText;
                        // Non-numeric MachineFlag text throws here and skips only this item. A
                        // missing MachineFlag, by contrast, ends the parse above.
                        info.MachineFlags = Convert.ToInt32(machineFlagNode.InnerText);

                        // PredefinedMachinePaths on each item stays a default MachinePaths with
                        // null strings, because this parser reads no machine paths.
                        remoteInfo.IntelliPathsToRestore.Add(info);
                    }
                    catch (Exception eex) { CoreStaticMembers.ologger.LogException("Failed parsing node information", eex); }
                }


                // Also reached when every Item was skipped by the catch above.
                if (remoteInfo.IntelliPathsToRestore.Count == 0)
                {
                    CoreStaticMembers.ologger.LogError("No paths specified for restore");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //parse restore location type
                XmlNode locationNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RestoreLocation");
                if (locationNode == null)
                {
                    CoreStaticMembers.ologger.LogError("Location type not specified");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                try { remoteInfo.RestoreLocationType = (RestoreOptions.RestoreLocation)Convert.ToInt32(locationNode.InnerText); }
                catch (Exception eex)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no location type specified", eex);
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //parse alternative path
                XmlNode alternativePathNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/AlternativePath");
                if (alternativePathNode == null || string.IsNullOrEmpty(alternativePathNode.InnerText))
                {
                    if (remoteInfo.RestoreLocationType == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
                    {
                        CoreStaticMembers.ologger.LogException("No alternative location specified");
                        RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                        return;
                    }
                }

                //store alternative path
                if (alternativePathNode != null)
                    remoteInfo.AlternativePath = alternativePathNode.InnerText;

                XmlNode replaceOptionNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/ReplaceOption");
                if (replaceOptionNode == null)
                {
                    CoreStaticMembers.ologger.LogException("No file replacement option specified");
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                try { remoteInfo.ReplaceOption = (RestoreOptions.ReplaceOptions)Convert.ToInt32(replaceOptionNode.InnerText); }
                catch (Exception eex)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no file replace option specified", eex);
                    RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
                    return;
                }

                //get multi-thread download option
                XmlNode multiThreadQuantumNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/MultiThreadedRestore");
                if (multiThreadQuantumNode == null)
                {
                    CoreStaticMembers.ologger.LogError("No multi-thread option specified, reverting to single thread");
                    remoteInfo.MultiThreadedDownload = false;
                }
                else
                {
                    try { remoteInfo.MultiThreadedDownload = Convert.ToBoolean(multiThreadQuantumNode.InnerText); }
                    catch (Exception eex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing multi thread options value. Reverting to single threaded download", eex);
                        remoteInfo.MultiThreadedDownload = false;
                    }
                }

                //get retrieve deleted files option
                XmlNode showDeleted = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/IsShowDeleted");

                if (showDeleted != null)
                {
                    try { remoteInfo.IsRestoreDeletedFiles = Convert.ToBoolean(showDeleted.InnerText); }
                    catch (Exception) { remoteInfo.IsRestoreDeletedFiles = false; }
                }

                //get range restore options
                bool restoreIsRange = true;
                XmlNode isRangeNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/IsRangeRestore");
                if (isRangeNode != null)
                {
                    remoteInfo.RangeRestore = Convert.ToBoolean(isRangeNode.InnerText);
                    if (remoteInfo.RangeRestore)
                    {
                        XmlNode restoreOptionNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeOptions");
                        if (restoreOptionNode != null)
                        {
                            try { remoteInfo.RangeOption = Convert.ToInt32(restoreOptionNode.InnerText); }
                            catch (Exception) { remoteInfo.RangeOption = -1; }
                        }

                        //get the range restore start date
                        XmlNode rangeStartNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeStart");
                        if (rangeStartNode != null)
                        {
                            Int64 rangeStart = Convert.ToInt64(rangeStartNode.InnerText);
                            if (rangeStart > 0)
                                remoteInfo.RangeStart = DateTime.FromFileTimeUtc(rangeStart);
                            else
                                remoteInfo.RangeStart = DateTime.MinValue;
                        }

                        //get the range restore end date
                        XmlNode rangeEndNode = xdoc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeEnd");
                        if (rangeEndNode != null)
                        {
                            Int64 rangeEnd = Convert.ToInt64(rangeEndNode.InnerText);
                            if (rangeEnd > 0)
                                remoteInfo.RangeEnd = DateTime.FromFileTimeUtc(rangeEnd);
                            else
                                remoteInfo.RangeEnd = DateTime.MinValue;
                        }

                        if (remoteInfo.RangeStart == DateTime.MinValue && remoteInfo.RangeEnd == DateTime.MinValue)
                        {
                            CoreStaticMembers.ologger.LogError("No start or end date is specified for date range restore. Reverting to normal restore");
                            remoteInfo.RangeRestore = false;
                        }
                    }
                    else
                    {
                        remoteInfo.RangeStart = DateTime.MinValue;
                        remoteInfo.RangeEnd = DateTime.MinValue;
                    }
                }
                else restoreIsRange = false;

                if (restoreIsRange == false)
                {
                    CoreStaticMembers.ologger.LogError("No range restore option tag was found in response. Assuming a full range restore");
                    remoteInfo.RangeRestore = false;
                    remoteInfo.RangeStart = DateTime.MinValue;
                    remoteInfo.RangeEnd = DateTime.MinValue;
                }

                // Writes through CreateRemoteRestoreMarkerIntelli, whose layout differs from the
                // non-Intelli marker, to the same RemoteRestoreInfoPath.
                CreateRemoteRestoreMarkerIntelli(remoteInfo);

                //send callback
                RemoteRestoreComplete();
            }
            catch (Exception eex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing remote restore response", eex);
                RemoteRestoreError(DalvoniaErrorCodes.ZERR_REMOTE_RESTORE_INFO_UNAVAILABLE);
            }
        }

        /// <summary>
        /// The mode is read from Settings.GetInstance() when the reply arrives, not from _Settings,
        /// so a settings object passed to SetSettings does not affect which parser runs.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            if (Settings.GetInstance().IsIntelli())
            {
                ParseIntelliReturnedXML(sMetaActionResult);
            }
            else
            {
                ParseDalvoniaReturnedXML(sMetaActionResult);
            }
        }

        /// <summary>
        /// A value type, so assigning it copies all nine strings; new MachinePaths() leaves every
        /// one of them null until it is filled.
        /// </summary>
        public struct MachinePaths
        {
            public string Desktop;
            public string Documents;
            public string Music;
            public string Pictures;
            public string Videos;
            public string Windows;
            public string ProgramData;
            public string ProgramFiles64;
            public string ProgramFiles86;
        }

        /// <summary>
        /// One item of a non-Intelli restore. VersionRestore is computed from FileVersion: 5 gives
        /// true and the default -1 gives false. CreateRemoteRestoreMarker writes a Version
        /// attribute only when it is true.
        /// </summary>
        public class RemoteFileInfo
        {
            public string Path;
            public bool IsFolder;
            public int FileVersion;
            public bool VersionRestore
            {
                get
                {
                    return (FileVersion > -1);
                }
            }
            /// <summary>
            /// Starts empty and is never set in this class. Both marker writers copy it into the
            /// AlternativeName attribute and write an empty string if it is null.
            /// </summary>
            public string AlternativeName { get; set; }

            public RemoteFileInfo()
            {
                Path = string.Empty;
                AlternativeName = string.Empty;
                IsFolder = false;
                FileVersion = -1;
            }
        }

        /// <summary>
        /// The FileVersion and VersionRestore fields declared here hide the base members of the
        /// same names under C# member hiding. The base FileVersion therefore stays -1 and the base
        /// computed VersionRestore stays false, and code reading an item through a RemoteFileInfo
        /// reference sees those base values. The Intelli parser and
        /// CreateRemoteRestoreMarkerIntelli both use this type directly, so they read and write the
        /// fields declared here.
        /// </summary>
        public class RemoteFileInfoIntelli : RemoteFileInfo
        {
            public MachinePaths PredefinedMachinePaths;
            public string MachineGUID;
            public int FileVersion;
            public int MachineFlags;
            public bool VersionRestore;

            public RemoteFileInfoIntelli()
            {
                PredefinedMachinePaths = new MachinePaths();
                MachineGUID = string.Empty;
                FileVersion = -1;
                MachineFlags = 0;
                VersionRestore = false;
            }
        }

        /// <summary>
        /// Shared result type for both parsers. The non-Intelli parser fills PathsToRestore,
        /// MachineGUID, EncryptionPassword, MachineFlags, PredefinedMachinePaths, ParentPath,
        /// FileVersion and VersionRestore. The Intelli parser fills IntelliPathsToRestore and
        /// leaves those at their defaults. Neither parser sets SourceMachineGUID, RestoreToken or
        /// UseExplicitDates, so the non-Intelli marker writes their defaults.
        /// </summary>
        public class RemoteRestoreInfo
        {
            public List<RemoteFileInfo> PathsToRestore;
            public List<RemoteFileInfoIntelli> IntelliPathsToRestore;
            public RestoreOptions.RestoreLocation RestoreLocationType;
            public RestoreOptions.ReplaceOptions ReplaceOption;
            public MachinePaths PredefinedMachinePaths;
            public string AlternativePath;
            public string MachineGUID;
            public string EncryptionPassword;            
            public string ParentPath;
            public string SourceMachineGUID;
            public string RestoreToken;
            public int FileVersion;
            public int MachineFlags;
            public int RangeOption;            
            public bool VersionRestore;
            public bool MultiThreadedDownload;
            public bool RangeRestore;
            public bool IsRestoreDeletedFiles;
            public bool UseExplicitDates;
            public DateTime RangeStart, RangeEnd;

            /// <summary>
            /// These defaults double as the fallback values: -1 marks an unset FileVersion or
            /// RangeOption, and DateTime.MinValue marks an unset date, which the markers write as
            /// -1. EncryptionPassword is not assigned here, so it starts null.
            /// </summary>
            public RemoteRestoreInfo()
            {
                PathsToRestore = new List<RemoteFileInfo>();
                IntelliPathsToRestore = new List<RemoteFileInfoIntelli>();
                RestoreLocationType = RestoreOptions.RestoreLocation.RL_ORIGINAL; 
                ReplaceOption = RestoreOptions.ReplaceOptions.RO_DONT_REPLACE; 
                AlternativePath = ParentPath = MachineGUID = SourceMachineGUID = RestoreToken = string.Empty;
                FileVersion = -1;
                MachineFlags = 0;
                RangeOption = -1;               
                VersionRestore = MultiThreadedDownload = RangeRestore = IsRestoreDeletedFiles = false;
                RangeStart = RangeEnd = DateTime.MinValue;
                PredefinedMachinePaths = new MachinePaths();
                UseExplicitDates = false;
            }
        }

        /// <summary>
        /// Writes the non-Intelli marker: a RemoteRestore root with one element per option, a
        /// MachinePaths element holding the source machine's paths as attributes, and an Items
        /// list. Booleans are written with bool.ToString, as "True" or "False", while
        /// UseExplicitDates is written as "1" or "0". The file is saved through
        /// Settings.SaveSecureFile with settings._MK, unlike the Intelli marker, which uses
        /// XmlDocument.Save.
        /// </summary>
        public static void CreateRemoteRestoreMarker(RemoteRestoreInfo remoteInfo)
        {
            //get the settings holding the marker file path
            Settings settings = Settings.GetInstance();

            //if there is already a remote restore xml in place, delete it
            if (File.Exists(settings._DalvoniaPaths.RemoteRestoreInfoPath))
                File.Delete(settings._DalvoniaPaths.RemoteRestoreInfoPath);

            //create the xml file
            XmlDocument xdoc = new XmlDocument();
            // Because any earlier marker was deleted above, an exception thrown before the save
            // leaves no file at that path rather than the previous restore's marker.
            XmlNode root = xdoc.CreateElement("RemoteRestore");

            //machine GUID
            XmlElement machineGUID = xdoc.CreateElement("GUID");
            machineGUID.InnerText = remoteInfo.MachineGUID;
            root.AppendChild(machineGUID);

            //source machine GUID
            XmlElement SourceMachineGUID = xdoc.CreateElement("SOURCE_GUID");
            SourceMachineGUID.InnerText = remoteInfo.SourceMachineGUID;
            root.AppendChild(SourceMachineGUID);

            //restore token
            XmlElement restoreToken = xdoc.CreateElement("TOKEN");
            restoreToken.InnerText = remoteInfo.RestoreToken;
            root.AppendChild(restoreToken);

            //machine password (the marker is kept encrypted with the machine's key)
            XmlElement machinePassword = xdoc.CreateElement("PW");
            machinePassword.InnerText = remoteInfo.EncryptionPassword;
            root.AppendChild(machinePassword);

            //machine flags
            XmlElement machineFlags = xdoc.CreateElement("Flags");
            machineFlags.InnerText = remoteInfo.MachineFlags.ToString();
            root.AppendChild(machineFlags);

            //restore location type
            XmlElement locationType = xdoc.CreateElement("LocationType");
            // The enum is written as its integer value, the same form the parsers read with
            // Convert.ToInt32, so the number passes through unchanged.
            locationType.InnerText = ((int)remoteInfo.RestoreLocationType).ToString();
            root.AppendChild(locationType);

            //parent dir path (where we need to start with relative paths)
            XmlElement parentPath = xdoc.CreateElement("ParentPath");
            parentPath.InnerText = remoteInfo.ParentPath;
            root.AppendChild(parentPath);

            //file replacement option
            XmlElement replaceOption = xdoc.CreateElement("ReplaceType");
            replaceOption.InnerText = ((int)remoteInfo.ReplaceOption).ToString();
            root.AppendChild(replaceOption);

            //alternative location (if any)
            XmlElement alternativeLocation = xdoc.CreateElement("AlternativeLocation");
            alternativeLocation.InnerText = remoteInfo.AlternativePath;
            root.AppendChild(alternativeLocation);

            //version restore
            XmlElement versionRestore = xdoc.CreateElement("VersionRestore");
            versionRestore.InnerText = remoteInfo.VersionRestore.ToString();
            root.AppendChild(versionRestore);

            //version to restore
            XmlElement fileVersion = xdoc.CreateElement("FileVersion");
            fileVersion.InnerText = remoteInfo.FileVersion.ToString();
            root.AppendChild(fileVersion);

            //multi thread download option
            XmlElement multiThread = xdoc.CreateElement("MultiThread");
            multiThread.InnerText = remoteInfo.MultiThreadedDownload.ToString();
            root.AppendChild(multiThread);

            //restore deleted files option
            XmlElement retrieveDeleted = xdoc.CreateElement("RestoreDeleted");
            retrieveDeleted.InnerText = remoteInfo.IsRestoreDeletedFiles.ToString();
            root.AppendChild(retrieveDeleted);

            //range restore
            XmlElement restoreIsRange = xdoc.CreateElement("RangeRestore");
            restoreIsRange.InnerText = remoteInfo.RangeRestore.ToString();
            root.AppendChild(restoreIsRange);

            //range option
            XmlElement restoreRangeOption = xdoc.CreateElement("RangeRestoreOption");
            restoreRangeOption.InnerText = remoteInfo.RangeOption.ToString();
            root.AppendChild(restoreRangeOption);

            //range start
            XmlElement restoreCFrom = xdoc.CreateElement("RangeStart");
            // A date set by the parser through FromFileTimeUtc has Kind Utc, so ToFileTime returns
            // the same tick count it was read from, for example 864000000000. An unset date
            // (MinValue) is written as "-1", never as 0.
            restoreCFrom.InnerText = remoteInfo.RangeStart > DateTime.MinValue ? remoteInfo.RangeStart.ToFileTime().ToString() : "-1";
            root.AppendChild(restoreCFrom);

            //range end
            XmlElement restoreCTo = xdoc.CreateElement("RangeEnd");
            restoreCTo.InnerText = remoteInfo.RangeEnd > DateTime.MinValue ? remoteInfo.RangeEnd.ToFileTime().ToString() : "-1";
            root.AppendChild(restoreCTo);

            // explicit date range
            XmlElement restoreUseExplicitDates = xdoc.CreateElement("UseExplicitDates");
            restoreUseExplicitDates.InnerText = remoteInfo.UseExplicitDates ? "1" : "0";
            root.AppendChild(restoreUseExplicitDates);
           
            //add custom machine paths
            XmlElement pathsNode = xdoc.CreateElement("MachinePaths");

            XmlAttribute desktop = xdoc.CreateAttribute("Desktop");
            desktop.InnerText = remoteInfo.PredefinedMachinePaths.Desktop;
            pathsNode.Attributes.Append(desktop);

            XmlAttribute docs = xdoc.CreateAttribute("Documents");
            docs.InnerText = remoteInfo.PredefinedMachinePaths.Documents;
            pathsNode.Attributes.Append(docs);

            XmlAttribute music = xdoc.CreateAttribute("Music");
            music.InnerText = remoteInfo.PredefinedMachinePaths.Music;
            pathsNode.Attributes.Append(music);

            XmlAttribute pictures = xdoc.CreateAttribute("Pictures");
            pictures.InnerText = remoteInfo.PredefinedMachinePaths.Pictures;
            pathsNode.Attributes.Append(pictures);

            XmlAttribute videos = xdoc.CreateAttribute("Videos");
            videos.InnerText = remoteInfo.PredefinedMachinePaths.Videos;
            pathsNode.Attributes.Append(videos);

            XmlAttribute windows = xdoc.CreateAttribute("Windows");
            windows.InnerText = remoteInfo.PredefinedMachinePaths.Windows;
            pathsNode.Attributes.Append(windows);

            XmlAttribute progData = xdoc.CreateAttribute("ProgData");
            progData.InnerText = remoteInfo.PredefinedMachinePaths.ProgramData;
            pathsNode.Attributes.Append(progData);

            XmlAttribute progFiles86 = xdoc.CreateAttribute("ProgFiles86");
            progFiles86.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles86;
            pathsNode.Attributes.Append(progFiles86);

            XmlAttribute progFiles64 = xdoc.CreateAttribute("ProgFiles64");
            progFiles64.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles64;
            pathsNode.Attributes.Append(progFiles64);

            root.AppendChild(pathsNode);

            //actual path items
            XmlNode itemsNode = xdoc.CreateElement("Items");
            // Every item gets Path, IsFolder and AlternativeName. Version is added only when the
            // item's computed VersionRestore is true, which never happens for items from
            // ParseDalvoniaReturnedXML because they keep FileVersion -1; the requested version is
            // carried by the top-level FileVersion element instead.
            foreach (RemoteFileInfo info in remoteInfo.PathsToRestore)
            {
                //add item for restore 
                XmlElement item = xdoc.CreateElement("Item");

                XmlAttribute attPath = xdoc.CreateAttribute("Path");
                XmlAttribute attIsFolder = xdoc.CreateAttribute("IsFolder");
                XmlAttribute attName = xdoc.CreateAttribute("AlternativeName");
                
                attPath.InnerText = info.Path;
                attIsFolder.InnerText = info.IsFolder.ToString();
                attName.InnerText = info.AlternativeName ?? "";
                item.Attributes.Append(attPath);
                item.Attributes.Append(attIsFolder);
                item.Attributes.Append(attName);

                if (info.VersionRestore)
                {
                    XmlAttribute attVersion = xdoc.CreateAttribute("Version");
                    attVersion.InnerText = info.FileVersion.ToString();
                    item.Attributes.Append(attVersion);
                }                

                itemsNode.AppendChild(item);
            }
            root.AppendChild(itemsNode);

            // The root is attached only after it is fully built; it becomes the document's single
            // element.
            xdoc.AppendChild(root);
            Settings.SaveSecureFile(settings._DalvoniaPaths.RemoteRestoreInfoPath, settings._MK, xdoc.OuterXml);
        }

        /// <summary>
        /// Writes the Intelli marker: the top-level options that apply to all items, then one Item
        /// per entry with its own Version, MachineGUID, MachineFlags and a nested MachinePaths
        /// element. It has no GUID, SOURCE_GUID, TOKEN, PW, Flags, ParentPath, VersionRestore,
        /// FileVersion or UseExplicitDates elements. It is saved with XmlDocument.Save rather than
        /// Settings.SaveSecureFile.
        /// </summary>
        public static void CreateRemoteRestoreMarkerIntelli(RemoteRestoreInfo remoteInfo)
        {
            //get the settings holding the marker file path
            Settings settings = Settings.GetInstance();

            //if there is already a remote restore xml in place, delete it
            if (File.Exists(settings._DalvoniaPaths.RemoteRestoreInfoPath))
                File.Delete(settings._DalvoniaPaths.RemoteRestoreInfoPath);

            //create the xml file
            XmlDocument xdoc = new XmlDocument();
            XmlNode root = xdoc.CreateElement("RemoteRestore");

            //restore location type
            XmlElement locationType = xdoc.CreateElement("LocationType");
            locationType.InnerText = ((int)remoteInfo.RestoreLocationType).ToString();
            root.AppendChild(locationType);
            
            //file replacement option
            XmlElement replaceOption = xdoc.CreateElement("ReplaceType");
            replaceOption.InnerText = ((int)remoteInfo.ReplaceOption).ToString();
            root.AppendChild(replaceOption);

            //alternative location (if any)
            XmlElement alternativeLocation = xdoc.CreateElement("AlternativeLocation");
            alternativeLocation.InnerText = remoteInfo.AlternativePath;
            root.AppendChild(alternativeLocation);

            //multi thread download option
            XmlElement multiThread = xdoc.CreateElement("MultiThread");
            multiThread.InnerText = remoteInfo.MultiThreadedDownload.ToString();
            root.AppendChild(multiThread);

            //restore deleted files option
            XmlElement retrieveDeleted = xdoc.CreateElement("RestoreDeleted");
            retrieveDeleted.InnerText = remoteInfo.IsRestoreDeletedFiles.ToString();
            root.AppendChild(retrieveDeleted);

            //range restore
            XmlElement restoreIsRange = xdoc.CreateElement("RangeRestore");
            restoreIsRange.InnerText = remoteInfo.RangeRestore.ToString();
            root.AppendChild(restoreIsRange);

            //range option
            XmlElement restoreRangeOption = xdoc.CreateElement("RangeRestoreOption");
            restoreRangeOption.InnerText = remoteInfo.RangeOption.ToString();
            root.AppendChild(restoreRangeOption);

            //range start
            XmlElement restoreCFrom = xdoc.CreateElement("RangeStart");
            restoreCFrom.InnerText = remoteInfo.RangeStart > DateTime.MinValue ? remoteInfo.RangeStart.ToFileTime().ToString() : "-1";
            root.AppendChild(restoreCFrom);

            //range end
            XmlElement restoreCTo = xdoc.CreateElement("RangeEnd");
            restoreCTo.InnerText = remoteInfo.RangeEnd > DateTime.MinValue ? remoteInfo.RangeEnd.ToFileTime().ToString() : "-1";
            root.AppendChild(restoreCTo);

            //actual path items
            XmlNode itemsNode = xdoc.CreateElement("Items");
            foreach (RemoteFileInfoIntelli info in remoteInfo.IntelliPathsToRestore)
            {
                //add item for restore 
                XmlElement item = xdoc.CreateElement("Item");

                XmlAttribute attPath = xdoc.CreateAttribute("Path");
                XmlAttribute attIsFolder = xdoc.CreateAttribute("IsFolder");
                XmlAttribute attVersion = xdoc.CreateAttribute("Version");
                XmlAttribute attGUID = xdoc.CreateAttribute("MachineGUID");
                XmlAttribute attFlags = xdoc.CreateAttribute("MachineFlags");
                XmlAttribute attName = xdoc.CreateAttribute("AlternativeName");

                attPath.InnerText = info.Path;
                attIsFolder.InnerText = info.IsFolder.ToString();
                // Version is always written here, -1 included, so a reader sees -1 for items
                // without a specific version instead of a missing attribute.
                attVersion.InnerText = info.FileVersion.ToString();
                attGUID.InnerText = info.MachineGUID;
                attFlags.InnerText = info.MachineFlags.ToString();
                attName.InnerText = info.AlternativeName ?? "";

                // The attributes appear in the output in the order of these Append calls: Path,
                // IsFolder, AlternativeName, Version, MachineGUID, MachineFlags.
                item.Attributes.Append(attPath);
                item.Attributes.Append(attIsFolder);
                item.Attributes.Append(attName);
                item.Attributes.Append(attVersion);
                item.Attributes.Append(attGUID);
                item.Attributes.Append(attFlags);

                // MachinePaths is nested inside each Item here, not placed once under the root as
                // in the non-Intelli marker. The Intelli parser never fills it, so its attributes
                // come from a default MachinePaths.
                XmlElement pathsNode = xdoc.CreateElement("MachinePaths");

                XmlAttribute desktop = xdoc.CreateAttribute("Desktop");
                desktop.InnerText = info.PredefinedMachinePaths.Desktop;
                pathsNode.Attributes.Append(desktop);

                XmlAttribute docs = xdoc.CreateAttribute("Documents");
                docs.InnerText = info.PredefinedMachinePaths.Documents;
                pathsNode.Attributes.Append(docs);

                XmlAttribute music = xdoc.CreateAttribute("Music");
                music.InnerText = info.PredefinedMachinePaths.Music;
                pathsNode.Attributes.Append(music);

                XmlAttribute pictures = xdoc.CreateAttribute("Pictures");
                pictures.InnerText = info.PredefinedMachinePaths.Pictures;
                pathsNode.Attributes.Append(pictures);

                XmlAttribute videos = xdoc.CreateAttribute("Videos");
                videos.InnerText = info.PredefinedMachinePaths.Videos;
                pathsNode.Attributes.Append(videos);

                XmlAttribute windows = xdoc.CreateAttribute("Windows");
                windows.InnerText = info.PredefinedMachinePaths.Windows;
                pathsNode.Attributes.Append(windows);

                XmlAttribute progData = xdoc.CreateAttribute("ProgData");
                progData.InnerText = info.PredefinedMachinePaths.ProgramData;
                pathsNode.Attributes.Append(progData);

                XmlAttribute progFiles86 = xdoc.CreateAttribute("ProgFiles86");
                progFiles86.InnerText = info.PredefinedMachinePaths.ProgramFiles86;
                pathsNode.Attributes.Append(progFiles86);

                XmlAttribute progFiles64 = xdoc.CreateAttribute("ProgFiles64");
                progFiles64.InnerText = info.PredefinedMachinePaths.ProgramFiles64;
                pathsNode.Attributes.Append(progFiles64);

                item.AppendChild(pathsNode);

                itemsNode.AppendChild(item);
            }
            root.AppendChild(itemsNode);

            xdoc.AppendChild(root);
            xdoc.Save(settings._DalvoniaPaths.RemoteRestoreInfoPath);
        }

        /// <summary>
        /// Builds the action document that asks the service for remote-restore data. It takes the
        /// base header from xmlDocBuildActionHeader and adds a ClientXml element under
        /// OnlineApi/Action holding Root/Settings, with Action RemoteRestore, the account email and
        /// password, and the machine GUID, each in CDATA. The email and password pass through
        /// sEscapeCData first; the GUID is inserted as is. If anything throws, the error is logged
        /// and the document built so far, possibly null, is returned.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionMetaXML = null;
            try
            {
                xDocActionMetaXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                //Get the body of the document so we can add our commands.
                var xElementActionBody = (XmlElement)xDocActionMetaXML.SelectSingleNode(@"OnlineApi/Action");
                //Create the actionclientxml smaller xml body.
                var xElement = xDocActionMetaXML.CreateElement("ClientXml");

                //Create the dalvonia info XML body
                var sXmlBuild = new StringBuilder();
                sXmlBuild.Append("<Root><Settings>"); //Start of the Settings xml.

                sXmlBuild.Append("<Action>RemoteRestore</Action>");
                sXmlBuild.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sXmlBuild.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sXmlBuild.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sXmlBuild.Append("</Settings></Root>");
                // Setting InnerXml parses the built string, so text that breaks the XML throws
                // here and lands in the catch, leaving ClientXml unattached.
                xElement.InnerXml = sXmlBuild.ToString();
                // If the header has no OnlineApi/Action element, the document is returned without
                // the ClientXml body.
                if (xElementActionBody != null)
                {
                    xElementActionBody.AppendChild(xElement);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.FileAccess);
            }
            return xDocActionMetaXML;
        }
		
		/// <summary>
        /// The event to report progress of the online process
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        /// <summary>
        /// The event to say we have completed the online process
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        /// <summary>
        /// Of the three overridden events, only this one is raised in this class, from
        /// oBririRo_ErrorOccurred; parse outcomes are reported through RemoteRestoreComplete and
        /// RemoteRestoreError instead.
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;


    }
}
