/*
 * Builds and submits a SignupAndActivateByToken request. The caller stores settings with
 * SetSettings and the token parameters with SetParams, then calls vSendOnlineHandlerRequest. That
 * method subscribes to oBririRo's completion and error events and passes it a settings document
 * followed by an activation document. The activation document is an action header with a ClientXml
 * element. Its Root/Settings body carries the account credentials, token, policy name, limits,
 * machine GUID, build number, the first active MAC and IPv4 address, and platform-specific folder
 * paths. Results and errors from oBririRo are relayed unchanged through this handler's own events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    class ActivateWithToken : OnlineHandlerBase
    {
        /// <summary>
        /// Holds the object passed to SetSettings. Only the settings document built in
        /// vSendOnlineHandlerRequest reads it; the activation builder reads Settings.GetInstance()
        /// instead.
        /// </summary>
        Settings thisSettings;

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// These four fields are set by SetParams and read when the activation document is built,
        /// so SetParams must run first. Otherwise the token and policy go out empty, because null
        /// strings concatenate as empty, and both limits go out as 0, or as -1 when IsIntelli() is
        /// true.
        /// </summary>
        private string _token;
        private string _policyName;
        private UInt64 _instantLimit;
        private UInt64 _coldLimit;

        /// <summary>
        /// The events are subscribed before vPrepareActions so that whatever oBririRo reports
        /// reaches the handlers below. The settings document is placed ahead of the activation
        /// document in the array.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] 
            {  
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false), xDocCreateActivateActionXML(oMachineInfo) 
            }, true);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public void SetParams(string token, string policyName, ulong instantLimit, ulong coldLimit)
        {
            _token = token;
            _policyName = policyName;
            _instantLimit = instantLimit;
            _coldLimit = coldLimit;
        }

        #region Events

        /// <summary>
        /// Passes oBririRo's error code and message through as they are, with no logging or
        /// inspection here.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// The raw result string is relayed without looking for an ErrorCode inside it, so callers
        /// must check the response themselves.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }


        #endregion

        #region AllMethods

        /// <summary>
        /// Returns true when no file exists at sLockFilePath and false when one does; the file's
        /// contents are never read.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
                return true;

            return false;
        }

        #region Creating Actions

        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            // Stays null if building the header throws. Once the header exists, a later failure
            // still returns it, but without the ClientXml element.
            XmlDocument xDocClientXMLData = null;
            StringBuilder xmlStrinb = new StringBuilder();
            try
            {
                /////////////////Create xml data-----------------

                Guid.NewGuid().ToString();
                xDocClientXMLData = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // This local shadows the field, so IsIntelli, IsServerMode and the executable path
                // all come from Settings.GetInstance(), not from the object given to SetSettings.
                Settings thisSettings = Settings.GetInstance();
                // RootDirectory and MainExecName are joined by plain concatenation, so
                // RootDirectory must already end with a separator. A missing file throws here, and
                // a null FileVersion throws at the BuildNumber step; both land in the catch below.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(thisSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                // Looked up relative to the document root. xmlDocBuildActionHeader must produce
                // this node, or the AppendChild at the end throws.
                XmlElement actionElement = (XmlElement)xDocClientXMLData.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientXml = xDocClientXMLData.CreateElement("ClientXml");

                // A zero limit becomes "-1" only when IsIntelli() is true. For example,
                // _instantLimit 0 sends -1 and 500 sends 500; 0 outside IsIntelli sends 0.
                string instantLimit = _instantLimit.ToString();
                if (thisSettings.IsIntelli() && _instantLimit == 0)
                    instantLimit = "-1";

                string coldLimit = _coldLimit.ToString();
                if (thisSettings.IsIntelli() && _coldLimit == 0)
                    coldLimit = "-1";

                // The body is built as text and parsed once, by the InnerXml assignment, so every
                // element must be well-formed. Values sit inside CDATA, and only the email and
                // password pass through sEscapeCData first.
                xmlStrinb.Append("<Root><Settings>");
                xmlStrinb.Append("<Action>SignupAndActivateByToken</Action>");
                xmlStrinb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xmlStrinb.Append("<Email><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></Email>");
                xmlStrinb.Append("<Password><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></Password>");
                xmlStrinb.Append("<AccountToken><![CDATA[" + _token + "]]></AccountToken>");
                xmlStrinb.Append("<PolicyName><![CDATA[" + _policyName + "]]></PolicyName>");
                xmlStrinb.Append("<InstantLimit><![CDATA[" + instantLimit + "]]></InstantLimit>");
                xmlStrinb.Append("<ColdLimit><![CDATA[" + coldLimit + "]]></ColdLimit>");

                xmlStrinb.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                xmlStrinb.Append("<BuildNumber><![CDATA[" + fileVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");
                // GetMacAddress and GetIPAddress return an empty string instead of throwing when
                // lookup fails, so these elements may be empty.
                xmlStrinb.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                xmlStrinb.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");

                xmlStrinb.Append("<Flags>0</Flags>");
                xmlStrinb.Append("<IsServer><![CDATA[" + (thisSettings.IsServerMode() ? "1" : "0") + "]]></IsServer>");
                xmlStrinb.Append("<IsDeploy><![CDATA[" + "1" + "]]></IsDeploy>");

                // The Mac branch adds an IsMac marker and derives the Videos path from the folder
                // tree. The Windows branch asks the shell for the Videos path and also adds the
                // all-users folders and the profile path.
                if (Platform.IsMacRunning())
                {
                    xmlStrinb.Append("<IsMac>" + "Mac" + "</IsMac>");
                    xmlStrinb.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    xmlStrinb.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    xmlStrinb.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // Videos is taken as a sibling of the Personal folder: a Personal path of
                    // /a/b/Docs yields /a/b/Videos. Directory.GetParent returns null for a root
                    // path, and the FullName access then throws into the outer catch.
                    xmlStrinb.Append("<VideosPath><![CDATA[" + Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Videos") + "]]></VideosPath>");
                    xmlStrinb.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    xmlStrinb.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    xmlStrinb.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    xmlStrinb.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    xmlStrinb.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    xmlStrinb.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // The OS version string is sent Base64-encoded; see vEncodeTo64.
                    xmlStrinb.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    xmlStrinb.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    xmlStrinb.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    xmlStrinb.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    xmlStrinb.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // Stays empty if the shell call throws, in which case VideosPath is sent as an
                    // empty element.
                    string videoFolder = string.Empty;
                    try
                    {
                        // This is the buffer SHGetFolderPath writes into. The call's return value
                        // is not checked, so an unfilled buffer yields an empty string.
                        var path = new StringBuilder(259);
                        int folder = (int)CSIDL.PERSONAL_MYVIDEO;
                        Settings.SHGetFolderPath(IntPtr.Zero, folder, IntPtr.Zero, 0, path);

                        videoFolder = path.ToString();
                    }
                    catch (Exception Exp) { }

                    xmlStrinb.Append("<VideosPath><![CDATA[" + videoFolder + "]]></VideosPath>");
                    xmlStrinb.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    xmlStrinb.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    xmlStrinb.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    xmlStrinb.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    xmlStrinb.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    // Each all-users folder is added only when its directory exists. An exception
                    // during the check is logged and that element is left out, while the rest of
                    // the body is still built.
                    string PublicMusic = XmlProfileDataSource.GetAllUsersFolder((int)CSIDL.COMMON_MUSIC);
                    try
                    {
                        if (Directory.Exists(PublicMusic))
                            xmlStrinb.Append("<PublicMusicPath><![CDATA[" + PublicMusic + "]]></PublicMusicPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + PublicMusic, ex);
                    }
                    string PublicPictures = XmlProfileDataSource.GetAllUsersFolder((int)CSIDL.COMMON_PICTURES);
                    try
                    {
                        if (Directory.Exists(PublicPictures))
                            xmlStrinb.Append("<PublicPicturesPath><![CDATA[" + PublicPictures + "]]></PublicPicturesPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + PublicPictures, ex);
                    }

                    string PublicVideos = XmlProfileDataSource.GetAllUsersFolder((int)CSIDL.COMMON_VIDEO);
                    try
                    {
                        if (Directory.Exists(PublicVideos))
                            xmlStrinb.Append("<PublicVideosPath><![CDATA[" + PublicVideos + "]]></PublicVideosPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + PublicVideos, ex);
                    }
                    xmlStrinb.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    xmlStrinb.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // OSInfo is guarded on its own, so a failure there still sends an empty
                    // WinVersion element and the body continues.
                    try
                    {
                        xmlStrinb.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        xmlStrinb.Append("<WinVersion></WinVersion>");
                    }
                    xmlStrinb.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                xmlStrinb.Append("</Settings></Root>");
                // Malformed text surfaces here as an exception, which lands in the catch below;
                // the ClientXml element is then never appended.
                xClientXml.InnerXml = xmlStrinb.ToString();
                actionElement.AppendChild(xClientXml);
            }
            catch (Exception Exp)
            {
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", Exp);
                // The partial body is logged with Password and AccountToken contents masked, so
                // <Password><![CDATA[x]]></Password> becomes <Password>***</Password>. The lazy
                // match stops at the first ]]>, Singleline lets it span newlines, and \1 requires
                // the closing tag to match the opening one.
                string xmlSoFar = Regex.Replace(xmlStrinb.ToString(), @"<(Password|AccountToken)><!\[CDATA\[.*?\]\]></\1>", "<$1>***</$1>", RegexOptions.Singleline);
                CoreStaticMembers.ologger.LogException("Xml so far: " + xmlSoFar);
            }
            return xDocClientXMLData;
        }

        /// <summary>
        /// Always returns 0, so ComputerType is sent as 0 on both platforms.
        /// </summary>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        /// <summary>
        /// Encodes the string's UTF-8 bytes as Base64; for example, "Mac" becomes "TWFj". A null
        /// argument throws from GetBytes.
        /// </summary>
        private string vEncodeTo64(string toEncode)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(toEncode));
        }

        /// <summary>
        /// Returns the address of the first interface, in enumeration order, that is Up and is
        /// either Ethernet or Wireless80211. If no interface qualifies, or any exception occurs, it
        /// returns an empty string.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddresses = string.Empty;

            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // && binds tighter than ||, so each interface type is paired with its own Up
                    // check.
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        macAddresses = ConvertToMAC(nic.GetPhysicalAddress());
                        break;
                    }

                }
            }
            catch (Exception ex)
            {
                macAddresses = "";
            }
            return macAddresses;
        }

        /// <summary>
        /// Formats the bytes as uppercase two-digit hex joined by hyphens: 0x00, 0x1A, 0x2B give
        /// "00-1A-2B". A null address gives "Not Available", and an address with no bytes gives an
        /// empty string.
        /// </summary>
        private string ConvertToMAC(System.Net.NetworkInformation.PhysicalAddress address)
        {
            string physicalAddress = string.Empty;

            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    physicalAddress += bytes[i].ToString("X2");
                    // Insert a hyphen after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1)
                    {
                        physicalAddress += "-";
                    }
                }
            }
            else
            {
                physicalAddress = "Not Available";
            }
            return physicalAddress;
        }

        /// <summary>
        /// Resolves the local host name and returns the first IPv4 address in the entry's list,
        /// skipping IPv6 entries. No match, or a resolution failure, gives an empty string. The
        /// result fills the Proxy element above.
        /// </summary>
        private string GetIPAddress()
        {
            string strPublicIPAddress = string.Empty;

            try
            {
                IPHostEntry host;
                string localIP = "";
                host = Dns.GetHostEntry(Dns.GetHostName());

                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        localIP = ip.ToString();
                        break;
                    }
                }
                strPublicIPAddress = localIP;
            }
            catch (Exception ex)
            {
                strPublicIPAddress = "";
            }
            return strPublicIPAddress;
        }


        #endregion
        #endregion
    }
}
