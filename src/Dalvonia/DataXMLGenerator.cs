/*
 * Turns a policy XML document into a list of backup rules, writes them out as a data XML file, and
 * maintains the auto-exclude and queue XML files. vParsePolicy must run first. It walks the
 * children of the policy's Data element, then its Filters, FiltersCS and OCRFilters sections, and
 * appends every rule it builds to the shared m_rules list, collecting GlobalExclude extensions
 * into m_globallyExcludedExt as it goes. vGenerateDataXML then flags OCR rules that sit under a
 * non-OCR rule, drops paths listed in the auto-exclude file, and has each remaining rule write
 * itself under one Data root. Static helpers expand FOLDERID_ and LIBRARYID_ placeholders into
 * real folders, resolve volume IDs, and add or strip trailing separators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvonia;
using System.Collections;
using System.Xml;
using System.IO;
using Languages = Dalvonia.Core.OCR.Languages;
using LanreNor;


namespace Dalvonia
{
    public class DataXMLGenerator
    {
        /// <summary>
        /// Rules gathered by vParsePolicy from every policy section, in parse order.
        /// vGenerateDataXML writes them and isOCRAndBackup scans them. Every entry this class adds
        /// is a SingleRuleItem, which the later casts rely on.
        /// </summary>
        List<RuleItem> m_rules;
        /// <summary>
        /// Policy document loaded by the constructor. It stays empty when the constructor is told
        /// not to load it, and then every tag lookup on it finds nothing.
        /// </summary>
        XmlDocument m_policyXML;
        /// <summary>
        /// Extensions from the policy's GlobalExclude node. AddSmartSelectionRule and the
        /// custom-item and cold-storage builders copy them into the rules they build at that moment
        /// (only folder rules for the latter two). Only rules built after the GlobalExclude node
        /// was parsed receive them.
        /// </summary>
        List<string> m_globallyExcludedExt;
        /// <summary>
        /// Settings singleton captured once. Its path set names the policy, data, auto-exclude and
        /// smart-selection files used here.
        /// </summary>
        Settings oSettings;

        /// <summary>
        /// Library identifiers that GetFilteredPath hands to GetLibraryFolders when the filter
        /// equals one of the LIBRARYID_ names. They are parsed as GUIDs for SHGetKnownFolderPath.
        /// </summary>
        public const string GUID_DOCS_LIBRARY = "7B0DB17D-9CD2-4A93-9733-46CC89022E7C";
        public const string GUID_MUSIC_LIBRARY = "2112AB0A-C86A-4FFE-A368-0DE96E47012E";
        public const string GUID_PICTURES_LIBRARY = "A990AE9F-A03B-4E80-94BC-9912D7504104";
        public const string GUID_RECTV_LIBRARY = "1A6FDBA2-F42D-4358-A798-B74D745926C5";
        public const string GUID_SAVEDPICS_LIBRARY = "E25B5812-BE88-4bd9-94B0-29233477B6C3";
        public const string GUID_VIDEOS_LIBRARY = "491E922F-5643-4AF4-A7EB-4E7A138D8174";

        /// <summary>
        ///  If false, policy.xml is not loaded and only the variables are initialized.
        /// </summary>
        /// <param name="bLoadPolicy">  </param>
        public DataXMLGenerator(bool bLoadPolicy = true)
        {
            // Loading here means a missing or malformed policy file makes the constructor throw.
            // Passing false leaves m_policyXML empty, which suits callers that only use the
            // exclude-file, queue or generation helpers.
            oSettings = Settings.GetInstance();
            m_policyXML = new XmlDocument();
            // With no resolver, loading the policy does not fetch external DTDs or entities that
            // the file references.
            m_policyXML.XmlResolver = null;
            if (bLoadPolicy)
                m_policyXML.Load(oSettings._DalvoniaPaths.PolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_globallyExcludedExt = new List<string>();
        }

        /// <summary>
        /// Builds OCR rules from the OCRFilters section without adding them to m_rules. Returns
        /// null when the section is absent and an empty list when it has no children. Because the
        /// catch swallows everything, a failure returns whatever rules were collected before it.
        /// </summary>
        public List<SingleRuleItem> GetOCRRules()
        {
            List<SingleRuleItem> rules = null;
            try
            {
                XmlNodeList xOCRFilters = m_policyXML.GetElementsByTagName("OCRFilters");

                // A null result lets callers tell a missing OCRFilters element apart from one that
                // exists but yields no rules.
                if (xOCRFilters.Count == 0)
                    return null;

                rules = new List<SingleRuleItem>();

                XmlNode xOCRFiltersNode = xOCRFilters[0];

                if (xOCRFiltersNode.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in xOCRFiltersNode.ChildNodes)
                    {
                        // The fourth argument marks the filter as OCR, so GetCustomPolicyFilter
                        // also reads the Language attribute and attaches the mask extensions. A
                        // null result, for example from a $ALL$ path or from an exclude mask with
                        // no extensions, is skipped.
                        List<SingleRuleItem> ocr = GetCustomPolicyFilter(n, false, false, true);
                        if (ocr != null)
                            rules.AddRange(ocr);
                    }
                }
            }
            catch (Exception) { }

            return rules;
        }

        /// <summary>
        /// Parses policy.xml file in order to prepare files and folders for data.xml generation.
        /// </summary>
        public void vParsePolicy()
        {
            // Parses in a fixed order: the children of the first Data element, then the Filters,
            // FiltersCS and OCRFilters sections, appending to m_rules throughout. m_rules is never
            // cleared here, so a second call appends the same rules again.
            try
            {
                // The whole policy text is written to the log before parsing starts.
                Settings.GetInstance().WriteLog("Begin parsing policy: " + m_policyXML.InnerText);
                XmlNodeList xRulesList = m_policyXML.GetElementsByTagName("Data");

                // Sets the static data source on Profile, built from the smart-selection file and
                // this policy document. It is assigned before any Data child is handled, including
                // the BlackBerry branch that calls Profile.Create.
                ProfileDataSource profileDataSource = new XmlProfileDataSource(oSettings._DalvoniaPaths.SmartSelectionXMLPath, m_policyXML);
                Profile.s_DataSource = profileDataSource;

                Settings.GetInstance().WriteLog("Data nodes found: " + xRulesList.Count);
                if (xRulesList.Count > 0)
                {
                    // Only the first Data element is read; any further Data elements are ignored.
                    XmlNode xRulesNode = xRulesList[0];
                    if (xRulesNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode curTag in xRulesNode.ChildNodes)
                        {
                            // Each child has its own try block, so a bad node is logged and
                            // skipped while the remaining Data children are still parsed.
                            try
                            {
                                RuleItem rule = null;

                                string nodeName = curTag.Name;

                                Settings.GetInstance().WriteLog("Current node: " + nodeName);

                                // Tag names in this chain are compared case-insensitively, so
                                // globalexclude and GlobalExclude are handled the same way.
                                if (nodeName.Equals("GlobalExclude", StringComparison.OrdinalIgnoreCase))
                                {
                                    Settings.GetInstance().WriteLog("Found global exclude node: " + curTag.InnerText);
                                    string exclusions = curTag.InnerText;

                                    // The text is a semicolon list, and RemoveEmptyEntries drops
                                    // empty pieces. For example "tmp;;bak;" yields tmp and bak in
                                    // that order; duplicates are kept.
                                    string[] excluded = exclusions.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string globalExcEntry in excluded)
                                    {
                                        if (string.IsNullOrEmpty(globalExcEntry))
                                            continue;

                                        try
                                        {
                                            // Entries are stored verbatim, including any leading
                                            // dot or surrounding spaces. Later they are handed to
                                            // AddExcludedExtension.
                                            m_globallyExcludedExt.Add(globalExcEntry);
                                        }
                                        catch (Exception ex)
                                        {
                                            Settings.GetInstance().WriteLogException("Exception parsing global exclude entry", ex);
                                        }
                                    }
                                }
                                else if (nodeName.Equals("CSSS", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        Settings.GetInstance().WriteLog("Found CSSS node: " + curTag.InnerText); 
                                        // The text is read as an integer and cast to the data
                                        // flags enum, and AddColdSmartSelections handles every
                                        // flag bit set in it. Non-numeric text makes
                                        // Convert.ToInt32 throw, and the catch below logs it.
                                        if (!string.IsNullOrEmpty(curTag.InnerText))
                                            AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)(Convert.ToInt32(string.IsNullOrEmpty(curTag.InnerText) ? "0" : curTag.InnerText)), false); // CS Const
                                    }
                                    catch (Exception ex)
                                    {
                                        Settings.GetInstance().WriteLogException("Exception parsing CSSS entry", ex);
                                    }
                                }
                                else if (nodeName.Equals("CustomItems", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        Settings.GetInstance().WriteLog("Found CustomItems/CSSS node: " + curTag.InnerText); 
                                        //CSSS
                                        XmlNode xNodeCSSS = curTag.SelectSingleNode("CSSS");
                                        if (xNodeCSSS!=null)
                                            AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)(Convert.ToInt32(string.IsNullOrEmpty(xNodeCSSS.InnerText) ? "0" : xNodeCSSS.InnerText)), false);
                                    }
                                    catch (Exception ex)
                                    {
                                        Settings.GetInstance().WriteLogException("Exception parsing CSSS entry 2", ex);
                                    }

                                    // This runs even when the CSSS step above failed, because that
                                    // step has its own catch. vAddCustomItemRules skips the CSSS
                                    // child itself.
                                    vAddCustomItemRules(curTag, false);
                                }
                                else if (nodeName.Equals("CustomExcludeItems", StringComparison.OrdinalIgnoreCase))
                                {
                                    // CustomExcludeItems is only logged; no rules come from it.
                                    Settings.GetInstance().WriteLog("Found CustomExcludeItems node: " + curTag.InnerText); 
                                }
                                else
                                {
                                    Settings.GetInstance().WriteLog(string.Format("Found  {0} node: {1}", nodeName, curTag.InnerText)); 
                                    // Every other tag is read as a switch. Any non-zero number
                                    // selects it and zero skips it. Non-numeric or out-of-range
                                    // text throws, and the per-node catch logs it.
                                    bool bSelected = (Convert.ToInt16(curTag.InnerText) == 0) ? false : true;

                                    if (bSelected == false)
                                        continue;
                                    // Each selectable name maps to one smart-selection data type.
                                    // iPhone produces nothing, BlackBerry only creates a profile,
                                    // and unknown names fall through with nothing added.
                                    if (nodeName.Equals("dr", StringComparison.OrdinalIgnoreCase))
                                    {
                                        //we have no need for such node since it writes nothing in the data xml
                                    }
                                    else if (nodeName.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // AddSmartSelectionRule asks DalvoniaDataManager for this
                                        // type's data objects and adds one rule per data path,
                                        // each carrying the global exclusions collected so far.
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Desktop);
                                    }
                                    else if (nodeName.Equals("mail", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Email);
                                    }
                                    else if (nodeName.Equals("documents", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Documents);
                                    }
                                    else if (nodeName.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Bookmarks);
                                    }
                                    else if (nodeName.Equals("Photos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Photos);
                                    }
                                    else if (nodeName.Equals("Music", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Music);
                                    }
                                    else if (nodeName.Equals("Videos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Videos);
                                    }
                                    else if (nodeName.Equals("Office", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Office);
                                    }
                                    else if (nodeName.Equals("Financial", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Financial);
                                    }
                                    else if (nodeName.Equals("Books", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Books);
                                    }
                                    else if (nodeName.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Misc);
                                    }
                                    else if (nodeName.Equals("iPhone", StringComparison.OrdinalIgnoreCase))
                                    {
                                    }
                                    else if (nodeName.Equals("BlackBerry", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Creates the profile by name; no rule is added to m_rules
                                        // for this node.
                                        Profile profile = Profile.Create("Blackberry", false);
                                    }
                                }

                                if (rule != null)
                                    m_rules.Add(rule);
                            }
                            catch (Exception ex)
                            {
                                Settings.GetInstance().WriteLogException("DataXMLHandler --- parseplociy Exception when parsing curTag  ::: " + curTag.Name + "Exception Message ::: " + ex.Message, ex);
                            }

                        }

                    }

                }

                //add custom policy
                XmlNodeList xCustomPolicyList = m_policyXML.GetElementsByTagName("Filters");

                Settings.GetInstance().WriteLog("Filters count: " + xCustomPolicyList.Count); 
                // Only the first Filters element is read. Each child becomes zero or more rules
                // through GetCustomPolicyFilter, one per resolved path, with neither cold storage
                // nor OCR set.
                if (xCustomPolicyList.Count > 0)
                {
                    XmlNode xCustomPolicyNode = xCustomPolicyList[0];
                    Settings.GetInstance().WriteLog("Filters children count: " + xCustomPolicyNode.ChildNodes.Count); 
                    if (xCustomPolicyNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode n in xCustomPolicyNode.ChildNodes)
                        {
                            Settings.GetInstance().WriteLog("Applying filter: " + n.InnerText); 
                            List<SingleRuleItem> customFilter = GetCustomPolicyFilter(n, false, false);

                            if (customFilter != null)
                            {
                                Settings.GetInstance().WriteLog("Applying rules: " + customFilter.Count); 
                                // OfType<RuleItem> converts the SingleRuleItem list into the
                                // element type that AddCustomPolicyFilters takes.
                                // GetCustomPolicyFilter never puts null entries in its list, so
                                // nothing is dropped.
                                AddCustomPolicyFilters(customFilter.OfType<RuleItem>().ToList());
                            }
                        }
                    }
                }

                //add cold smart selection section
                XmlNodeList xNodeCSSelections = m_policyXML.GetElementsByTagName("FiltersCS");

                Settings.GetInstance().WriteLog("FiltersCS count: " + xNodeCSSelections.Count); 
                if (xNodeCSSelections.Count > 0)
                {
                    XmlNode xNode = xNodeCSSelections[0];
                    Settings.GetInstance().WriteLog("FiltersCS children count: " + xNode.ChildNodes.Count); 
                    if (xNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode n in xNode.ChildNodes)
                        {
                            Settings.GetInstance().WriteLog("Applying filter: " + n.InnerText); 
                            // Same as the Filters pass, but the third argument marks every
                            // resulting rule as cold storage.
                            List<SingleRuleItem> customFilter = GetCustomPolicyFilter(n, false, true); // cs

                            if (customFilter != null)
                            {
                                Settings.GetInstance().WriteLog("Applying rules: " + customFilter.Count); 
                                AddCustomPolicyFilters(customFilter.OfType<RuleItem>().ToList());
                            }
                        }
                    }
                }

                // OCR filters are added to m_rules here as well. That lets isOCRAndBackup later
                // compare them against the non-OCR rules gathered above.
                XmlNodeList xNodeOCRRules = m_policyXML.GetElementsByTagName("OCRFilters");
                if (xNodeOCRRules.Count > 0)
                {
                    XmlNode xOCR = xNodeOCRRules[0];
                    if (xOCR.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode n in xOCR.ChildNodes)
                        {
                            List<SingleRuleItem> ocr = GetCustomPolicyFilter(n, false, false, true);

                            if (ocr != null)
                                AddCustomPolicyFilters(ocr.OfType<RuleItem>().ToList());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-node blocks stops the remaining sections and leaves
                // m_rules with whatever was added so far. Examples are building the profile data
                // source or reading a filter section.
                Settings.GetInstance().WriteLogException("DataXMLHandler --- parseplociy Exception ::: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Generates data.xml file from previously parsed policy.xml file.
        /// </summary>
        /// <returns>Indicator for function success or failure.</returns>
        public bool vGenerateDataXML(string sPathToSave)
        {
            // Writes m_rules, so vParsePolicy must have run on this instance first; with an empty
            // list the output is a bare Data root. Any exception is logged and the method returns
            // false, including one from the SingleRuleItem casts or from the save.
            try
            {
                //load volumes
                VolumesPopulator.Instance().LoadVolumes();

                //detect local drivers
                List<DiskDrive> lstNonLocalDrives = LocalDrivesDetection.GetNonLocalDrives();

                // The non-local drive list is passed to every WriteToXML call below. It is logged
                // here one drive letter per line.
                Settings.GetInstance().WriteLog("Number of non local drives detected: " + lstNonLocalDrives.Count); 
                foreach (DiskDrive drive in lstNonLocalDrives)
                {
                    Settings.GetInstance().WriteLog("Found non-local drive: " + drive.DriveLetter); 
                }

                XmlDocument doc = new XmlDocument();
                // Every rule writes into this one Data element through the ref parameter.
                XmlElement xElement = doc.CreateElement("Data"); //xRoot node

                //Populate manually excluded
                List<string> m_manuallyExcluded = LoadManuallyExcludedFiles();

                // The manual exclusion list is lower-cased, and its folder entries end in a
                // separator. The rule path below is normalised the same way before each lookup.
                foreach (RuleItem item in m_rules)
                {
                    // Must run for each rule before it writes, so WriteToXML sees the
                    // OCR-and-backup flag. The flag can only become true for OCR rules.
                    item.bBackupAndOCR = this.isOCRAndBackup((SingleRuleItem)item);

                    string p = ((SingleRuleItem)item).m_sItemPath;

                    // Folders that exist on disk get a trailing separator to match how folder
                    // entries are stored in the exclusion list. For example C:\Data becomes
                    // C:\Data\ and is then looked up as c:\data\.
                    if (Directory.Exists(p))
                        p = PathHelper.AddBS(p);

                    // The lookup is an exact match after lower-casing, so an excluded folder entry
                    // does not exclude rules for paths beneath it.
                    if (m_manuallyExcluded.Contains(p.ToLowerInvariant()))
                    {
                        Settings.GetInstance().WriteLog("Skip adding path to DataXML as its manually excluded. Path: " + ((SingleRuleItem)item).m_sItemPath); 
                    }
                    else
                        item.WriteToXML(ref xElement, false, lstNonLocalDrives);
                }
                // The Data element is attached to the document only after every rule has written
                // into it. SaveXml then writes the document to the caller's path.
                doc.AppendChild(xElement);

                Settings.SaveXml(doc, sPathToSave);
                return true;
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("DataXMLHandler --- GenerateDataXML Exception ::: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Load manually excluded files from AutoExcludeEx.XML file
        /// </summary>
        /// <returns></returns>
        private List<string> LoadManuallyExcludedFiles()
        {
            // Returns lower-cased paths from the auto-exclude file, or an empty list when the file
            // is missing. A parse failure is logged and returns whatever was collected before it.
            List<string> lst = new List<string>();

            try
            {
                if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPathEx))
                    return lst;

                XmlDocument doc = new XmlDocument();
                doc.Load(Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPathEx);

                // Only Item elements directly under a Data root count. Items lacking a non-empty
                // path or a non-empty type attribute are skipped.
                XmlNodeList nodes = doc.SelectNodes("Data/Item");

                foreach(XmlNode n in nodes)
                {
                    if (n.Attributes == null || n.Attributes.Count == 0)
                        continue;

                    // These attribute names are lower-case (path, type), unlike the capitalised
                    // Path and Type attributes of policy filters.
                    XmlAttribute attr = n.Attributes["path"];
                    XmlAttribute attrType = n.Attributes["type"];

                    if (attr == null || string.IsNullOrEmpty(attr.Value))
                        continue;

                    if (attrType == null || string.IsNullOrEmpty(attrType.Value))
                        continue;

                    // Entries with type "1" are treated as folders and get a trailing separator.
                    // For example path D:/Music with type 1 becomes D:\Music\ and is stored as
                    // d:\music\. Other types keep the path as written.
                    string path = attrType.Value == "1" ? PathHelper.AddBS(attr.Value) : attr.Value;

                    lst.Add(path.ToLowerInvariant());
                }
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("DataXMLHandler --- LoadManuallyExcludedFiles Exception ::: " + ex.Message, ex);
            }

            return lst;
        }

        /// <summary>
        /// Generates data.xml file from previously parsed policy.xml file.
        /// </summary>
        /// <returns>Indicator for function success or failure.</returns>
        public bool vGenerateDataXMLEx(string sPathToSave, List<SingleRuleItem> rules)
        {
            // Writes the caller's rules instead of m_rules, without loading volumes and without
            // the manual exclusion filter. isOCRAndBackup still compares against m_rules, so the
            // flag depends on what vParsePolicy has put there on this instance.
            try
            {
                XmlDocument doc = new XmlDocument();

                //detect local drivers
                List<DiskDrive> lstNonLocalDrives = LocalDrivesDetection.GetNonLocalDrives();

                XmlElement xElement = doc.CreateElement("Data"); //xRoot node

                foreach (SingleRuleItem item in rules)
                {
                    // The flag is recomputed for each supplied rule just before it writes itself.
                    item.bBackupAndOCR = this.isOCRAndBackup(item);
                    item.WriteToXML(ref xElement, false, lstNonLocalDrives);
                }
                doc.AppendChild(xElement);

                Settings.SaveXml(doc, sPathToSave);
                return true;
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("DataXMLHandler --- GenerateDataXML Exception ::: " + ex.Message, ex);
                return false;
            }
        }

        private bool isOCRAndBackup(SingleRuleItem rule)
        {
            // Non-OCR rules are never flagged.
            if (!rule.isOCRRule())
                return false;

            foreach (RuleItem item in m_rules)
            {
                // OCR rules are skipped in this scan, so an OCR rule never counts as the covering
                // rule for another OCR rule or for itself.
                SingleRuleItem sri = (SingleRuleItem)item;

                if (sri.isOCRRule())
                    continue;

                // True when a non-OCR rule's path is a case-insensitive prefix of this OCR rule's
                // path. For example a backup rule C:\Docs\ (8 characters) matches an OCR rule
                // C:\Docs\Scans\ on its first 8 characters. The comparison works on characters,
                // not on whole folder names.
                if (string.Compare(sri.m_sItemPath, 0, rule.m_sItemPath, 0, sri.m_sItemPath.Length, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        //public function to add list of files/folders exclude
        public void vAddExcludeFile(List<string> lstFilePaths)
        {
            // Appends each given path to the auto-exclude file unless an Item with exactly that
            // path attribute is already there, then saves once. Errors are logged, and paths
            // handled before the error are not saved.
            try
            {
                //populate volumes
                VolumesPopulator.Instance().LoadVolumes();

                //detect local drivers
                List<DiskDrive> lstNonLocalDrives = LocalDrivesDetection.GetNonLocalDrives();

                XmlDocument doc = new XmlDocument();
                // A missing file is created and saved at once with an empty Data root, so the file
                // exists even if a later step throws.
                if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    //if xml exists load the xml
                    doc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
                else
                {
                    //if xml does not exists, then create the root node
                    XmlElement xElement = doc.CreateElement("Data"); //xRoot node
                    doc.AppendChild(xElement);
                    Settings.SaveXml(doc, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                foreach (string s in lstFilePaths)
                {
                    XmlElement xElement = doc.DocumentElement;
                    // A rule for the path is built whether or not it is already listed. It is
                    // written only when the lookup below finds no match.
                    RuleItem ruleItem = new SingleRuleItem(s, true, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeUndefined);

                    // The path attribute must match exactly, so a differently cased or differently
                    // terminated path counts as a new entry.
                    XmlNode xNodeItem = doc.SelectSingleNode("/Data/Item[@path =  " + Settings.XPathLiteral(s) + "]  ");
                    if (xNodeItem == null)
                    {
                        ruleItem.WriteToXML(ref xElement, true, lstNonLocalDrives);
                    }
                }

                // One save covers every path added in this call.
                Settings.SaveXml(doc, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("DataXMLGenerator --------  vAddExcludeFile Exception ::: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Correct path to save path
        /// </summary>
        /// <param name="sPathToSave"></param>
        /// <returns></returns>
        private string sCorrectPathtoSave(string sPathToSave)
        {
            // Wraps the path in double quotes when it contains none, otherwise in single quotes
            // when it contains none of those. For example a"b becomes 'a"b'.
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }
            else if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }
            // A path containing both quote kinds is returned without any wrapping.
            return sPathToSave;
        }


        //public function to remove entry from xml
        public void vRemoveExcludeFile(string sFilePath)
        {
            // Nothing is caught here, so a missing or malformed auto-exclude file makes Load throw
            // to the caller.
            XmlDocument doc = new XmlDocument();
            doc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);

            XmlElement xElement = doc.DocumentElement;

            RuleItem ruleItem = new SingleRuleItem(sFilePath, true, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeUndefined);

            // Only the first Item whose path attribute equals the given path exactly is removed.
            // The file is rewritten only when such an Item was found.
            XmlNode xNodeItem = doc.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sFilePath) + "]");

            if (xNodeItem != null)
            {
                // Removal goes through the parent node so the Item is detached from wherever it
                // sits.
                xNodeItem.ParentNode.RemoveChild(xNodeItem);
                Settings.SaveXml(doc, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
            }
        }

        /// <summary>
        /// Update QueueGUI.XML 
        /// </summary>
        /// <param name="newPath"></param>
        /// <param name="oldPath"></param>
        /// <param name="bExclude"></param>
        public void UpdateQueueGUIXML(string newPath, string oldPath,bool bExclude,bool isFolder,bool isColdStorage)
        {
            // Both paths are required; if either is empty the method returns without touching the
            // queue file.
            if (string.IsNullOrEmpty(newPath) || string.IsNullOrEmpty(oldPath))
                return;

            Settings set = Settings.GetInstance();

            // The queue file lives in the job folder and holds Data/Item entries keyed by their
            // path attribute.
            string fileqPath = Path.Combine(set._DalvoniaPaths.JobFolder, @"QueueGUI.xml");
            
            XmlDocument xdoc = new XmlDocument();
            
            // exists starts as whether the file is on disk. It is cleared later if the loaded
            // document has no Data root, and the final block keys off it.
            bool exists = File.Exists(fileqPath);

            if (exists)
            {
                try
                {
                    // An unreadable queue file is replaced by an empty document. That document has
                    // no Data root, so it takes the rebuild path below.
                    xdoc.Load(fileqPath);
                }
                catch (Exception)
                {
                    xdoc = new XmlDocument();
                }

                //update the paths and exclude flags...
                string xpath = Settings.XPathLiteral(oldPath); 

                // Entries are found by their old path. On a match the path is rewritten in place,
                // so the entry keeps its other attributes.
                XmlNode node = xdoc.SelectSingleNode("Data/Item[@path=" + xpath + "]");

                if (node != null)
                {
                    if (bExclude)
                    {
                        // Appending an attribute whose name already exists on the element replaces
                        // the old one, so an existing exclude flag is overwritten rather than
                        // duplicated. When bExclude is false, an existing exclude attribute is
                        // left as it was.
                        XmlAttribute exclAttr = xdoc.CreateAttribute("exclude");
                        exclAttr.InnerText = "1";
                        if (node.Attributes != null)
                            node.Attributes.Append(exclAttr);
                    }
                    if (node.Attributes != null)
                    {
                        // A matched Item is expected to have a path attribute. ColdStorage is
                        // created only when absent and otherwise updated in place.
                        XmlAttribute pathAttr = node.Attributes["path"];
                        pathAttr.Value = newPath;

                        XmlAttribute excludeAttr = node.Attributes["ColdStorage"];

                        bool isNewAttr = false;
                        if (excludeAttr == null)
                        {
                            isNewAttr = true;
                            excludeAttr = xdoc.CreateAttribute("ColdStorage");
                        }

                        excludeAttr.Value = isColdStorage ? "1" : "0";

                        if (isNewAttr)
                            node.Attributes.Append(excludeAttr);

                    }
                }
                else
                {
                    // With no match, a new Item is appended under the existing Data root. If the
                    // document has no Data root, exists is cleared so the block after this one
                    // builds the document from scratch.
                    XmlNode data = xdoc.SelectSingleNode("Data");
                    if (data == null)
                        exists = false;
                    else
                    {
                        XmlElement item = xdoc.CreateElement("Item");

                        XmlAttribute typeAttribute = xdoc.CreateAttribute("type");
                        // A new item gets type 1 for folders or 0 for files, and includeSub=1 only
                        // on folders. It also gets the new path, exclude=1 only when excluding,
                        // and ColdStorage as 1 or 0.
                        typeAttribute.InnerText = isFolder ? "1" : "0";
                        item.Attributes.Append(typeAttribute);

                        if (isFolder)
                        {
                            XmlAttribute includeSubAttr = xdoc.CreateAttribute("includeSub");
                            includeSubAttr.InnerText = "1";
                            item.Attributes.Append(includeSubAttr);
                        }

                        XmlAttribute attrPath = xdoc.CreateAttribute("path");
                        attrPath.InnerText = newPath;
                        item.Attributes.Append(attrPath);

                        if (bExclude)
                        {
                            XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                            attrExclude.InnerText = "1";
                            item.Attributes.Append(attrExclude);
                        }

                        XmlAttribute icAttr = xdoc.CreateAttribute("ColdStorage");
                        icAttr.InnerText = isColdStorage ? "1" : "0";
                        item.Attributes.Append(icAttr);

                        data.AppendChild(item);
                    }
                }

                // This save runs for every branch of the existing-file case, including the one
                // that just cleared exists.
                Settings.SaveXml(xdoc, fileqPath);
            }

            if (!exists)
            {
                // Builds a Data root holding one Item with the same attribute layout as the append
                // case above, then saves it.
                XmlNode xDataNode = xdoc.CreateElement("Data");
                xdoc.AppendChild(xDataNode);

                //write the other info
                XmlElement item = xdoc.CreateElement("Item");

                XmlAttribute typeAttribute = xdoc.CreateAttribute("type");
                typeAttribute.InnerText = isFolder ? "1" : "0";
                item.Attributes.Append(typeAttribute);

                if (isFolder)
                {
                    XmlAttribute includeSubAttr = xdoc.CreateAttribute("includeSub");
                    includeSubAttr.InnerText = "1";
                    item.Attributes.Append(includeSubAttr);
                }

                XmlAttribute attrPath = xdoc.CreateAttribute("path");
                attrPath.InnerText = newPath;
                item.Attributes.Append(attrPath);

                if (bExclude)
                {
                    XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                    attrExclude.InnerText = "1";
                    item.Attributes.Append(attrExclude);
                }

                XmlAttribute icAttr = xdoc.CreateAttribute("ColdStorage");
                icAttr.InnerText = isColdStorage ? "1" : "0";
                item.Attributes.Append(icAttr);

                xDataNode.AppendChild(item);

                Settings.SaveXml(xdoc, fileqPath);
            }
        }


        //public function to update entry from xml
        public void vUpdateDataXML(string sNewFilePath, string sOldFilePath, bool bExclude)
        {
            // Loads data.xml from its configured path with no catch, so a missing file throws to
            // the caller.
            XmlDocument doc = new XmlDocument();
            doc.Load(oSettings._DalvoniaPaths.DataXMLPath);

            XmlElement xElement = doc.DocumentElement;

            RuleItem newRuleItem = new SingleRuleItem(sNewFilePath, bExclude, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeUndefined);

            // Only the path attribute of the first matching Item changes. Nothing is saved when
            // the old path is not found.
            XmlNode xNodeItem = doc.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sOldFilePath) + "]");

            if (xNodeItem != null)
            {
                xNodeItem.Attributes["path"].InnerText = sNewFilePath;
                Settings.SaveXml(doc, oSettings._DalvoniaPaths.DataXMLPath);
            }
        }

        public static string RemoveBS(string Path)
        {
            // Strips every trailing slash or backslash; for example C:\dir\/ becomes C:\dir, and a
            // root such as C:\ becomes C:.
            while (Path.EndsWith(@"\") || Path.EndsWith(@"/"))
            {
                Path = Path.TrimEnd(new char[] { '\\', '/' });
            }
            return Path;
        }


        //find volume ID
        public static string GetVolumeID(string path, bool forceLoadVolumes = false)
        {
            // Paths without a colon get an empty ID straight away. Otherwise the prefix up to and
            // including the first colon is looked up in lower case. Local volumes are checked
            // first, keyed like d:, then mapped network drives, keyed like d:\.
            int nIndex = path.IndexOf(':');
            if (nIndex == -1)
                return "";

            // forceLoadVolumes refreshes the volume table first. Callers that pass false rely on
            // an earlier LoadVolumes call.
            if (forceLoadVolumes)
                VolumesPopulator.Instance().LoadVolumes();

            // The volume table maps a lower-case drive prefix to the ID this method returns.
            Dictionary<string, string> dictVolumes = VolumesPopulator.Instance().GetVolumesLetterKey();

            // Mapped network drives are fetched again on every call.
            Dictionary<string, string> dictNetVolumes = LocalDrivesDetection.GetMappedDrivesWithPaths();

            // For D:\Photos\x.jpg, s is D: and s2 is D:\, so the lookups use d: and d:\.
            string s = path.Substring(0, nIndex + 1);

            string s2 =  AddBS(s);

            if (dictVolumes.ContainsKey(s.ToLower()))
            {
                return dictVolumes[s.ToLower()];
            }
            else if (dictNetVolumes.ContainsKey(s2.ToLower()))
            {
                return dictNetVolumes[s2.ToLower()];
            }
            else if (SharedWin32.PathIsUNC(path))
            {
                return path;
            }

            return "";


        }

        public static string AddBS(string stPath)
        {
            // Null or empty input is returned as is. Otherwise one separator is appended if
            // missing: C:/a/b becomes C:\a\b\ on Windows, and C:\a\ is returned unchanged.
            if (string.IsNullOrEmpty(stPath))
                return stPath;
            string szRet = stPath;
            // On Windows the alternate separator is / and the main one is \, so this step
            // normalises to backslashes.
            szRet = szRet.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!szRet.EndsWith(@"" + Path.DirectorySeparatorChar))
                szRet += Path.DirectorySeparatorChar;
            return szRet;
        }

        /// <summary>
        /// Get the filtered path 
        /// </summary>
        /// <param name="sFilter"></param>
        /// <returns></returns>
        public static List<string> GetFilteredPath(string sFilter)
        {
            // Expands a filter into concrete paths. FOLDERID_ placeholders are replaced by a
            // system folder and yield one path, and LIBRARYID_ names yield the library's folders.
            // Anything else is returned as the only element. An empty list means the folder could
            // not be resolved.
            List<string> lstPaths = new List<string>();

            //convert path to windows 7 path means convert library path 
            // to Documents ,Music , Pictures if user is not in windows 7 os
            sFilter = CheckConvertLibraryPath(sFilter);

            // Each branch matches its placeholder as a prefix and replaces that text, keeping
            // whatever follows it. A FOLDERID_ name not listed below passes through unchanged and
            // becomes the single returned path.
            if (sFilter.StartsWith("FOLDERID_"))
            {
                // The contacts folder is formed by appending Contacts to what
                // EmailPathInfo.GetParentPath returns for the Desktop path.
                if (sFilter.StartsWith("FOLDERID_Contacts"))
                {
                    string s = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    s += "Contacts";
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Contacts", s);
                } 
                else if (sFilter.StartsWith("FOLDERID_ProgramData"))
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_ProgramData", s);
                } 
                else if (sFilter.StartsWith("FOLDERID_Documents"))
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Documents", s);
                }
                else if (sFilter.StartsWith("FOLDERID_Desktop"))
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Desktop", s);
                }
                else if (sFilter.StartsWith("FOLDERID_Downloads"))
                {
                    // downloads directory not supported in XP and below
                    if (Environment.OSVersion.Version.Major <= 5)
                    {
                        return lstPaths;
                    }
     
                        // This branch passes this GUID to SHGetKnownFolderPath, and any non-zero
                        // result code yields an empty list.
                        Guid pathGUID = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                        IntPtr d = new IntPtr();

                        // On success the shell allocates the returned string. It is copied with
                        // PtrToStringUni and then released with FreeCoTaskMem.
                        if (Settings.SHGetKnownFolderPath(pathGUID, 0, (IntPtr)0, out d) == 0)
                        {
                            string s = System.Runtime.InteropServices.Marshal.PtrToStringUni(d);                            
                            s =  AddBS(s);
                            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(d);

                            if (string.IsNullOrEmpty(s))
                            {                                
                                return lstPaths;
                            }

                            sFilter = sFilter.Replace("FOLDERID_Downloads", s);
                        }
                        else
                        {
                            return lstPaths;
                        }

                        // Collapses doubled forward slashes left in the filter after substitution.
                        sFilter = sFilter.Replace("//", "/");
                    
                }
                else if (sFilter.StartsWith("FOLDERID_Favorites"))
                {                   
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);                    
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Favorites", s);
                }
                else if (sFilter.StartsWith("FOLDERID_USERPROFILE"))
                {
                    string s = Environment.GetEnvironmentVariable("userprofile");

                    if (!string.IsNullOrEmpty(s))
                    {
                        s = RemoveBS(s);
                        sFilter = sFilter.Replace("FOLDERID_USERPROFILE", s);
                    }
                }
                else if (sFilter.StartsWith("FOLDERID_Music"))
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Music", s);
                }
                else if (sFilter.StartsWith("FOLDERID_Pictures"))
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    s = AddBS(s);
                    sFilter = sFilter.Replace("FOLDERID_Pictures", s);
                }
                else if (sFilter.StartsWith("FOLDERID_Videos"))
                {
                    // not available in XP
                    string s = string.Empty;
                    try
                    {
                        // SHGetFolderPath fills a buffer of 259 characters. If it throws or
                        // returns an empty string, the filter yields an empty list.
                        StringBuilder path = new StringBuilder(259);
                        Settings.SHGetFolderPath(IntPtr.Zero, Settings.CSIDL_MYVIDEO, IntPtr.Zero, 0, path);
                        s = path.ToString();
                    }
                    catch (Exception)
                    {
                        return lstPaths;
                    }

                    if (string.IsNullOrEmpty(s))
                    {
                        return lstPaths;
                    }

                    // Unlike the other folder branches, the video path is inserted without adding
                    // a trailing separator.
                    sFilter = sFilter.Replace("FOLDERID_Videos", s);
                }

            }
            else if (sFilter.StartsWith("LIBRARYID_"))
            {
                // The whole filter must equal one of the six library names. Any extra text, such
                // as a sub-path after the name, leaves libGUID empty and returns an empty list.
                string libGUID = "";

                //windows 7 folders list
                if (sFilter.CompareTo("LIBRARYID_DOCUMENTS") == 0)
                    libGUID = GUID_DOCS_LIBRARY;

                if (sFilter.CompareTo("LIBRARYID_MUSIC") == 0)
                    libGUID = GUID_MUSIC_LIBRARY;

                if (sFilter.CompareTo("LIBRARYID_PICTURES") == 0)
                    libGUID = GUID_PICTURES_LIBRARY;

                if (sFilter.CompareTo("LIBRARYID_RECTV") == 0)
                    libGUID = GUID_RECTV_LIBRARY;

                if (sFilter.CompareTo("LIBRARYID_SAVEDPICS") == 0)
                    libGUID = GUID_SAVEDPICS_LIBRARY;

                if (sFilter.CompareTo("LIBRARYID_VIDEOS") == 0)
                    libGUID = GUID_VIDEOS_LIBRARY;

                if (string.IsNullOrEmpty(libGUID))
                    return lstPaths;

                Settings.GetInstance().WriteLog("Populating folders list for library: " + sFilter + " libGUID: " + libGUID); 
                // Library filters return here directly, skipping the single-path add at the end.
                return GetLibraryFolders(libGUID);
            }

            // Resolved FOLDERID_ paths, unknown FOLDERID_ names and plain paths all end here as a
            // single-element list.
            lstPaths.Add(sFilter);

            return lstPaths;
        }

        /// <summary>
        /// Check if path is library then conver path ;
        /// to Guid depending on windows version 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string CheckConvertLibraryPath(string path)
        {
            // Version 6.1 or later keeps library names. On older systems the documents, music,
            // pictures and videos libraries map to FOLDERID_ names. RECTV and SAVEDPICS map to an
            // empty string, which GetFilteredPath returns as a one-element list holding that empty
            // string.
            if (Environment.OSVersion.Version.Major > 6 || 
                (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1)) //if windows 7
                return path;
            else if (path.CompareTo("LIBRARYID_DOCUMENTS") == 0)
                return "FOLDERID_Documents";
            else if (path.CompareTo("LIBRARYID_MUSIC") == 0)
                return "FOLDERID_Music";
            else if (path.CompareTo("LIBRARYID_PICTURES") == 0)
                return "FOLDERID_Pictures";
            else if (path.CompareTo("LIBRARYID_RECTV") == 0)
                return "";
            else if (path.CompareTo("LIBRARYID_SAVEDPICS") == 0)
                return "";
            else if (path.CompareTo("LIBRARYID_VIDEOS") == 0)
                return "FOLDERID_Videos";

            return path;
        }

        /// <summary>
        /// Get library folders
        /// </summary>
        /// <param name="libGUID"></param>
        /// <returns></returns>
        public static List<string> GetLibraryFolders(string libGUID)
        {
            // Reads a library's folder list. SHGetKnownFolderPath gives the path of the library
            // description file, and each simpleLocation in it holds a url element, read in
            // document order. Any failure is logged and the list is emptied.
            List<string> paths = new List<string>();

            try
            {
                IntPtr pPath;
                pPath = new IntPtr();
                string sLibraryFilePath = null;

                Settings.SHGetKnownFolderPath(new Guid(libGUID), 0, IntPtr.Zero, out pPath);
                // The shell-allocated string is copied before FreeCoTaskMem releases it.
                sLibraryFilePath = System.Runtime.InteropServices.Marshal.PtrToStringUni(pPath);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pPath);

                using (XmlReader xreader = XmlReader.Create(sLibraryFilePath))
                {

                    // ReadToFollowing only moves forward, so each simpleLocation is paired with
                    // the next url element after it.
                    while (xreader.ReadToFollowing("simpleLocation"))
                    {
                        xreader.ReadToFollowing("url");
                        // ReadElementContentAsString returns the url's text and moves the reader
                        // past it, ready for the next simpleLocation.
                        paths.Add(xreader.ReadElementContentAsString());
                    }
                }

                //loop through all list if the windows 7 versionn
                for (int i = 0; i < paths.Count; i++)
                {
                    // Entries of the form knownfolder:{ABC} are reduced to the bare ABC and
                    // resolved to a real folder path; plain paths are kept as read.
                    if (paths[i].Contains("knownfolder"))
                    {
                        paths[i] = paths[i].Replace("knownfolder:{", "");
                        paths[i] = paths[i].Replace("}", "");

                        Settings.SHGetKnownFolderPath(new Guid(paths[i]), 0, IntPtr.Zero, out pPath);
                        paths[i] = System.Runtime.InteropServices.Marshal.PtrToStringUni(pPath);
                        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("Failed loading paths for library: " + libGUID, ex);
                // Clearing on failure means a partly read library gives no folders at all rather
                // than a subset.
                paths.Clear();
            }

            return paths;
        }

        /// <summary>
        /// Parse rule list custom policy list and 
        ///  store in m_rules list for generating data.xml on parsing policy.xml
        /// </summary>
        /// <param name="rules">rules list to parse</param>
        private void AddCustomPolicyFilters(List<RuleItem> rules)
        {
            // Null or empty lists are ignored. Otherwise the rules are appended in order with no
            // duplicate check, so the same path from two sections yields two rules.
            if (rules == null || rules.Count == 0)
                return;

            //add this new rule

            m_rules.AddRange(rules);

        }

        /// <summary>
        /// Parse Filter node from custom policy nodes 
        /// </summary>
        /// <param name="xNodeFilter"></param>
        /// <param name="bExcludeRule"></param>
        /// <returns></returns>
        private List<SingleRuleItem> GetCustomPolicyFilter(XmlNode xNodeFilter, bool bExcludeRule,bool isColdStorage = false, bool isOCR = false)
        {
            // Turns one filter element into a list of rules, one per path from GetFilteredPath, or
            // returns null when the filter is skipped or unreadable. Path is required. MaskType,
            // Mask, Type and (for OCR) Language are optional and fall back to include, no
            // extensions, file and English.
            SingleRuleItem rule = null;
            List<String> slPaths = new List<string>();
            bool isLibrary = false;
            string libraryID = "";

            try
            {
                string path = string.Empty;

                // A missing Path attribute throws on .Value, and the catch below logs it and
                // returns null.
                path = xNodeFilter.Attributes["Path"].Value;

                if (path == "$ALL$")
                {
                    return null; 
                }

                // The library name is kept before substitution so each resulting rule records
                // which library it came from.
                if(path.StartsWith("LIBRARYID_"))
                {
                    isLibrary = true;
                    libraryID = path;
                }
                
                //replace only back slash to enable windows 7 library filter path
                // don't reaplce other separators
                path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                path = path.Replace("//", "/");

                slPaths = GetFilteredPath(path);

                // A folder that could not be resolved, or a library with no folders, ends the
                // filter with null.
                if (slPaths.Count == 0)
                    return null;

                for (int i = 0; i < slPaths.Count; i++)
                {

                    // Each resolved path is normalised again, because substituted system paths and
                    // library urls may use either separator.
                    slPaths[i] = slPaths[i].Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);


                    Settings.GetInstance().WriteLog("Adding Item: " + path);
                }
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("Failed to read Path from filters node", ex);
                return null;
            }

            bool bInclude = true;
            List<string> extensions = new List<string>();

            try
            {
                // MaskType 0 or 2 means include and any other value means exclude. If the
                // attribute is missing, the exception is logged and include stays in effect.
                bInclude = (xNodeFilter.Attributes["MaskType"].Value == "0" ||
                    xNodeFilter.Attributes["MaskType"].Value == "2");
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("Failed to read mask type from filters node, assuming include", ex);
            }

            try
            {
                XmlAttribute attrMask = xNodeFilter.Attributes["Mask"];
                if (attrMask != null && !string.IsNullOrEmpty(attrMask.Value))
                {
                    // The mask is split on semicolons with empty pieces dropped, so a;b;;c gives
                    // a, b and c.
                    extensions = new List<string>(attrMask.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception)
            {
            }

            //nothing to do if exclude and extensions are empty
            if (bInclude == false && extensions.Count == 0)
                return null;

            bool isFolder = false;

            try
            {
                // Type 1 marks a folder; any other value, or a missing attribute, means file.
                isFolder = xNodeFilter.Attributes["Type"].Value == "1";
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("Failed to read item type from filters node, assuming file", ex);
            }


            if (isFolder)
            {
                for (int i = 0; i < slPaths.Count; i++)
                {
                    // Folder paths get a trailing separator from EmailPathInfo.AddBS before the
                    // rules are built.
                    slPaths[i] = EmailPathInfo.AddBS(slPaths[i]);

                    Settings.GetInstance().WriteLog("Adding Item: " + slPaths[i]);
                }
            }

            // English is the default language for every rule, and only OCR filters may change it.
            Languages.LanguagesEnum lang = Languages.LanguagesEnum.eLanguages_English;
            if (isOCR)
            {
                //language attribute is only valid for OCR rules
                try
                {
                    // A missing or non-numeric Language value is logged and English is kept.
                    lang = (Dalvonia.Core.OCR.Languages.LanguagesEnum)Convert.ToInt32(xNodeFilter.Attributes["Language"].Value);
                }
                catch (Exception ex)
                {
                    Settings.GetInstance().WriteLogException("Failed reading OCR language from filter", ex);
                }
            }

            List<SingleRuleItem> rules = new List<SingleRuleItem>();

            for (int i = 0; i < slPaths.Count; i++)
            {
                  // Every rule here passes false where vAddCustomItemRules passes its exclude
                  // flag, with data type None. Its kind, cold-storage and OCR flags come from the
                  // values read above.
                  rule = new SingleRuleItem(slPaths[i], false, DalvoniaDataManager.DalvoniaData.Data_None, isLibrary, libraryID, isFolder ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, 
                    isColdStorage, isOCR, lang);

                // Mask extensions are attached only to OCR rules, as include or exclude extensions
                // according to MaskType. For other filters the mask only matters for the early
                // null return above.
                if (isOCR && extensions.Count > 0)
                {
                    if (bInclude)
                    {
                        foreach (string s in extensions)
                            rule.AddIncludeExtension(s);
                    }
                    else
                    {
                        foreach (string s in extensions)
                            rule.AddExcludedExtension(s);
                    }
                }

                rules.Add(rule);

            }
            // The list holds one rule per resolved path, so a library with three folders produces
            // three rules sharing the same libraryID.
            return rules;
        }


        /// <summary>
        /// Add cold strorage rules which parsing policy.xml
        /// </summary>
        /// <param name="xColdStorageNode"></param>
        private void vAddColdStorageRules(XmlNode xColdStorageNode)
        {
            // Adds one cold-storage rule per child of the given node. A child whose text ends in
            // two slashes or two backslashes becomes a folder rule carrying the global exclusions.
            // The // rewrite turns the first form into the second, so both count. Anything else
            // becomes a file rule, and the text as written, not the rewritten one, is the rule
            // path.
            RuleItem rule = null;
            bool isColdStorage = false;

            foreach (XmlNode item in xColdStorageNode.ChildNodes)
            {
                string stPath = item.InnerText.Replace(@"//", @"\\");

                Settings.GetInstance().WriteLog("Adding Item: " + stPath);

                bool isFolder = stPath.EndsWith(@"\\");
                isColdStorage = true;

                // Directory.Exists checks the text as written, so a folder that exists on this
                // machine becomes a folder rule even without the trailing marker.
                if (isFolder || Directory.Exists(item.InnerText))
                {                    
                    rule = new SingleRuleItem(item.InnerText, false, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFolder, true);

                    foreach (string excludedExt in m_globallyExcludedExt)
                    {
                        rule.AddExcludedExtension(excludedExt);
                    }

                    m_rules.Add(rule);
                }
                else
                {
                    rule = new SingleRuleItem(item.InnerText, false, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFile, true);
                    m_rules.Add(rule);
                }
            }
        }

        /// <summary>
        /// Adding rules to m_rules generated from Cold Smart Selection xml
        /// </summary>
        /// <param name="dataTypes"></param>
        /// <param name="bExcludeRule"></param>
        private void AddColdSmartSelections(DalvoniaDataManager.DalvoniaData dataTypes, bool bExcludeRule)
        {
            // For each data-type bit set in dataTypes, asks DalvoniaDataManager for that type's
            // data objects and adds one cold-storage rule per data path. A path that includes
            // subfolders becomes a folder rule and any other a file rule. The object's mask is
            // attached as an include or exclude extension. Global exclusions are not added to
            // these rules.
            DalvoniaDataManager zm = new DalvoniaDataManager();

            // Flags are tested with a bitwise AND, so a value combining Books and Music adds both
            // sets. The Bookmarks block passes false as the exclude argument, while the other
            // blocks pass true when the mask is an exclude mask.
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Bookmarks) == DalvoniaDataManager.DalvoniaData.Data_Bookmarks)
            {
                // Every GetDataObject call in this class passes null as the second argument.
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Bookmarks, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, false, DalvoniaDataManager.DalvoniaData.Data_Bookmarks, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Books) == DalvoniaDataManager.DalvoniaData.Data_Books)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Books, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Books, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Desktop) == DalvoniaDataManager.DalvoniaData.Data_Desktop)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Desktop, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Desktop, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Documents) == DalvoniaDataManager.DalvoniaData.Data_Documents)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Documents, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Documents, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Email) == DalvoniaDataManager.DalvoniaData.Data_Email)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Email, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Email, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Financial) == DalvoniaDataManager.DalvoniaData.Data_Financial)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Financial, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Financial, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Music) == DalvoniaDataManager.DalvoniaData.Data_Music)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Music, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Music, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Office) == DalvoniaDataManager.DalvoniaData.Data_Office)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Office, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Office, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Photos) == DalvoniaDataManager.DalvoniaData.Data_Photos)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Photos, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Videos) == DalvoniaDataManager.DalvoniaData.Data_Videos)
            {
                List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Videos, null);

                foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                    {
                        SingleRuleItem rule = new SingleRuleItem(p.stPath, zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude, DalvoniaDataManager.DalvoniaData.Data_Videos, p.IsLibrary, p.LibraryID, p.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true); // CS
                        if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            rule.AddIncludeExtension(zItem.Mask.stMask);
                        }
                        else
                        {
                            rule.AddExcludedExtension(zItem.Mask.stMask);
                        }
                        m_rules.Add(rule);
                    }
                }
            }
        }

        /// <summary>
        /// parsing custom item nodes from policy.xml
        /// </summary>
        /// <param name="xNodeCustomItem"></param>
        /// <param name="bExcludeRule"></param>
        private void vAddCustomItemRules(XmlNode xNodeCustomItem, bool bExcludeRule)
        {
            // Adds one rule per child of a CustomItems element other than CSSS, using the child's
            // text as the path. itemCS children are cold storage, itemOCR children are OCR items,
            // and any other name is a plain item.
            RuleItem rule = null;
            foreach (XmlNode xNodeItem in xNodeCustomItem.ChildNodes)
            {
                if (xNodeItem.Name == "CSSS") //if CSSS skip
                    continue;

                bool isColdStorage = false;
                // Element names are compared case-sensitively here, unlike the tag checks in
                // vParsePolicy.
                bool isItemOCR = xNodeItem.Name == "itemOCR";
                Languages.LanguagesEnum ocrLanguage = Languages.LanguagesEnum.eLanguages_English;
                if (isItemOCR)
                {
                    // When an itemOCR child has any attributes, language must be among them and
                    // hold an integer. Otherwise Parse or the missing attribute throws, which ends
                    // this call, and the remaining children of the node are lost.
                    if (xNodeItem.Attributes != null && xNodeItem.Attributes.Count > 0)
                        ocrLanguage = (Languages.LanguagesEnum)System.Int32.Parse(xNodeItem.Attributes["language"].Value);
                }

                // A trailing // or \\ marks a folder up front; the data.xml lookup below can
                // override this guess.
                string stPath = xNodeItem.InnerText.Replace(@"//", @"\\");

                Settings.GetInstance().WriteLog("Adding Item: " + stPath);

                //Normally we still need to test if it is folders or not
                bool bIsFolder = stPath.EndsWith(@"\\");

                System.Xml.XmlDocument docXml = new XmlDocument();
                try
                {
                    // If the current data.xml already lists this path, its type attribute decides
                    // folder versus file, with 0 meaning file. Any load or lookup failure is
                    // swallowed and the earlier guess stands.
                    docXml.Load(oSettings._DalvoniaPaths.DataXMLPath);
                    stPath = Settings.XPathLiteral(stPath);
                    if (docXml.HasChildNodes && (docXml.SelectSingleNode("Data/Item[@path=" + stPath + "]") != null || docXml.SelectSingleNode("Data/Item[@path='" + stPath + "" + Path.DirectorySeparatorChar + "']") != null))
                    {
                        if (docXml.SelectSingleNode("Data/Item[@path=" + stPath + "]") != null)
                        {
                            XmlNode x = (docXml.SelectSingleNode("Data/Item[@path=" + stPath + "]"));
                            if (x != null)
                                bIsFolder = x.Attributes["type"].Value != "0";//Folder
                        }
                        else
                        {
                            bIsFolder = docXml.SelectSingleNode("Data/Item[@path=" + stPath + "" + Path.DirectorySeparatorChar + "]").Attributes["type"].Value != "0";//Folder
                        }
                    }
                }
                catch
                { }


                // With intelligent-and-OCR enabled, OCR items get the OCR flag and language but
                // never the cold-storage flag. OCR folders also include the configured OCR
                // extensions. In the other branch the OCR flag and language are not passed, so
                // itemOCR children become plain rules; itemCS still sets cold storage in both
                // branches.
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    if (xNodeItem.Name == "itemCS")
                        isColdStorage = true;

                    // A folder is detected either by the guess above or by the directory existing
                    // now. Folder rules receive the global exclusions; file rules do not.
                    if (bIsFolder || Directory.Exists(xNodeItem.InnerText))
                    {
                        rule = new SingleRuleItem(xNodeItem.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFolder, isColdStorage && !isItemOCR, isItemOCR, ocrLanguage);

                        foreach (string excludedExt in m_globallyExcludedExt)
                        {
                            rule.AddExcludedExtension(excludedExt);
                        }

                        if (isItemOCR)
                        {
                            // The configured OCR extensions are added as include extensions, after
                            // the global exclusions were added as excluded ones.
                            foreach (string s in Settings.GetInstance()._OnlineSettings.OCRExtensions)
                            {
                                rule.AddIncludeExtension(s);
                            }
                        }

                        m_rules.Add(rule);
                    }
                    else
                    {
                        rule = new SingleRuleItem(xNodeItem.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFile, isColdStorage && !isItemOCR, isItemOCR, ocrLanguage);
                        m_rules.Add(rule);
                    }
                }
                else
                {
                    if (xNodeItem.Name == "itemCS")
                        isColdStorage = true;

                    if (bIsFolder || Directory.Exists(xNodeItem.InnerText))
                    {
                        rule = new SingleRuleItem(xNodeItem.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFolder, isColdStorage);

                        foreach (string excludedExt in m_globallyExcludedExt)
                        {
                            rule.AddExcludedExtension(excludedExt);
                        }

                        m_rules.Add(rule);
                    }
                    else
                    {
                        rule = new SingleRuleItem(xNodeItem.InnerText, bExcludeRule, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFile, isColdStorage);
                        m_rules.Add(rule);
                    }
                }
            }
        }

        //Check Outlook Installed 
        private bool IsOutlookInstalled()
        {
            // Checks two App Paths keys under HKEY_CURRENT_USER through ReadRegistery. Outlook
            // counts as installed when either key exists with a string default value.
            if (ReadRegistery(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null || // 32-bit
                ReadRegistery(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null) // 64-bit
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Adding multiple smart selection rules to datamanager 
        /// </summary>
        /// <param name="multiRules"></param>
        private void AddMultiRules(ArrayList multiRules)
        {
            // Each element is cast to SingleRuleItem as it is read, so any other object in the
            // list throws InvalidCastException.
            foreach (SingleRuleItem s in multiRules)
            {
                m_rules.Add(s);
            }
        }


        /// <summary>
        /// Adding smart selection xml to dataxml based on paths filters
        /// </summary>
        /// <param name="DataType"></param>
        /// <param name="ColdStorage"></param>
        private void AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData DataType, bool ColdStorage = false)
        {
            // Builds one rule per data path of every data object for the type, with the object's
            // mask, the current global exclusions and the skip-watch flag. All of them are
            // appended to m_rules at once. The kind is TypeUndefined rather than folder or file.
            ArrayList multiRules = new ArrayList();
            RuleItem rule;

            DalvoniaDataManager zm = new DalvoniaDataManager();
            List<DalvoniaDataManager.ZDataObj> zDataList = zm.GetDataObject(DataType, null);

            foreach (DalvoniaDataManager.ZDataObj zItem in zDataList)
            {
                foreach (DalvoniaDataManager.ZDataObj.ZPath p in zItem.DataPaths)
                {
                    // No caller in this class passes ColdStorage, so it stays false and the
                    // smart-selection rules built here are not cold storage.
                    rule = new SingleRuleItem(p.stPath, false, DataType, p.IsLibrary, p.LibraryID, RuleItem.RuleType.TypeUndefined, ColdStorage); // cs

                    if (zItem.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                    {
                        rule.AddIncludeExtension(zItem.Mask.stMask);
                    }
                    else
                    {
                        rule.AddExcludedExtension(zItem.Mask.stMask);
                    }

                    //Add global excluded files
                    foreach (string excludedExt in m_globallyExcludedExt)
                    {
                        rule.AddExcludedExtension(excludedExt);
                    }

                    // Skip-watch is only ever switched on here, never off.
                    if(p.bIsSkipWatch)
                        rule.bSkipWatch = true;

                    multiRules.Add(rule);
                }
            }

            // Rules are collected locally and appended only after every data object has been
            // handled. An exception partway through therefore leaves m_rules without any of this
            // type's rules.
            AddMultiRules(multiRules);

        }

        /// <summary>
        /// Returns the requested registery value from HKEY_CURRENT_USERS/Application/KeyName
        /// </summary>
        /// <param name="Application">Requested application</param>
        /// <param name="KeyName">Requested key</param>
        /// <returns>Requested registery value</returns>
        private string ReadRegistery(string Application, string KeyName)
        {
            // Opens the key under HKEY_CURRENT_USER and returns null when it is absent. KeyName is
            // upper-cased before the lookup, and an empty name reads the key's default value. A
            // value that is not a string makes the cast throw, which also returns null.
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;

            Microsoft.Win32.RegistryKey tempKey = currentUser.OpenSubKey(Application);

            if (tempKey == null)
            {
                return null;
            }
            try
            {
                return (string)tempKey.GetValue(KeyName.ToUpper());
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
