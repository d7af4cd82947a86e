/*
 * Returns one page of the backup manager's pending files for a path query, as XML shaped for JSON
 * conversion. ListFiles parses the request into _pendingQuery and asks DalvoniaBackupManager for
 * up to Limit entries starting at Marker. BuildResponse then writes the paths along with the next
 * marker and an IsThereMore flag. The marker travels as base64 of its decimal text, and
 * UInt64.MaxValue marks the last page; ParseRequest maps that value to Int64.MaxValue on the way
 * back in. _pendingQuery is created once per instance, so a request without a query keeps the
 * values from the previous call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleListPendingFiles
    {
        public class ListResponse
        {
            public string ItemsXML { get; set; }
            public DalvoniaErrorCodes ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Query path, starting position and page size taken from the request.
        /// </summary>
        public class PendingQuery
        {
            public string Query { get; set; }
            public long Marker { get; set; }
            public int Limit { get; set; }
            public bool IsThereMore { get; set; }
        }

        private List<ListFilesForView.FileInfoItem> _items;
        private DalvoniaErrorCodes _errorCode;
        private string _errorMessage;
        private PendingQuery _pendingQuery = null;
        private DalvoniaBackupManager _backupManager = null;

        /// <summary>
        /// A null backupManager makes every ListFiles call throw.
        /// </summary>
        public InvisibleListPendingFiles(DalvoniaBackupManager backupManager)
        {
            _items = null;
            _errorCode = DalvoniaErrorCodes.NO_ERROR;
            _errorMessage = "";
            _backupManager = backupManager;

            _pendingQuery = new PendingQuery();
        }

        private void ParseRequest(string request)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(request);

            XmlNode xmlQuery = xDoc.SelectSingleNode(@"root/list/query");
            // Without a query node nothing is updated, so on a first call Query stays null and
            // Limit stays 0.
            if (xmlQuery == null) return;
            XmlNode xmlLimit = xDoc.SelectSingleNode(@"root/list/limit");
            XmlNode xmlMarker = xDoc.SelectSingleNode(@"root/list/marker");

            // Trailing slashes are trimmed, then trailing backslashes, then every "//" becomes
            // "/"; for example, "//srv//share/" gives "/srv/share".
            _pendingQuery.Query = xmlQuery.InnerText.TrimEnd('/').TrimEnd('\\').Replace("//", "/"); ;
            // Limit defaults to 1000 when absent or empty; non-numeric text throws out of
            // ListFiles.
            _pendingQuery.Limit = (xmlLimit == null || string.IsNullOrEmpty(xmlLimit.InnerText)) ? 1000 : Convert.ToInt32(xmlLimit.InnerText);
            if (xmlMarker == null || string.IsNullOrEmpty(xmlMarker.InnerText))
            {
                _pendingQuery.Marker = 0;
            }
            else
            {
                try
                {
                    // A marker this class sent for position 42 comes back as base64 of "42" and
                    // decodes to 42. The end value UInt64.MaxValue does not fit in Int64, so it
                    // becomes Int64.MaxValue. Bad base64 or a bad number resets Marker to 0.
                    UInt64 convertedMarker = Convert.ToUInt64(FromBase64(xmlMarker.InnerText));
                    if (convertedMarker == UInt64.MaxValue)
                    {
                        _pendingQuery.Marker = Int64.MaxValue;
                    }
                    else
                    {
                        _pendingQuery.Marker = (Int64)convertedMarker;
                    }
                }
                catch (Exception)
                {
                    _pendingQuery.Marker = 0;
                }
            }
        }

        public ListResponse ListFiles(string request)
        {
            // The error fields are set only in the constructor, so each response carries NO_ERROR
            // and an empty message.
            if (_backupManager == null) throw new Exception("Backup manager is not initialized");

            ParseRequest(request);
            Int64 marker = 0;
            bool isThereMore = false;
            // The next marker and isThereMore come back from the backup manager and go straight
            // into BuildResponse.
            var listing = _backupManager.lstGetPendingFilesListWithMarker(_pendingQuery.Query, _pendingQuery.Marker, _pendingQuery.Limit, out marker, out isThereMore);

            var result = new ListResponse()
            {
                ErrorCode = _errorCode,
                ErrorMessage = _errorMessage,
                ItemsXML = BuildResponse(listing, marker, isThereMore)
            };

            return result;
        }

        /// <summary>
        /// Zero or one path is written as a path element inside an items element that carries the
        /// Json.NET json:Array attribute, so a JSON conversion still gives an array. Two or more
        /// paths become repeated items elements, each with a path attribute. Both shapes end with
        /// Marker and IsThereMore.
        /// </summary>
        private string BuildResponse(IEnumerable<PendingViewItem> items, Int64 lastMarker, bool IsThereMore)
        {
            List<string> stringItems = new List<string>();
            foreach (var item in items)
            {
                stringItems.Add(item.Path);
            }

            var doc = new XmlDocument();
            if (stringItems.Count <= 1)
            {

                XmlElement xRoot = doc.CreateElement(string.Empty, "root", string.Empty);
                XmlElement xItems = doc.CreateElement("items");
                XmlAttribute jsonAttributesRoot = doc.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                jsonAttributesRoot.Value = "http://james.newtonking.com/projects/json";
                XmlAttribute is_array = doc.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                is_array.Value = "true";
                xItems.SetAttributeNode(is_array);
                xRoot.AppendChild(xItems);

                doc.AppendChild(xRoot);
                doc.DocumentElement.SetAttributeNode(jsonAttributesRoot);

                foreach (var item in stringItems)
                {
                    // With at most one path, this loop body runs no more than once.
                    xItems.IsEmpty = true;
                    XmlElement xPath = doc.CreateElement("path");
                    xPath.InnerText = item;
                    xItems.AppendChild(xPath);
                    break;
                }

                // When the backup manager reports no more items, the marker becomes
                // UInt64.MaxValue, which ParseRequest recognises on the next request.
                UInt64 marker = (UInt64)lastMarker;
                if (!IsThereMore)
                {
                    marker = UInt64.MaxValue;
                }
                XmlElement xLastMarker = doc.CreateElement("Marker");
                xLastMarker.InnerText = ToBase64(marker.ToString());
                xRoot.AppendChild(xLastMarker);

                XmlElement xIsThereMore = doc.CreateElement("IsThereMore");
                // bool.ToString writes "True" or "False".
                xIsThereMore.InnerText = IsThereMore.ToString();
                xRoot.AppendChild(xIsThereMore);
            }
            else
            {
                XmlElement xRoot = doc.CreateElement(string.Empty, "root", string.Empty);
                doc.AppendChild(xRoot);

                foreach (var item in stringItems)
                {
                    XmlElement xItems = doc.CreateElement("items");
                    xItems.SetAttribute("path", item);
                    xRoot.AppendChild(xItems);
                }

                // Same end-of-list rule as the single-item branch.
                UInt64 marker = (UInt64)lastMarker;
                if (!IsThereMore)
                {
                    marker = UInt64.MaxValue;
                }

                XmlElement xLastMarker = doc.CreateElement("Marker");
                xLastMarker.InnerText = ToBase64(marker.ToString());
                xRoot.AppendChild(xLastMarker);

                XmlElement xIsThereMore = doc.CreateElement("IsThereMore");
                xIsThereMore.InnerText = IsThereMore.ToString();
                xRoot.AppendChild(xIsThereMore);
            }
            return doc.InnerXml;
        }


        /// <summary>
        /// For the digit strings this class encodes, ASCII here and UTF-8 in FromBase64 map to the
        /// same bytes, so a marker round-trips.
        /// </summary>
        public static string ToBase64(string text)
        {
            try
            {
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Invalid base64 throws FormatException; ParseRequest catches it and resets the marker to
        /// 0.
        /// </summary>
        public static string FromBase64(string text)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
