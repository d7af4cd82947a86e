/*
 * Sends a purge request for a list of deleted files through the base class's oBririRo object.
 * Before the request is queued, the files' metadata is written to one or more XML files in the
 * configured purge folder, with at most 100 entries per file. The request itself is a settings
 * document followed by a "Purge" action that names that folder. oBririRo's DeleteFilesComplete
 * event is passed on asynchronously to OnlineHandleDeleteFilesCompleteEvent, and its errors go to
 * OnlineHandlerErrorEvent. bEventsSubscribed makes subscription happen once per instance, so
 * sending the same object again adds no duplicate handlers.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Xceed.Zip;
using Dalvonia.Versioning;

namespace Dalvonia
{
    class Delete : OnlineHandlerBase
    {
        #region Events
        public override event OnlineHandlerActionProgress       OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete       OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError                OnlineHandlerErrorEvent;
        public override event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;
        #endregion Events

        #region Constructors
        /// <summary>
        /// Only the reference is stored, so changes the caller makes to the list before
        /// vSendOnlineHandlerRequest runs appear in the generated files.
        /// </summary>
        public Delete(List<DeletedFile> lstDeletedFile)
        {
            _lstDeletedFiles = lstDeletedFile;
        }
        #endregion Constructors
#region Public Methods
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                this.oBririRo.DeleteFilesComplete += new LanreNor.SharedEvents.DeleteFilesCompleteDelegate(oBririRo_DeleteFilesComplete);
                this.oBririRo.ErrorOccurred       += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                bEventsSubscribed = true;
            }

            // The chunk files are written synchronously here, so they already exist in the purge
            // folder when the Purge action naming that folder is queued below.
            vGeneratePurgeGSXMLz();//Generate PurgeGs.xml before call each deleted file to backupService
            
            oBririRo.vPrepareActions(new System.Xml.XmlDocument[] 
                                          { 
                                           xDocCreateSettingsXMLforOMCall(null, false, false), 
                                           xDocCreateDeleteActionXML()
                                          }, 
                                          true);  
        }

        void oBririRo_DeleteFilesComplete(Dictionary<string, bool> filesStates)
        {
            // BeginInvoke raises the event on a thread-pool thread, so oBririRo's callback returns
            // without waiting for the subscriber.
            OnlineHandleDeleteFilesCompleteEvent.BeginInvoke(filesStates, null, null);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }
#endregion Public Methods
#region Private Methods
        /// <summary>
        /// Builds the Purge action: a header from xmlDocBuildActionHeader plus one
        /// PurgeFilesDirectory element holding the purge folder path. On an exception it logs and
        /// returns whatever xDocAction holds at that point, which is null if the header itself
        /// failed.
        /// </summary>
        private XmlDocument xDocCreateDeleteActionXML()
        {
            XmlDocument xDocAction = null;
            try
            {
                xDocAction = this.xmlDocBuildActionHeader("Purge", 1, "");
                //add action params here
                XmlElement xNodeAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement selectedFiles = xDocAction.CreateElement("PurgeFilesDirectory");
                selectedFiles.InnerText = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;
                xNodeAction.AppendChild(selectedFiles);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Upload --- xDocCreateDeleteActionXML Exception ::: " + exp.Message, JalteTra.LogActionStatus.eFailed, JalteTra.LogActionType.eError);
            }
            return xDocAction;
        }

        /// <summary>
        /// Writes one purge file for the given entries. Each entry becomes a Path element whose
        /// text is the entry's sPathHash, with attributes in the order recursive ("False"),
        /// FileHash, FileCost, UncompressedSize, CompressedSize; InsertAfter keeps that order. An
        /// empty list still produces a file, one with no Path elements.
        /// </summary>
        private void vGeneratePurgeGSXML(List<DeletedFile> lstDeletedFiles)
        {
            string OnlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            XmlDocument xDoc = xmlDocBuildActionHeader("delete", 4, "");

            XmlElement xELm = ((XmlElement)xDoc.SelectSingleNode("OnlineApi/Action"));

            foreach (DeletedFile df in lstDeletedFiles)
            {
                string FileName = df.sPathHash;

                XmlElement newfilePath = xDoc.CreateElement("Path");
                newfilePath.InnerText = FileName;
                xELm.AppendChild(newfilePath);

                XmlAttribute recursiveAttrib = xDoc.CreateAttribute("recursive");
                recursiveAttrib.Value = false.ToString();
                newfilePath.Attributes.Append(recursiveAttrib);

                XmlAttribute hAttrib = xDoc.CreateAttribute("FileHash");
                hAttrib.Value = df.sFileHash;
                newfilePath.Attributes.InsertAfter(hAttrib, recursiveAttrib);

                XmlAttribute cAttrib = xDoc.CreateAttribute("FileCost");
                cAttrib.Value = df.lFileCost.ToString();
                newfilePath.Attributes.InsertAfter(cAttrib, hAttrib);

                XmlAttribute uAttrib = xDoc.CreateAttribute("UncompressedSize");
                uAttrib.Value = df.lUnCompressedSize.ToString();
                newfilePath.Attributes.InsertAfter(uAttrib, cAttrib);

                XmlAttribute sAttrib = xDoc.CreateAttribute("CompressedSize");
                sAttrib.Value = df.lCompressedSize.ToString();
                newfilePath.Attributes.InsertAfter(sAttrib, uAttrib);
            }
            // The purge folder path is used as a prefix, not joined with a separator: a folder of
            // C:\Purge gives C:\Purge_<new guid>.PurgeGSXMl, so every call writes a distinct file.
            string fileName = string.Format((string)"{0}_{1}.PurgeGSXMl", OnlinePurgeFolderPath,Guid.NewGuid().ToString());
            Settings.SaveXml(xDoc, fileName);

        }

        //This function call vGeneratePurgeGSXML by chunk at time
        private void vGeneratePurgeGSXMLz()
        {
            int nChunkSize = 100; //Chunk size Proportional to time out value 
            // Fewer than 100 entries, including none, go into a single file. Exactly 100 entries
            // fall through to the loop as one full chunk with no remainder.
            if (nChunkSize > _lstDeletedFiles.Count)
            {
                vGeneratePurgeGSXML(_lstDeletedFiles);
                return;
            }

            // Example with 250 entries: 250 / 100 = 2 full chunks (indices 0–99 and 100–199), and
            // 250 % 100 = 50 entries remain for the last call.
            int nChunkNumber = _lstDeletedFiles.Count / nChunkSize;
            bool bIsRemainChunk = (_lstDeletedFiles.Count % nChunkSize == 0)?false:true;//Detrmine if she need to call vGeneratePurgeGSXML to lest elemetns
            int i = 0;
            for (i = 0; i < nChunkNumber; i++)
            {
                List<DeletedFile> sublst = new List<DeletedFile>();
                for (int j = 0; j < nChunkSize;j++ )
                {
                    sublst.Add(_lstDeletedFiles[j + i * nChunkSize]);
                }
                vGeneratePurgeGSXML(sublst);
            }
            if (bIsRemainChunk)//call vGeneratePurgeGSXML for lasts elements >>nChunkSize
            {
                List<DeletedFile> sublst = new List<DeletedFile>();
                for (int j = 0; j < _lstDeletedFiles.Count % nChunkSize; j++)
                {
                    // After the loop i equals nChunkNumber, so nChunkSize * i is the first index
                    // not yet written (200 in the 250-entry example).
                    sublst.Add(_lstDeletedFiles[nChunkSize * i + j]);
                }
                vGeneratePurgeGSXML(sublst);
            }
        }

#endregion Private Methods
#region Private Members
        /// <summary>
        /// Guards the one-time subscription to oBririRo's events in vSendOnlineHandlerRequest.
        /// </summary>
        bool bEventsSubscribed = false;
        List<DeletedFile> _lstDeletedFiles = null;
#endregion Private Members
    }
}
