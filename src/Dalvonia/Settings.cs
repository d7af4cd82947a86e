/*
 * Builds one lazily created Settings object that other classes reach through GetInstance. The
 * constructor reads branding, online defaults and servers from Settings.xml. The branding names
 * then yield the encryption keys and the data-root paths. The configuration is layered from
 * AppConfig defaults, the saved config file and an optional policy, followed by the activation
 * state, the extra config files and the logger. Values move between XML elements and public fields
 * of the same names by reflection. The user and server files are encrypted with keys derived from
 * the machine and product names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using JalteTra;
using Microsoft.Win32;

namespace Dalvonia
{
    // The process-wide settings: the shipped files (config/Settings.xml, config/Features.xml beside the programs)
    // and the user's files under the data root (application-data folder\Company\Product).
    public class Settings
    {
        /// <summary>
        /// Only Registry, Features and Online get their own branch in GetValue; every other value
        /// takes the XML lookup.
        /// </summary>
        public enum SettingsType
        {
            Unknown, Config, String, Online, Setting, CurrentUser, Registry, AppConfig, SYS, Pro, KeyValue_, Local,
            Features, EXTENDED_PARAMS, INT, SETTINGS_APP, EncryptedEntry, INSTALLATION
        }

        /// <summary>
        /// LoadState parses the saved name with Enum.Parse, so a member renamed here makes an older
        /// config file throw during construction.
        /// </summary>
        public enum ActivationState
        {
            InProcess, NotDataSelected, ShowInfoPanel, ComputerSettings, RefreshComputerSettings, Activated, Free, Paused, Education,
            ENUM_ACTIVATED = Activated
        }

        public const int CSIDL_MYVIDEO = 0x000e;
        public static object _machineInfoLock = new object();

        public DalvoniaPaths _DalvoniaPaths;
        public Configurations _Configurations;
        public OnlineSettings _OnlineSettings = new OnlineSettings();
        public BrandingVars _brandingVars = new BrandingVars();
        public CESConfig _DalvoniaCESConfig;
        public ArchiveConfig archiveConfig;
        public HybridConfig hybridConfig;
        public Dictionary<int, ServerInfo> Servers = new Dictionary<int, ServerInfo>();
        public List<string> lstRWAImagesExtensions = new List<string>();
        public ActivationState _State = ActivationState.InProcess;
        public SecureString _MK, _SK, _DK;
        public bool _bLastServerAndSameUser, _bServerMode, _bServerModeCheckInit, _bServerInit;
        public string MainExecName, TRAY_NAME, QuavaNixAppName, DalvoniaPWCheckAppName, DalvoniaCacheDirName;
        public string COMPANY_NAME_GENERIC, PRODUCT_NAME_GENERIC;

        private static Settings _instance;
        private static readonly object _instanceLock = new object();
        private readonly string _configFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        private XmlDocument _appDoc = new XmlDocument();
        private XmlDocument _featuresDoc;
        private XmlDocument _configDoc;
        private Logger _logger;
        private int _downloadThreads;

        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, StringBuilder pszPath);
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// The first call runs the constructor under the lock. If it throws, for example because
        /// Settings.xml is missing, _instance stays null and the next call tries again.
        /// </summary>
        public static Settings GetInstance()
        {
            lock (_instanceLock)
                return _instance ?? (_instance = new Settings());
        }

        /// <summary>
        /// Replaces the singleton; code still holding the previous object keeps reading the old
        /// values.
        /// </summary>
        public static Settings CreateNewInstance()
        {
            lock (_instanceLock)
                return _instance = new Settings();
        }

        /// <summary>
        /// The order matters. UpdatePaths needs the branding names, LoadConfigXML needs the paths,
        /// LoadState needs _configDoc, and the logger needs both EnableLog and LogsFolder, so
        /// WriteLog only works once this has finished.
        /// </summary>
        private Settings()
        {
            _appDoc.Load(Path.Combine(_configFolder, "Settings.xml"));
            ReadFields(_brandingVars, _appDoc.SelectSingleNode("/Settings/Branding"));
            ReadFields(_OnlineSettings, _appDoc.SelectSingleNode("/Settings/Online"));
            COMPANY_NAME_GENERIC = _brandingVars.CompanyName;
            PRODUCT_NAME_GENERIC = _brandingVars.ProductName;
            MainExecName = TRAY_NAME = _brandingVars.ProductExeName;
            QuavaNixAppName = _brandingVars.RestoreExeName;
            DalvoniaPWCheckAppName = _brandingVars.PWCheckExeName;
            // A ProductName of Box gives "_Box Cache".
            DalvoniaCacheDirName = "_" + _brandingVars.ProductName + " Cache";
            // int.Parse throws on a missing or non-numeric ID, which aborts construction; when an
            // ID repeats, the later element wins.
            foreach (XmlElement s in _appDoc.SelectNodes("/Settings/Servers/Server"))
                Servers[int.Parse(s.GetAttribute("ID"))] = new ServerInfo { ServerURL = s.GetAttribute("ServerURL"), SourceID = s.GetAttribute("SourceID") };

            // keys: _MK this machine's, _SK the machine-wide server files', _DK the product installation's
            _MK = ToSecure(GetSHA(Environment.MachineName));
            // GetSHA yields 64 hex characters, which CreateAes uses as the PBKDF2 password. _DK is
            // the same on every machine with this branding, while _MK and _SK change when the
            // machine is renamed, so files saved under the old name then fail to load.
            _SK = ToSecure(GetSHA(Environment.MachineName + COMPANY_NAME_GENERIC + PRODUCT_NAME_GENERIC));
            _DK = ToSecure(GetSHA(COMPANY_NAME_GENERIC + PRODUCT_NAME_GENERIC));

            LoadFeaturesXML();
            UpdatePaths();
            LoadConfigXML(null, false, false);
            LoadState();
            // Read once here; IsServerMode returns this cached value, whereas the other feature
            // tests query the features document on every call.
            _bServerMode = Feature("EnableServerMode");
            _DalvoniaCESConfig = (CESConfig)LoadFields(_DalvoniaCESConfig, _DalvoniaPaths.CESConfigPath);
            LoadArchiveConfig();
            LoadHybridConfig();
            _logger = new Logger("Settings", new LogSettings(_Configurations.EnableLog, LogActionType.Info, Path.Combine(_DalvoniaPaths.LogsFolder, "SettingsLog.txt"), true));
        }

        #region Files

        /// <summary>
        /// On failure it returns false and keeps the previous document. At start that is null, so
        /// every feature test then answers false.
        /// </summary>
        public bool LoadFeaturesXML()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(_configFolder, "Features.xml"));
                _featuresDoc = doc;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // every path under the data root ({DATA}), its Job folder ({JOB}) or the programs' folder ({ROOT}), as Settings.xml lists them
        public void UpdatePaths()
        {
            // the engine lower-cases the paths of its cache files (Windows' file names ignore case), so where they don't (Mono)
            // the folders under the application-data folder have lower-case names
            bool lower = Path.DirectorySeparatorChar == '/';
            // With CompanyName Acme and ProductName Backup, the data root is the application-data
            // folder plus acme/backup under Mono, or Acme\Backup on Windows.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), lower ? (_brandingVars.CompanyName + "/" + _brandingVars.ProductName).ToLowerInvariant() : Path.Combine(_brandingVars.CompanyName, _brandingVars.ProductName));
            // Held as object so that FieldInfo.SetValue writes into this one instance even if
            // DalvoniaPaths is a value type.
            object paths = new DalvoniaPaths();
            foreach (XmlElement e in _appDoc.SelectNodes("/Settings/Paths/*"))
            {
                string text = e.InnerText;
                if (lower && (text.StartsWith("{DATA}") || text.StartsWith("{JOB}")))
                {
                    // Example: {DATA}/Logs/SettingsLog.txt without dir="1" cuts at the last slash.
                    // It becomes {DATA}/logs/SettingsLog.txt, because the tokens are restored to
                    // upper case after lowering.
                    int folders = e.GetAttribute("dir") == "1" ? text.Length : text.LastIndexOf('/'); // a file keeps its name
                    text = text.Substring(0, folders).ToLowerInvariant().Replace("{data}", "{DATA}").Replace("{job}", "{JOB}") + text.Substring(folders);
                }
                // {JOB} becomes the data root plus Job, and {ROOT} the programs' folder with its
                // trailing separators trimmed and one slash added. Every slash then turns into the
                // platform's separator.
                string value = text.Replace("{DATA}", data).Replace("{JOB}", Path.Combine(data, lower ? "job" : "Job"))
                    .Replace("{ROOT}", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/").Replace('/', Path.DirectorySeparatorChar);
                // Each element under Paths must be named after a public field of DalvoniaPaths;
                // for an unknown name GetField returns null and this line throws.
                typeof(DalvoniaPaths).GetField(e.Name).SetValue(paths, value);
                // Folders marked dir="1" are created on every call; CreateDirectory does nothing
                // for one that exists.
                if (e.GetAttribute("dir") == "1")
                    Directory.CreateDirectory(value);
            }
            // Assigned only after every path is built, so a failure part-way leaves the previous
            // paths in place.
            _DalvoniaPaths = (DalvoniaPaths)paths;
        }

        // config.xml: the shipped AppConfig values, then the user's saved ones, then (if given) a policy's <Settings>
        public void LoadConfigXML(string settingsXml, bool isPolicy, bool resetToDefaults)
        {
            _configDoc = new XmlDocument();
            // Starts from the AppConfig defaults, so any value missing from the saved file or the
            // policy keeps its shipped default.
            _configDoc.LoadXml("<Settings>" + _appDoc.SelectSingleNode("/Settings/AppConfig").InnerXml + "</Settings>");
            if (!resetToDefaults && File.Exists(_DalvoniaPaths.ConfigPath))
            {
                XmlDocument saved = new XmlDocument();
                saved.Load(_DalvoniaPaths.ConfigPath);
                // Later layers overwrite earlier ones element by element; only the top-level
                // children's names and text are used.
                Merge(saved.DocumentElement);
            }
            if (!string.IsNullOrEmpty(settingsXml))
            {
                XmlDocument policy = new XmlDocument();
                policy.LoadXml(settingsXml);
                Merge(policy.DocumentElement);
            }
            _Configurations = (Configurations)ReadFields(new Configurations(), _configDoc.DocumentElement);
            // A plain load never rewrites the file; a reset or a policy is saved at once, so it
            // survives the next start.
            if (resetToDefaults || !string.IsNullOrEmpty(settingsXml))
                SaveConfig();
        }

        private void Merge(XmlElement from)
        {
            foreach (XmlElement e in from.ChildNodes.OfType<XmlElement>())
                SetConfigNode(e.Name, e.InnerText);
        }

        private void SetConfigNode(string name, string value)
        {
            // The name is used as an XPath, so it must be a valid element name; a missing element
            // is appended.
            XmlNode n = _configDoc.DocumentElement.SelectSingleNode(name) ?? _configDoc.DocumentElement.AppendChild(_configDoc.CreateElement(name));
            n.InnerText = value;
        }

        public void SaveConfig()
        {
            // The in-memory fields are written back into the document first, so changes made to
            // _Configurations since loading reach the file.
            WriteFields(_Configurations, _configDoc.DocumentElement);
            SetConfigNode("ActivationState", _State.ToString());
            SaveXml(_configDoc, _DalvoniaPaths.ConfigPath);
        }

        public bool LoadNonCompressionExtensions()
        {
            // Re-reads the fields from the in-memory document, not from disk. The result is true
            // when any of the five lists is non-empty; a null list adds nothing to the
            // concatenation.
            _Configurations = (Configurations)ReadFields(_Configurations, _configDoc.DocumentElement);
            return !string.IsNullOrEmpty(_Configurations.NonCompArchives + _Configurations.NonCompAudio + _Configurations.NonCompDocuments
                + _Configurations.NonCompImages + _Configurations.NonCompVideo);
        }

        public void QuickFixDisaster()
        {
            // the disaster rows are gone from the versions database: the next scan has to be a full one
            _Configurations.LastSuccessScan = DateTime.MinValue;
            SaveConfig();
        }

        /// <summary>
        /// The state is saved with the configuration at once; the method returns true or throws.
        /// </summary>
        public bool SetState(ActivationState state)
        {
            _State = state;
            SaveConfig();
            return true;
        }

        public void LoadState()
        {
            // A config file without the element leaves _State as InProcess.
            XmlNode n = _configDoc.DocumentElement.SelectSingleNode("ActivationState");
            if (n != null)
                _State = (ActivationState)Enum.Parse(typeof(ActivationState), n.InnerText);
        }

        /// <summary>
        /// Each Save writes the object's convertible public fields under a root element of the
        /// given name; each Load keeps the current object when its file is missing.
        /// </summary>
        public void SaveCESSettings() { SaveFields(_DalvoniaCESConfig, "CESConfig", _DalvoniaPaths.CESConfigPath); }
        public void LoadArchiveConfig() { archiveConfig = (ArchiveConfig)LoadFields(archiveConfig, _DalvoniaPaths.ArchiveConfigFile); }
        public void SaveArchiveConfig() { SaveFields(archiveConfig, "ArchiveConfig", _DalvoniaPaths.ArchiveConfigFile); }
        public void LoadHybridConfig() { hybridConfig = (HybridConfig)LoadFields(hybridConfig, _DalvoniaPaths.HybridConfigFile); }
        public void SaveHybridConfig() { SaveFields(hybridConfig, "HybridConfig", _DalvoniaPaths.HybridConfigFile); }

        /// <summary>
        /// Encrypted with _MK, so only a machine with the same name can read it back. Null fields,
        /// such as EncryptionPassword when none is set, are skipped; lists and dictionaries are
        /// skipped too.
        /// </summary>
        public void SaveUserInfo()
        {
            XmlDocument doc = new XmlDocument();
            WriteFields(_OnlineSettings, doc.AppendChild(doc.CreateElement("UserInfo")));
            SaveSecureFile(_DalvoniaPaths.UserInfoSecurePath, _MK, doc.OuterXml);
        }

        /// <summary>
        /// A missing file, a wrong key or an altered file all make it return quietly, with
        /// _OnlineSettings unchanged.
        /// </summary>
        public void LoadUserInfo()
        {
            string xml = string.Empty;
            if (!LoadSecureFile(_DalvoniaPaths.UserInfoSecurePath, _MK, ref xml))
                return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            ReadFields(_OnlineSettings, doc.DocumentElement);
        }

        // onlinesetup.xml beside the programs: the account an unattended setup activates with
        public bool LoadOnlineSetupXML()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(_DalvoniaPaths.RootDirectory, "onlinesetup.xml"));
                ReadFields(_OnlineSettings, doc.DocumentElement);
                // Counts as found only when the file supplied an Email; a missing or malformed
                // file gives false.
                return !string.IsNullOrEmpty(_OnlineSettings.Email);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void LoadOnlineSettings(string email, string password, string machineGUID = "", string machineName = "",
            string systemAccount = "", string encryptionPassword = "", string serverURL = "")
        {
            // Null becomes empty here, while machine GUID, name and system account are stored as
            // given.
            _OnlineSettings.Email = email ?? string.Empty;
            _OnlineSettings.Password = password ?? string.Empty;
            _OnlineSettings.MachineGUID = machineGUID;
            _OnlineSettings.MachineName = machineName;
            _OnlineSettings.SystemAccount = systemAccount;
            // none is null: the backup tests EncryptionPassword == null for unencrypted files
            _OnlineSettings.EncryptionPassword = string.IsNullOrEmpty(encryptionPassword) ? null : encryptionPassword;
            // the password's hash goes up with each encrypted file's hash (FilesHashGenerator): the restore window checks a password by it
            _OnlineSettings.HashedEncryptionPassword = string.IsNullOrEmpty(encryptionPassword) ? string.Empty : GetSHA(encryptionPassword);
            // An empty server URL falls back to OnlineServiceURL from the configuration.
            _OnlineSettings.ServerURL = string.IsNullOrEmpty(serverURL) ? _Configurations.OnlineServiceURL : serverURL;
            _OnlineSettings.TempDir = _DalvoniaPaths.OnlineTempPath;
            _OnlineSettings.LogPath = _DalvoniaPaths.LogsFolder;
            _OnlineSettings.LogEnabled = _Configurations.EnableLog;
        }

        public string GetServerConfigPath()
        {
            // Lives under the common application-data folder, so it is shared by all users;
            // LoadServerConfigFile opens it with _SK.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), COMPANY_NAME_GENERIC, PRODUCT_NAME_GENERIC, "server.genc");
        }

        public bool LoadServerConfigFile(string path, ref string decrypted)
        {
            return LoadSecureFile(path, _SK, ref decrypted);
        }

        public string GetServerActivationLockPath()
        {
            return Path.Combine(Path.GetDirectoryName(GetServerConfigPath()), "activation.lock");
        }

        public void CreateForcedSSLMarker()
        {
            // The content is only a timestamp; IsForcedSSL checks just whether the file exists.
            File.WriteAllText(_DalvoniaPaths.ForceSSLMarker, DateTime.Now.ToString("o"));
        }

        public bool IsForcedSSL()
        {
            return _Configurations.EnableSSL || File.Exists(_DalvoniaPaths.ForceSSLMarker);
        }

        public static string GetOnlineLogFileName()
        {
            return "OnlineLog.txt";
        }

        #endregion

        #region Values

        /// <summary>
        /// The name is the part after the first colon, or the whole key if there is none. Registry
        /// reads HKCU\SOFTWARE\Company\Product and gives null when the key is missing. Features
        /// reads a child of the features root.
        /// </summary>
        public object GetValue(string key, SettingsType type = SettingsType.Config)
        {
            string name = key.Substring(key.IndexOf(':') + 1);
            if (type == SettingsType.Registry)
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + COMPANY_NAME_GENERIC + @"\" + PRODUCT_NAME_GENERIC))
                    return k == null ? null : k.GetValue(name);
            }
            if (type == SettingsType.Features)
                return _featuresDoc == null ? null : _featuresDoc.DocumentElement.SelectSingleNode(name)?.InnerText;
            // An Online key without a colon reads the OnlineSettings field of that name by
            // reflection, or null if there is none.
            if (type == SettingsType.Online && key.IndexOf(':') < 0)
                return typeof(OnlineSettings).GetField(name)?.GetValue(_OnlineSettings);
            // Only keys starting with AppConfig: consult the merged configuration. Failing that,
            // the key maps to a Settings.xml path, so SocialLogin:GoogleAppID reads
            // /Settings/SocialLogin/GoogleAppID.
            XmlNode n = (key.StartsWith("AppConfig:") ? _configDoc.DocumentElement.SelectSingleNode(name) : null)
                ?? _appDoc.SelectSingleNode("/Settings/" + key.Replace(':', '/'));
            return n?.InnerText;
        }

        /// <summary>
        /// CallerMemberName passes the calling method's name, so IsIntelli() reads the IsIntelli
        /// element of Features.xml. Renaming such a method changes the element it reads, and only
        /// the exact text "1" counts as on.
        /// </summary>
        private bool Feature([CallerMemberName] string name = null)
        {
            return (string)GetValue(name, SettingsType.Features) == "1";
        }

        public bool IsSystemBackup() { return Feature(); }
        public bool IsIntelli() { return Feature(); }
        /// <summary>
        /// Answers from the value cached at construction, so changing Features.xml later has no
        /// effect here.
        /// </summary>
        public bool IsServerMode() { return _bServerMode; }
        public bool IsDeployment() { return Feature(); }
        public bool EnableWatcher() { return Feature(); }
        public bool EnableOverlay() { return Feature(); }
        public bool EnableSQLBackup() { return Feature(); }
        public bool IsShowLinkForBrand() { return Feature(); }
        public bool AllowRestoreFromDifferentAccount() { return Feature(); }
        public bool AllowSocialLogin() { return Feature(); }
        public bool DisableCompression() { return Feature(); }
        public bool IsBlockLevelBackupSetsEnabled() { return Feature(); }

        public int GetBLBackupSetPeriod()
        {
            int days;
            // "30" gives 30; "0", "-5", a missing element or non-numeric text gives int.MaxValue.
            return int.TryParse((string)GetValue("BLBackupSetPeriod", SettingsType.Features), out days) && days > 0 ? days : int.MaxValue;
        }

        public List<string> GetForcedBlockLevelExts() { return SplitExtensions(_Configurations.BlockLevelExt); }
        public List<string> GetForcedVSSExts() { return SplitExtensions(_Configurations.ForcedVssExt); }

        private static List<string> SplitExtensions(string list)
        {
            // "PST; .VHD,iso" becomes [pst, .vhd, iso]; a null list gives an empty one.
            return (list ?? "").ToLower().Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// A missing value converts to 0, while non-numeric text throws FormatException.
        /// </summary>
        public int GetDownloadThreadsCountFromSettings() { return Convert.ToInt32(GetValue("AppConfig:DownloadThreadsCount")); }
        public void SetDownloadThreadCount(int count) { _downloadThreads = count; }
        /// <summary>
        /// Returns the count last given to SetDownloadThreadCount, which starts at 0; it is not
        /// read from the configuration.
        /// </summary>
        public int GetDownloadThreadsCount() { return _downloadThreads; }

        public bool GetFacebookAppID(out string appID)
        {
            appID = (string)GetValue("SocialLogin:FacebookAppID");
            return !string.IsNullOrEmpty(appID);
        }

        public bool GetGoogleAppIDAndSecret(ref string appID, ref string secret)
        {
            appID = (string)GetValue("SocialLogin:GoogleAppID");
            secret = (string)GetValue("SocialLogin:GoogleSecret");
            // Both the ID and the secret must be present for true.
            return !string.IsNullOrEmpty(appID) && !string.IsNullOrEmpty(secret);
        }

        // an item counts as cold storage only while the account's storage type includes cold storage
        public static bool ValidateColdStorageitem(bool isColdStorage)
        {
            return isColdStorage && (GetInstance()._Configurations.StorageType & (int)StorageType.ColdStorage) != 0;
        }

        public static bool NeedGenerateThumb(long fileLength)
        {
            // The comparison is strict: a file exactly thumbSizeBytes long gets no thumbnail.
            return (ulong)fileLength > GetInstance()._Configurations.thumbSizeBytes;
        }

        public void WriteLog(string message) { _logger.LogToFile(message); }
        public void WriteLogException(string message, Exception e) { _logger.LogException(message, e); }

        #endregion

        #region Static helpers

        /// <summary>
        /// The document is fully written to path.tmp before the old file is touched, so an
        /// exception while saving leaves the previous file intact.
        /// </summary>
        public static void SaveXml(XmlDocument doc, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            doc.Save(temp);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>
        /// Builds an XPath string literal: O'Brien is wrapped in double quotes, and a'b"c, which
        /// holds both kinds, becomes concat('a',"'",'b"c').
        /// </summary>
        public static string XPathLiteral(string value)
        {
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Returns the SHA-256 of the text's UTF-8 bytes as 64 lower-case hex characters without
        /// separators.
        /// </summary>
        public static string GetSHA(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
        }

        // file = salt(16) | IV(16) | AES-256-CBC(content) | HMAC-SHA256 of what precedes; both keys derived from the key by PBKDF2
        public static bool SaveSecureFile(string path, SecureString key, string content)
        {
            try
            {
                // A fresh salt on every save means saving the same content twice gives different
                // files and different keys.
                byte[] salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(salt);
                byte[] macKey;
                using (Aes aes = CreateAes(key, salt, out macKey))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(content);
                    byte[] body = salt.Concat(aes.IV).Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    using (HMACSHA256 mac = new HMACSHA256(macKey))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // The final 32 bytes are the HMAC over salt, IV and ciphertext together.
                        File.WriteAllBytes(path, body.Concat(mac.ComputeHash(body)).ToArray());
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool LoadSecureFile(string path, SecureString key, ref string content)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // Everything but the last 32 bytes, whose first 16 are the salt. A file too short
                // for this layout fails in one of the calls below and returns false through the
                // catch.
                byte[] body = data.Take(data.Length - 32).ToArray();
                byte[] macKey;
                using (Aes aes = CreateAes(key, body.Take(16).ToArray(), out macKey))
                using (HMACSHA256 mac = new HMACSHA256(macKey))
                {
                    // The MAC is checked before decryption, so a wrong key or any altered byte
                    // returns false without decrypting.
                    if (!mac.ComputeHash(body).SequenceEqual(data.Skip(body.Length)))
                        return false;
                    // Bytes 16 to 31 are the IV, and the ciphertext starts at offset 32.
                    aes.IV = body.Skip(16).Take(16).ToArray();
                    content = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(body, 32, body.Length - 32));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Aes CreateAes(SecureString key, byte[] salt, out byte[] macKey)
        {
            IntPtr bstr = Marshal.SecureStringToBSTR(key);
            try
            {
                // PBKDF2 runs 10,000 iterations. The first 32 bytes become the AES key and the
                // next 32 the HMAC key; saving and loading both depend on this order.
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Marshal.PtrToStringBSTR(bstr), salt, 10000))
                {
                    Aes aes = Aes.Create();
                    aes.Key = kdf.GetBytes(32);
                    macKey = kdf.GetBytes(32);
                    return aes;
                }
            }
            finally
            {
                // The plain-text copy of the key in unmanaged memory is zeroed even when
                // derivation throws.
                Marshal.ZeroFreeBSTR(bstr);
            }
        }

        private static SecureString ToSecure(string text)
        {
            SecureString s = new SecureString();
            foreach (char c in text)
                s.AppendChar(c);
            // Sealed, so the three keys cannot be changed after construction.
            s.MakeReadOnly();
            return s;
        }

        // the public fields of a settings object from/to the child elements of the same names
        private static object ReadFields(object target, XmlNode node)
        {
            if (node == null)
                return target;
            // Only public fields are visited. A field whose element is missing, or whose text
            // fails to parse, keeps its value, since the exception is swallowed.
            foreach (FieldInfo f in target.GetType().GetFields())
            {
                XmlNode n = node.SelectSingleNode(f.Name);
                if (n == null)
                    continue;
                try
                {
                    string text = n.InnerText;
                    // Enums accept a name or a number, and booleans are true only for "1" or
                    // "true" in any case. Other types convert with the invariant culture, so 1.5
                    // is always written with a dot.
                    object value = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, text)
                        : f.FieldType == typeof(bool) ? (text == "1" || text.ToLower() == "true")
                        : Convert.ChangeType(text, f.FieldType, CultureInfo.InvariantCulture);
                    f.SetValue(target, value);
                }
                catch (Exception)
                {
                }
            }
            return target;
        }

        private static void WriteFields(object source, XmlNode node)
        {
            foreach (FieldInfo f in source.GetType().GetFields())
            {
                object value = f.GetValue(source);
                // Null values, lists and dictionaries are not IConvertible and are not written, so
                // their existing elements stay as they were.
                if (!(value is IConvertible))
                    continue;
                XmlNode n = node.SelectSingleNode(f.Name) ?? node.AppendChild(node.OwnerDocument.CreateElement(f.Name));
                // Booleans are written as 1 or 0 and dates in the round-trip "o" format, which
                // ReadFields reads back to the same values.
                n.InnerText = value is bool ? ((bool)value ? "1" : "0")
                    : value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A missing file leaves the target as it is, while malformed XML throws out of doc.Load.
        /// </summary>
        private static object LoadFields(object target, string path)
        {
            if (!File.Exists(path))
                return target;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return ReadFields(target, doc.DocumentElement);
        }

        private static void SaveFields(object source, string root, string path)
        {
            XmlDocument doc = new XmlDocument();
            // Builds a new document each time, so elements left over in the file from earlier
            // saves are dropped.
            WriteFields(source, doc.AppendChild(doc.CreateElement(root)));
            SaveXml(doc, path);
        }

        #endregion
    }
}
