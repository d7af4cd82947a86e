/*
 * Builds and sends the account activation request for this machine, then relays the outcome.
 * vSendOnlineHandlerRequest attaches two handlers to the shared oBririRo object. It then hands
 * oBririRo a settings document and an action document built by xDocCreateActivateActionXML. That
 * builder writes a ClientXml fragment of account fields, build number, network identity and folder
 * paths, in one of three layouts: system backup, Mac or other platforms. Results and errors from
 * oBririRo are passed unchanged to this class's own events, and bCheckStatus reports readiness
 * from a lock file.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;
using System.IO;
using Dalvonia.DataXMlHandler;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Dalvonia
{
    class Activate : OnlineHandlerBase
    {
        #region OnlineAction Members

        #region OnlineHandlerBase Members
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        /// <summary>
        /// Handlers are attached before vPrepareActions so they are in place for whatever oBririRo
        /// raises while handling the request. The settings document comes before the action
        /// document in the array.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(),
                this.xDocCreateActivateActionXML(oMachineInfo) }, true);
        }

        #region Event Handlers
        /// <summary>
        /// Forwards the error code and message unchanged. OnlineHandlerErrorEvent is invoked
        /// directly, so a subscriber must be attached before a request is sent or this throws
        /// NullReferenceException.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Passes the raw result string on without parsing it or looking for an error code inside
        /// it.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        #endregion

        /// <summary>
        /// Returns true only when no file exists at sLockFilePath; an existing lock file means not
        /// ready. File.Exists also returns false for a null or empty path or one it cannot access,
        /// and such a path counts as ready here.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
                return true;
            else
                return false;

        }
        #endregion

        /// <summary>
        /// Produces the MetaFunction action document with a ClientXml child holding the activation
        /// fields as a Root/Settings fragment. On any exception it logs the error and the masked
        /// text built so far, then returns the document as it stands. That is without ClientXml if
        /// the header was built, or null if xmlDocBuildActionHeader itself failed.
        /// </summary>
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionXML = null;
            // Declared outside the try so the catch block can log the partial fragment.
            StringBuilder stringEditor = new StringBuilder();

            try
            {
                String strGUID = Guid.NewGuid().ToString();
                xDocActionXML = this.xmlDocBuildActionHeader("MetaFunction", 1, ""); ;
                Settings _Settings = Settings.GetInstance();
                // The executable's FileVersion becomes the BuildNumber sent below. The path is
                // RootDirectory and MainExecName joined by plain concatenation, so RootDirectory
                // must end with a separator.
                System.Diagnostics.FileVersionInfo myFileVersionInfo =
                                System.Diagnostics.FileVersionInfo.GetVersionInfo( _Settings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                //Setting Action Steps here
                XmlElement action = (XmlElement)xDocActionXML.SelectSingleNode("OnlineApi/Action");

                // The fragment is assembled as text and parsed into this element in one step near
                // the end.
                XmlElement userinfo = xDocActionXML.CreateElement("ClientXml");

                stringEditor.Append("<Root><Settings>");
                stringEditor.Append("<Action>Activate</Action>");
                // Account fields from oMachineInfo go through sEscapeCData before being placed
                // inside a CDATA section.
                stringEditor.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                stringEditor.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                // ActivationCode is sent only in server mode or system backup; otherwise the
                // element is left out entirely rather than sent empty.
                if (Settings.GetInstance().IsServerMode() || Settings.GetInstance().IsSystemBackup())
                    stringEditor.Append("<ActivationCode><![CDATA[" + sEscapeCData(oMachineInfo.ActivationCode) + "]]></ActivationCode>");
                stringEditor.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                stringEditor.Append("<SystemAccount><![CDATA[" + sEscapeCData(oMachineInfo.SystemAccount) + "]]></SystemAccount>");

                // FileVersion is null when the executable has no version resource, in which case
                // ToString throws and the catch path is taken.
                stringEditor.Append("<BuildNumber><![CDATA[" + myFileVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");

                // An empty MACAddress or Proxy means the lookup failed or found nothing; see
                // GetMacAddress and GetIPAddress.
                stringEditor.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                stringEditor.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                stringEditor.Append("<Flags>0</Flags>");
                // ActType is sent as its underlying integer, so renumbering that enum changes the
                // value sent.
                stringEditor.Append("<LoginMethod><![CDATA[" + (int)oMachineInfo.ActType + "]]></LoginMethod>");
                stringEditor.Append("<Email3><![CDATA[" + sEscapeCData(oMachineInfo.Email3) + "]]></Email3>");

                // IsServer is always 1 during system backup; otherwise it is 1 or 0 from server
                // mode. Example: not backup and not server mode gives
                // <IsServer><![CDATA[0]]></IsServer>.
                if (!Settings.GetInstance().IsSystemBackup())
                {
                    stringEditor.Append("<IsServer><![CDATA[" + ((_Settings.IsServerMode()) ? "1" : "0") + "]]></IsServer>");
                }
                else
                {
                    stringEditor.Append("<IsServer><![CDATA[1]]></IsServer>");
                }

                // System backup sends every folder element with empty content, plus the machine
                // name, the Base64 OS version string and the computer type.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    stringEditor.Append("<DesktopPath><![CDATA[" + "" + "]]></DesktopPath>");
                    stringEditor.Append("<DocumentsPath><![CDATA[" + "" + "]]></DocumentsPath>");
                    stringEditor.Append("<PicturesPath><![CDATA[" + "" + "]]></PicturesPath>");
                    stringEditor.Append("<VideosPath><![CDATA[" + "" + "]]></VideosPath>");
                    stringEditor.Append("<MusicPath><![CDATA[" + "" + "]]></MusicPath>");
                    stringEditor.Append("<ProgramDataPath><![CDATA[" + "" + "]]></ProgramDataPath>");
                    stringEditor.Append("<ProgramFilesX86Path><![CDATA[" + "" + "]]></ProgramFilesX86Path>");
                    stringEditor.Append("<ProgramFilesX64Path><![CDATA[" + "" + "]]></ProgramFilesX64Path>");
                    stringEditor.Append("<WindowsPath><![CDATA[" + "" + "]]></WindowsPath>");
                    stringEditor.Append("<ComputerName><![CDATA[" + System.Environment.MachineName + "]]></ComputerName>");
                    stringEditor.Append("<WinVersion><![CDATA[" + vEncodeTo64(System.Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    stringEditor.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                else if (Platform.IsMacRunning())
                {
                    // Only the Mac layout carries IsMac, and its value is plain text rather than
                    // CDATA.
                    stringEditor.Append("<IsMac>Mac</IsMac>");


                    stringEditor.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    stringEditor.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    stringEditor.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // Videos has no SpecialFolder used here, so it is taken as a Videos folder
                    // beside the documents folder. Example: if Personal resolves to
                    // /Users/a/Documents, homeDir is /Users/a and videoDir is /Users/a/Videos.
                    // GetParent returns null for a root path, and the resulting exception falls to
                    // the outer catch.
                    string homeDir = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName;
                    string videoDir = Path.Combine(homeDir, "Videos");
                    stringEditor.Append("<VideosPath><![CDATA[" + videoDir + "]]></VideosPath>");

                    stringEditor.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    stringEditor.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    // Both ProgramFiles elements receive SpecialFolder.ProgramFiles in this layout
                    // and in the one below.
                    stringEditor.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    stringEditor.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    stringEditor.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    stringEditor.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    stringEditor.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    stringEditor.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    stringEditor.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    stringEditor.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    stringEditor.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // Stays empty if the shell call throws, so VideosPath is then sent empty
                    // instead of abandoning the whole document.
                    String sVideosPath = string.Empty;
                    try
                    {
                        // Buffer that SHGetFolderPath fills; 0x000e is the CSIDL_MYVIDEOS folder
                        // id, passed with null handles and flags 0.
                        StringBuilder path = new StringBuilder(259);
                        int CSIDL_MYVIDEOS = 0x000e;
                        Settings.SHGetFolderPath(System.IntPtr.Zero, CSIDL_MYVIDEOS, System.IntPtr.Zero, 0, path);
                        sVideosPath = path.ToString();
                    }
                    catch (Exception ex)
                    {
                    }
                    stringEditor.Append("<VideosPath><![CDATA[" + sVideosPath + "]]></VideosPath>");
                    stringEditor.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    stringEditor.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    stringEditor.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    stringEditor.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    stringEditor.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    // Each public folder from GetAllUsersFolder is added only if it exists. A
                    // missing folder just omits its element, and an exception from the check is
                    // logged and likewise omits it.
                    string sPublicMusicFolder = XmlProfileDataSource.GetAllUsersFolder(53);
                    try
                    {
                        if (Directory.Exists(sPublicMusicFolder))
                            stringEditor.Append("<PublicMusicPath><![CDATA[" + sPublicMusicFolder + "]]></PublicMusicPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + sPublicMusicFolder, ex);
                    }

                    string sPublicPictureFolder = XmlProfileDataSource.GetAllUsersFolder(54);
                    try
                    {
                        if (Directory.Exists(sPublicPictureFolder))
                            stringEditor.Append("<PublicPicturesPath><![CDATA[" + sPublicPictureFolder + "]]></PublicPicturesPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + sPublicPictureFolder, ex);
                    }

                    string sPublicVideosFolder = XmlProfileDataSource.GetAllUsersFolder(55);
                    try
                    {
                        if (Directory.Exists(sPublicVideosFolder))
                            stringEditor.Append("<PublicVideosPath><![CDATA[" + sPublicVideosFolder + "]]></PublicVideosPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + sPublicVideosFolder, ex);
                    }

                    // UserProfilePath appears only in this non-Mac, non-backup layout.
                    stringEditor.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    stringEditor.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // If OSInfo throws, WinVersion is sent as an empty element and the rest of the
                    // fragment is still built. Example: Name "Windows 10" and Bits 64 are joined
                    // as "Windows 10 64-bit" before Base64 encoding.
                    try
                    {
                        stringEditor.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        stringEditor.Append("<WinVersion></WinVersion>");
                    }
                    stringEditor.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");

                }
                stringEditor.Append("</Settings></Root>");
                // Setting InnerXml parses the fragment. Text that is not well-formed throws
                // XmlException, which the catch logs, and ClientXml is then never appended.
                userinfo.InnerXml = stringEditor.ToString();
                action.AppendChild(userinfo);


            }
            catch (Exception ex)
            {
                //Error creating xml
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", ex);
                // The partial fragment is passed through sMaskSecrets so the password and
                // activation code do not reach the log.
                CoreStaticMembers.ologger.LogException("Xml so far: " + sMaskSecrets(stringEditor.ToString()));
            }

            return xDocActionXML;
        }

        /// <summary>
        /// Replaces the contents of AccountPassWord and ActivationCode with ***. The pattern takes
        /// one or more consecutive CDATA sections after the opening tag, each matched lazily up to
        /// its ]]&gt;, and Singleline lets them span line breaks. Example:
        /// &lt;AccountPassWord&gt;&lt;![CDATA[abc]]&gt;&lt;/AccountPassWord&gt; becomes
        /// &lt;AccountPassWord&gt;&lt;![CDATA[***]]&gt;&lt;/AccountPassWord&gt;.
        /// </summary>
        private static string sMaskSecrets(string sXml)
        {
            return Regex.Replace(sXml, @"<(AccountPassWord|ActivationCode)>(?:<!\[CDATA\[.*?\]\]>)+", "<$1><![CDATA[***]]>", RegexOptions.Singleline);
        }

        /// <summary>
        /// Always returns 0, and every layout sends this as ComputerType.
        /// </summary>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        /// <summary>
        /// Returns Base64 of the UTF-8 bytes, so any OS version text is sent as plain ASCII.
        /// Example: "Ab" is bytes 0x41 0x62 and encodes to "QWI=". A null argument makes GetBytes
        /// throw ArgumentNullException.
        /// </summary>
        private String vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        #region GetMacAddress
        /// <summary>
        /// Returns the MAC of the first Ethernet or Wi-Fi interface that is up, in enumeration
        /// order; interfaces of other types and those not up are skipped. Returns empty when none
        /// qualifies or enumeration throws.
        /// </summary>
        private string GetMacAddress()
        {
            string str = string.Empty;
            try
            {
                foreach (NetworkInterface net in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((net.NetworkInterfaceType == NetworkInterfaceType.Ethernet && net.OperationalStatus == OperationalStatus.Up) || (net.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && net.OperationalStatus == OperationalStatus.Up))
                    {
                        str = ConvertToMAC(net.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits, joined by hyphens with none after the
        /// last. Example: bytes 0x00 0x1A 0x2B give 00-1A-2B. A null address gives Not Available,
        /// and an empty byte array gives an empty string.
        /// </summary>
        private string ConvertToMAC(PhysicalAddress address)
        {
            string physicalAddress = string.Empty;
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    physicalAddress += bytes[i].ToString("X2");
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

        #endregion

        #region GetIP
        /// <summary>
        /// Returns the first IPv4 address listed for this host's DNS name, skipping IPv6 entries.
        /// It is empty if there is none or the lookup throws, and the activation fragment sends it
        /// as Proxy.
        /// </summary>
        private string GetIPAddress()
        {
            string str = string.Empty;
            try
            {
                IPAddress[] hostEntry = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress ip in hostEntry)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        str = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        #endregion
    }
}
