/*
 * Sends a "Rename" action, preceded by a settings document, with one Path element for each renamed
 * entry that has an old or a new name. Event subscription happens once per instance, guarded by
 * bEventsSubscribed. oBririRo's errors are forwarded to OnlineHandlerErrorEvent. The handler for
 * RenameFilesComplete has an empty body, so no completion event is raised from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.RestoreManager;
using LanreNor;

namespace Dalvonia
{
    class Rename: OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress  OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete  OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError           OnlineHandlerErrorEvent;
        public override event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        bool bEventsSubscribed = false;

        List<RenamedPath> _lstRenamedFiles = null;

        public Rename(List<RenamedPath> lstRenamedFile)
        {
            _lstRenamedFiles = lstRenamedFile;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                this.oBririRo.RenameFilesComplete += new LanreNor.SharedEvents.RenameFilesCompleteDelegate(oBririRo_RenameFilesComplete);
                this.oBririRo.ErrorOccurred       += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                bEventsSubscribed = true;
            }
            
            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] 
                                          { 
                                           xDocCreateSettingsXMLforOMCall(null,false,false), 
                                           xdocGenerateRenameGSXML() 
                                          },true);
        }

        void oBririRo_RenameFilesComplete(Dictionary<string, bool> filesStates)
        {
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the Rename action from _lstRenamedFiles and logs the document's text content
        /// before returning it.
        /// </summary>
        private XmlDocument xdocGenerateRenameGSXML()
        {
            string OnlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            XmlDocument xDoc = xmlDocBuildActionHeader("Rename", 4, "");

            XmlElement rootActions = ((XmlElement)xDoc.SelectSingleNode("OnlineApi/Action"));

            foreach (RenamedPath renamefile in _lstRenamedFiles)
            {
                // An entry is dropped only when both names are null or empty; one with just one
                // name set is still sent.
                if (!string.IsNullOrEmpty(renamefile.sNewFilePath) || !string.IsNullOrEmpty(renamefile.sOldFilePath))
                {
                    XmlElement Path = xDoc.CreateElement("Path");
                    rootActions.AppendChild(Path);

                    XmlAttribute newHashAttribute = xDoc.CreateAttribute("NewName");
                    newHashAttribute.Value = renamefile.sNewFilePath;
                    Path.Attributes.Append(newHashAttribute);


                    XmlAttribute oldHashAttribute = xDoc.CreateAttribute("OldName");
                    oldHashAttribute.Value = renamefile.sOldFilePath;
                    // InsertAfter keeps NewName before OldName on each Path element.
                    Path.Attributes.InsertAfter(oldHashAttribute, newHashAttribute);
                }
            }

            CoreStaticMembers.ologger.LogToFile("Rename request: " + xDoc.InnerText);
            return xDoc;
        }
    }
}
