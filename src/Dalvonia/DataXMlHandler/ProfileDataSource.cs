using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;

using Dalvonia.CommonTypes;
using LanreNor;
using JalteTra;
using Microsoft.Win32;
namespace Dalvonia.DataXMlHandler
{
	#region The ProfileDataSource class

    /// <summary>
    /// This is the ProfileDataSource class
    /// </summary>
    internal abstract class ProfileDataSource
    {
        //Member Attributes
        protected XmlDocument m_policyXML;

        public abstract Profile CreateProfile(string name, bool bUsePluginName);
        
        #region Constructor
             
        protected ProfileDataSource()
        {
            
        }
        #endregion
	}
	#endregion

    #region  XmlDataSource class
    /// <summary>
    /// XmlDataSource class.
    /// Used for reading and creating profiles based on their definition in the xml format.
    /// </summary>
    internal class XmlProfileDataSource : ProfileDataSource
    {
        #region Member Attributes

        private XmlDocument m_SmartSelectionsXML;

        public static Dictionary<string, string> m_mapLocAliasToActual;

        public const int CSIDL_COMMON_PICTURES = 0x36;
        public const int CSIDL_COMMON_DOCUMENTS = 0x2e;
        public const int CSIDL_COMMON_MUSIC = 53;
        public const int CSIDL_COMMON_VIDEO = 55;
        public const int CSIDL_VIDS = 14;
        #endregion

        #region Constructor Destructor

        public XmlProfileDataSource(string policyXMLFile, string smartSelectionsDefFile)
        {
            #region Smart Selections loading
            m_SmartSelectionsXML = new XmlDocument();
            m_SmartSelectionsXML.Load(smartSelectionsDefFile);
            #endregion

            m_policyXML = new XmlDocument();
            m_policyXML.Load(policyXMLFile);
            InitLocationValues();
        }
        #endregion
        public static string GetAllUsersFolder(int FolderID)
        {
            string allUsersProfilePath;
            if (!(Platform.IsMacRunning()))
            {
                try
                {
                    StringBuilder Path = new StringBuilder(259);
                    Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, Path);
                    allUsersProfilePath = Path.ToString();
                }
                catch (Exception s)
                {
                    allUsersProfilePath = string.Empty;
                }
            }
            else
            {
                allUsersProfilePath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;
                return allUsersProfilePath;
            }
            return allUsersProfilePath;
        }
        private void InitLocationValues()
        {
            try
            {
                m_mapLocAliasToActual = new Dictionary<string, string>(12);
                if (Settings.GetInstance().IsSystemBackup())
                {
                    return;
                }
                else
                {
                    m_mapLocAliasToActual["FOLDERID_Documents"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    m_mapLocAliasToActual["FOLDERID_Desktop"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    m_mapLocAliasToActual["FOLDERID_Pictures"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    m_mapLocAliasToActual["FOLDERID_Music"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                    m_mapLocAliasToActual["FOLDERID_Downloads"] = System.IO.Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "Downloads");
                    string szDefVideoPath = string.Empty;

                    try
                    {
                        StringBuilder Path = new StringBuilder(259);
                        Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, Path);
                        szDefVideoPath = Path.ToString();
                    }
                    catch (Exception Ex)
                    {
                    }

                    if (!(Platform.IsMacRunning()))
                    {
                        m_mapLocAliasToActual["FOLDERID_Videos"] = szDefVideoPath;
                    }
                    else
                    {
                        m_mapLocAliasToActual["FOLDERID_Videos"] = szDefVideoPath;
                    }
                    m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    DirectoryInfo diMyMusic = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                    DirectoryInfo diMyPictures = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                    m_mapLocAliasToActual["FOLDERID_PublicPictures"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES));
                    m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS));
                    m_mapLocAliasToActual["FOLDERID_PublicMusic"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC));
                    m_mapLocAliasToActual["FOLDERID_PublicVideos"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO));
                    m_mapLocAliasToActual["FOLDERID_ProgramData"] = PathHelper.AddBS(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- InitLocationValues Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.BackupManager);
            }
        }



        

        public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
        {
            string xpathQuery = string.Empty;
            if (bUsePluginName)
                xpathQuery = "/smartdata/data[@pluginname='";
            else
                xpathQuery = "/smartdata/data[@name='";

            xpathQuery += sProfileUniqueName;
            xpathQuery += "']";

            try
            {
                XmlElement sillhouette = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(xpathQuery);

                int id = int.Parse(sillhouette.GetAttribute("sid"));
                string displayName = ((XmlElement)sillhouette.GetElementsByTagName("item")[0]).GetElementsByTagName("name")[0].InnerText;
                string sPluginName = sillhouette.GetAttribute("pluginname");

                Profile p = new Profile(id, sProfileUniqueName, "", displayName, "", sPluginName);

                foreach (DalvoniaDataManager.ZDataObj dataObj in new DalvoniaDataManager().GetDataObject((DalvoniaDataManager.DalvoniaData)System.Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName), null))
                {
                    p.SetMasksString(dataObj.Mask.stMask);
                    foreach (DalvoniaDataManager.ZDataObj.ZPath locs in dataObj.DataPaths)
                    {
                        p.AddLocation(locs.stPath);
                    }
                }

                return p;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- CreateProfile Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.BackupManager);
            }

            return null;
        }
    }
    #endregion    
}
