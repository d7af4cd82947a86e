/*
 * Reads several XML rule sources into in-memory extension sets and backup rules, then merges those
 * rules into a per-directory map of scan targets. The constructor loads the policy XML and creates
 * empty collections. vReadExtenstionsFromDataXML fills DicFilesTypesExtensions from the policy
 * XML, while vLoadStreamRules, LoadSharingViolationRules and vFillSpecialRulesExtensions read the
 * rules XML. vGenerateRulesFromDataXMl turns data XML items into RuleItems in m_rules, and
 * vReadAutoExcludeAndFiltersXMLz builds global exclude and filter rules. MergeRules reads both of
 * those results, so it must run after them; it fills m_searchDirectories, which GetSearchDirs
 * returns. Several readers catch exceptions per entry, so one bad entry is usually skipped or
 * logged rather than stopping the load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;

using CommonTypesUI = Dalvonia;
using static Dalvonia.DalvoniaDataManager;
using LanreNor;


namespace Dalvonia.DataXMlHandler
{
    internal class DataXMLHandler
    {
        /// <summary>
        /// Loaded once by the constructor; vReadExtenstionsFromDataXML reads its Extensions
        /// element.
        /// </summary>
        private XmlDocument m_policyXML;
        /// <summary>
        /// Filled by vGenerateRulesFromDataXMl and vAddCustomFolderRules. MergeRules walks it in
        /// insertion order, so a later rule for the same directory overrides the OCR flag set by an
        /// earlier one.
        /// </summary>
        private List<RuleItem> m_rules;
        /// <summary>
        /// Keyed by the location strings that each rule's QueryLocations reports; only MergeRules
        /// adds to it.
        /// </summary>
        public Dictionary<string, SearchDir> m_searchDirectories;

        /// <summary>
        /// Every entry is added as an excluded extension to each rule that vAddCustomFolderRules
        /// creates.
        /// </summary>
        private List<string> m_globallyExcludedExt; // a list shared for all rules.
        /// <summary>
        /// Handed to each SearchDir that MergeRules creates.
        /// </summary>
        private BackupList m_pBackupList;

        /// <summary>
        /// Lowercased extensions with stars and spaces removed. LoadSharingViolationRules appends
        /// to this list on each call and never clears it.
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        /// <summary>
        /// Paths with forward slashes turned into single backslashes, appended by
        /// LoadSharingViolationRules.
        /// </summary>
        public List<string> SharingViolationPaths = new List<string>();

        private Settings oSettings;
        /// <summary>
        /// One entry per category read from the policy XML's Extensions element; the first element
        /// for a category wins.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicFilesTypesExtensions;
        /// <summary>
        /// Stream-rule categories filled by vLoadStreamRules; its GenerateThumbs entry is what
        /// isGenerateThumbExtension checks.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;
        /// <summary>
        /// Recreated empty on each vGenerateRulesFromDataXMl call and given one entry per
        /// successfully read Item.
        /// </summary>
        private List<ZDataObj> zDataobjs;
        /// <summary>
        /// Cleared and rebuilt by vReadAutoExcludeAndFiltersXMLz, then passed as global rules to
        /// the scan options in MergeRules.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();
 
        /// <summary>
        /// Loads the policy XML straight away, so a missing or malformed file makes construction
        /// throw from XmlDocument.Load. Every other collection starts empty and is filled later by
        /// the reader methods.
        /// </summary>
        public DataXMLHandler(string sPolicyXMLPath, BackupList bl)
        {
            m_policyXML = new XmlDocument();
            m_policyXML.Load(sPolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_searchDirectories = new Dictionary<string, SearchDir>();

            m_globallyExcludedExt = new List<string>();

            m_pBackupList = bl;
            DicFilesTypesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            oSettings = Settings.GetInstance();
            
        }

        /// <summary>
        /// Reads only the first Extensions element. Each child names a category in its Name
        /// attribute, matched case-insensitively, and lists extensions in its text separated by
        /// CONST_CHAR_SEMICOLON. For example, Name="Photo" with text "jpg;;png" gives a Photoes
        /// entry holding jpg and png, with thumbnails on. Entries are passed to vAddExtension as
        /// read, with no trimming or lowercasing here.
        /// </summary>
        public void vReadExtenstionsFromDataXML()
        {
            

            XmlNodeList lstExtensionsNode = m_policyXML.GetElementsByTagName("Extensions");
            // Without an Extensions element the dictionary is left as it was.
            if (lstExtensionsNode.Count == 0)
                return;
            FilesExtensions oFileExtensions;
            foreach (XmlNode xNode in lstExtensionsNode[0].ChildNodes)
            {
                oFileExtensions = new FilesExtensions();
                // construct the extensions list.
                string xNodeName = xNode.Attributes["Name"].Value.ToLower();
                switch (xNodeName)
                {
                    case "office":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.OfficeFiles;
                        
                        // RemoveEmptyEntries drops the empty pieces left by doubled or trailing
                        // separators, so "doc;xls;" yields two extensions.
                        string[] sOfficeExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sOfficeExtensionsArr.Length; i++)
                        {
                            string sExtension = sOfficeExtensionsArr[i];                           
                            oFileExtensions.vAddExtension(sExtension);
                        }
                      
                        break;

                    case "financial":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.FinancialFiles;

                        string[] sFinancialExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sFinancialExtensionsArr.Length; i++)
                        {
                            string sExtension = sFinancialExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }

                        break;

                    case "photo":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Photoes;
                        // Photo is the only category here that turns thumbnail generation on.
                        oFileExtensions.bGenerateThumbnail = true;
                        string[] sPhotoesExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sPhotoesExtensionsArr.Length; i++)
                        {
                            string sExtension = sPhotoesExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }
                         break;

                    case "music":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Music;

                        string[] sMusicExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sMusicExtensionsArr.Length; i++)
                        {
                            string sExtension = sMusicExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }
                        break;

                    case "video":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Videos;

                        string[] sVideosExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sVideosExtensionsArr.Length; i++)
                        {
                            string sExtension = sVideosExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }
                        break;

                    case "misc":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Misc;

                        string[] sMiscExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sMiscExtensionsArr.Length; i++)
                        {
                            string sExtension = sMiscExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }
                        break;

                    case "custom":
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Custom;

                        string[] sCustomExtensionsArr = xNode.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < sCustomExtensionsArr.Length; i++)
                        {
                            string sExtension = sCustomExtensionsArr[i];
                            oFileExtensions.vAddExtension(sExtension);
                        }
                        break;
                    default:
                        // Unknown names are logged and marked NotSet, which keeps them out of the
                        // dictionary below.
                        oFileExtensions.enumExtensiontype = FilesExtensionsTypes.NotSet;
                        CoreStaticMembers.ologger.LogToFile("Invalid Name specified: " + xNode.Attributes["Name"].Value, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Editing);
                        break;
                }
                if (oFileExtensions.enumExtensiontype != FilesExtensionsTypes.NotSet)
                {
                    try
                    {
                        // Add throws on a category that is already present, and the empty catch
                        // discards it. As a result the first element with a given Name wins and
                        // later duplicates are ignored.
                        DicFilesTypesExtensions.Add(oFileExtensions.enumExtensiontype, oFileExtensions);

                    }
                    catch (Exception ex)
                    {
                        // already exist so skip it
                    }
                }
            }
       
        }

        /// <summary>
        /// Reads the SharingViolation element of the rules XML named in settings. Each non-empty
        /// Path child is expanded and normalised into SharingViolationPaths. The last non-empty Ext
        /// child supplies the extension list, because each Ext child overwrites the one before.
        /// Both collections are appended to, not reset.
        /// </summary>
        public void LoadSharingViolationRules()
        {
            XmlDocument m_doc = new XmlDocument();
            // The file is loaded on every call; a load failure is not caught here.
            m_doc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            XmlNode rootNode = m_doc.SelectSingleNode("Rulesxml/Root/SharingViolation");
            // With no SharingViolation element, nothing is added to either list.
            if (rootNode == null) return;
            string sViolationExt = "";
            List<string> lstPaths = new List<string>();
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                if (string.IsNullOrEmpty(node.InnerText)) continue;
                // CompareTo is case-sensitive, so only children named exactly Path or Ext count;
                // any other child is ignored.
                if (node.Name.CompareTo("Path") == 0)
                {
                    // Paths Node
                    lstPaths.Add(node.InnerText);
                }
                else if (node.Name.CompareTo("Ext") == 0)
                {
                    // ext Node
                    sViolationExt = node.InnerText;
                }               
            }
            foreach (string sPath in lstPaths)
            {
                // Each stored path is passed through DataXMLGenerator.GetFilteredPath, and every
                // path it returns is normalised and added separately.
                foreach (string _RulePath in DataXMLGenerator.GetFilteredPath(sPath))
                {
                    // Each Replace is a single pass. "a///b" becomes "a//b", then "a\\b" with two
                    // backslashes, and the third step collapses that to "a\b".
                    string rulePath = _RulePath.Replace("//", "/");
                    rulePath = rulePath.Replace("/", "\\");
                    rulePath = rulePath.Replace("\\\\", "\\");
                    if (!string.IsNullOrEmpty(rulePath))
                        SharingViolationPaths.Add(rulePath);
                }
            }
            if (!string.IsNullOrEmpty(sViolationExt))
            {
                // Stars and spaces are stripped before splitting, so "*.doc; *.xls" becomes
                // ".doc;.xls" and yields ".doc" and ".xls"; the leading dots stay.
                sViolationExt = sViolationExt.Replace("*", "").ToLower();
                sViolationExt = sViolationExt.Replace(" ", "").ToLower();
                string[] sViolationExtArr = sViolationExt.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                DicSharingViolationExtensions.AddRange(sViolationExtArr);
            }

        }
        /// <summary>
        /// Builds one FilesExtensions for a category from a configuration string separated by
        /// commas or semicolons, with compression skipped and thumbnails off. Each piece is
        /// trimmed, lowercased and stripped of leading CONST_CHAR_DOT characters, and pieces that
        /// end up empty are dropped. For example, " MP3 , wav" gives mp3 and wav.
        /// </summary>
        private void AddSmartStreamRules(string ruleSet, FilesExtensionsTypes type, bool streamable = true)
        {
            string[] extsSet = ruleSet.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            FilesExtensions oFileExtensions = new FilesExtensions()
            {
                bIsStreamable = streamable,
                enumExtensiontype = type,
                bGenerateThumbnail = false,
                bSkipCompression = true
            };
            foreach (var ext in extsSet)
            {
                string sExtension = ext.Trim().ToLower().TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT); 
                if (!string.IsNullOrEmpty(sExtension))
                    oFileExtensions.vAddExtension(sExtension);
            }
            // Add throws if the category is already present. When that happens during
            // vLoadStreamRules, its catch swallows the exception and the remaining categories are
            // not loaded.
            DicStreamRulesExtensions.Add(type, oFileExtensions);
        }

        /// <summary>
        /// In intelligent mode (IsIntelli) this returns false without looking anything up.
        /// Otherwise it returns true only when the extension, stripped of leading CONST_CHAR_DOT
        /// characters and lowercased, is in the GenerateThumbs stream-rule entry. A missing
        /// GenerateThumbs key raises KeyNotFoundException, which the catch turns into false. The
        /// result therefore depends on vLoadStreamRules having run and found thumbnail extensions.
        /// </summary>
        public bool isGenerateThumbExtension(string extension)
        {
            if(Settings.GetInstance().IsIntelli())
                return false;
            string ext = extension.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower();
            if (string.IsNullOrEmpty(ext))
                return false;
            try
            {
                FilesExtensions fe = DicStreamRulesExtensions[FilesExtensionsTypes.GenerateThumbs];
                if (fe == null || fe.lstExtensions.Count == 0)
                    return false;
                
                // LoadThumbsRules stores its entries trimmed and lowercased, which is why the
                // input is normalised the same way above.
                return fe.lstExtensions.Contains(ext);
            }
            catch (Exception ex)
            {

            }
            return false;
        }


        /// <summary>
        /// Builds the GenerateThumbs entry from the Images and RawImages stream rules, and a
        /// separate RAWImage entry from RawImages alone. For example, Images "jpg;png" and
        /// RawImages "cr2" give GenerateThumbs {jpg, png, cr2} and RAWImage {cr2}. Each raw
        /// extension is also appended, as written, to oSettings.lstRWAImagesExtensions.
        /// </summary>
        private void LoadThumbsRules()        
        {
            XmlDocument m_doc = new XmlDocument();
            m_doc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            XmlNode rootNode = m_doc.SelectSingleNode("Rulesxml/Root/StreamRules/Images");
            XmlNode rootNodeRAW = m_doc.SelectSingleNode("Rulesxml/Root/StreamRules/RawImages");
            FilesExtensions fe = new FilesExtensions()
            {
                bForceCompress = false,
                bGenerateThumbnail = true,
                bIsStreamable = true,
                enumExtensiontype = FilesExtensionsTypes.GenerateThumbs
            };
            // A missing or empty Images element only leaves the GenerateThumbs set without image
            // entries; RawImages can still fill it.
            if (rootNode != null && !string.IsNullOrEmpty(rootNode.InnerText))
            {
                string[] sFilesArr = rootNode.InnerText.Split(CONSTS.EXTENSIONS.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in sFilesArr)
                {
                    fe.vAddExtension(s.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                }
            }
            if (rootNodeRAW != null && !string.IsNullOrEmpty(rootNodeRAW.InnerText))
            {
                FilesExtensions fe_raw = new FilesExtensions()
                {
                    bForceCompress = false,
                    bGenerateThumbnail = true,
                    bIsStreamable = true,
                    enumExtensiontype = FilesExtensionsTypes.RAWImage
                };
                string[] sFilesArr = rootNodeRAW.InnerText.Split(CONSTS.EXTENSIONS.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in sFilesArr)
                {
                    fe.vAddExtension(s.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                    fe_raw.vAddExtension(s.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                    oSettings.lstRWAImagesExtensions.Add(s);
                }
                if (fe_raw.lstExtensions.Count > 0)
                    DicStreamRulesExtensions[fe_raw.enumExtensiontype] = fe_raw;
            }
            // If neither element supplied an extension, no GenerateThumbs entry is stored, and
            // isGenerateThumbExtension then returns false for every input. Add throws if a
            // GenerateThumbs entry already exists.
            if (fe.lstExtensions.Count > 0)
                DicStreamRulesExtensions.Add(fe.enumExtensiontype, fe);
        }
        /// <summary>
        /// Fills DicStreamRulesExtensions by one of two routes. If LoadNonCompressionExtensions
        /// reports success, the categories come from configuration strings; otherwise they come
        /// from the StreamRules children of the rules XML. Both routes end in LoadThumbsRules. Any
        /// exception is swallowed, which can leave the dictionary partly filled and the thumbnail
        /// rules unloaded.
        /// </summary>
        public void vLoadStreamRules()
        {
            // Reset first so each call rebuilds the raw-image list rather than adding to an old
            // one.
            oSettings.lstRWAImagesExtensions = new List<string>();
            try
            {
                if (oSettings.LoadNonCompressionExtensions())
                {
                    AddSmartStreamRules(oSettings._Configurations.NonCompArchives, FilesExtensionsTypes.Misc);
                    AddSmartStreamRules(oSettings._Configurations.NonCompAudio, FilesExtensionsTypes.Music);
                    AddSmartStreamRules(oSettings._Configurations.NonCompDocuments, FilesExtensionsTypes.OfficeFiles);
                    AddSmartStreamRules(oSettings._Configurations.NonCompImages, FilesExtensionsTypes.Photoes);
                    AddSmartStreamRules(oSettings._Configurations.NonCompVideo, FilesExtensionsTypes.Videos);

                    // ForceCompressFiles is stored under Custom with streamable set to false,
                    // unlike the other five categories.
                    AddSmartStreamRules(oSettings._Configurations.ForceCompressFiles, FilesExtensionsTypes.Custom, false);
                    LoadThumbsRules();
                    return;
                }

                XmlDocument m_doc = new XmlDocument();
                m_doc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
                // If StreamRules is absent, rootNode is null and the loop below throws. The outer
                // catch absorbs this, so neither stream nor thumbnail rules are loaded.
                XmlNode rootNode = m_doc.SelectSingleNode("Rulesxml/Root/StreamRules");
                // loading
                FilesExtensions oFileExtensions;
                foreach (XmlNode node in rootNode.ChildNodes)
                {
                    oFileExtensions = new FilesExtensions();
                    oFileExtensions.bIsStreamable = true;
                    oFileExtensions.bForceCompress = false;
                    switch (node.Name.ToLower())
                    {
                        case "images":
                            oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Photoes;
                            // Photo thumbnails are turned off when the online settings mark the
                            // archive as intelligent.
                            oFileExtensions.bGenerateThumbnail = !oSettings._OnlineSettings.IsIntelligentArchive;
                            string[] sPhotoesExtensionsArr = node.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < sPhotoesExtensionsArr.Length; i++)
                            {
                                string sExtension = sPhotoesExtensionsArr[i];
                                oFileExtensions.vAddExtension(sExtension.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                            }
                            break;
                        case "music":
                            oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Music;
                            string[] sMusicExtensionsArr = node.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < sMusicExtensionsArr.Length; i++)
                            {
                                string sExtension = sMusicExtensionsArr[i];
                                oFileExtensions.vAddExtension(sExtension.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                            }
                            break;
                        case "videos":
                            oFileExtensions.enumExtensiontype = FilesExtensionsTypes.Videos;
                            string[] sVideosExtensionsArr = node.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < sVideosExtensionsArr.Length; i++)
                            {
                                string sExtension = sVideosExtensionsArr[i];
                                oFileExtensions.vAddExtension(sExtension.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                            }
                            break;
                        case "rawimages":
                            oFileExtensions.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                            oFileExtensions.bGenerateThumbnail = true;
                            string[] sRAWsExtensionsArr = node.InnerText.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < sRAWsExtensionsArr.Length; i++)
                            {
                                string sExtension = sRAWsExtensionsArr[i];
                                oFileExtensions.vAddExtension(sExtension.TrimStart(CONSTS.EXTENSIONS.CONST_CHAR_DOT).ToLower());
                                // The raw text, with dots and case unchanged, also goes into the
                                // settings list; LoadThumbsRules later reads the same RawImages
                                // element again.
                                oSettings.lstRWAImagesExtensions.Add(sExtension);
                            }
                            break;
                        default:
                            // Unrecognised children are marked NotSet, but unlike in
                            // vReadExtenstionsFromDataXML the first one is still stored under
                            // NotSet by the check below.
                            oFileExtensions.enumExtensiontype = FilesExtensionsTypes.NotSet;
                            break;
                    }
                    // The first element of each category is kept. The exception is Photoes, where
                    // each later Images element replaces the earlier entry.
                    if (!DicStreamRulesExtensions.ContainsKey(oFileExtensions.enumExtensiontype))
                    {
                        DicStreamRulesExtensions.Add(oFileExtensions.enumExtensiontype, oFileExtensions);
                    }
                    else if (oFileExtensions.enumExtensiontype == FilesExtensionsTypes.Photoes)
                    {
                        // the custom dictionary should be replaced by the original stream rules
                        DicStreamRulesExtensions[oFileExtensions.enumExtensiontype] = oFileExtensions;
                    }
                }
                LoadThumbsRules();
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Reads every Rule element with an ext attribute in the given file into the versioning
        /// manager's special-rules dictionary, mapping the extension as written to a backup
        /// interval. For example, ext=".docx" freq="2" ft="hours" maps .docx to 2 hours. Any ft
        /// other than exactly "hours" means minutes.
        /// </summary>
        public void vFillSpecialRulesExtensions(string sRulesXMLFilePath)
        {
            XmlDocument m_doc = new XmlDocument();
            m_doc.Load(sRulesXMLFilePath);

            XmlNodeList lstRulesNodes = m_doc.GetElementsByTagName("Rule");
            foreach (XmlNode xNode in lstRulesNodes)
            {
                if (xNode.Attributes != null && xNode.Attributes["ext"] != null)
                {
                    // ".pst" is skipped in any letter case, so it never receives a special
                    // interval here.
                    if (xNode.Attributes["ext"].Value.ToLower() == ".pst")
                    {
                        continue;
                    }
                    BackupInterval bkInterval = new BackupInterval();
                    // freq and ft must both be present. A missing attribute or a non-numeric freq
                    // throws out of the method, because only the Add below is inside a try.
                    bkInterval.nInterval = Convert.ToInt32(xNode.Attributes["freq"].Value);
                    if (xNode.Attributes["ft"].Value == "hours")
                    {
                        bkInterval.enumIntervalDesc = IntervalDescription.Hours;
                    }
                    else
                    {
                        bkInterval.enumIntervalDesc = IntervalDescription.Minutes;
                    }
                    try
                    {
                        // A repeated extension throws on Add and is discarded, so the first Rule
                        // for an extension sets its interval.
                        CoreStaticMembers.oVersioningManager.DicSpecialRulesExetinsions.Add(xNode.Attributes["ext"].Value, bkInterval);
                    }
                    catch (Exception ex)
                    {
                        // already added
                    }

                    
                }
            }
        }

        /// <summary>
        /// Works from Environment.OSVersion: 6.0 returns at once, while 6.1 and any higher major
        /// version, such as 10.0, go on to regenerate the data XML through
        /// Policy.vGenerateDataXML(false).
        /// </summary>
        public void ReparseDataXML()
        {
            // check for os to make sure that is above win7 - because windows volume deletion only work on windows 7 or higher
            if (Environment.OSVersion.Version.Major < 6
                            || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 1))
            {
                return;
            }


            // should genarate datxml with the new volume
            Policy.vGenerateDataXML(false);
        }

        /// <summary>
        /// Turns each Item element of the data XML named in settings into a SignleDirRuleItem
        /// appended to m_rules, plus a matching ZDataObj in zDataobjs. It also sets
        /// Profile.s_DataSource as a side effect. An item that throws is logged and skipped. A
        /// failure to load the file is logged and leaves no new rules.
        /// </summary>
        public void vGenerateRulesFromDataXMl()
        {
            try
            {

                XmlDocument m_dataXMLnew = new XmlDocument();
                m_dataXMLnew.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList dataXMLJobs = m_dataXMLnew.GetElementsByTagName("Item");

                RuleItem ri = null;

                Profile.s_DataSource = new XmlProfileDataSource(CoreStaticMembers.oSettings.PolicyXMLFilePath, CoreStaticMembers.oSettings.SmartSelectionsFilePath);
                ZDataObj dataobj;
                zDataobjs = new List<ZDataObj>();

                foreach (XmlNode dataXMLJob in dataXMLJobs)
                {
                    try
                    {
                        dataobj = new ZDataObj();
                        List<DalvoniaDataManager.ZDataObj.ZPath> lstPath = new List<ZDataObj.ZPath>();
                        bool bExcludeRule = false;
                        // Only the exact value "1" makes an exclude rule; a missing attribute or
                        // any other value makes an include rule.
                        if (dataXMLJob.Attributes["exclude"] == null)
                            bExcludeRule = false;
                        else
                            bExcludeRule = dataXMLJob.Attributes["exclude"].Value == "1" ? true : false;

                        string path = dataXMLJob.Attributes["path"].Value;

                        // Volume-style paths are translated first, and the translated path is what
                        // both the rule and the ZPath store.
                        if (VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string newPath = VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, newPath));
                            path = newPath;
                        }
                        ri = new SignleDirRuleItem(path, bExcludeRule);

                        // Without a masktype attribute the rule gets no extension filter at all:
                        // no includes, no excludes and no include-all flag.
                        int nMaskType = 0;

                        if (dataXMLJob.Attributes["masktype"] != null)
                        {
                            nMaskType = Convert.ToInt32(dataXMLJob.Attributes["masktype"].Value);

                            // For the include mask types, the masks are added as excluded
                            // extensions. A mask attribute is needed in every masktype branch;
                            // without one the item throws and is skipped.
                            if (nMaskType == (int)FilterTypes.Include || nMaskType == (int)FilterTypes.IncludeNotAll)
                            {
                                //  don't have UI support for include types, some bad xml values may be stored in data.xml - in those case include all files and process normally.
                                string[] maskArr = dataXMLJob.Attributes["mask"].Value.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string mask in maskArr)
                                {
                                    ri.AddExcludedExtension(mask);
                                }
                            }
                            else
                            {
                                // datxml should exclude all other extensions.
                                // as filtertypes.exclude are added in datxml but wderules should not exclude all other extenstion
                                string szMask = dataXMLJob.Attributes["mask"].Value;
                                // Only an exactly empty mask sets include-all. A mask such as ";"
                                // splits into nothing, so it leaves neither includes nor
                                // include-all. A mask of "doc;xls" adds doc and xls as included
                                // extensions.
                                if (szMask == string.Empty)
                                {
                                    ri.bIncludeAllExtensions = true;
                                }
                                else
                                {
                                    string[] maskArr = szMask.Split(CONSTS.XML.CONST_CHAR_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string mask in maskArr)
                                    {
                                        ri.AddIncludeExtension(mask);
                                    }
                                }
                            }
                        }

                        // The type value defaults to 0 and is cast to PathType without a range
                        // check.
                        int nType = 0;
                        if (dataXMLJob.Attributes["type"] != null)
                        {
                            nType = Convert.ToInt32(dataXMLJob.Attributes["type"].Value);
                        }

                        // The mere presence of ocrb sets the flag, so ocrb="0" still turns it on.
                        ri.bIsBackupAndOCR = (dataXMLJob.Attributes["ocrb"] != null) ? true : false;

                        ZDataObj.ZPath zPath = new ZDataObj.ZPath();
                        zPath.stPath = path;
                        zPath.type = (ZDataObj.ZPath.PathType)nType;
                        // Every data XML path includes its subdirectories.
                        zPath.bIncludeSub = true;
                        lstPath.Add(zPath);
                        dataobj.DataPaths = lstPath;
                        // Both adds happen only after every attribute of the item has been read
                        // without error, so a skipped item leaves no partial entry in either list.
                        zDataobjs.Add(dataobj);
                        m_rules.Add(ri);
                    }
                    catch (Exception ex)
                    {
                        // skip the tag if there is an exception
                        CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception on one of the DataXML Tags ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
            }
        }

        public static string LibDocID = "LIBRARYID_DOCUMENTS";
        public static string LibMusicID = "LIBRARYID_MUSIC";
        public static string LibPicturesID = "LIBRARYID_PICTURES";
        public static string LibRecordedTVID = "LIBRARYID_RECTV";
        public static string LibSavedPicsID = "LIBRARYID_SAVEDPICS";
        public static string LibVideosID = "LIBRARYID_VIDEOS";

        public static int nPopulatedCount = 0;       
      
        /// <summary>
        /// Set only by ReadOCRFilters when the subscription check passes; otherwise it keeps
        /// whatever value it had before, which is null if it was never set.
        /// </summary>
        public List<string> _OcrList;
        public void ReadOCRFilters()
        {
                // if user has a valid subscription
                if(oSettings._OnlineSettings.IntelligentAndOCR())
                {
                    // we read the extensions from the server rather than the xml
                    _OcrList = new List<string>(oSettings._OnlineSettings.OCRExtensions);
                    return;
                }
        }

        /// <summary>
        /// Rebuilds _autoExcludeAndFiltersPaths from up to five sources, in this order: the
        /// auto-exclude XML (only when EnableAutoExclude is on), the extended auto-exclude XML, the
        /// filters XML, the hybrid backup folder, and the parent of the cache folder. Load failures
        /// and missing required attributes are not caught; only the mask handling and the filter
        /// attribute reads are wrapped.
        /// </summary>
        public void vReadAutoExcludeAndFiltersXMLz()
        {
            _autoExcludeAndFiltersPaths.Clear();
            if (oSettings._Configurations.EnableAutoExclude && File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPath))
            {
                XmlDocument xmDoc = new XmlDocument();
                xmDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
                // Load Auto Exclusion Rules
                foreach (XmlNode xNode in xmDoc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj gbro = new Scanner.GlobalRuleObj();
                    // The path and type attributes are required; neither is checked before use.
                    string xPath = xNode.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(xPath))
                    {
                        if (VolumesPopulator.Instance().IsVolumePath(xPath))
                        {
                            string newPath = VolumesPopulator.Instance().GetPath(xPath);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", xPath, newPath));
                            xPath = newPath;
                        }

                        gbro.Path = xPath;
                        if (xNode.Attributes["includeSub"] != null)
                            gbro.IncludeSubDir = Convert.ToInt32(xNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        else
                            gbro.IncludeSubDir = false;
                        // A type of 0 means ByPath, and any other integer means ByExt.
                        gbro.RuleType = Convert.ToInt32(xNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.ByPath : Scanner.ExcludeRule.ByExt;
                        try
                        {
                            // A mask that UpdateMask rejects is swallowed, so the rule is still
                            // added, just without a mask.
                            if (xNode.Attributes["mask"] != null && !string.IsNullOrEmpty(xNode.Attributes["mask"].Value.ToString()))
                                gbro.UpdateMask(xNode.Attributes["mask"].Value.ToString(), false);
                        }
                        catch { }
                        _autoExcludeAndFiltersPaths.Add(gbro);
                    }
                }
            }

            if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                XmlDocument xmDoc = new XmlDocument();
                xmDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                // Load Auto Exclusion Rules
                foreach (XmlNode xNode in xmDoc.SelectNodes("Data/Item"))
                {
                    // Items from this file follow the same rules as the first file, except that
                    // their paths are used exactly as stored.
                    Scanner.GlobalRuleObj gbro = new Scanner.GlobalRuleObj();
                    string xPath = xNode.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(xPath))
                    {
                        // no need to convert volumes as this file has been overwrittedn by the old data form the serve ra at login
                        // instead new data will be added for the new volumes after login.

                        gbro.Path = xPath;
                        if (xNode.Attributes["includeSub"] != null)
                            gbro.IncludeSubDir = Convert.ToInt32(xNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        else
                            gbro.IncludeSubDir = false;
                        gbro.RuleType = Convert.ToInt32(xNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.ByPath : Scanner.ExcludeRule.ByExt;
                        try
                        {
                            if (xNode.Attributes["mask"] != null && !string.IsNullOrEmpty(xNode.Attributes["mask"].Value.ToString()))
                                gbro.UpdateMask(xNode.Attributes["mask"].Value.ToString(), false);
                        }
                        catch { }
                        _autoExcludeAndFiltersPaths.Add(gbro);
                    }
                }
            }

            if (File.Exists(oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument xmDoc = new XmlDocument();
                xmDoc.Load(oSettings._DalvoniaPaths.FiltersPath);
                foreach (XmlNode xNode in xmDoc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj gbro = new Scanner.GlobalRuleObj();
                    string szMask = string.Empty, szMaskType = string.Empty;
                    bool isRegEx = false;
                    string szSize = string.Empty;
                    DateTime szTime = DateTime.MinValue;
                    // Path is read outside the try, so a Filter without a Path attribute throws
                    // out of the method.
                    string xPath = xNode.Attributes["Path"].Value.ToString();
                    // The attributes are read in order inside one try. A malformed Date therefore
                    // keeps the Mask, MaskType, isRegEx and Size already read and leaves only the
                    // time rule unset.
                    try
                    {
                        if (xNode.Attributes["Mask"] != null)
                            szMask = xNode.Attributes["Mask"].Value.ToString();
                        if (xNode.Attributes["MaskType"] != null)
                            szMaskType = xNode.Attributes["MaskType"].Value.ToString();
                        if (xNode.Attributes["isRegEx"] != null)
                            isRegEx = xNode.Attributes["isRegEx"].Value.ToString() != "0";

                        // A size of "0" is treated as no size rule, and the same holds for Date
                        // below.
                        if (xNode.Attributes["Size"] != null && xNode.Attributes["Size"].Value != "0")
                            szSize = xNode.Attributes["Size"].Value.ToString();
                        if (xNode.Attributes["Date"] != null && xNode.Attributes["Date"].Value != "0")
                            szTime = DateTime.FromFileTime(Int64.Parse(xNode.Attributes["Date"].Value.ToString()));
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(xPath))
                    {
                        if (VolumesPopulator.Instance().IsVolumePath(xPath))
                        {
                            string newPath = VolumesPopulator.Instance().GetPath(xPath);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", xPath, newPath));
                            xPath = newPath;
                        }

                        gbro.Path = xPath;
                        // Every filter covers subdirectories and is typed ByExt, whatever the file
                        // says.
                        gbro.IncludeSubDir = true;
                        gbro.RuleType = Scanner.ExcludeRule.ByExt;

                        if (!string.IsNullOrEmpty(szMask))
                            gbro.UpdateMask(szMask, isRegEx);
                        if (!string.IsNullOrEmpty(szMaskType))
                            gbro.maskType = szMaskType == "0" ? Scanner.MaskType.Include : Scanner.MaskType.Exclude;
                        if (!string.IsNullOrEmpty(szSize))
                            gbro.SizeRule = Int64.Parse(szSize);
                        if (szTime > DateTime.MinValue)
                            gbro.TimeRule = szTime;

                        _autoExcludeAndFiltersPaths.Add(gbro);
                    }
                }
            }

            // The hybrid backup folder is added as a rule covering its whole tree, with no mask.
            if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
            {
                Scanner.GlobalRuleObj gbro = new Scanner.GlobalRuleObj();
                string xPath = oSettings._Configurations.HybridBackupFolder;
                gbro.Path = xPath;
                gbro.IncludeSubDir = true;
                gbro.RuleType = Scanner.ExcludeRule.ByExt;
                _autoExcludeAndFiltersPaths.Add(gbro);
            }

            // to bug id 41956: upload always failed to the Resumable Uploads page
             if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
             {
                 Scanner.GlobalRuleObj gbro = new Scanner.GlobalRuleObj();
                 string xPath = oSettings._Configurations.CacheFolder;
                 // This drops everything from the last backslash on. "C:\Data\Cache" becomes
                 // "C:\Data", and "C:\Data\Cache\" becomes "C:\Data\Cache". A value with no
                 // backslash makes LastIndexOf return -1, and Remove then throws.
                 xPath = xPath.Remove(xPath.LastIndexOf("\\"));
                 gbro.Path = xPath;
                 gbro.IncludeSubDir = true;
                 gbro.RuleType = Scanner.ExcludeRule.ByExt;
                 _autoExcludeAndFiltersPaths.Add(gbro);
             }



        }

        /// <summary>
        /// Converts using binary multiples; for example, 3 with "MB" returns 3 × 1024 × 1024 =
        /// 3145728. The unit match is case-sensitive, so "mb" or an unknown unit returns size
        /// unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    return size;
                case "KB":
                    return size * 1024;
                case "MB":
                    return size * 1024 * 1024;
                case "GB":
                    return size * 1024 * 1024 * 1024;
                default:
                    return size;
            }
        }

        /// <summary>
        /// Each child's text is treated as a path, and only one that exists as a directory or a
        /// file becomes a rule. Each such rule gets every globally excluded extension added as an
        /// exclusion.
        /// </summary>
        private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        {
            RuleItem ri = null;
            foreach (XmlNode xCustomFile in xNodeCustomFolder.ChildNodes)
            {
                if (!Directory.Exists(xCustomFile.InnerText) && !File.Exists(xCustomFile.InnerText))
                    continue;
                ri = new SignleDirRuleItem(xCustomFile.InnerText, bExcludeRule);

                foreach (string ext in m_globallyExcludedExt)
                {
                    // user defined - excluded.
                    ri.AddExcludedExtension(ext);
                }
                m_rules.Add(ri);
            }
        }

        /// <summary>
        /// Returns the live dictionary, so callers see, and can change, what MergeRules built.
        /// </summary>
        public Dictionary<string, SearchDir> GetSearchDirs()
        {
            return m_searchDirectories;
        }

        private bool IncludeDir(string path)
        {
            return true;
        }

        private bool IncludeExt(string starDotExt)
        {
            return true;
        }

        private bool ExcludeDir(string path)
        {
            return true;
        }

        private bool ExludeExt(string starDotExt)
        {
            return true;
        }

        private bool IsIncluded(string path)
        {
            return true;
        }

        private bool IsExluded(string path)
        {
            return true;
        }

        /// <summary>
        /// Builds one ScanOptions object shared by every SearchDir. Then, for each rule and each
        /// location it reports, it merges the rule's excluded and included extensions into the
        /// SearchDir for that path, creating the SearchDir the first time the path appears. Returns
        /// the number of search directories, or -99 after logging any exception.
        /// </summary>
        public int MergeRules()
        {
            try
            {
                List<string> lstInExt, lstExExt;

                // The settings are read once here, and every SearchDir ends up pointing at this
                // same object.
                Scanner.ScanOptions so = new Scanner.ScanOptions();
                so.CreateExcludedPathsList();
                so.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                so.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                so.m_Invariant = Settings.GetInstance().IsIntelli();
                so.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;

                List<string> lstExcludeExecutable = new List<string>();
                foreach (RuleItem ri in m_rules)
                {
                    // define excluded extensions list of the current rule item.
                    {
                        // by user dir.
                        List<string> lstCurrentRuleSearchDirs = new List<string>(5);
                        ri.QueryLocations(ref lstCurrentRuleSearchDirs);

                        foreach (string searchDir in lstCurrentRuleSearchDirs)
                        {
                            lstExExt = new List<string>(10);
                            lstInExt = new List<string>(10);
                            ri.QueryExcludedExtensions(ref lstExExt);
                            ri.QueryIncludedExtensions(ref lstInExt);

                            // Include-all directories are remembered and cleared only after all
                            // rules are merged. Clearing them at the end stops a later rule for
                            // the same directory from putting an include list back.
                            if (ri.bIncludeAllExtensions)
                                lstExcludeExecutable.Add(searchDir);

                            // exclude ext list sould be generated per dir, and every rule dir should point to its own exclude list. 
                            SearchDir sd = null;

                            if (m_searchDirectories.TryGetValue(searchDir, out sd))
                            {
                                // Excluded extensions accumulate across every rule that names the
                                // directory.
                                sd.AddExcludedExtensions(ref lstExExt);
                                // Includes are merged only if the directory already has some. A
                                // rule with no includes removes the filter entirely. So if rule A
                                // includes doc for C:\X and rule B has no includes, C:\X ends with
                                // no include list. If A has none and B includes pdf, C:\X still
                                // has none.
                                if (sd.HasIncludedExtensions())
                                {
                                    if (lstInExt.Count > 0)
                                        sd.AddIncludedExtensions(ref lstInExt);
                                    else
                                        sd.RemoveIncludedExtensions();
                                }
                                // The flag comes from the last rule that names the directory.
                                sd.isBackupAndOCR = ri.bIsBackupAndOCR;
                            }
                            else
                            {
                                sd = new SearchDir(searchDir, m_pBackupList);
                                sd.AddExcludedExtensions(ref lstExExt);
                                sd.AddIncludedExtensions(ref lstInExt);
                                sd.isBackupAndOCR = ri.bIsBackupAndOCR;
                                sd.oScanOption = so;
                                m_searchDirectories.Add(searchDir, sd);
                            }
                            sd.oScanOption = so; // the last value for option
                            
                        }
                    }
                }

                // Every key here was added to m_searchDirectories in the loop above, so the
                // indexer finds it.
                foreach (string k in lstExcludeExecutable)
                    m_searchDirectories[k].RemoveIncludedExtensions();
                // return list size
                return m_searchDirectories.Count;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- MergeRules Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Other);
                return -99;
            }
        }      
    }
}
