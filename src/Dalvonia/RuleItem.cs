using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using LanreNor;
using Dalvonia.Core.OCR.Languages;
using Dalvonia.InvisibleConfig;

namespace Dalvonia
{
    /// <summary>
    /// This is an abstract Rule item class that is made to be generic enough to represent more than one type of a backup rule such as
    /// do the include and excludes from smart selections and from plugins
    /// </summary>
    public abstract class RuleItem
    {
        public enum RuleType
        {
            TypeFile = 0,
            TypeFolder = 1,
            TypeUndefined = 2,
            Map_Import_Include_Subfolders = TypeFolder, // a folder with its subfolders
            Map_Import_Excluded_Subfolders = TypeFile // a single path, no subfolders
        }

        protected bool m_bExclude;
        protected ushort m_flags; // optional - informational
        // Under the Def profile
        protected List<String> m_excludedExtensions;
        protected List<String> m_IncludeExtensions;

        protected bool m_isColdStorage; // Should this item be cold stored?
        public bool bSkipWatch = false; // Should this item be excluded from watchmode?

        public bool bBackupAndOCR = false;

        protected bool m_isOCR;
        protected LanguagesEnum m_OCRLanguage;
        protected int m_type;

        protected RuleItem() { }

        public abstract void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<DiskDrive> drivesList = null);

        public abstract void QueryLocations(ref List<String> locations);

        // Extensions should include the dot with the extension
        public virtual void AddExcludedExtension(String ext) { }

        // Extensions should include the dot with the extension
        public virtual void AddIncludeExtension(String ext) { }

        public abstract void QueryExcludedExtensions(ref List<String> extensions);

        public abstract void QueryIncludedExtensions(ref List<String> extensions);

        public virtual bool IsLocationExcluded() { return false; }
    }
    public class SingleRuleItem : RuleItem
    {
        public string m_sItemPath;

        public bool m_IsLibrary;
        public string m_LibID;

        private DalvoniaDataManager.DalvoniaData m_DataType;

        public SingleRuleItem(string itemPath, bool excluded, DalvoniaDataManager.DalvoniaData profile, bool IsLibrary = false,
            string LibID = "", RuleType ruleType = RuleType.TypeUndefined, bool isColdStorage = false, bool isOCR = false,
            LanguagesEnum OCRLanguage = LanguagesEnum.None)
        {
            m_sItemPath = itemPath;
            m_bExclude = excluded;
            m_isColdStorage = isColdStorage;
            m_excludedExtensions = new List<string>(20);
            m_IncludeExtensions = new List<string>(20);

            m_isOCR = isOCR;
            m_OCRLanguage = OCRLanguage;

            m_IsLibrary = IsLibrary;
            m_LibID = LibID;
            m_DataType = profile;

            if (Settings.GetInstance().IsSystemBackup())
            {
                m_sItemPath = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(m_sItemPath);
            }

            // There is an overhead in the determining the type from the FS, supply the type when possible
            if (ruleType == RuleType.TypeUndefined)
            {
                FileAttributes fa = (new FileInfo(m_sItemPath)).Attributes;
                if ((fa & FileAttributes.Directory) > 0)
                    m_type = (int)RuleType.TypeFolder;
                else
                    m_type = (int)RuleType.TypeFile;
            }
            else
                this.m_type = (int)ruleType;
        }

        #region public methods

        public bool isDirectory()
        {
            return (m_type == (int)RuleType.TypeFolder);
        }

        public bool isOCRRule()
        {
            return m_isOCR;
        }
        #endregion

        // Extensions should include the dot with the extension
        public override void AddExcludedExtension(String ext)
        {
            if (!ext.StartsWith(".") && !ext.StartsWith("*.") && ext.Length >= 1)
                ext = ext.Insert(0, ".");

            if (!string.IsNullOrEmpty(ext))
                m_excludedExtensions.Add(ext);
        }

        // Extensions should include the dot with the extension
        public override void AddIncludeExtension(String ext)
        {

            if (!ext.StartsWith(".") && !ext.StartsWith("*.") && ext.Length >= 1)
                ext = ext.Insert(0, ".");

            if (!string.IsNullOrEmpty(ext))
                m_IncludeExtensions.Add(ext);
        }

        private string sCorrectPathtoSave(string sPathToSave)
        {
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }
            if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }
            return sPathToSave;
        }

        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<DiskDrive> drives = null)
        {
            try
            {
                try
                {
                    bool bDir = Directory.Exists(m_sItemPath);
                    if (bDir)
                    {
                        m_type = 1;
                    }
                    else
                    {
                        bool bFile = File.Exists(m_sItemPath);
                        if (bFile)
                        {
                            m_type = 0;
                        }
                    }
                }
                catch (Exception) { }
                try { m_isColdStorage = Settings.ValidateColdStorageitem(m_isColdStorage); }
                catch (Exception) { }
                XmlElement xItem;
                xItem = items.OwnerDocument.CreateElement("Item");
                xItem.SetAttribute("type", m_type.ToString());
                xItem.SetAttribute("path", m_sItemPath);
                if (m_isColdStorage)
                {
                    xItem.SetAttribute("IsColdStorage", "1");
                }
                if (m_type == 1)
                {
                    xItem.SetAttribute("includeSub", "1");
                }
                if (m_bExclude)
                {
                    xItem.SetAttribute("exclude", "1");
                }
                if (m_excludedExtensions.Count > 0)
                {
                    xItem.SetAttribute("masktype", "2");
                    xItem.SetAttribute("mask", String.Join(";", m_excludedExtensions.ToArray()));
                }
                if (m_IncludeExtensions.Count > 0)
                {
                    xItem.SetAttribute("masktype", "0");
                    xItem.SetAttribute("mask", String.Join(";", m_IncludeExtensions.ToArray()));
                }

                if(m_isOCR)
                {
                    xItem.SetAttribute("ocr", "1");
                    xItem.SetAttribute("lang", ((int)this.m_OCRLanguage).ToString());
                    if (this.bBackupAndOCR)
                    {
                        xItem.SetAttribute("ocrb", "1");
                    }
                    else
                    {
                        xItem.SetAttribute("masktype", "0");
                        if (m_IncludeExtensions.Count > 0)
                        {
                            List<string> selectedExts = new List<string>();
                            foreach (var ext in m_IncludeExtensions)
                            {
                                foreach (var ocrExt in Settings.GetInstance()._OnlineSettings.OCRExtensions)
                                {
                                    if (ocrExt.ToLower().CompareTo(ext.ToLower().Replace("*", "")) == 0)
                                    {
                                        selectedExts.Add(ocrExt);
                                        break;
                                    }
                                }
                            }

                            xItem.SetAttribute("mask", String.Join(";", selectedExts.ToArray()));
                        }
                        else if (m_excludedExtensions.Count > 0)
                        {
                            List<string> selectedExts = new List<string>(Settings.GetInstance()._OnlineSettings.OCRExtensions);
                            foreach (var ext in m_excludedExtensions)
                            {
                                foreach (var ocrExt in Settings.GetInstance()._OnlineSettings.OCRExtensions)
                                {
                                    if (ocrExt.ToLower().CompareTo(ext.ToLower().Replace("*", "")) == 0)
                                    {
                                        selectedExts.Remove(ocrExt);
                                        break;
                                    }
                                }
                            }

                            xItem.SetAttribute("mask", String.Join(";", selectedExts.ToArray()));
                        }
                        else
                        {
                            xItem.SetAttribute("mask", String.Join(";", Settings.GetInstance()._OnlineSettings.OCRExtensions.ToArray()));
                        }
                    }
                }

                if (bSkipWatch)
                {
                    xItem.SetAttribute("skipwatch", "1");
                }

                xItem.SetAttribute("DataType", ((int)m_DataType).ToString());

                if (m_IsLibrary)
                {
                    xItem.SetAttribute("IsLib", "1");
                    xItem.SetAttribute("LibID", m_LibID);
                }

                if (drives != null)
                {
                    int iEndIndexOfDriveLetter = m_sItemPath.IndexOf(':');
                    Dictionary<string, string> dictVolumesByLetter = VolumesPopulator.Instance().GetVolumesLetterKey();
                    foreach (KeyValuePair<string, string> pair in dictVolumesByLetter)
                        Settings.GetInstance().WriteLog("Volume found: " + pair);
                    Dictionary<string, string> dictMappedPathsByLetter = LocalDrivesDetection.GetMappedDrivesWithPaths();
                    foreach (KeyValuePair<string, string> pair in dictMappedPathsByLetter)
                        Settings.GetInstance().WriteLog("mapped drive found: " + pair);
                    // include only the drive path without the item name
                    string stWithoutLastDir = m_sItemPath.Substring(0, iEndIndexOfDriveLetter + 1);
                    string stEndsWithBS = DataXMLGenerator.AddBS(stWithoutLastDir);

                    Settings.GetInstance().WriteLog("Determining drive type: " + stEndsWithBS);
                    foreach (DiskDrive dDrive in drives)
                    {
                        string stDDriveEndsWithBS = DataXMLGenerator.AddBS(dDrive.DriveLetter);
                        Settings.GetInstance().WriteLog("Comparing DiskDrive: " + stDDriveEndsWithBS + " To Drive: " + stEndsWithBS);
                        if (String.Compare(stDDriveEndsWithBS, stEndsWithBS, true) == 0)
                        {
                            if (dictVolumesByLetter.ContainsKey(stWithoutLastDir.ToLower()))
                            {
                                Settings.GetInstance().WriteLog("Drive: " + stEndsWithBS + " is external. With volumeID: " + dictVolumesByLetter[stWithoutLastDir.ToLower()].ToLower());
                                xItem.SetAttribute("Volume", dictVolumesByLetter[stWithoutLastDir.ToLower()].ToLower());
                            }
                            else if (dictMappedPathsByLetter.ContainsKey(stEndsWithBS.ToLower()))
                            {
                                Settings.GetInstance().WriteLog("Drive: " + stEndsWithBS + " is mapped. With volumeID: " + dictMappedPathsByLetter[stEndsWithBS.ToLower()].ToLower());
                                xItem.SetAttribute("Volume", dictMappedPathsByLetter[stEndsWithBS.ToLower()].ToLower());
                            }
                        }
                    }

                    if (SharedWin32.PathIsUNC(m_sItemPath))
                    {
                        Settings.GetInstance().WriteLog("Adding UNC Path with volume: " + m_sItemPath);
                        xItem.SetAttribute("Volume", m_sItemPath);
                    }
                }

                items.AppendChild(xItem);
            }
            catch (Exception) { }

        }

        public override void QueryLocations(ref List<String> locations)
        {
            locations.Clear();
            locations.Add(m_sItemPath);
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }

        public override void QueryExcludedExtensions(ref List<String> extensions)
        {
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<String> extensions)
        {
            extensions = m_IncludeExtensions;

        }

        public static bool IsValidFileName(string expression, bool platformIndependent = true)
        {
            string pattern = @"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$";
            if (platformIndependent)
            {
                pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            }

            return System.Text.RegularExpressions.Regex.IsMatch(expression, pattern, RegexOptions.CultureInvariant);
        }
    }

    // represent a backup plugin
    class ProfileRuleItem : RuleItem
    {
        private Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            this.m_profile = p;
        }

        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<DiskDrive> drives = null)
        {
            try
            {
                List<String> locations = new List<string>();
                m_profile.QueryLocations(ref locations);
                foreach (String loc in locations)
                {
                    XmlElement xItem;
                    xItem = items.OwnerDocument.CreateElement("Item");
                    xItem.SetAttribute("type", "1");
                    xItem.SetAttribute("path", loc);
                    xItem.SetAttribute("pluginName", m_profile.m_PluginName);
                    xItem.SetAttribute("pluginId", m_profile.m_id.ToString());
                    xItem.SetAttribute("additionalInfo", "");
                    xItem.SetAttribute("includeSub", "1");
                    xItem.SetAttribute("masktype", "0");
                    xItem.SetAttribute("mask", m_profile.GetMasksString());
                    xItem.SetAttribute("flags", this.m_flags.ToString());

                    if (drives != null)
                    {
                        int iIndexOfEndOfDriveLetter = loc.IndexOf(':');
                        if(iIndexOfEndOfDriveLetter!=-1)
                        {
                        Dictionary<string, string> dictVolumesByLetter = VolumesPopulator.Instance().GetVolumesLetterKey();
                        Dictionary<string, string> dictMappedPathsByLetter = LocalDrivesDetection.GetMappedDrivesWithPaths();
                        // include only the drive path without the item name
                        string stWithoutLastDir = loc.Substring(0, iIndexOfEndOfDriveLetter + 1);
                        string stEndsWithBS = DataXMLGenerator.AddBS(stWithoutLastDir);

                        Settings.GetInstance().WriteLog("Determining drive type: " + stEndsWithBS);
                        foreach (DiskDrive dDrive in drives)
                        {
                            string stDDriveEndsWithBS = DataXMLGenerator.AddBS(dDrive.DriveLetter);
                            Settings.GetInstance().WriteLog("Comparing DiskDrive: " + stDDriveEndsWithBS + " To Drive: " + stEndsWithBS);
                            if (String.Compare(stDDriveEndsWithBS, stEndsWithBS, true) == 0)
                            {
                                if (dictVolumesByLetter.ContainsKey(stWithoutLastDir.ToLower()))
                                {
                                    Settings.GetInstance().WriteLog("Drive: " + stEndsWithBS + " is external. With volumeID: " + dictVolumesByLetter[stWithoutLastDir.ToLower()].ToLower());
                                    xItem.SetAttribute("Volume", dictVolumesByLetter[stWithoutLastDir.ToLower()].ToLower());
                                }
                                else if (dictMappedPathsByLetter.ContainsKey(stEndsWithBS.ToLower()))
                                {
                                    Settings.GetInstance().WriteLog("Drive: " + stEndsWithBS + " is mapped. With volumeID: " + dictMappedPathsByLetter[stEndsWithBS.ToLower()].ToLower());
                                    xItem.SetAttribute("Volume", dictMappedPathsByLetter[stEndsWithBS.ToLower()].ToLower());
                                }
                            }
                        }
                    }
                    }

                    items.AppendChild(xItem);
                }
            }
            catch (Exception) { }
        }

        public override void QueryLocations(ref List<String> locations)
        {
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        public override void QueryExcludedExtensions(ref List<String> extensions)
        {
            extensions.Clear();
        }

        public override void QueryIncludedExtensions(ref List<String> extensions)
        {
            // Profile represent an item so it has only one mask
            String mask = m_profile.GetMasksString();
            String[] tok = mask.Split(new Char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String mk in tok)
            {
                try
                {
                    extensions.Add(mk);
                }
                catch (Exception) { }
            }
        }
    }
}
