/*
 * Turns a requested data category into lists of ZDataObj entries, each holding paths to collect
 * and one file mask. GetDataObject takes a single DalvoniaData value and hands it to a builder for
 * that category. Desktop, documents and bookmarks are built from known folders and files. Email is
 * built from GEmailHandler rules. The remaining categories are read from the editable
 * smart-selection XML by GetSmartDataObjFromXML. The policy set through the constructor or
 * SetPolicy is read only there, and only when IsWebPolicy also finds an IsHasPolicy flag of 1 in
 * the machine-info file.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace Dalvonia
{
    public partial class DalvoniaDataManager
    {

        #region Variables 

        // for desktop //
        private const int CSIDL_COMMON_PICTURES = 0x0036;
        /// <summary>
        /// Folder IDs handed to Settings.SHGetFolderPath, either through GetAllUsersFolder or
        /// directly in GetSpecialFolderFromID.
        /// </summary>
        private const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        private const int CSIDL_COMMON_MUSIC = 0x0035;
        private const int CSIDL_COMMON_VIDEO = 0x0037;
        private const int CSIDL_VIDS = 0x000e;

        /// <summary>
        /// Policy XML that supplies extension masks in GetSmartDataObjFromXML. It stays null until
        /// a constructor or SetPolicy sets it, and while it is null IsWebPolicy never returns true.
        /// </summary>
        private XmlDocument _SPolicy = null;

        #endregion Variables

        #region Constructors
        /// <summary>
        /// With no policy, masks come from the forced mask or from the smart-selection XML's ext
        /// element.
        /// </summary>
        public DalvoniaDataManager()
        {

        }

        /// <summary>
        /// The document is stored by reference and read again on every smart-selection lookup.
        /// </summary>
        public DalvoniaDataManager(XmlDocument Policy)
        {
            _SPolicy = Policy;
        }
        #endregion Construcotrs

        #region API functions

        /// <summary>
        /// Nothing derived from the old policy is cached, so the new one takes effect on the next
        /// GetDataObject call.
        /// </summary>
        public void SetPolicy(XmlDocument sPolicy)
        {
            _SPolicy = sPolicy;

        }

        /// <summary>
        /// Matches DataType by exact value. A combination such as Data_Photos | Data_Music (0x28),
        /// Data_None or Data_OCR hits no case and returns an empty list. sForceMask reaches only
        /// the builders that read the smart-selection XML.
        /// </summary>
        public List<ZDataObj> GetDataObject(DalvoniaData DataType, string sForceMask = null)
        {
            List<ZDataObj> ldataObj = new List<ZDataObj>();
            switch (DataType)
            {
                case DalvoniaData.Data_Desktop:
                    ldataObj = GetDesktopData();
                    break;
                case DalvoniaData.Data_Documents:
                    ldataObj = GetDocumentsData();
                    break;
                case DalvoniaData.Data_Email:
                    ldataObj = GetEmailData();
                    break;
                case DalvoniaData.Data_Photos:
                    ldataObj = GetPhotosData(sForceMask);
                    break;
                case DalvoniaData.Data_Videos:
                    ldataObj = GetVideosData(sForceMask);
                    break;
                case DalvoniaData.Data_Music:
                    ldataObj = GetMusicData(sForceMask);
                    break;
                case DalvoniaData.Data_Office:
                    ldataObj = GetOfficeData(sForceMask);
                    break;
                case DalvoniaData.Data_Bookmarks:
                    ldataObj = GetBookmarksData();
                    break;
                case DalvoniaData.Data_Financial:
                    ldataObj = GetFinancialData(sForceMask);
                    break;
                case DalvoniaData.Data_iPhone:
                    ldataObj = GetiPhoneData();
                    break;
                case DalvoniaData.Data_Misc:
                    ldataObj = GetMiscData(sForceMask);
                    break;
                case DalvoniaData.Data_Books:
                    ldataObj = GetBooksData(sForceMask);
                    break;
                case DalvoniaData.Data_FilesFolders:
                    ldataObj = GetFilesFoldersData(sForceMask);
                    break;
            }
            // This can be null. The smart-selection categories return null when their XML file is
            // missing or a lookup in it throws, and Data_FilesFolders always returns null.
            return ldataObj;
        }

        /// <summary>
        /// Returns one entry: the user's desktop folder with subfolders included, and the default
        /// empty include mask.
        /// </summary>
        private List<ZDataObj> GetDesktopData()
        {
            ZDataObj lDataObj = new ZDataObj();
            ZDataObj.ZPath lpath = new ZDataObj.ZPath();
            lpath.stPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            lpath.type = ZDataObj.ZPath.PathType.TypeFolder;
            lpath.bIncludeSub = true;
            lDataObj.DataPaths.Add(lpath);

            List<ZDataObj> lret = new List<ZDataObj>();
            lret.Add(lDataObj);

            return lret;
        }

        private List<ZDataObj> GetDocumentsData()
        {
            // Takes the library branch for version 6.1 and later. For example, 10.0 passes through
            // Major > 6 and 6.1 passes through Minor >= 1, while 6.0 and 5.1 take the folder
            // branch.
            if (Environment.OSVersion.Version.Major > 6 || ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor >= 1)))
            {
                // for windows 7 and above //
                ZDataObj lDataObj = new ZDataObj();

                // Each path the documents library resolves to becomes a recursive folder tagged
                // with that library ID. If the list is empty, the single entry is still returned
                // with no paths.
                List<string> lPathList = DataXMLGenerator.GetFilteredPath("LIBRARYID_DOCUMENTS");
                foreach (string path in lPathList)
                {
                    ZDataObj.ZPath lpath = new ZDataObj.ZPath();
                    lpath.stPath = path;
                    lpath.type = ZDataObj.ZPath.PathType.TypeFolder;
                    lpath.bIncludeSub = true;
                    lpath.IsLibrary = true;
                    lpath.LibraryID = "LIBRARYID_DOCUMENTS";
                    lDataObj.DataPaths.Add(lpath);
                }

                List<ZDataObj> lret = new List<ZDataObj>();
                lret.Add(lDataObj);

                return lret;
            }
            else
            {
                // for windows XP //
                ZDataObj lDataObj = new ZDataObj();

                // The user's Personal folder plus the all-users documents folder, both recursive,
                // share one entry and its default mask.
                ZDataObj.ZPath lpath = new ZDataObj.ZPath();
                lpath.stPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                lpath.type = ZDataObj.ZPath.PathType.TypeFolder;
                lpath.bIncludeSub = true;
                lDataObj.DataPaths.Add(lpath);

                ZDataObj.ZPath lpath2 = new ZDataObj.ZPath();
                // If the lookup fails, GetAllUsersFolder returns an empty string, and that value
                // is stored as the path.
                lpath2.stPath = GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS);
                lpath2.type = ZDataObj.ZPath.PathType.TypeFolder;
                lpath2.bIncludeSub = true;
                lDataObj.DataPaths.Add(lpath2);

                List<ZDataObj> lret = new List<ZDataObj>();
                lret.Add(lDataObj);

                return lret;
            }
        }

        /// <summary>
        /// Builds one entry per email rule, each with its own path and, when given, its own mask.
        /// </summary>
        private List<ZDataObj> GetEmailData()
        {
            GEmailHandler ghndl = new GEmailHandler();
            var mailrules = ghndl.GetEmailRules();

            List<ZDataObj> lIn = new List<ZDataObj>();


            foreach (var rule in mailrules)
            {
                // Rules without a path are dropped entirely rather than producing an empty entry.
                if (string.IsNullOrEmpty(rule.FullPath))
                    continue;

                ZDataObj lMailDataObj = new ZDataObj();
                ZDataObj.ZPath lpath = new ZDataObj.ZPath();
                lpath.stPath = rule.FullPath;
                // Only a TypeFile rule becomes a file; every other path type becomes a folder.
                // Subfolders are included only for TypeFolder rules, so any third kind ends up as
                // a folder without subfolders.
                lpath.type = rule.pathType == EmailPathInfo.PathType.TypeFile ? ZDataObj.ZPath.PathType.TypeFile : ZDataObj.ZPath.PathType.TypeFolder;
                lpath.bIncludeSub = rule.pathType == EmailPathInfo.PathType.TypeFolder ? true : false;

                lMailDataObj.DataPaths.Add(lpath);

                // Without a rule mask the entry keeps the default empty include mask. Any mask
                // type other than MaskInclude maps to MaskExclude.
                if (!string.IsNullOrEmpty(rule.Mask))
                {
                    ZDataObj.ZMask lMask = new ZDataObj.ZMask();
                    lMask.stMask = rule.Mask;
                    lMask.type = rule.maskType == EmailPathInfo.MaskType.MaskInclude ? ZDataObj.ZMask.MaskType.MaskInclude : ZDataObj.ZMask.MaskType.MaskExclude;
                    lMailDataObj.Mask = lMask;
                }

                lIn.Add(lMailDataObj);
            }

            return lIn;
        }

        /// <summary>
        /// Collects one entry per browser bookmark store. The fixed single files are added only if
        /// they exist.
        /// </summary>
        private List<ZDataObj> GetBookmarksData()
        {
            List<ZDataObj> lReturn = new List<ZDataObj>();

            // Bookmarks locations //
            String szAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            String szLocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            String ChromeBookMarkPath = szLocalAppDataPath + "\\Google\\Chrome\\User Data\\Default\\Bookmarks";
            if (File.Exists(ChromeBookMarkPath))
            {
                ZDataObj ChromeDataObj = new ZDataObj();
                ZDataObj.ZPath Chromepath = new ZDataObj.ZPath();
                Chromepath.stPath = ChromeBookMarkPath;
                Chromepath.bIncludeSub = false;
                Chromepath.type = ZDataObj.ZPath.PathType.TypeFile;
                // Only the Chrome entry sets bIsSkipWatch.
                Chromepath.bIsSkipWatch = true;
                ChromeDataObj.DataPaths.Add(Chromepath);
                lReturn.Add(ChromeDataObj);
            }

            String szFireFoxIni = szAppDataPath + "\\Mozilla\\Firefox\\profiles.ini";
            if (File.Exists(szFireFoxIni))
            {
                IniFile pfIni = new IniFile(szFireFoxIni); 
                // Reads only the Profile0 section, so further Firefox profiles are not collected.
                // The Path value is appended under the Firefox folder as a relative path.
                String FirefoxBookMarkPath = szAppDataPath + "\\Mozilla\\Firefox\\" + pfIni.IniReadValue("Profile0", "Path") + "\\places.sqlite";


                if (File.Exists(FirefoxBookMarkPath))
                {
                    ZDataObj FireFoxDataObj = new ZDataObj();
                    ZDataObj.ZPath FireFoxpath = new ZDataObj.ZPath();

                    // The separator replacement happens after the existence check. For example, on
                    // Windows a Path value of Profiles/x.default becomes Profiles\x.default in the
                    // stored path.
                    FirefoxBookMarkPath = FirefoxBookMarkPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    FireFoxpath.stPath = FirefoxBookMarkPath;
                    FireFoxpath.bIncludeSub = false;
                    FireFoxpath.type = ZDataObj.ZPath.PathType.TypeFile;
                    FireFoxDataObj.DataPaths.Add(FireFoxpath);
                    lReturn.Add(FireFoxDataObj);
                }
            }

            String SafariBookMarkPath = szAppDataPath + "\\Apple Computer\\Safari\\Bookmarks.plist";
            if (File.Exists(SafariBookMarkPath))
            {
                ZDataObj SafariDataObj = new ZDataObj();
                ZDataObj.ZPath Safaripath = new ZDataObj.ZPath();
                Safaripath.stPath = SafariBookMarkPath;
                Safaripath.bIncludeSub = false;
                Safaripath.type = ZDataObj.ZPath.PathType.TypeFile;
                SafariDataObj.DataPaths.Add(Safaripath);
                lReturn.Add(SafariDataObj);
            }

            String OperaBookMarkPath = szAppDataPath + "\\Opera\\Opera\\bookmarks.adr";
            if (File.Exists(OperaBookMarkPath))
            {
                ZDataObj OperDataObj = new ZDataObj();
                ZDataObj.ZPath Operapath = new ZDataObj.ZPath();
                Operapath.stPath = OperaBookMarkPath;
                Operapath.bIncludeSub = false;
                Operapath.type = ZDataObj.ZPath.PathType.TypeFile;
                OperDataObj.DataPaths.Add(Operapath);
                lReturn.Add(OperDataObj);
            }


            String szOperaSoftwarePath = Path.Combine(szAppDataPath, "Opera Software");

            // Every subfolder of Opera Software yields three file entries (favorites.db, stash.db
            // and Bookmarks), and none of these files is checked for existence.
            if (Directory.Exists(szOperaSoftwarePath))
            {
                DirectoryInfo opSoftDir = new DirectoryInfo(szOperaSoftwarePath);
                DirectoryInfo[] dirLst = opSoftDir.GetDirectories();
                foreach (DirectoryInfo di in dirLst)
                {
                    String operaBookmarkPath = Path.Combine(di.FullName, "favorites.db");
                    ZDataObj operaDataObj = new ZDataObj();
                    ZDataObj.ZPath operapath = new ZDataObj.ZPath();
                    operapath.stPath = operaBookmarkPath;
                    operapath.bIncludeSub = false;
                    operapath.type = ZDataObj.ZPath.PathType.TypeFile;
                    operaDataObj.DataPaths.Add(operapath);
                    lReturn.Add(operaDataObj);

                    //Personal bookmarks
                    String operaPersonalBookmarkPath = Path.Combine(di.FullName, "stash.db");
                    ZDataObj operaPersonalBookmarkDataObj = new ZDataObj();
                    ZDataObj.ZPath operaPersonalBookmarkPath1 = new ZDataObj.ZPath();
                    operaPersonalBookmarkPath1.stPath = operaPersonalBookmarkPath;
                    operaPersonalBookmarkPath1.bIncludeSub = false;
                    operaPersonalBookmarkPath1.type = ZDataObj.ZPath.PathType.TypeFile;
                    operaPersonalBookmarkDataObj.DataPaths.Add(operaPersonalBookmarkPath1);
                    lReturn.Add(operaPersonalBookmarkDataObj);

                    //Gx Bookmarks
                    String operaGxBookmarkPath = Path.Combine(di.FullName, "Bookmarks");
                    ZDataObj operaGxBookmarkPathDataObj = new ZDataObj();
                    ZDataObj.ZPath operaGxBookmarkPath1 = new ZDataObj.ZPath();
                    operaGxBookmarkPath1.stPath = operaGxBookmarkPath;
                    operaGxBookmarkPath1.bIncludeSub = false;
                    operaGxBookmarkPath1.type = ZDataObj.ZPath.PathType.TypeFile;
                    operaGxBookmarkPathDataObj.DataPaths.Add(operaGxBookmarkPath1);
                    lReturn.Add(operaGxBookmarkPathDataObj);
                }
            }

            // Internet Explorer bookmarks and Microsoft Edge bookmarks path
            String favPath = Environment.GetFolderPath(Environment.SpecialFolder.Favorites); 
            // Unlike the browser files, the favorites folder is added as a recursive folder.
            if (Directory.Exists(favPath))
            {
                ZDataObj favDataObj = new ZDataObj();
                ZDataObj.ZPath favDataObjPath = new ZDataObj.ZPath();
                favDataObjPath.stPath = favPath;
                favDataObjPath.bIncludeSub = true;
                favDataObjPath.type = ZDataObj.ZPath.PathType.TypeFolder;
                favDataObj.DataPaths.Add(favDataObjPath);
                lReturn.Add(favDataObj);
            }

            return lReturn;
        }

        /// <summary>
        /// iPhone never uses the policy or a forced mask, so its mask always comes from the XML ext
        /// element.
        /// </summary>
        private List<ZDataObj> GetiPhoneData()
        {
            return GetSmartDataObjFromXML("iPhone", false, false);
        }

        private List<ZDataObj> GetPhotosData(string sForceMask = null)
        {
            // This and the wrappers below differ only in profile name. The forced-mask flag is
            // true exactly when sForceMask is non-empty, and IsWebPolicy is evaluated on every
            // call.
            return GetSmartDataObjFromXML("Photos", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetVideosData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Videos", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetMusicData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Music", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetOfficeData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Office Files", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetFinancialData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Financial Files", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetMiscData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("Miscellaneous Files", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetBooksData(string sForceMask = null)
        {
            return GetSmartDataObjFromXML("eBooks and PDF", IsWebPolicy(), (string.IsNullOrEmpty(sForceMask) ? false : true), sForceMask);
        }

        private List<ZDataObj> GetFilesFoldersData(string sForceMask = null)
        {
            // Custom file and folder selections get no entries from here; null is returned
            // whatever the mask.
            return null;
        }

        private bool IsWebPolicy()
        {
            // IshasPolicy runs first and reads a file each time. It can therefore throw even when
            // _SPolicy is null.
            if (IshasPolicy() && _SPolicy != null)
                return true;

            return false;
        }

        /// <summary>
        /// Reads the machine-info file if present, otherwise the temp-credentials file, and tests
        /// its IsHasPolicy flag.
        /// </summary>
        private bool IshasPolicy()
        {
            XmlDocument doc = new XmlDocument();
            Settings CurSetting = Settings.GetInstance();
            if (File.Exists(CurSetting._DalvoniaPaths.MachineInfoPath))
            {
                string sData = string.Empty;
                // Both reads take Settings._machineInfoLock, so loading is serialised with other
                // code that holds the same lock.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(CurSetting._DalvoniaPaths.MachineInfoPath,
                                       CurSetting._MK, ref sData);
                }

                // An empty result, including a failed load that leaves sData empty, throws rather
                // than being treated as "no policy".
                if (string.IsNullOrEmpty(sData))
                    throw new Exception("Failed to load temp credential file");

                doc.LoadXml(sData);
            }
            else
            {
                string sData = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(CurSetting._DalvoniaPaths.TempCredentialsPath,
                                        CurSetting._MK, ref sData);
                }

                if (string.IsNullOrEmpty(sData))
                    throw new Exception("Failed to load temp credential file");

                doc.LoadXml(sData);
            }

            // Only the exact text "1" counts as true. A missing IsHasPolicy node makes
            // SelectSingleNode return null and the property access throw.
            return (doc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1");
        }

        /// <summary>
        /// Builds at most one entry for a named profile in the smart-selection XML. The mask comes
        /// from, in order of priority: the online policy's extension item named by the profile's
        /// guihtml attribute, then the forced mask, then the item's ext text.
        /// </summary>
        private List<ZDataObj> GetSmartDataObjFromXML(string sProfileName, bool bOnlinePolicy,
                                                      bool bForcedMask, string sMask = null)
        {
            string sScanXpathQuery = string.Empty;

            sScanXpathQuery = "/smartdata/data[@name='" + sProfileName + "']";

            Settings CurSetting = Settings.GetInstance();

            string Path = CurSetting._DalvoniaPaths.Editable_SmartSelectionXMLPath;
            // A missing file returns null rather than an empty list. doc.Load sits outside the
            // try, so malformed XML throws to the caller.
            if (!File.Exists(Path))
                return null;

            XmlDocument doc = new XmlDocument();
            doc.Load(Path);

            List<ZDataObj> ldataObjIn = new List<ZDataObj>();

            try
            {
                XmlElement profileData = (XmlElement)doc.SelectSingleNode(sScanXpathQuery);
                // Only the first item under the profile is used; any further items are ignored.
                XmlElement profileBall = (XmlElement)profileData.GetElementsByTagName("item")[0];

                string stFinalMask = string.Empty;

                if (bOnlinePolicy)
                {
                    string strXpathQuery = "/Policy/Extensions/Item[@Name='";
                    strXpathQuery += profileData.GetAttribute("guihtml");
                    strXpathQuery += "']";
                    stFinalMask = _SPolicy.SelectSingleNode(strXpathQuery).InnerText;
                }
                else if (bForcedMask && !string.IsNullOrEmpty(sMask))
                {
                    stFinalMask = sMask;
                }
                else
                {
                    XmlElement mask = (XmlElement)profileBall.GetElementsByTagName("ext")[0];
                    stFinalMask = mask.InnerText;
                }

                ZDataObj lDataObj = new ZDataObj();
                // Every child of the first folders element is cast to XmlElement. A comment node
                // there fails the cast, and the catch below turns that into null.
                foreach (XmlElement folder in profileBall.GetElementsByTagName("folders")[0].ChildNodes)
                {
                    List<string> lPathList = DataXMLGenerator.GetFilteredPath(folder.InnerText);
                    // The library flag and ID come from the raw folder text, not from the resolved
                    // paths.
                    bool bIsLibrary = folder.InnerText.StartsWith("LIBRARYID_");
                    string sLibraryID = bIsLibrary ? folder.InnerText : "";
                    foreach (string path in lPathList)
                    {
                        string sforcedoverridepath = path;

                        // added fix for pictures, media and videos and music and daownloadds, now they are empty
                        if (string.IsNullOrEmpty(sforcedoverridepath))
                        {
                            bool bSkip = true;
                            string sPath = folder.InnerText;
                            try
                            {
                                if (!string.IsNullOrEmpty(sPath))
                                    bSkip = false;
                            }
                            catch (Exception)
                            {
                            }

                            if (bSkip)
                                continue;

                            // Falls back to the unexpanded folder text, so a folder whose resolved
                            // path comes back empty is kept under its raw value.
                            sforcedoverridepath = folder.InnerText;
                        }
                        // END

                        ZDataObj.ZPath lpath = new ZDataObj.ZPath();
                        lpath.stPath = sforcedoverridepath;
                        // A path becomes a recursive folder if it exists as a directory right now
                        // or ends in a slash. Anything else, including a folder absent on this
                        // machine without a trailing slash, is stored as a non-recursive file.
                        if (Directory.Exists(sforcedoverridepath) || sforcedoverridepath.EndsWith("\\") || sforcedoverridepath.EndsWith("/")) // For Xceed Backslash / forward slash (since documents folder points to c:\\ by default
                        {
                            lpath.bIncludeSub = true;
                            lpath.type = ZDataObj.ZPath.PathType.TypeFolder;
                        }
                        else
                        {
                            lpath.bIncludeSub = false;
                            lpath.type = ZDataObj.ZPath.PathType.TypeFile;
                        }
                        lpath.IsLibrary = bIsLibrary;
                        lpath.LibraryID = sLibraryID;
                        lDataObj.DataPaths.Add(lpath);
                    }
                }

                // An entry is returned only if it has paths; otherwise the result is an empty
                // list.
                if (lDataObj.DataPaths.Count > 0)
                {
                    ZDataObj.ZMask lMask = new ZDataObj.ZMask();
                    // Asterisks are stripped, so a mask of *.jpg is stored as .jpg. All paths of
                    // the entry share this one include mask.
                    lMask.stMask = stFinalMask.Replace("*", "");
                    lMask.type = ZDataObj.ZMask.MaskType.MaskInclude;
                    lDataObj.Mask = lMask;

                    ldataObjIn.Add(lDataObj);
                }

                return ldataObjIn;
            }
            catch (Exception)
            {
            }

            return null;
        }


        /// <summary>
        /// Resolves a shared folder by ID and returns an empty string if the lookup throws.
        /// </summary>
        private static string GetAllUsersFolder(int FolderID)
        {
            if (!Platform.IsMacRunning())
            {
                try
                {
                    // A 259-character buffer is filled by Settings.SHGetFolderPath. That call's
                    // return value is not checked, so the buffer's contents are returned as they
                    // are.
                    StringBuilder pszPath = new StringBuilder(259);
                    Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, pszPath);

                    return pszPath.ToString();
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
            else
            {
                // On Mac the folder ID is ignored and every ID maps to the same place: Shared
                // beside the Personal folder, with a trailing separator. For example, a Personal
                // folder of /Users/x gives /Users/Shared/.
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName  + Path.DirectorySeparatorChar +"Shared" + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Expands a FOLDERID_ prefix into a real path and keeps the rest of the string. For
        /// example, FOLDERID_Documents\Work becomes the Personal folder followed by \Work.
        /// </summary>
        private string GetSpecialFolderFromID(String sID)
        {
            // fixed: in case of system bacup, those defines are not avaible and should not expand to path, since upon restore zdesktop creats subfodlers on all user profiles

            if (Settings.GetInstance().IsSystemBackup())
                return sID;

            // The videos folder is looked up on every call, whatever the ID, and stays empty if
            // the lookup throws.
            string sVideos = "";

            try
            {
                StringBuilder pszPath = new StringBuilder(259);
                Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, pszPath);
                sVideos = pszPath.ToString();
            }
            catch (System.Exception)
            {

            }

            // The prefix tests are case-sensitive. No tested name is a prefix of another, so the
            // order of the branches does not change the result.
            if (String.Compare(sID, 0, "FOLDERID_Documents", 0, "FOLDERID_Documents".Length, false) == 0)
                return sID.Replace("FOLDERID_Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            else if (String.Compare(sID, 0, "FOLDERID_Desktop", 0, "FOLDERID_Desktop".Length, false) == 0)
                return sID.Replace("FOLDERID_Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            else if (String.Compare(sID, 0, "FOLDERID_Pictures", 0, "FOLDERID_Pictures".Length, false) == 0)
                return sID.Replace("FOLDERID_Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            else if (String.Compare(sID, 0, "FOLDERID_Music", 0, "FOLDERID_Music".Length, false) == 0)
                return sID.Replace("FOLDERID_Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            else if (String.Compare(sID, 0, "FOLDERID_Downloads", 0, "FOLDERID_Downloads".Length, false) == 0)   
                return sID.Replace("FOLDERID_Downloads", Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Downloads"));
            else if (String.Compare(sID, 0, "FOLDERID_Videos", 0, "FOLDERID_Videos".Length, false) == 0)
                return sID.Replace("FOLDERID_Videos", sVideos);
            else if (String.Compare(sID, 0, "FOLDERID_RoamingAppData", 0, "FOLDERID_RoamingAppData".Length, false) == 0)
                return sID.Replace("FOLDERID_RoamingAppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            else if (String.Compare(sID, 0, "FOLDERID_PublicPictures", 0, "FOLDERID_PublicPictures".Length, false) == 0)
                return sID.Replace("FOLDERID_PublicPictures", AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES)));
            else if (String.Compare(sID, 0, "FOLDERID_PublicDocuments", 0, "FOLDERID_PublicDocuments".Length, false) == 0)
                return sID.Replace("FOLDERID_PublicDocuments", AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS)));
            else if (String.Compare(sID, 0, "FOLDERID_PublicMusic", 0, "FOLDERID_PublicMusic".Length, false) == 0)
                return sID.Replace("FOLDERID_PublicMusic", AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC)));
            else if (String.Compare(sID, 0, "FOLDERID_PublicVideos", 0, "FOLDERID_PublicVideos".Length, false) == 0)
                return sID.Replace("FOLDERID_PublicVideos", AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO)));
            else if (String.Compare(sID, 0, "FOLDERID_ProgramData", 0, "FOLDERID_ProgramData".Length, false) == 0)
                return sID.Replace("FOLDERID_ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            
            else
                return String.Empty;

        }

        /// <summary>
        /// Converts alternate separators to the primary one and guarantees one trailing separator.
        /// For example, on Windows C:/Users/Public becomes C:\Users\Public\. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private string AddBS(String stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string sprefix = stPath;
            sprefix = sprefix.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!sprefix.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sprefix += Path.DirectorySeparatorChar;

            return sprefix;
        }
        #endregion API functions

        #region Enums
        /// <summary>
        /// Each category has its own bit, but GetDataObject handles one value at a time. The names
        /// after the comment are aliases sharing those values, so Enum.Parse of Pictures gives
        /// Data_Photos, while ToString of a shared value may return any of its names. Compare
        /// values, not names.
        /// </summary>
        [Flags]
        public enum DalvoniaData
        {
            Data_None = 0x0,
            Data_Desktop = 0x1,
            Data_Documents = 0x2,
            Data_Email = 0x4,
            Data_Photos = 0x8,
            Data_Videos = 0x10,
            Data_Music = 0x20,
            Data_Office = 0x40,
            Data_Bookmarks = 0x80,
            Data_Financial = 0x100,
            Data_iPhone = 0x200,
            Data_Misc = 0x400,
            Data_Books = 0x800,
            Data_FilesFolders = 0x1000,
            Data_OCR = 0x2000,

            // the names the engine, the data-selection scanner and the API callers use
            None = Data_None,
            Desktop = Data_Desktop,
            Documents = Data_Documents,
            MyDocuments = Data_Documents,
            Email = Data_Email,
            EMail = Data_Email,
            EmailClients = Data_Email,
            Pictures = Data_Photos,
            MyPictures = Data_Photos,
            Images = Data_Photos,
            Videos = Data_Videos,
            Music = Data_Music,
            MyMusic = Data_Music,
            Office = Data_Office,
            Spreadsheet = Data_Office,
            Bookmarks = Data_Bookmarks,
            Bookmarks_Favorites = Data_Bookmarks,
            Financial = Data_Financial,
            Finacial = Data_Financial,
            iPhone = Data_iPhone,
            Misc = Data_Misc,
            Others = Data_Misc,
            Books = Data_Books,
            Custom = Data_FilesFolders,
            Customized_Copy = Data_FilesFolders
        }
        #endregion Enums

        #region Data Classes
        /// <summary>
        /// One selection unit: a list of paths that all share a single mask. The constructor
        /// creates both, so neither starts out null.
        /// </summary>
        public class ZDataObj
        {
            public List<ZPath> DataPaths;
            public ZMask Mask;

            public ZDataObj()
            {
                DataPaths = new List<ZPath>();
                Mask = new ZMask();
            }

            #region SubClasses


            /// <summary>
            /// Defaults describe a non-recursive file with an empty path, not in a library and with
            /// no skip-watch flag.
            /// </summary>
            public class ZPath
            {
                public string stPath;
                public PathType type;
                public bool bIncludeSub;
                public bool bIsSkipWatch;
                public bool IsLibrary;
                public string LibraryID;

                public ZPath()
                {
                    stPath = "";
                    type = PathType.TypeFile;
                    bIncludeSub = false;
                    bIsSkipWatch = false;
                    IsLibrary = false;
                    LibraryID = "";
                }

                /// <summary>
                /// includeall has its own value (2), and nothing in this class sets it. The other
                /// names after it are aliases of TypeFile or TypeFolder.
                /// </summary>
                public enum PathType
                {
                    TypeFile,
                    TypeFolder,
                    includeall, // a folder with all its subfolders
                    File = TypeFile,
                    Directory = TypeFolder,
                    folder = TypeFolder
                };
            };



            /// <summary>
            /// The default is an empty include mask; builders replace it only when they have a mask
            /// to apply.
            /// </summary>
            public class ZMask
            {
                public string stMask;
                public MaskType type;

                public ZMask()
                {
                    stMask = "";
                    type = MaskType.MaskInclude;
                }

                /// <summary>
                /// All aliases except exclude resolve to MaskInclude.
                /// </summary>
                public enum MaskType
                {
                    MaskInclude,
                    MaskExclude,
                    include = MaskInclude,
                    Include = MaskInclude,
                    FilesExts = MaskInclude, // only files of these extensions
                    exclude = MaskExclude
                }
            };

            #endregion SubClasses
        }
        public partial class ColdStorageDataObject
        {
            /// <summary>
            /// Created empty by the constructor. dataType starts as Data_None, and Name and Path
            /// are left unset here.
            /// </summary>
            public List<ZDataObj> dataObj;
            public DalvoniaData dataType;
            public ColdStorageDataObject()
            {
                dataObj = new List<ZDataObj>();
            }

            public string Name { get; set; }
            public string Path { get; set; }

        }
        #endregion Data Class
    }
}
