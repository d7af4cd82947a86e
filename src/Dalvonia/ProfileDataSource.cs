using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Dalvonia
{
    internal class Profile
    {
        public int m_id;
        public string m_name;
        public string m_vpath; // virtual extensions path
        public string m_GUIName;
        public string m_rootpath;
        public string m_PluginName; // The unique profile name (the same name in the policy file defining the profile)
        List<String> m_masks;
        List<String> m_profileLocations;

        public static ProfileDataSource s_DataSource;

        public Profile(int id, String name, String vpath, String sGUIName, String rootpath, String sPluginName)
        {
            m_id = id;
            m_name = name;
            m_vpath = vpath;
            m_GUIName = sGUIName;
            m_rootpath = rootpath;
            m_PluginName = sPluginName;
            m_masks = new List<String>(10);
            m_profileLocations = new List<String>(5);
        }

        public void AddMask(String mask)
        {
            m_masks.Add(mask);
        }
        public void AddLocation(String location)
        {
            m_profileLocations.Add(location);
        }
        public void SetMasksString(String sMasks)
        {
            String[] tmpMasks = sMasks.Split(new Char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String e in tmpMasks)
            {
                m_masks.Add(e);
            }
        }
        public String GetMasksString()
        {
            StringBuilder builder = new StringBuilder();
            m_masks.ForEach(delegate(String mask)
            {
                builder.Append(mask).Append(",");
            });
            // Remove extra comma character at the end
            if (builder.Length > 0)
                builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }
        public void QueryLocations(ref List<String> locations)
        {
            locations = m_profileLocations;
        }

        public static Profile Create(String name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
    }

    // profile data source will provide a common interface for obtaining data
    internal abstract class ProfileDataSource
    {
        protected XmlDocument m_policyXML;

        //Look at profile schema xml4
        public abstract Profile CreateProfile(String name, bool bUsePluginName);
    }

    internal class XmlProfileDataSource : ProfileDataSource
    {
        XmlDocument m_SmartSelectionsXML;
        public static Dictionary<string, string> m_mapLocAliasToActual;

        private const int CSIDL_COMMON_PICTURES = 0x0036;
        private const int CSIDL_COMMON_MUSIC = 0x0035;
        private const int CSIDL_COMMON_VIDEO = 0x0037;
        private const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        private const int CSIDL_VIDS = 0x000e;


        // Constructor read the SmartSelections xml
        public XmlProfileDataSource(String smartSelectionsDefFile, XmlDocument xDocPolicy)
        {
            m_SmartSelectionsXML = new XmlDocument();
            m_SmartSelectionsXML.Load(smartSelectionsDefFile);

            this.m_policyXML = xDocPolicy;

            InitLocationValues();
        }

        internal static String GetAllUsersFolder(int FolderID)
        {
            if (!Platform.IsMacRunning())
            {
                try
                {
                    StringBuilder sbPath = new StringBuilder(259);
                    int res = Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, sbPath);
                    return sbPath.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else
            {
                return System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName + System.IO.Path.DirectorySeparatorChar + "Shared" + System.IO.Path.DirectorySeparatorChar;
            }
        }

        private void InitLocationValues()
        {
            m_mapLocAliasToActual = new Dictionary<string, string>(12);

            if (Settings.GetInstance().IsSystemBackup())
                return;

            m_mapLocAliasToActual["FOLDERID_Documents"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            m_mapLocAliasToActual["FOLDERID_Desktop"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            m_mapLocAliasToActual["FOLDERID_Pictures"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            m_mapLocAliasToActual["FOLDERID_Music"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            try
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = System.IO.Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "Downloads");
            }
            catch (Exception)
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = string.Empty;
            }
            string videosFolderPath = string.Empty;
            try
            {
                int sbLength = 259;
                StringBuilder sbPath = new StringBuilder(sbLength);
                int res = Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, sbPath);
                videosFolderPath = sbPath.ToString();
            }
            catch (Exception)
            { }
            if (!Platform.IsMacRunning())
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] = videosFolderPath;
            }
            else
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] = videosFolderPath;
            }
            m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            m_mapLocAliasToActual["FOLDERID_PublicPictures"] = AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES));
            m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_DOCUMENTS));
            m_mapLocAliasToActual["FOLDERID_PublicMusic"] = AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC));
            m_mapLocAliasToActual["FOLDERID_PublicVideos"] = AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO));

            m_mapLocAliasToActual["FOLDERID_ProgramData"] = AddBS(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        private string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string fixedPath = stPath;
            fixedPath = fixedPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            if (!fixedPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                fixedPath += System.IO.Path.DirectorySeparatorChar.ToString();

            return fixedPath;
        }

        //Look at profile schema xml4
        public override Profile CreateProfile(String sProfileUniqueName, bool bUsePluginName)
        {
            String query = String.Empty;
            if (bUsePluginName)
                query = "/smartdata/data[@pluginname='";
            else
                query = "/smartdata/data[@name='";

            query += Settings.XPathLiteral(sProfileUniqueName);
            query += "']";

            try
            {
                XmlElement dataNode = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(query);

                String sSid = dataNode.GetAttribute("sid");
                int id = Int32.Parse(sSid);
                XmlElement itemNode = ((XmlElement)dataNode.GetElementsByTagName("item")[0]);
                String sGUIName = itemNode.GetElementsByTagName("name")[0].InnerText;

                String sPluginName = dataNode.GetAttribute("pluginname");
                Profile profile = new Profile(id, sProfileUniqueName, String.Empty, sGUIName, String.Empty, sPluginName);

                DalvoniaDataManager dm = new DalvoniaDataManager();
                List<DalvoniaDataManager.ZDataObj> lst = dm.GetDataObject((DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName), null);

                foreach (DalvoniaDataManager.ZDataObj mdata in lst)
                {
                    profile.SetMasksString(mdata.Mask.stMask);
                    foreach (DalvoniaDataManager.ZDataObj.ZPath xpath in mdata.DataPaths)
                    {
                        profile.AddLocation(xpath.stPath);
                    }
                }
                return profile;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
