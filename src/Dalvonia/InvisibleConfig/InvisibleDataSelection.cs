/*
 * Decides whether a backup data selection sent as XML differs from the last saved one, and if so
 * turns it into backup rules and a policy. ApplySelections compares the new XML with the saved
 * file through CompareSelections, and ParseXML turns both sides into smart-selection flags plus
 * instant and cold path lists. When they differ, SaveSelections parses the XML again, drops cold
 * paths that are also instant ones and builds one rule per data path and custom path. It then
 * writes the data XML, stores the raw selection XML as the new saved copy, and hands the instant
 * categories and both path lists to Policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleDataSelection
    {
        /// <summary>
        /// Bit flags of the data categories chosen for instant backup. A category counts as
        /// selected when all of its bits are set here.
        /// </summary>
        public DalvoniaDataManager.DalvoniaData InstantSmartSelections { get; set; }
        public DalvoniaDataManager.DalvoniaData ColdSmartSelections { get; set; }
        /// <summary>
        /// Custom paths, split by the cold attribute. Folder entries already carry the
        /// PathHelper.AddBS form given by ParseXML.
        /// </summary>
        public List<PathItems> InstantPaths { get; set; }
        public List<PathItems> ColdPaths { get; set; }
        public bool RunBackupNow { get; set; }

        /// <summary>
        /// Equality ignores IncludeSub and compares Path case-insensitively under the invariant
        /// culture, so C:\Data\ and c:\data\ match when both are folders in the same storage.
        /// Except in CompareSelections relies on this.
        /// </summary>
        public class PathItems : IEquatable<PathItems>
        {
            public string Path { get; set; }
            public bool IsFolder { get; set; }
            public bool IncludeSub { get; set; }
            public bool IsCold { get; set; }


            public PathItems()
            {
                Path = "";
                IsFolder = false;
                IsCold = false;
            }

            public bool Equals(PathItems other)
            {
                if (other == null)
                { return false; }

                if (string.Compare(Path, other.Path, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0
                    && IsFolder.Equals(other.IsFolder)
                    && IsCold.Equals(other.IsCold))
                    return true;

                return false;
            }

            public override int GetHashCode()
            {
                int hashProductName = Path == null ? 0 : Path.GetHashCode();
                //Get hash code for the Code field.
                int hashProductCode = IsFolder.GetHashCode();

                return hashProductName ^ hashProductCode;
            }
        }

        /// <summary>
        /// A new selection starts with empty path lists, no smart categories and RunBackupNow on.
        /// </summary>
        public InvisibleDataSelection()
        {
            InstantSmartSelections = DalvoniaDataManager.DalvoniaData.None;
            ColdSmartSelections = DalvoniaDataManager.DalvoniaData.None;
            InstantPaths = new List<PathItems>();
            ColdPaths = new List<PathItems>();
            RunBackupNow = true;
        }

        /// <summary>
        /// Builds a fresh object from the XML and leaves this instance's lists untouched. Malformed
        /// XML or a non-numeric smart-selection value throws, and it is not caught here.
        /// </summary>
        private InvisibleDataSelection ParseXML(string xml)
        {
            InvisibleDataSelection DSObj = new InvisibleDataSelection();
            XmlDocument spec = new XmlDocument();
            spec.LoadXml(xml);


            System.Xml.XmlNode node;

            // In system-backup mode the smart selections are forced to None whatever the XML says.
            // Only custom paths then count, both for comparing and for saving.
            if (Settings.GetInstance().IsSystemBackup())
            {
                DSObj.InstantSmartSelections = DalvoniaDataManager.DalvoniaData.None;
                DSObj.ColdSmartSelections = DalvoniaDataManager.DalvoniaData.None;
            }
            else
            {
                node = spec.SelectSingleNode("root/data/smartselection");
                if (node != null)
                {
                    // The element text is taken as the raw integer flag value; for example,
                    // Desktop|Documents written as its number selects both categories.
                    DSObj.InstantSmartSelections = (DalvoniaDataManager.DalvoniaData)Convert.ToInt32(node.InnerText);
                }

                node = spec.SelectSingleNode("root/data/smartselection_cold");
                if (node != null)
                {
                    DSObj.ColdSmartSelections = (DalvoniaDataManager.DalvoniaData)Convert.ToInt32(node.InnerText);
                }
            }

            node = spec.SelectSingleNode("root/data/forcerunbackup");
            if (node == null)
            {
                RunBackupNow = false;
            }
            else
            {
                RunBackupNow = node.InnerText.CompareTo("true") == 0;
            }




            // Items without a non-empty path attribute are skipped silently. The folder and cold
            // attributes are true only for the exact text "1"; "true" or a missing attribute means
            // false.
            XmlNodeList nodeList = spec.SelectNodes("root/data/paths/item");
            if (nodeList != null)
            {
                foreach (XmlNode xmlNode in nodeList)
                {
                    if (xmlNode.Attributes != null && xmlNode.Attributes.Count != 0 && xmlNode.Attributes["path"] != null)
                    {
                        string strPath = xmlNode.Attributes["path"].Value;
                        if (!string.IsNullOrEmpty(strPath))
                        {
                            PathItems oPath = new PathItems();
                            oPath.Path = strPath;

                            if (xmlNode.Attributes["folder"] != null)
                                oPath.IsFolder = xmlNode.Attributes["folder"].Value == "1";

                            if (xmlNode.Attributes["cold"] != null)
                                oPath.IsCold = xmlNode.Attributes["cold"].Value == "1";

                            // Folder paths go through PathHelper.AddBS here so that saved and new
                            // selections are in the same form when compared.
                            if (oPath.IsFolder)
                                oPath.Path = PathHelper.AddBS(oPath.Path);

                            if (oPath.IsCold == true)
                            {
                                DSObj.ColdPaths.Add(oPath);
                            }
                            else
                            {
                                DSObj.InstantPaths.Add(oPath);
                            }
                        }
                    }
                }
            }

            return DSObj;
        }

        /// <summary>
        /// Returns null when no saved file exists or when it serialises to an empty string. A file
        /// that is not valid XML makes Load throw.
        /// </summary>
        private InvisibleDataSelection LoadSavedSelections()
        {
            if (!System.IO.File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath))
                return null;

            XmlDocument doc = new XmlDocument();
            doc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath);
            if (!String.IsNullOrEmpty(doc.OuterXml))
            {
                return ParseXML(doc.OuterXml);
            }
            return null;
        }

        /// <summary>
        /// Returns POLICY_DIFFERS on the first mismatch and also when nothing has been saved yet,
        /// so the first selection applied is always saved.
        /// </summary>
        public PolicyErrors CompareSelections(string newSelectionsXml)
        {
            InvisibleDataSelection oldDsObj = LoadSavedSelections();
            if (oldDsObj == null)
            {
                return PolicyErrors.POLICY_DIFFERS;
            }

            InvisibleDataSelection newDsObj = ParseXML(newSelectionsXml);

            if (newDsObj.InstantSmartSelections != oldDsObj.InstantSmartSelections)
                return PolicyErrors.POLICY_DIFFERS;

            if (newDsObj.ColdSmartSelections != oldDsObj.ColdSmartSelections)
                return PolicyErrors.POLICY_DIFFERS;

            // Lists match when their sizes are equal and every new item has an equal old item,
            // ignoring order. Old [A, B] against new [B, A] gives equal counts and an empty
            // Except, so they match.
            if (newDsObj.InstantPaths.Count() != oldDsObj.InstantPaths.Count() || (newDsObj.InstantPaths.Except(oldDsObj.InstantPaths).Any()))
                return PolicyErrors.POLICY_DIFFERS;

            if (newDsObj.ColdPaths.Count() != oldDsObj.ColdPaths.Count() || (newDsObj.ColdPaths.Except(oldDsObj.ColdPaths).Any()))
                return PolicyErrors.POLICY_DIFFERS;

            return PolicyErrors.POLICY_SAME;
        }

        /// <summary>
        /// Returns false on any exception. Steps already finished, such as the data XML written by
        /// the generator, are not undone.
        /// </summary>
        private bool SaveSelections(string newXML)
        {
            try
            {
                // for check the mapped drive
                InvisibleMappedDrives.GetInstance().ReloadMappedDrives(true);

                // Parsed again here instead of reusing the object from CompareSelections, and
                // FilterColdStorage then changes only this copy.
                InvisibleDataSelection dsObj = ParseXML(newXML);

                //Filter the cold folders to exclude items existing in hot
                dsObj.FilterColdStorage();

                DalvoniaDataManager dataManager = new DalvoniaDataManager();
                //generate rule list for selected data
                List<SingleRuleItem> data = new List<SingleRuleItem>();

                Array dalvoniaDatas = Enum.GetValues(typeof(DalvoniaDataManager.DalvoniaData));

                //First Add instant selected data 
                foreach (DalvoniaDataManager.DalvoniaData dt in dalvoniaDatas)
                {
                    // A value passes when all of its bits are set in the instant flags, so an enum
                    // value of zero would pass for any selection.
                    if ((dt & dsObj.InstantSmartSelections) != dt)
                        continue;

                    List<DalvoniaDataManager.ZDataObj> dataObjects = dataManager.GetDataObject(dt);
                    foreach (DalvoniaDataManager.ZDataObj dObj in dataObjects)
                    {
                        foreach (DalvoniaDataManager.ZDataObj.ZPath dPath in dObj.DataPaths)
                        {
                            // Each data path becomes one rule carrying the category's extension
                            // mask. The rule type depends on whether the path includes subfolders.
                            SingleRuleItem aDSrule = new SingleRuleItem(dPath.stPath, false, dt, dPath.IsLibrary, dPath.LibraryID, dPath.bIncludeSub ? RuleItem.RuleType.Map_Import_Include_Subfolders : RuleItem.RuleType.Map_Import_Excluded_Subfolders);
                            if (dObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Include)
                            {
                                aDSrule.AddIncludeExtension(dObj.Mask.stMask);
                            }
                            else
                            {
                                aDSrule.AddExcludedExtension(dObj.Mask.stMask);
                            }

                            data.Add(aDSrule);
                        }
                    }
                }

                //Cold, Add cold selected data
                foreach (DalvoniaDataManager.DalvoniaData dt in dalvoniaDatas)
                {
                    // Same test against the cold flags. The cold rules differ only by the trailing
                    // true argument.
                    if ((dt & dsObj.ColdSmartSelections) != dt)
                        continue;

                    List<DalvoniaDataManager.ZDataObj> dataObjects = dataManager.GetDataObject(dt);
                    foreach (DalvoniaDataManager.ZDataObj dObj in dataObjects)
                    {
                        foreach (DalvoniaDataManager.ZDataObj.ZPath dPath in dObj.DataPaths)
                        {
                            SingleRuleItem aDSrule = new SingleRuleItem(dPath.stPath, false, dt, dPath.IsLibrary, dPath.LibraryID, dPath.bIncludeSub ? RuleItem.RuleType.Map_Import_Include_Subfolders : RuleItem.RuleType.Map_Import_Excluded_Subfolders, true);
                            if (dObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Include)
                            {
                                aDSrule.AddIncludeExtension(dObj.Mask.stMask);
                            }
                            else
                            {
                                aDSrule.AddExcludedExtension(dObj.Mask.stMask);
                            }

                            data.Add(aDSrule);
                        }
                    }
                }

                // Custom paths are added after the smart categories. Folders become
                // include-subfolders rules and files become excluded-subfolders rules, with no
                // category or library.
                data.AddRange(dsObj.InstantPaths.Select(pathItem => new SingleRuleItem(pathItem.Path, false, default(DalvoniaDataManager.DalvoniaData), false, "",
                    (pathItem.IsFolder) ? RuleItem.RuleType.Map_Import_Include_Subfolders : RuleItem.RuleType.Map_Import_Excluded_Subfolders)));

                data.AddRange(dsObj.ColdPaths.Select(pathItem => new SingleRuleItem(pathItem.Path, false, default(DalvoniaDataManager.DalvoniaData), false, "",
                    (pathItem.IsFolder) ? RuleItem.RuleType.Map_Import_Include_Subfolders : RuleItem.RuleType.Map_Import_Excluded_Subfolders, true)));


                // Generates the data XML from the full rule list. The saved selection copy below
                // is written only if this succeeds.
                DataXMLGenerator dataXMLGen = new DataXMLGenerator(true);
                dataXMLGen.vGenerateDataXMLEx(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, data);

                
                //there could be a problem when we start the software and the task runs
                //as we save the invisible data selection file and force run backup
                //then start the backup software (gui)
                //the task run kills the software , after that, when the software tries to get and apply
                //data, it will get data since it's saved in the client data selection.

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(newXML);
                // LoadSavedSelections reads this copy on the next compare, so once it is written
                // the same XML counts as unchanged.
                Settings.SaveXml(xmlDoc, Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath);

                ApplyDataOnPolicy(dsObj);
                return true;
            }
            catch (Exception)
            {            }
            return false;
        }

        /// <summary>
        /// Maps each instant category flag to a named entry set to 1 or 0. Enum values without a
        /// case here get no entry. Cold smart selections are not passed on; None is sent in their
        /// place.
        /// </summary>
        private void ApplyDataOnPolicy(InvisibleDataSelection DSObj)
        {
            Dictionary<string, int> dataCategoriesSelected = new Dictionary<string, int>();

            Array dalvoniaDatas = Enum.GetValues(typeof(DalvoniaDataManager.DalvoniaData));

            foreach (DalvoniaDataManager.DalvoniaData dt in dalvoniaDatas)
            {
                int bChecked = ((dt & DSObj.InstantSmartSelections) == dt ? 1 : 0);
                switch (dt)
                {
                    case DalvoniaDataManager.DalvoniaData.Desktop:
                        dataCategoriesSelected["Desktop"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.EMail:
                        dataCategoriesSelected["Mail"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Documents:
                        dataCategoriesSelected["Documents"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Bookmarks:
                        dataCategoriesSelected["Bookmarks"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Images:
                        dataCategoriesSelected["Photos"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Music:
                        dataCategoriesSelected["Music"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Videos:
                        dataCategoriesSelected["Videos"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Spreadsheet:
                        dataCategoriesSelected["Office"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Finacial:
                        dataCategoriesSelected["Financial"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Books:
                        dataCategoriesSelected["Books"] = bChecked;
                        break;
                    case DalvoniaDataManager.DalvoniaData.Others:
                        dataCategoriesSelected["Miscellaneous"] = bChecked;
                        break;
                }
            }

            List<string> customBackupFolders = new List<string>();
            foreach (PathItems pathItem in DSObj.InstantPaths)
            {
                // Folder paths are passed through PathHelper.AddBS again before being handed to
                // Policy.
                var path = pathItem.IsFolder ? PathHelper.AddBS(pathItem.Path) : pathItem.Path;
                customBackupFolders.Add(path);
            }

            List<DalvoniaDataManager.ColdStorageDataObject> customColdBackupFolders = new List<DalvoniaDataManager.ColdStorageDataObject>();
            foreach (PathItems pathItem in DSObj.ColdPaths)
            {
                var path = pathItem.IsFolder ? PathHelper.AddBS(pathItem.Path) : pathItem.Path;
                // Each cold path becomes a Customized_Copy object whose Name is the path itself.
                DalvoniaDataManager.ColdStorageDataObject data = new DalvoniaDataManager.ColdStorageDataObject()
                {
                    Path = path,
                    Name = path,
                    dataType = DalvoniaDataManager.DalvoniaData.Customized_Copy
                };
                customColdBackupFolders.Add(data);
            }

            Policy policy = new Policy();
            policy.ApplyDataonPolicy(dataCategoriesSelected, customBackupFolders, false, customColdBackupFolders, DalvoniaDataManager.DalvoniaData.None);
        }

        private void FilterColdStorage()
        {
            // Drops cold entries that also appear as instant ones, matching the path
            // case-insensitively together with IsFolder. An instant folder D:\Work\ removes a cold
            // folder d:\work\, while a cold file entry with that path stays.
            ColdPaths.RemoveAll(x => InstantPaths.Exists(y => string.Compare(y.Path, x.Path, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0 && y.IsFolder == x.IsFolder));
        }

        /// <summary>
        /// Returns false, with forceRunNow false, for empty input. An unchanged selection returns
        /// true without saving, with forceRunNow false. Otherwise forceRunNow comes from
        /// forcerunbackup and the result is that of SaveSelections. Exceptions from
        /// CompareSelections, such as malformed XML, reach the caller.
        /// </summary>
        public bool ApplySelections(string SelectionXml, out bool forceRunNow)
        {
            forceRunNow = false;
            if (String.IsNullOrEmpty(SelectionXml))
                return false;

            //only if the xml selection differs, we save it and apply it
            if (CompareSelections(SelectionXml) != PolicyErrors.POLICY_SAME)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(SelectionXml);
                    System.Xml.XmlNode node = doc.SelectSingleNode("root/data/forcerunbackup");
                    if (node == null)
                    {
                        forceRunNow = false;
                    }
                    else
                    {
                        // Only the exact, case-sensitive text "true" turns it on, while "True" or
                        // "1" leave it false. A parse error here is swallowed, leaving it false
                        // before saving.
                        forceRunNow = node.InnerText.CompareTo("true") == 0;
                    }
                }
                catch (Exception)
                { }
                return SaveSelections(SelectionXml);
            }
            return true;
        }
    }
}
