/*
 * Answers a version-listing request given as XML. It parses a file path plus an optional source
 * device id and restore token, asks ListVersions for the stored versions of that file, and turns
 * them into an XML string. ListFiles runs these steps in order, and the subscribed handlers store
 * the versions or the error in instance fields. BuildResponse reads those fields after GetVersions
 * returns, so the response reflects the handlers only if they have run by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;

using Dalvonia;
using Dalvonia.BackupManager;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListVersions
    {
        private class ListVersionObject
        {
            public string Path { get; set; }
            public string MachineGUID { get; set; }
            public string SourceMachineGUID { get; set; }
            public string RestoreToken { get; set; }
        }

        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Written by the event handlers and read by ListFiles; they are not reset between calls on
        /// the same instance.
        /// </summary>
        private List<RestoreVersionInfo> _items;
        private DalvoniaErrorCodes _errorCode;
        private string _errorMessage;

        public InvisibleListVersions()
        {
            _items = null;
            _errorCode = 0;
            _errorMessage = "";
        }

        /// <summary>
        /// Returns null when root/list/path is absent or a source device id comes without a restore
        /// token; malformed XML makes LoadXml throw. The path loses its trailing slashes and
        /// backslashes, and doubled slashes collapse, e.g. "a//b/" becomes "a/b".
        /// </summary>
        private ListVersionObject ParseRequest(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(request);


            var pathNode = doc.SelectSingleNode("root/list/path");
            if (pathNode == null) return null;

            var machineGUIDNode = doc.SelectSingleNode("root/list/device_id");

            var sourceMachineGUIDNode = doc.SelectSingleNode("root/list/source_device_id");

            var restoreTokenNode = doc.SelectSingleNode("root/list/restore_token");

            var listVersionObject = new ListVersionObject();
            listVersionObject.Path = pathNode.InnerText.TrimEnd('/').TrimEnd('\\').Replace(@"//", @"/"); 
            listVersionObject.MachineGUID = "";
            listVersionObject.SourceMachineGUID = (sourceMachineGUIDNode == null) ? "" : sourceMachineGUIDNode.InnerText;
            listVersionObject.RestoreToken = (restoreTokenNode == null) ? "" : restoreTokenNode.InnerText;

            if (string.IsNullOrEmpty(listVersionObject.RestoreToken) && !string.IsNullOrEmpty(listVersionObject.SourceMachineGUID))
                return null;

            return listVersionObject;
        }

        public ListResponse ListFiles(string request)
        {
            ListVersionObject listVersionObject = ParseRequest(request);

            if (listVersionObject == null)
                throw new Exception("Invalid Request");

            // If the device details cannot be loaded from disk, the call throws rather than
            // producing an error response.
            MachineInfo curMachineInfo = new MachineInfo();
            if (!curMachineInfo.bloadMachineInfoFromDisk())
                throw new Exception("Failed Loading Device Information");

            // get the device id from remote device's machine info
            if (!string.IsNullOrEmpty(listVersionObject.MachineGUID))
                curMachineInfo.MachineGUID = listVersionObject.MachineGUID;

            ListVersions filesListViewManager = new ListVersions();
            filesListViewManager.SetSettings(Dalvonia.Settings.GetInstance());
            // The path is handed over through FilePath before GetVersions runs, since GetVersions
            // takes only the device info, the source device id and the restore token.
            filesListViewManager.FilePath = listVersionObject.Path;
            filesListViewManager.ListVersionsComplete += new ListVersions.ListVersionsCompleteDelegate(FilesListViewManager_eventViewFilesComplete);
            filesListViewManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(FilesListViewManager_OnlineHandlerErrorEvent);
            filesListViewManager.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(FilesListViewManager_OnlineHandlerActionProgressEvent);
            filesListViewManager.GetVersions(curMachineInfo, listVersionObject.SourceMachineGUID, listVersionObject.RestoreToken);

            return new ListResponse
            {
                ErrorCode = _errorCode,
                ErrorMessage = _errorMessage,
                ItemsXML = BuildResponse(_items)
            };
        }

        private void FilesListViewManager_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Records the error and clears the version list; BuildResponse then yields an empty
        /// versions element.
        /// </summary>
        private void FilesListViewManager_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string errorMessage)
        {
            _errorCode = enumErrorCode;
            _items = null;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// Stores only the list. _errorCode keeps its previous value, which is 0 unless an earlier
        /// error event set it.
        /// </summary>
        private void FilesListViewManager_eventViewFilesComplete(List<RestoreVersionInfo> items)
        {
            _items = items;
        }

        /// <summary>
        /// Null input counts as an empty list, so unlike a null file listing it still yields XML.
        /// Zero or one version gives a versions element with child elements and a json:Array
        /// marker. Two or more give a root element with one attribute-only versions element each.
        /// </summary>
        private string BuildResponse(IEnumerable<RestoreVersionInfo> items)
        {
            List<RestoreVersionInfo> list = new List<RestoreVersionInfo>();
            if (items != null)
                foreach (RestoreVersionInfo item in items)
                {
                    list.Add(item);
                }

            XmlDocument doc = new XmlDocument();

            if (list.Count <= 1)
            {
                //single item should return as json format
                // so we need to make it as array
                XmlElement eleFiles = doc.CreateElement(string.Empty, "versions", string.Empty);
                XmlAttribute attrib = doc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                attrib.Value = @"http://james.newtonking.com/projects/json";

                XmlAttribute jsonAttrib = doc.CreateAttribute("json", "Array", @"http://james.newtonking.com/projects/json");
                jsonAttrib.Value = @"true";
                eleFiles.SetAttributeNode(jsonAttrib);
                doc.AppendChild(eleFiles);
                doc.DocumentElement.SetAttributeNode(attrib);

                // Only the first version is written, because of the break; with none, the versions
                // element stays empty.
                foreach (RestoreVersionInfo file in list)
                {
                    eleFiles.IsEmpty = true;
                    XmlElement elePath = doc.CreateElement("version_number");
                    elePath.InnerText = file.VersionNumber.ToString();
                    eleFiles.AppendChild(elePath);

                    XmlElement eleSize = doc.CreateElement("size");
                    eleSize.InnerText = file.FileSize.ToString();
                    eleFiles.AppendChild(eleSize);

                    // Dates at or before DateTime.MinValue are sent as 0, and others as a UTC
                    // Windows file time in 100-nanosecond ticks.
                    long modTicks = (file.ModificationDate <= DateTime.MinValue) ? 0 : file.ModificationDate.ToFileTimeUtc();
                    XmlElement eleDate = doc.CreateElement("modification_date");
                    eleDate.InnerText = modTicks.ToString();
                    eleFiles.AppendChild(eleDate);
                    break;
                }
            }
            else
            {
                XmlElement eleFiles = doc.CreateElement(string.Empty, "root", string.Empty);
                doc.AppendChild(eleFiles);

                foreach (RestoreVersionInfo file in list)
                {
                    // Each version carries version_number, size and modification_date as
                    // attributes rather than as child elements.
                    XmlElement eleFileInfo = doc.CreateElement("versions");

                    eleFileInfo.SetAttribute("version_number", file.VersionNumber.ToString());
                    eleFileInfo.SetAttribute("size", file.FileSize.ToString());

                    long modTicks = (file.ModificationDate <= DateTime.MinValue) ? 0 : file.ModificationDate.ToFileTimeUtc();
                    eleFileInfo.SetAttribute("modification_date", modTicks.ToString());

                    eleFiles.AppendChild(eleFileInfo);
                }
            }

            return doc.InnerXml;
        }
    }
}
