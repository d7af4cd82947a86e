/*
 * Sends a "RemoveFiles" action listing the given paths, preceded by a settings document. The raw
 * reply and any error are forwarded unchanged to OnlineHandlerActionCompleteEvent and
 * OnlineHandlerErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Xceed.Zip;

namespace Dalvonia
{
    class RemoveFile : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError          OnlineHandlerErrorEvent;

        List<string> _lstRemovedFiles = null;
     
        public RemoveFile(List<string> lstRemovedFiles)
        {
            _lstRemovedFiles = lstRemovedFiles;
        }

        /// <summary>
        /// Handlers are added on each call with no matching removal, so every call on the same
        /// object adds another subscription to oBririRo's events.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] 
                                          { 
                                            xDocCreateSettingsXMLforOMCall(null,false,false), 
                                            xDocCreateSkipFileXML(oMachineInfo)
                                         }, 
                                         true);  
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// Reports ready (true) when the lock file does not exist, and false while it is present.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        { 
            if (!File.Exists(sLockFilePath))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Builds one Path element per string, with the string stored in a Path attribute. An empty
        /// list yields an action with no Path children.
        /// </summary>
        private XmlDocument xDocCreateSkipFileXML(MachineInfo oMachineInfo)
        {
            string OnlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            XmlDocument xDoc = xmlDocBuildActionHeader("RemoveFiles", 4, "");

            XmlElement xELm = ((XmlElement)xDoc.SelectSingleNode("OnlineApi/Action"));

            foreach (string s in _lstRemovedFiles)
            {
                XmlElement newfilePath = xDoc.CreateElement("Path");
                xELm.AppendChild(newfilePath);

                XmlAttribute pathAttrib = xDoc.CreateAttribute("Path");
                pathAttrib.Value = s;
                newfilePath.Attributes.Append(pathAttrib);
            }

            return xDoc;
        }
    }
}
