/*
 * Builds a lookup of OCR-marked paths, each with its language, from an XML data-selection file,
 * then answers whether a given file falls under one of them. The constructor does all the parsing
 * once, and ISOCRFile only reads the resulting dictionary. That dictionary stays null when the
 * file is missing or fails to load, so every later query returns false with language Unknown. Keys
 * are lower-cased paths: directory entries match by prefix, file entries match exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using LanreNor;

using Dalvonia.Core.OCR.Languages;

namespace LanreNor.DataSelectionScaner
{
    /// <summary>
    /// One OCR entry: the path as stored in the lookup, the language from its "lang" attribute, and
    /// whether the item had type="1".
    /// </summary>
    public class OCRDataItem
    {
        public string Path { get; set; }
        public LanguagesEnum Language { get; set; }
        public bool Directory { get; set; }
    }

    public class OCRValidator
    {
        /// <summary>
        /// Keys are lower-cased paths; null until a data file loads successfully.
        /// </summary>
        Dictionary<string, OCRDataItem> _ocrDataItems;

        public OCRValidator(string DataXmlPath)
        {
            if (string.IsNullOrEmpty(DataXmlPath) || !File.Exists(DataXmlPath))
                return;

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(DataXmlPath);
            }
            catch (Exception)
            {
                return;
            }

            _ocrDataItems = new Dictionary<string, OCRDataItem>();
            
            XmlNodeList nodes = xmlDoc.GetElementsByTagName("Item");
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes == null)
                    continue;

                XmlAttribute exclude = node.Attributes["exclude"];
                XmlAttribute maskType = node.Attributes["masktype"];

                // Items with exclude="1" are skipped unless a nonzero masktype is present; for
                // example, exclude="1" masktype="2" is still read.
                if (exclude != null)
                {
                    int maskTypeInt = 0;
                    if (maskType != null)
                        maskTypeInt = Convert.ToInt32(maskType.Value);

                    if (Convert.ToInt32(exclude.Value) == 1 && maskTypeInt == 0)
                        continue;
                }

                bool isDir = Convert.ToInt32(node.Attributes["type"].Value) == 1;

                // Only items carrying both an "ocr" and a "lang" attribute enter the lookup, and
                // the "lang" number is cast straight to LanguagesEnum.
                if (node.Attributes["ocr"] != null)
                {
                    LanguagesEnum lang = LanguagesEnum.Unknown;

                    XmlAttribute ocrLan = node.Attributes["lang"];
                    if (ocrLan != null)
                    {
                        lang = (LanguagesEnum)Convert.ToInt32(ocrLan.Value);

                        string path = node.Attributes["path"].Value.ToLower();

                        if (isDir)
                            path = ColdStorageValidator.AddBS(path);

                        // When VolumesPopulator reports a volume path, its GetPath result is what
                        // gets stored and matched.
                        if (VolumesPopulator.Instance().IsVolumePath(path))
                            path = VolumesPopulator.Instance().GetPath(path);

                        // If a path appears twice, the first item's entry and language are kept.
                        if (!_ocrDataItems.ContainsKey(path.ToLower()))
                        {
                            OCRDataItem ocrDataItem = new OCRDataItem()
                            {
                                Path = path,
                                Directory = isDir,
                                Language = lang
                            };
                            _ocrDataItems.Add(path.ToLower(), ocrDataItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true and sets language from the first matching entry found while enumerating the
        /// lookup; on false, language stays Unknown. With followJunctions, a path that
        /// JunctionPoint reports as a junction target is matched through the reported target
        /// instead.
        /// </summary>
        public bool ISOCRFile(string originalFilePath, out LanguagesEnum language, bool followJunctions)
        {
            string junctionTarget = string.Empty;

            language = LanguagesEnum.Unknown;

            if (_ocrDataItems == null)
                return false;

            /*
             * Handle Junctions in Show All Files Mode
             */
            if (followJunctions && Dalvonia.JunctionPoint.IsJunctionTarget(originalFilePath, out junctionTarget))
            {
                // A junction with no reported target falls back to the original path.
                if (string.IsNullOrEmpty(junctionTarget))
                    junctionTarget = originalFilePath;
            }
            else
            {
                junctionTarget = originalFilePath;
            }

            bool isOCRFile = false;

            /*
             * Find file in Dictionary if ocr file
             */
            foreach (KeyValuePair<string, OCRDataItem> ocrDataItem in _ocrDataItems)
            {
                if (!ocrDataItem.Value.Directory)
                {
                    if (string.Compare(ocrDataItem.Key, junctionTarget.ToLower(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isOCRFile = true;
                        language = ocrDataItem.Value.Language;
                        break;
                    }
                }
                else
                {
                    // Directory keys match any path that starts with the key, ignoring case; for
                    // example, key "c:\docs" matches "C:\Docs\scan.pdf".
                    if (string.Compare(ocrDataItem.Key, 0, junctionTarget.ToLower(), 0, ocrDataItem.Key.Length, true) == 0)
                    {
                        isOCRFile = true;
                        language = ocrDataItem.Value.Language;
                        break;
                    }
                }
            }

            return isOCRFile;
        }
    }
}
