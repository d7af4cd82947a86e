/*
 * Answers a file-listing request given as XML by parsing it into a path and options, asking
 * ListFilesForView for the entries under that path, and turning the result into an XML string.
 * ListFiles drives the flow: ParseRequest checks and normalizes the request, and the subscribed
 * event handlers store the listing or the error in instance fields. BuildResponse then reads those
 * fields once GetFilesList returns, so the response reflects the handlers only if they have run by
 * that time.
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
using FileInfoItem = Dalvonia.ListFilesForView.FileInfoItem;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListFiles
    {
        private class ListPathObject
        {
            public string Path { get; set; }
            public bool ColdStorage { get; set; }
            public bool ListDeleted { get; set; }
            public string MachineGUID { get; set; }
            public string sourceMachineGUID { get; set; }
            public string restoreToken { get; set; }
        }

        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Written by the event handlers and read by ListFiles. ListFiles does not reset them, so a
        /// reused instance keeps values from an earlier call until a handler overwrites them.
        /// </summary>
        private List<FileInfoItem> _items;
        private DalvoniaErrorCodes _errorCode;
        private string _errorMessage;

        public InvisibleListFiles()
        {
            _items = null;
            _errorCode = 0;
            _errorMessage = "";
        }

        /// <summary>
        /// Returns null when root/list/path is missing or a source device id comes without a
        /// restore token. LoadXml throws XmlException on malformed XML, and this method does not
        /// catch it. With XmlResolver null, external resources the document refers to are not
        /// fetched.
        /// </summary>
        private ListPathObject ParseRequest(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(request);


            var pathNode = doc.SelectSingleNode("root/list/path");
            if (pathNode == null) return null;

            var coldStorageNode = doc.SelectSingleNode("root/list/cold_storage");
            // cold_storage is true only for the exact text "1"; a missing node, or a value such as
            // "true", gives false.
            bool cold_storage = (coldStorageNode != null && coldStorageNode.InnerText == "1");

            var listDeletedNode = doc.SelectSingleNode("root/list/show_deleted");
            // show_deleted works the other way: a missing node means true, so deleted entries are
            // listed unless the request sends some other value, e.g. "0".
            bool list_deleted = (listDeletedNode == null || listDeletedNode.InnerText == "1");


            var machineGUIDNode = doc.SelectSingleNode("root/list/device_id");

            var sourceMachineGUIDNode = doc.SelectSingleNode("root/list/source_device_id");

            var restoreTokenNode = doc.SelectSingleNode("root/list/restore_token");

            var listPathObject = new ListPathObject();

            // Trailing slashes are trimmed before trailing backslashes, then doubled slashes
            // collapse in one left-to-right pass, e.g. "docs//work/" becomes "docs/work".
            listPathObject.Path = pathNode.InnerText.TrimEnd('/').TrimEnd('\\').Replace(@"//", @"/");
            listPathObject.ColdStorage = cold_storage;
            listPathObject.ListDeleted = list_deleted;
            listPathObject.MachineGUID = "";
            listPathObject.sourceMachineGUID = (sourceMachineGUIDNode == null) ? "" : sourceMachineGUIDNode.InnerText;
            listPathObject.restoreToken = (restoreTokenNode == null) ? "" : restoreTokenNode.InnerText;

            // A source device without a restore token rejects the whole request, which ListFiles
            // turns into an "Invalid Request" exception.
            if (string.IsNullOrEmpty(listPathObject.restoreToken) && !string.IsNullOrEmpty(listPathObject.sourceMachineGUID))
                return null;

            return listPathObject;
        }

        public ListResponse ListFiles(string request)
        {
            ListPathObject listPathObject = ParseRequest(request);

            if (listPathObject == null)
                throw new Exception("Invalid Request");

            // If the device details cannot be loaded from disk, the call throws instead of
            // returning an error response.
            MachineInfo curMachineInfo = new MachineInfo();
            if (!curMachineInfo.bloadMachineInfoFromDisk())
                throw new Exception("Failed Loading Device Information");

            // get the device id from remote device's machine info
            if (!string.IsNullOrEmpty(listPathObject.MachineGUID))
                curMachineInfo.MachineGUID = listPathObject.MachineGUID;

            ListFilesForView filesListViewManager = new ListFilesForView();
            filesListViewManager.SetSettings(Dalvonia.Settings.GetInstance());
            filesListViewManager.eventViewFilesComplete += new ListFilesForView.ListViewFilesComplete(FilesListViewManager_eventViewFilesComplete);
            filesListViewManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(FilesListViewManager_OnlineHandlerErrorEvent);
            filesListViewManager.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(FilesListViewManager_OnlineHandlerActionProgressEvent);
            // The cold-storage flag fills two arguments of GetFilesList; the source device id and
            // restore token go through as parsed, or as empty strings when absent.
            filesListViewManager.GetFilesList(curMachineInfo, listPathObject.Path, listPathObject.ColdStorage, listPathObject.ColdStorage, false,
                listPathObject.sourceMachineGUID, listPathObject.restoreToken);

            return new ListResponse
            {
                ErrorCode = _errorCode,
                ErrorMessage = _errorMessage,
                ItemsXML = BuildResponse(_items, listPathObject.ListDeleted)
            };
        }

        private void FilesListViewManager_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Records the failure and drops any listing, so BuildResponse returns an empty string for
        /// this call.
        /// </summary>
        private void FilesListViewManager_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string errorMessage)
        {
            _errorCode = enumErrorCode;
            _items = null;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// Stores the code and the entries but leaves _errorMessage unchanged; sCurrentPath is not
        /// used.
        /// </summary>
        private void FilesListViewManager_eventViewFilesComplete(DalvoniaErrorCodes code, string sCurrentPath, List<FileInfoItem> items)
        {
            _errorCode = code;
            _items = items;
        }

        /// <summary>
        /// Returns "" for null input. Otherwise deleted entries are dropped unless listDeleted is
        /// true, and the count that remains picks the layout. Zero or one entry gives a single
        /// items element with child elements. Two or more give a root element with one
        /// attribute-only items element per entry.
        /// </summary>
        private string BuildResponse(IEnumerable<FileInfoItem> items, bool listDeleted)
        {
            if (items == null)
                return "";

            List<FileInfoItem> list = new List<FileInfoItem>();
            foreach (FileInfoItem item in items)
            {
                // An entry counts as deleted when every bit of FileFlags.FlagsNumbers.Deleted is
                // set in its fileFlags.
                if (listDeleted || (item.fileFlags & FileFlags.FlagsNumbers.Deleted) != FileFlags.FlagsNumbers.Deleted)
                    list.Add(item);
            }

            XmlDocument doc = new XmlDocument();

            if (list.Count <= 1)
            {
                //single item should return as json format
                // so we need to make it as array
                XmlElement eleFiles = doc.CreateElement(string.Empty, "items", string.Empty);
                // Declares the json prefix on the root so the json:Array attribute below is bound
                // to that namespace.
                XmlAttribute attrib = doc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                attrib.Value = @"http://james.newtonking.com/projects/json";

                XmlAttribute jsonAttrib = doc.CreateAttribute("json", "Array", @"http://james.newtonking.com/projects/json");
                jsonAttrib.Value = @"true";
                eleFiles.SetAttributeNode(jsonAttrib);
                doc.AppendChild(eleFiles);
                doc.DocumentElement.SetAttributeNode(attrib);

                // Only the first kept entry is written, because of the break at the end; with zero
                // entries the items element stays empty.
                foreach (FileInfoItem file in list)
                {
                    if (!listDeleted && (file.fileFlags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted)
                        continue;

                    eleFiles.IsEmpty = true;
                    XmlElement elePath = doc.CreateElement("path");
                    // Backslashes become forward slashes, e.g. "C:\Docs\a.txt" is sent as
                    // "C:/Docs/a.txt".
                    elePath.InnerText = file.FilePath.Replace("\\", "/");
                    eleFiles.AppendChild(elePath);

                    XmlElement eleSize = doc.CreateElement("size");
                    eleSize.InnerText = file.FileSize.ToString();
                    eleFiles.AppendChild(eleSize);

                    XmlElement eleFlags = doc.CreateElement("flags");
                    eleFlags.InnerText = ((int)file.fileFlags).ToString();
                    eleFiles.AppendChild(eleFlags);

                    // A date at or before DateTime.MinValue is sent as 0; any other date becomes a
                    // UTC Windows file time, a count of 100-nanosecond ticks.
                    long modTicks = (file.modDate <= DateTime.MinValue) ? 0 : file.modDate.ToFileTimeUtc();
                    XmlElement eleDate = doc.CreateElement("date");
                    eleDate.InnerText = modTicks.ToString();
                    eleFiles.AppendChild(eleDate);
                    break;
                }
            }
            else
            {
                // With two or more entries no json:Array marker is added, and each entry carries
                // path, size, flags and date as attributes.
                XmlElement eleFiles = doc.CreateElement(string.Empty, "root", string.Empty);
                doc.AppendChild(eleFiles);

                foreach (FileInfoItem file in list)
                {
                    XmlElement eleFileInfo = doc.CreateElement("items");

                    eleFileInfo.SetAttribute("path", file.FilePath.Replace("\\", "/"));
                    eleFileInfo.SetAttribute("size", file.FileSize.ToString());
                    eleFileInfo.SetAttribute("flags", ((int)file.fileFlags).ToString());

                    long modTicks = (file.modDate <= DateTime.MinValue) ? 0 : file.modDate.ToFileTimeUtc();
                    eleFileInfo.SetAttribute("date", modTicks.ToString());

                    eleFiles.AppendChild(eleFileInfo);
                }
            }

            // InnerXml holds only the element tree, with no XML declaration, since none was added.
            return doc.InnerXml;
        }
    }
}
