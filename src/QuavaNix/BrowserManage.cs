using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;

namespace QuavaNix
{
    /// <summary>The restore browser's server calls: server URL, machines list and the files of a folder.</summary>
    public class BrowserManage
    {
        private GetServerURL _getServerUrlManager;
        private ListMachines _machineListManager;
        private ListFilesForView _filesListManager;
        private bool _bIsColdStorage;

        public class MachineItem
        {
            // properties, as the machines box binds to MachineName and MachineGUID
            public string MachineName { get; set; }
            public string MachineGUID { get; set; }
            public string SystemAccount { get; set; }
            public string ComputerName { get; set; }
            public long MachineDate { get; set; }
            public bool IsEncrypted { get; set; }
            public string EncPass { get; set; }
            public MachineInfo.FlagsNumbers MachineFlags { get; set; }
            public MachineInfo.MachineStatus MachineStatus { get; set; }
            public Dictionary<RestoreOptions.MachinePaths, string> MachinePaths = new Dictionary<RestoreOptions.MachinePaths, string>();

            public bool IsMac()
            {
                return (MachineFlags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
            }

            public bool isMobile()
            {
                return (MachineFlags & (MachineInfo.FlagsNumbers.IsAndroidDevice | MachineInfo.FlagsNumbers.IsiPhoneDevice)) != 0;
            }

            public override string ToString()
            {
                return MachineName;
            }
        }

        public class PlanInfo
        {
            public bool IsADFS;
            public bool MobileRestore = true;

            public bool AllowMobileRestore()
            {
                return MobileRestore;
            }
        }

        public delegate void MachinesListCompleteDelegate(List<MachineItem> Machines, PlanInfo PlanInfo);
        public delegate void MachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void FilesListCompleteDelegate(ArrayList files, string sPath, bool bIsColdStorage);
        public delegate void FilesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void ServerURLCompleteDelegate(string serverURL);
        public delegate void ServerURLErrorDelegate(DalvoniaErrorCodes code);

        public event MachinesListCompleteDelegate eventListMachineComplete;
        public event MachinesListErrorDelegate eventMachinesListError;
        public event FilesListCompleteDelegate eventListFilesComplete;
        public event FilesListErrorDelegate eventListFilesError;
        public event ServerURLCompleteDelegate eventServerURLComplete;
        public event ServerURLErrorDelegate eventServerURLError;

        public void Abort()
        {
            if (_machineListManager != null)
                _machineListManager.vDownloadAbort(false);
            if (_filesListManager != null)
                _filesListManager.vDownloadAbort(false);
        }

        private static MachineInfo LoadSettings(GetFilesAndFolders.UserInfo Info, string serviceURL)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            MachineInfo info = new MachineInfo();
            info.AccountEmail = Info.UserName;
            info.AccountPassWord = Info.Password;
            info.MachineGUID = Info.GUID;
            Settings oSettings = Settings.GetInstance();
            oSettings._Configurations.TempServiceURL = serviceURL;
            oSettings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, info.MachineGUID,
                string.Empty, string.Empty, string.Empty, string.Empty);
            return info;
        }

        public void GetServerURL(GetFilesAndFolders.UserInfo Info)
        {
            Settings oSettings = Settings.GetInstance();
            MachineInfo info = LoadSettings(Info, (string)oSettings.GetValue("AppConfig:ServerPageName", Settings.SettingsType.EXTENDED_PARAMS));
            _getServerUrlManager = new GetServerURL();
            _getServerUrlManager.SetSettings(oSettings);
            _getServerUrlManager.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetServerURLComplete);
            _getServerUrlManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError((code, msg) => eventServerURLError(code));
            _getServerUrlManager.vSendOnlineHandlerRequest(info);
        }

        private void GetServerURLComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument xmlDoc = LoadResponse(sXMLResponse, code => eventServerURLError(code));
                if (xmlDoc == null)
                    return;
                XmlNode serverUrlNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");
                if (serverUrlNode == null || string.IsNullOrEmpty(serverUrlNode.InnerText))
                    throw new Exception("No Server URL specified in response or XML is malformed");
                eventServerURLComplete(serverUrlNode.InnerText);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed parsing server url response: " + ex.Message);
                eventServerURLError(DalvoniaErrorCodes.CLIENT_EXCEPTION);
            }
        }

        private XmlDocument LoadResponse(string sXMLResponse)
        {
            return LoadResponse(sXMLResponse, code => eventMachinesListError(code));
        }

        private XmlDocument LoadResponse(string sXMLResponse, Action<DalvoniaErrorCodes> onError)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(sXMLResponse);
            XmlNode xErrorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (xErrorCode != null)
            {
                DalvoniaErrorCodes status = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                if (status != DalvoniaErrorCodes.NONE)
                {
                    onError(status);
                    return null;
                }
            }
            return xmlDoc;
        }

        public void GetMachinesList(GetFilesAndFolders.UserInfo Info)
        {
            MachineInfo info = LoadSettings(Info, Info.Server);
            _machineListManager = new ListMachines();
            _machineListManager.SetSettings(Settings.GetInstance());
            _machineListManager.isManualLogin(Info.IsManualLogin);
            _machineListManager.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetMachinesListComplete);
            _machineListManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError((code, msg) => eventMachinesListError(code));
            _machineListManager.vSendOnlineHandlerRequest(info);
        }

        private static string Attr(XmlNode node, string name)
        {
            XmlNode a = node.Attributes.GetNamedItem(name);
            return a == null ? string.Empty : a.Value;
        }

        private void GetMachinesListComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument xmlDoc = LoadResponse(sXMLResponse);
                if (xmlDoc == null)
                    return;
                PlanInfo plan = null;
                XmlNode planNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Plan");
                if (planNode != null)
                {
                    plan = new PlanInfo();
                    plan.IsADFS = Attr(planNode, "IsADFS") == "1" || Attr(planNode, "IsADFS").ToLower() == "true";
                    plan.MobileRestore = Attr(planNode, "MobileRestore") != "0" && Attr(planNode, "MobileRestore").ToLower() != "false";
                }
                List<MachineItem> machines = new List<MachineItem>();
                foreach (XmlNode node in xmlDoc.SelectNodes("/OnlineApi/Response/Message/Machines/Machine"))
                {
                    MachineItem item = new MachineItem();
                    item.SystemAccount = Attr(node, "SystemAccount");
                    item.ComputerName = Attr(node, "ComputerName");
                    string nickName = Attr(node, "NickName");
                    try
                    {
                        nickName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(nickName));
                    }
                    catch (Exception)
                    {
                    }
                    item.MachineName = string.IsNullOrEmpty(nickName) ? string.Format("{0} ({1})", item.SystemAccount, item.ComputerName) : nickName;
                    item.MachineGUID = Attr(node, "GUID");
                    long date;
                    long.TryParse(Attr(node, "Date"), out date);
                    item.MachineDate = date;
                    item.IsEncrypted = Attr(node, "IsEx").ToLower() == "true" || Attr(node, "IsEx") == "1";
                    item.EncPass = Attr(node, "EncPass");
                    int n;
                    int.TryParse(Attr(node, "Status"), out n);
                    item.MachineStatus = (MachineInfo.MachineStatus)n;
                    int.TryParse(Attr(node, "Flags"), out n);
                    item.MachineFlags = (MachineInfo.FlagsNumbers)n;
                    AddPath(item, node, "DesktopPath", RestoreOptions.MachinePaths.DESKTOP);
                    AddPath(item, node, "DocumentsPath", RestoreOptions.MachinePaths.MY_DOCUMENTS);
                    AddPath(item, node, "MusicPath", RestoreOptions.MachinePaths.MY_MUSIC);
                    AddPath(item, node, "PicturesPath", RestoreOptions.MachinePaths.MY_PICTURES);
                    AddPath(item, node, "VideosPath", RestoreOptions.MachinePaths.MY_VIDEOS);
                    AddPath(item, node, "WindowsPath", RestoreOptions.MachinePaths.WINDOWS);
                    if (string.IsNullOrEmpty(item.MachineGUID) || (item.IsEncrypted && string.IsNullOrEmpty(item.EncPass)))
                        continue;
                    machines.Add(item);
                }
                machines.Sort((x, y) => y.MachineDate.CompareTo(x.MachineDate));
                eventListMachineComplete(machines, plan);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing machines list: " + ex.Message);
                eventMachinesListError(DalvoniaErrorCodes.CLIENT_EXCEPTION);
            }
        }

        private static void AddPath(MachineItem item, XmlNode node, string attribute, RestoreOptions.MachinePaths key)
        {
            string path = Attr(node, attribute);
            if (!string.IsNullOrEmpty(path))
                item.MachinePaths[key] = VerifyRestoreRequirements.GetLocalPathFromRemotePath(path);
        }

        public void GetFilesToView(GetFilesAndFolders.UserInfo Info, string sPath, bool bIsColdStorage, bool isMobile)
        {
            MachineInfo info = LoadSettings(Info, Info.Server);
            info.Flags = Info.MachineFlags;
            _bIsColdStorage = bIsColdStorage;
            _filesListManager = new ListFilesForView();
            _filesListManager.SetSettings(Settings.GetInstance());
            _filesListManager.eventViewFilesComplete += new ListFilesForView.ListViewFilesComplete(GetFilesComplete);
            _filesListManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError((code, msg) => eventListFilesError(code));
            _filesListManager.GetFilesList(info, sPath, bIsColdStorage, false, isMobile);
        }

        private void GetFilesComplete(DalvoniaErrorCodes code, string sCurrentPath, List<ListFilesForView.FileInfoItem> items)
        {
            if (code != DalvoniaErrorCodes.NONE)
            {
                eventListFilesError(code);
                return;
            }
            ArrayList files = new ArrayList();
            foreach (ListFilesForView.FileInfoItem item in items)
            {
                Files f = new Files(item);
                files.Add(f);
            }
            eventListFilesComplete(files, sCurrentPath, _bIsColdStorage);
        }
    }
}
