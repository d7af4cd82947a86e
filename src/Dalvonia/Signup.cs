/*
 * Registers a new account and activates the current machine in one SignupAndActivate request sent
 * through the shared oBririRo object. vSendOnlineHandlerRequest subscribes to oBririRo's
 * completion and error events, which are passed straight on as this handler's own, and gives it a
 * settings document followed by the action document. That document carries the account details,
 * the reseller and time-zone fields, and a machine profile whose folder list differs between the
 * Mac and Windows branches. Failures while building it are logged and not rethrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Xml;
using Dalvonia.CommonTypes;
using System.Text;
using System.Net.NetworkInformation;
using System.Net;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using LanreNor;
using Dalvonia.DataXMlHandler;

namespace Dalvonia
{
    class Signup : OnlineHandlerBase
    {
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //Register to handle bririro events
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // The settings document goes first and the action document second; the handlers are
            // subscribed beforehand so they are in place whenever oBririRo reports back.
            oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(null, false, false),this.xDocCreateActivateActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Forwards oBririRo's error code and message unchanged to this handler's subscribers.
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Passes the result string from oBririRo through unchanged.
            this.OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }


        /// <summary>
        /// True when no file exists at sLockFilePath and false when one does. Null or empty paths
        /// also give true, because File.Exists returns false for them.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        /// <summary>
        /// Hashes the UTF-8 bytes of the password with SHA-256 and builds an uppercase hex string.
        /// Format "X" drops leading zeros, so a one-character result is padded: byte 0x0A gives "A"
        /// and becomes "0A". The 32-byte digest therefore always yields 64 characters.
        /// </summary>
        private string GetPWHash(string password)
        {
            string pwHashed = string.Empty;
            const string format = "X";

            SHA256 sha = SHA256.Create();

            byte[] passwordByteArray = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
            foreach (byte passwordByte in passwordByteArray)
            {
                string hexPWByte = passwordByte.ToString(format);
                pwHashed += (hexPWByte.Length == 1 ? "0" : "") + hexPWByte;
            }
            return pwHashed;
        }

        /// <summary>
        /// Returns the header document with ClientXml appended. Any exception is logged and
        /// swallowed, so the caller may get a document without ClientXml, or null if building the
        /// header failed, and vPrepareActions still receives it.
        /// </summary>
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xmldoc = null;
            try
            {
                string sTransactionID = Guid.NewGuid().ToString();
                // create the header structure
                xmldoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                Settings settings = Settings.GetInstance();
                // The executable path is RootDirectory and MainExecName joined by plain
                // concatenation, with no separator added.
                FileVersionInfo FileVersion = FileVersionInfo.GetVersionInfo(settings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                XmlElement xMainAction = (XmlElement)xmldoc.SelectSingleNode("OnlineApi/Action");

                // Create action parameters element
                XmlElement xActionParams = xmldoc.CreateElement("ClientXml");

                StringBuilder sActionParams = new StringBuilder();

                string resellerID = Settings.GetInstance()._brandingVars.ResellerID;
                // Offset from UTC in whole minutes, sign included: UTC+05:30 gives 330 and
                // UTC-08:00 gives -480. It is taken for the current moment, so daylight saving
                // time is reflected.
                int iTimeZone = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                sActionParams.Append("<Root><Settings>");
                sActionParams.Append("<Action>SignupAndActivate</Action>");
                sActionParams.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Only the email and password go through sEscapeCData; the other values, including
                // the name, are placed in CDATA as they are.
                sActionParams.Append("<Email><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></Email>");
                sActionParams.Append("<Password><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></Password>");
                sActionParams.Append("<Name><![CDATA[" + oMachineInfo.FullName + "]]></Name>");
                // IsReseller is the text of a bool, "True" or "False", chosen by whether
                // ResellerID is non-empty. ResellerID itself is sent even when it is empty.
                sActionParams.Append("<IsReseller><![CDATA[" + (!String.IsNullOrEmpty(resellerID)).ToString() + "]]></IsReseller>");
                sActionParams.Append("<ResellerID><![CDATA[" + resellerID + "]]></ResellerID>");
                sActionParams.Append("<TimeZone><![CDATA[" + iTimeZone.ToString() + "]]></TimeZone>");

                // SYstem Account 
                sActionParams.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");

                sActionParams.Append("<BuildNumber><![CDATA[" + FileVersion.FileVersion.ToString() + "]]></BuildNumber>");
                // Both helpers return an empty string on failure, so these elements can be present
                // but empty.
                sActionParams.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                sActionParams.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                sActionParams.Append("<Flags>0</Flags>");
                // Sent as the text "1" or "0".
                sActionParams.Append("<IsServer><![CDATA[" + (settings.IsServerMode() ? "1" : "0") + "]]></IsServer>");

                // The Mac branch adds the IsMac marker and reads every folder through
                // Environment.GetFolderPath. It sends no public folders and no UserProfilePath.
                if (Platform.IsMacRunning())
                {
                    sActionParams.Append("<IsMac>Mac</IsMac>");
                    sActionParams.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sActionParams.Append("<DocumentsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sActionParams.Append("<PicturesPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // Videos is taken beside the Personal folder: if Personal is X/Documents, its
                    // parent X gives X/Videos.
                    sActionParams.Append("<VideosPath><![CDATA[" + Path.Combine(Directory.GetParent(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)).FullName, "Videos") + "]]></VideosPath>");
                    sActionParams.Append("<MusicPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");

                    sActionParams.Append("<ProgramDataPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sActionParams.Append("<ProgramFilesX86Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sActionParams.Append("<ProgramFilesX64Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sActionParams.Append("<WindowsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    sActionParams.Append("<ComputerName><![CDATA[" + System.Environment.MachineName + "]]></ComputerName>");
                    // The OS version string is sent Base64-encoded through vEncodeTo64.
                    sActionParams.Append("<WinVersion><![CDATA[" + vEncodeTo64(System.Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    sActionParams.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop().ToString() + "]]></ComputerType>");
                }
                else
                {
                    sActionParams.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sActionParams.Append("<DocumentsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sActionParams.Append("<PicturesPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    string videosPath = string.Empty;
                    try
                    {
                        // My Videos is read through Settings.SHGetFolderPath into a 259-character
                        // buffer. If the call throws, the empty catch leaves videosPath empty, and
                        // an empty VideosPath element is written.
                        StringBuilder path = new StringBuilder(259);
                        int CSIDL_MYVIDEO = 0x000e;	// My Videos folder 
                        Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO, IntPtr.Zero, 0, path);
                        videosPath = path.ToString();
                    }
                    catch (Exception ex)
                    {
                    }
                    sActionParams.Append("<VideosPath><![CDATA[" + videosPath + "]]></VideosPath>");
                    sActionParams.Append("<MusicPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    

                    sActionParams.Append("<ProgramDataPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sActionParams.Append("<ProgramFilesX86Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sActionParams.Append("<ProgramFilesX64Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sActionParams.Append("<WindowsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    // Public Music
                    string publicMusicPath = XmlProfileDataSource.GetAllUsersFolder((int)PROFILE_UNIQUE_FOLDER.MusicFolder);
                    try
                    {
                        // A public folder is reported only when Directory.Exists finds it.
                        // Otherwise the element is left out; an exception is logged and likewise
                        // leaves it out.
                        if (Directory.Exists(publicMusicPath))
                        {
                            sActionParams.Append("<PublicMusicPath><![CDATA[" + publicMusicPath + "]]></PublicMusicPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + publicMusicPath, ex);
                    }

                    // Public Pictures
                    string publicPicturesPath = XmlProfileDataSource.GetAllUsersFolder((int)PROFILE_UNIQUE_FOLDER.PicturesFolder);
                    try
                    {
                        if (Directory.Exists(publicPicturesPath))
                        {
                            sActionParams.Append("<PublicPicturesPath><![CDATA[" + publicPicturesPath + "]]></PublicPicturesPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + publicPicturesPath, ex);
                    }

                    // Public Videos
                    string publicVideosPath = XmlProfileDataSource.GetAllUsersFolder((int)PROFILE_UNIQUE_FOLDER.VideosFolder);
                    try
                    {
                        if (Directory.Exists(publicVideosPath))
                        {
                            sActionParams.Append("<PublicVideosPath><![CDATA[" + publicVideosPath + "]]></PublicVideosPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + publicVideosPath, ex);
                    }

                    sActionParams.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");

                    sActionParams.Append("<ComputerName><![CDATA[" + System.Environment.MachineName + "]]></ComputerName>");
                    try
                    {
                        // WinVersion is OSInfo's name and bitness; for example, a name N with 64
                        // bits becomes "N 64-bit" before encoding. If reading OSInfo throws, an
                        // empty WinVersion element takes its place.
                        sActionParams.Append("<WinVersion><![CDATA[" + vEncodeTo64(LanreNor.OSInfo.Name + " " + LanreNor.OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sActionParams.Append("<WinVersion></WinVersion>");
                    }
                    sActionParams.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop().ToString() + "]]></ComputerType>");
                }

                // End Machine specific properties

                sActionParams.Append("</Settings></Root>");

                // Parsing happens here, so a string that is not well-formed XML throws into the
                // catch, and ClientXml is not appended.
                xActionParams.InnerXml = sActionParams.ToString();
                xMainAction.AppendChild(xActionParams);
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + oEx.Message);
            }
            return xmldoc;
        }

        /// <summary>
        /// Always returns 0, so ComputerType is sent as 0.
        /// </summary>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes; for example, "Hi" becomes "SGk=".
        /// </summary>
        private string vEncodeTo64(string toEncode)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(toEncode));
        }

        /// <summary>
        /// Returns the MAC of the first interface that is up and is Ethernet or Wi-Fi. Because
        /// &amp;&amp; binds tighter than ||, each type is paired with its own up check. No match,
        /// or an enumeration error, gives an empty string.
        /// </summary>
        private string GetMacAddress()
        {
            string strMacAddress = string.Empty;
            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        strMacAddress = ConvertToMAC(networkInterface.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception oEx)
            {
                strMacAddress = "";
            }
            return strMacAddress;
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, with dashes between bytes, so 0x00, 0x1A,
        /// 0x2B give "00-1A-2B". An empty byte array gives an empty string, and a null address
        /// gives "Not Available".
        /// </summary>
        private string ConvertToMAC(PhysicalAddress address)
        {
            string strMacAddress = string.Empty;
            if (address != null)
            {
                byte[] macBytes = address.GetAddressBytes();
                for (int index = 0; index < macBytes.Length; index++)
                {
                    strMacAddress += macBytes[index].ToString("X2");

                    if (index != macBytes.Length - 1)
                    {
                        strMacAddress += "-";
                    }
                }
            }
            else
            {
                // stand-alone networks don't have a MAC address, but this fits our requirement for unique machines, arguably.
                strMacAddress = "Not Available";
            }
            return strMacAddress;
        }

        /// <summary>
        /// Looks up the local host name and returns the first IPv4 address, skipping IPv6 entries.
        /// If none is found, or on any lookup error, the result is an empty string. It is sent as
        /// the Proxy element.
        /// </summary>
        private string GetIPAddress()
        {
            string ipMachine = string.Empty;
            try
            {
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipMachine = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception oEx)
            {
                ipMachine = "";
            }

            return ipMachine;
        }
    }
}
