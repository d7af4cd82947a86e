
/*
 * Reads Item elements from an XML file and decides whether a path falls under cold storage. Items
 * marked IsColdStorage become normalized path entries, each flagged as a file or a folder. Other
 * items that are not skipped as excluded become FileFilter exemptions, which can carry extension
 * masks. IsColdStorageFile matches file entries exactly and folder entries by prefix. A folder
 * match counts only when no exemption covers the path. Only the constructor fills the two
 * collections; if the file is missing or fails to load, both stay null and IsColdStorageFile
 * returns false.
 */
using System;

using System.IO;
using System.Xml;
using System.Security.Cryptography;
using Dalvonia;
using System.Collections.Generic;

namespace LanreNor
{
    /// <summary>
    /// calss to validate the ColdStorage data by reading from the xml 
    /// </summary>
    public class ColdStorageValidator
    {
        #region Object Variables
        /// <summary>
        /// Maps each normalized cold storage path to true for a folder entry or false for a file
        /// entry. When a path repeats, the first item's flag is kept. Null until the XML loads.
        /// </summary>
        private Dictionary <string, bool> _ColdStorageDataEntries;
        /// <summary>
        /// Items not marked as cold storage. IsColdStorageFile checks them as exemptions inside a
        /// matching cold storage folder.
        /// </summary>
        private List<FileFilter> _SingleDataFiles;
        #endregion
      #region Object Methods


        /// <summary>
        /// Function to return the path with an added Backslash
        /// </summary>
        /// <param name="stPath">string to be added the backslash.</param>
        /// <returns>string -> with added backslash</returns>
        public static string AddBS(string stPath)
        {
            // Null or empty input is returned unchanged. Otherwise forward slashes become the
            // platform separator and one separator is appended if absent, so on Windows c:/data
            // becomes c:\data\.
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string retValue = stPath;
            retValue = retValue.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!retValue.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                retValue += Path.DirectorySeparatorChar;
            }

            return retValue;
        }

        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="DataXmlPath"> Path of the xml that stores the entries of cold storage</param>
        public  ColdStorageValidator(string DataXmlPath)
        {
            #region Validations

            // A missing path, a missing file or unparsable XML leaves both collections null.
            if (string.IsNullOrEmpty(DataXmlPath) || !System.IO.File.Exists(DataXmlPath)) return;
                     

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during Load.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(DataXmlPath);
            }
            catch (Exception ex)
            { return; }

            #endregion

            _ColdStorageDataEntries = new Dictionary<string, bool>();
            _SingleDataFiles = new List<FileFilter>();
            System.Xml.XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Item");
            foreach (System.Xml.XmlNode node in nodeList)
            {
 
                 bool bIsFolder ;
                 XmlAttribute attr = node.Attributes["exclude"];
                 // An item is skipped only when exclude is 1 and masktype is 0 or absent. An
                 // excluded item with another masktype is still loaded.
                 if(attr != null)
                 {
                     int maskType = 0;
                     XmlAttribute maskAttr = node.Attributes["masktype"];
                     if (maskAttr != null)
                     {
                         maskType = Convert.ToInt32(maskAttr.Value);
                     }
                     if (Convert.ToInt32(attr.Value) == 1 && maskType == 0)
                       continue;
                 }          
                 // type and path are read without null checks, so each Item must carry both. Any
                 // attribute passed to Convert.ToInt32 must hold an integer or the constructor
                 // throws.
                 bIsFolder = Convert.ToInt32(node.Attributes["type"].Value) == 1 ? true : false; 
                 bool bIsDataColdStorage = false;
                 if (node.Attributes["IsColdStorage"] != null)
                 {
                      bIsDataColdStorage = Convert.ToInt32(node.Attributes["IsColdStorage"].Value) == 1 ? true : false;
                 }

                 string mask = string.Empty;
                 XmlAttribute maskTypeAttr = node.Attributes["masktype"];
                 // The mask is read only when masktype is present and 0. Otherwise it stays empty
                 // and the filter gets a null Mask.
                 if (maskTypeAttr != null && Convert.ToInt32(maskTypeAttr.Value) == 0)
                 {
                     XmlAttribute maskAttrObj = node.Attributes["mask"];
                     if (maskAttrObj != null)
                     {
                         mask = maskAttrObj.Value;
                         mask = mask.Trim();
                     }
                 }
                 
                 // Folder paths get a trailing separator so that prefix matching cannot match
                 // c:\data\ against c:\database.
                 string path = node.Attributes["path"].Value.ToLower();
                 if(bIsFolder)
                 {
                     path = AddBS(path);
                 }
                 if(VolumesPopulator.Instance().IsVolumePath(path) )
                 {
                      path = VolumesPopulator.Instance().GetPath(path);
                 }


                 // Each backslash that follows another backslash starts a match. One character is
                 // removed per match, working from last to first so earlier indices stay valid;
                 // c:\\data becomes c:\data.
                 System.Text.RegularExpressions.Regex duplicatedRE = new System.Text.RegularExpressions.Regex(@"(?<=(\\))\1+");
                 System.Text.RegularExpressions.MatchCollection matches = duplicatedRE.Matches(path);

                 for (int i = matches.Count - 1; i >= 0; i--)
                     path = path.Remove(matches[i].Index, 1);

                // The collapse also turns a leading double backslash into one, so a single leading
                // backslash gets its partner back and \\server\share keeps its form.
                if (path.StartsWith("\\"))
                    path = path.Insert(0, "\\");

                if (bIsDataColdStorage)
                {

                    if (!_ColdStorageDataEntries.ContainsKey(path))
                    {
                        _ColdStorageDataEntries.Add(path, bIsFolder);
                    }
                }
                else
                {
                    FileFilter fileFilter = new FileFilter();
                    fileFilter.Path = path;
                    fileFilter.bIsFolder = bIsFolder;
                    fileFilter.Mask = GenerateExtensionsList(mask);
                    _SingleDataFiles.Add(fileFilter);
                }
            }
        }
        
        /// <summary>
        /// Generates the file extensions collection using the pattern 
        /// </summary>
        private List<string> GenerateExtensionsList(string stPattern)
        {
            // Turns a mask pattern into a list of extensions: *.doc;*.TXT; gives .doc and .txt.
            // Empty input yields null, which is treated as no mask.
            if (string.IsNullOrEmpty(stPattern))
                return null;

            stPattern = stPattern.Replace("*", "");
            stPattern = TrimTrailingSemiColon(stPattern);
            string[] ary = stPattern.ToLower().Split(';');
            List<string> _List = new List<string>(ary.Length);
            _List.AddRange(ary);
            return _List;
        }

        private string TrimTrailingSemiColon(string value)
        {
            // Counts trailing semicolons and spaces: "doc; ;" loses three characters and becomes
            // doc. A string made only of these characters becomes empty.
            int Total2Cut = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char current = value[i];
                if (current == ';' || current == ' ')
                    Total2Cut++;
                else
                    break;
            }

            if (Total2Cut > 0)
            {
                return value.Substring(0, value.Length - Total2Cut);
            }
            return value;
        }

        /// <summary>
        /// Checks if the given file lies in the cold storage. Used when a file is created or modified
        /// </summary>
        /// <param name="originalFilePath">full path to the file.</param>
        /// <returns>flag indicating if the file is in cold storage.</returns>
        public bool IsColdStorageFile(string originalFilePath , bool followJunctions)
        {
            string path = string.Empty;
            // When junctions are followed and a target is reported, the target is checked instead.
            // An empty target falls back to the original path.
            if (followJunctions && JunctionPoint.IsJunctionTarget(originalFilePath, out path))
            {
                if (string.IsNullOrEmpty(path))
                    path = originalFilePath;
            }

            else
                path = originalFilePath;

            bool bIsColdStorage = false;

            if (_ColdStorageDataEntries == null)
                return bIsColdStorage;

            // The result only ever changes from false to true, so any one matching entry makes the
            // path cold storage.
            foreach (KeyValuePair<string, bool> pair in _ColdStorageDataEntries)
            {
                // A file entry must equal the whole path, ignoring case.
                if (!pair.Value)// Is File
                {
                    if (string.Compare(pair.Key, path, true) != 0) // Not Equal
                        continue;

                    bIsColdStorage = true;
                    break;
                }
                else
                {
                    // A folder entry matches when it is a case-insensitive prefix of the path.
                    if (string.Compare(pair.Key, 0, path, 0, pair.Key.Length, true) != 0)
                        continue;
                    else
                    {
                        bool bFilterTypeMatch = false;
                        {
                            foreach (FileFilter fileFilter in _SingleDataFiles)
                            {
                                // A file filter exempts the path when it equals it. A folder
                                // filter exempts it when it is a prefix and either has no masks or
                                // has a mask equal to the extension, such as .doc for report.doc.
                                if (!fileFilter.bIsFolder)
                                {
                                    if (string.Compare(fileFilter.Path, path, true) == 0)
                                    {
                                        bFilterTypeMatch = true;
                                        break;
                                    }
                                    else
                                        continue;
                                }
                                else
                                {
                                    if (string.Compare(fileFilter.Path, 0, path, 0, fileFilter.Path.Length, true) != 0)
                                        continue;

                                    else
                                    {
                                        if (fileFilter.Mask != null && fileFilter.Mask.Count > 0)
                                        {
                                            foreach (string mask in fileFilter.Mask)
                                            {
                                                // Empty mask entries, such as the one from a;;b, are
                                                // skipped.
                                                if (!string.IsNullOrEmpty(mask))
                                                {
                                                    string extnsion = System.IO.Path.GetExtension(path);
                                                    if (string.Compare(mask, extnsion, true) == 0)
                                                    {
                                                        bFilterTypeMatch = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            // Scanning moves on to the next filter even after a
                                            // mask matched, and the flag stays set.
                                            continue; //outer foreach
                                        }

                                        else
                                        {

                                            bFilterTypeMatch = true;

                                            break;

                                        }

                                    }

                                }
                            }
                        }

                        // Only a folder match with no exemption marks the path as cold storage.
                        // The loop still goes on through the remaining entries.
                        if (!bFilterTypeMatch)
                            bIsColdStorage = true;
                    }
                }
            }

            return bIsColdStorage;
        }

        #endregion


     

       
    }
}
