/*
 * Models this machine's account and activation credentials and persists them as XML through
 * Settings.LoadSecureFile and SaveSecureFile with the key oSettings._MK. The constructor takes
 * paths from the Settings singleton and, when onlinesetup.xml loads, seeds the account email and
 * password. bloadMachineInfoFromDisk reads the main credential file, or the temp credentials file
 * if the main one is absent. vSaveMachineInfo rebuilds the whole document into the main file, and
 * vSaveEncryptionPassword rewrites one node in place. File access is serialized on
 * Settings._machineInfoLock. The nested MachineGUIDManager singleton resolves the machine GUID
 * from the registry, the disk file or a fresh Guid, and keeps it in HKCU.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using JalteTra;


namespace Dalvonia.CommonTypes
{
    public class MachineInfo
    {
        /// <summary>
        /// Lazily created singleton. Its constructor runs once per process, so a GUID resolved or
        /// failed there stays until ResetGUID or UpdateMachineGUIDInRegistry changes it.
        /// </summary>
        public class MachineGUIDManager
        {
            /// <summary>
            /// Takes the lock on every call, so two threads racing on first use still construct
            /// exactly one instance.
            /// </summary>
            public static MachineGUIDManager GetInstance()
            {
                lock (syncRoot)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new MachineGUIDManager();
                    }
                    return uniqueInstance;
                }
            }

            private static volatile MachineGUIDManager uniqueInstance;
            private static readonly Object syncRoot = new Object();
           
            public string MachineGUID { get; set; }

            /// <summary>
            /// Lookup order is the registry value first, then the on-disk credential file, then a
            /// new GUID. A GUID found on disk is copied into the registry, so later launches take
            /// the registry path. Any exception leaves MachineGUID as an empty string for the life
            /// of the cached instance.
            /// </summary>
            private MachineGUIDManager()
            {                
                try
                {                    
                    string storedGUIDInRegistry = LoadGUIDFromRegistry();
                    if (!string.IsNullOrEmpty(storedGUIDInRegistry))
                    {
                        MachineGUID = storedGUIDInRegistry;
                    }
                    else
                    {
                        // Constructing MachineInfo reads Settings paths and onlinesetup.xml, so
                        // this path also depends on those being available.
                        MachineInfo machineInfoFile = new MachineInfo();
                        // Returns false on a missing file, empty decrypted data or any missing
                        // required node, and each of those leads to a fresh GUID.
                        if (machineInfoFile.bloadMachineInfoFromDisk())
                        {
                            SaveGUIDToRegistry(machineInfoFile.MachineGUID);
                            MachineGUID = machineInfoFile.MachineGUID;
                        }
                        else
                        {
                            ResetGUID();
                        }                        
                    }                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed loading machine GUID", ex);
                    MachineGUID = "";
                }
            }

            /// <summary>
            /// Produces 32 uppercase hex characters with hyphens removed, for example
            /// 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes 3F2504E04F8911D39A0C0305E82C3301. The
            /// in-memory value changes even if the registry write fails.
            /// </summary>
            public void ResetGUID()
            {
                MachineGUID = Guid.NewGuid().ToString().Replace("-", "").ToUpper();                               
                SaveGUIDToRegistry(MachineGUID); 
            }

            /// <summary>
            /// The in-memory GUID is replaced whatever the write result; the return value reports
            /// only the registry write.
            /// </summary>
            public bool UpdateMachineGUIDInRegistry(string guid)
            {
                bool result = SaveGUIDToRegistry(guid);
                MachineGUID = guid;
                return result;
            }

            /// <summary>
            /// Ensures the key exists before reading the MGUID value. It returns an empty string
            /// when the key step returns false or an exception is caught, and the constructor
            /// treats empty as not found.
            /// </summary>
            private string LoadGUIDFromRegistry()
            {
                string sGuidfromRegistry = "";
                try
                {
                    if (Policy.CreateRegistryKey(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK"))
                    {
                        sGuidfromRegistry = Policy.ReadRegistery(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MGUID");
                    }
                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading machine GUID from registry", ex);           
                }

                return sGuidfromRegistry;
            }

            /// <summary>
            /// Returns false when either the key creation or the value write fails. The outcome is
            /// logged only when the key step succeeded.
            /// </summary>
            private bool SaveGUIDToRegistry(string MachineGUID)
            {
                bool result = Policy.CreateRegistryKey(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK");
                bool bwriting = false;
                if (result)
                {
                    bwriting = Policy.WriteToRegistry(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MGUID", MachineGUID); 
                    CoreStaticMembers.ologger.LogToFile("Machine GUID written to registry: " + (bwriting ? "Success" : "Failed"));
                }               

                return bwriting;
            }
        }

        #region Members

        /// <summary>
        /// Path of the main credential file, taken from MachineInfoPath in the constructor and used
        /// for both load and full save.
        /// </summary>
        private String sMachineInfoDiskFileName;
        private Settings oSettings;

        /// <summary>
        /// Bit flags meant to be OR-ed together, for example IsMac | IsServer = 0x140. MAC is an
        /// alias with the same bit as IsMac.
        /// </summary>
        [Flags]
        public enum FlagsNumbers
        {   
            AllowCustomEncryption = 0x00000001,
            IsCustomEncryption = 0x00000002,
            IsSoftwarePolicy = 0x00000004,
            IsPolicyUpdated = 0x00000008,
            IsAccountUpdated = 0x00000010,
            IsEnableStreaming = 0x00000020,
            IsServer = 0x00000040,
            IsHasDeleted = 0x00000080,
            IsMac = 0x00000100,
            HasMissingFiles = 0x00000200,
            IsRemoteRestore = 0x00000400,
            IsUploadServer = 0x00000800,
            IsAndroidDevice = 0x00001000,
            IsiPhoneDevice = 0x00002000,
            IsMSSQLServer = 0x00004000,
            HasSQLBackup = 0x00008000,
            SendLogsForceBackup = 0x00010000,
            None = 0,
            MAC = IsMac,
        }


        /// <summary>
        /// These five members take values 0 to 4 in declaration order.
        /// </summary>
        public enum ComputerType
        {
            Desktop,
            Laptop,
            Vault,
            Mobile,
            Services
        } 

        /// <summary>
        /// Persisted as its integer value in the ActivationType XML node, so Email = 0, Facebook =
        /// 1, Google = 2, SERVER = 3.
        /// </summary>
        public enum ActivationType
        {
            Email,
            Facebook,
            Google,
            SERVER // activated by the local API with an account and device token
        }

        /// <summary>
        /// ACTIVE and COLD_STORAGE are aliases with the same values as Active (0) and ColdVault
        /// (7), so they compare equal to them.
        /// </summary>
        public enum MachineStatus
        {
            Active,
            Suspend,
            Archive,
            PendingActivate,
            PendingDelete,
            Deleted,
            InstantVault,
            ColdVault,
            DropBox,
            Box,
            Facebook,
            GCloud,
            SHARE,
            SQLSERVICE,
            Freeze,
            Offline,
            ACTIVE = Active,
            COLD_STORAGE = ColdVault
        }

        /// <summary>
        /// True only when onlinesetup.xml exists and LoadOnlineSetupXML succeeded in the
        /// constructor.
        /// </summary>
        public bool bIsOnlineSetupLoaded = false;
        /// <summary>
        /// Set by vGenerateAuthenticationGUIDz once the GUID and encryption fields are filled.
        /// </summary>
        public bool bIsAuthenticationGUIDzCreated = false;

        private String sAccountPassWord;
        private String sFullName;
        private FlagsNumbers _flags;
        private String sAccountEmail;
        private String _activationCode;
        private String sMachineGUID;
        private String sEncryptionPassWord;
        private bool bIsCustomEncryption;
        public bool bIsHasPolicy
        {
            get { return _bIsHasPolicy; }
            set { _bIsHasPolicy = value; }
        }
        private bool _bIsHasPolicy;
        /// <summary>
        /// Filled from the State node on load, or Activated when that node is missing or
        /// unreadable.
        /// </summary>
        private Settings.ActivationState _ActState;
        private bool _IsBackupPaused;
        private bool _IsSqlActivated;
        private string sSystemAccount;
        private string sMachineName;
        #endregion

        #region Public Getters and Setter

        public String AccountPassWord
        {
            get { return sAccountPassWord; }
            set { sAccountPassWord = value; }
        }

        public String FullName
        {
            get { return sFullName; }
            set { sFullName = value; }
        }

        public FlagsNumbers Flags
        {
            get { return _flags; }
            set { _flags = value; }
        }

        public ActivationType ActType { get; set; }

        public string Email3
        {
            get;
            set;
        }
        public String AccountEmail
        {
            get { return sAccountEmail; }
            set { sAccountEmail = value; }
        }

        public String ActivationCode
        {
            get { return _activationCode; }
            set { _activationCode = value; }
        }

        public String MachineGUID
        {
            get { return sMachineGUID; }
            set { sMachineGUID = value; }
        }

        public string EncryptionPassWord
        {
            get { return sEncryptionPassWord; }
            set { sEncryptionPassWord = value; }
        }

        public Boolean IsCustomEncryption
        {
            get { return bIsCustomEncryption; }
            set { bIsCustomEncryption = value; }
        }

        public Settings.ActivationState ActState
        {
            get { return _ActState; }
            set { _ActState = value; }
        }

        public bool IsBackupPaused
        {
            get { return _IsBackupPaused; }
            set { _IsBackupPaused = value; }
        }

        public bool IsSqlActivated
        {
            get { return _IsSqlActivated; }
            set { _IsSqlActivated = value; }
        }

        public bool IsPasswordPreHashed { get; set; }

        public string SystemAccount
        {
            get { return sSystemAccount; }
            set { sSystemAccount = value; }
        }

        public string MachineName
        {
            get { return sMachineName; }
            set { sMachineName = value; }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Environment user and machine names are defaults that a later bloadMachineInfoFromDisk
        /// overwrites when the file holds non-empty values.
        /// </summary>
        public MachineInfo()
        {
            oSettings = Settings.GetInstance();
            sMachineInfoDiskFileName = oSettings._DalvoniaPaths.MachineInfoPath;
            // The online setup file is looked for directly under the root directory.
            String onlinesetupXpath = oSettings._DalvoniaPaths.RootDirectory + Path.DirectorySeparatorChar + "onlinesetup.xml";
            if (File.Exists(onlinesetupXpath))
            {
                // Email and password are read only when the online setup XML loads. Otherwise they
                // stay null and the flag is false.
                if (oSettings.LoadOnlineSetupXML())
                {
                    sAccountEmail = oSettings.GetValue("Email", Settings.SettingsType.Online).ToString();
                    sAccountPassWord = oSettings.GetValue("Password", Settings.SettingsType.Online).ToString();
                    bIsOnlineSetupLoaded = true;
                }
                else
                {
                    bIsOnlineSetupLoaded = false;
                }
            }
            else
            {
                bIsOnlineSetupLoaded = false;
            }
            sSystemAccount = Environment.UserName;
            sMachineName = Environment.MachineName;
            IsPasswordPreHashed = false;
            IsSqlActivated = false;
        }
        #endregion

        #region Functions To Save & Load MachineInfo

        /// <summary>
        /// The first call can trigger the singleton's registry, disk or new-GUID resolution. The
        /// encryption password is set to empty with custom encryption on, and nothing is persisted
        /// until vSaveMachineInfo runs.
        /// </summary>
        public void vGenerateAuthenticationGUIDz()
        {
            sMachineGUID = MachineInfo.MachineGUIDManager.GetInstance().MachineGUID;

            sEncryptionPassWord = "";
            bIsCustomEncryption = true;
            sSystemAccount = Environment.UserName;

            bIsAuthenticationGUIDzCreated = true;
        }

        /// <summary>
        /// Read-modify-write of only the EncryptionPassWord node. It writes to the main file when
        /// it exists, otherwise to the temp credentials file, using the same path it read. Any
        /// exception, including a missing node, is caught and ignored, so the method returns
        /// normally either way.
        /// </summary>
        public void vSaveEncryptionPassword(string password)
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument savexdoc = new XmlDocument();
                    string sdata = string.Empty;

                    string pathMachineinfo = System.IO.File.Exists(oSettings._DalvoniaPaths.MachineInfoPath) ? oSettings._DalvoniaPaths.MachineInfoPath : oSettings._DalvoniaPaths.TempCredentialsPath;

                    // Re-entering the same lock object on the same thread is allowed by C# lock,
                    // so this nested lock does not block.
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(pathMachineinfo, oSettings._MK, ref sdata);
                    }

                    if (string.IsNullOrEmpty(sdata))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }

                    savexdoc.LoadXml(sdata);

                    XmlNode node = savexdoc.SelectSingleNode("MachineInfo/EncryptionPassWord");
                    node.InnerText = password;

                    Settings.SaveSecureFile(pathMachineinfo, oSettings._MK, savexdoc.InnerXml);

                }
                catch (Exception)
                {
                     
                }
            }
        }

        /// <summary>
        /// Builds the full document from the current property values and writes it only to the main
        /// credential file path, never the temp file. Exceptions are caught and ignored, so a
        /// failed save is silent.
        /// </summary>
        public void vSaveMachineInfo()
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument savexdoc = new XmlDocument();
                    // Appended first so the declaration precedes the root element in the saved
                    // text.
                    XmlNode node = savexdoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                    savexdoc.AppendChild(node);

                    XmlElement rootElement = savexdoc.CreateElement("MachineInfo");
                    savexdoc.AppendChild(rootElement);

                    XmlElement isPausedElement = savexdoc.CreateElement("IsBackupPaused");
                    // Convert.ToInt32 on a bool gives 1 or 0. The loader treats any non-zero as
                    // true.
                    isPausedElement.InnerText = Convert.ToInt32(this.IsBackupPaused).ToString();
                    rootElement.AppendChild(isPausedElement);

                    XmlElement isPolicyElement = savexdoc.CreateElement("IsHasPolicy");
                    isPolicyElement.InnerText = Convert.ToInt32(this.bIsHasPolicy).ToString();
                    rootElement.AppendChild(isPolicyElement);

                    XmlElement stateElement = savexdoc.CreateElement("State");
                    stateElement.InnerText = Convert.ToInt32(Settings.ActivationState.Education).ToString();
                    rootElement.AppendChild(stateElement);

                    XmlElement guidElement = savexdoc.CreateElement("MachineGUID");
                    guidElement.InnerText = this.MachineGUID;
                    rootElement.AppendChild(guidElement);

                    XmlElement encPassElement = savexdoc.CreateElement("EncryptionPassWord");
                    encPassElement.InnerText = this.EncryptionPassWord;
                    rootElement.AppendChild(encPassElement);

                    XmlElement acPassElement = savexdoc.CreateElement("AccountPassWord");
                    acPassElement.InnerText = this.AccountPassWord;
                    rootElement.AppendChild(acPassElement);

                    XmlElement acEmailElement = savexdoc.CreateElement("AccountEmail");
                    acEmailElement.InnerText = this.AccountEmail;
                    rootElement.AppendChild(acEmailElement);

                    XmlElement systemAccount = savexdoc.CreateElement("SystemAccount");
                    systemAccount.InnerText = this.sSystemAccount;
                    rootElement.AppendChild(systemAccount);

                    XmlElement machineName = savexdoc.CreateElement("MachineName");
                    machineName.InnerText = this.MachineName;
                    rootElement.AppendChild(machineName);

                    XmlElement fullName = savexdoc.CreateElement("FullName");
                    fullName.InnerText = this.FullName;
                    rootElement.AppendChild(fullName);

                    XmlElement isHashed = savexdoc.CreateElement("IsPasswordHashed");
                    isHashed.InnerText = this.IsPasswordPreHashed ? "1" : "0";
                    rootElement.AppendChild(isHashed);

                    XmlElement isSqlActivated = savexdoc.CreateElement("IsSQLActivated");
                    isSqlActivated.InnerText = this.IsSqlActivated ? "1" : "0";
                    rootElement.AppendChild(isSqlActivated);

                    XmlElement sActType = savexdoc.CreateElement("ActivationType");
                    // Stored as the enum's integer, for example Google is written as "2".
                    sActType.InnerText = ((int)this.ActType).ToString();                    
                    rootElement.AppendChild(sActType);

                    XmlElement email3xml = savexdoc.CreateElement("Email3");
                    email3xml.InnerText = Email3;
                    rootElement.AppendChild(email3xml);

                    // A failure here only leaves out the ActivationCode element, and the rest of
                    // the document is still saved.
                    try
                    {
                        XmlElement actCodeElement = savexdoc.CreateElement("ActivationCode");
                        actCodeElement.InnerText = this._activationCode;
                        rootElement.AppendChild(actCodeElement);
                    }
                    catch (Exception)
                    {
                    }

                    Settings.SaveSecureFile(sMachineInfoDiskFileName, oSettings._MK, savexdoc.InnerXml);
                }
                catch (Exception)
                {
                    
                }
               
            }                      
        }

        /// <summary>
        /// Returns true only if decryption succeeded and every required node was found. A missing
        /// IsHasPolicy, IsBackupPaused, MachineGUID, EncryptionPassWord, AccountPassWord,
        /// AccountEmail, SystemAccount or MachineName node throws, and the method returns false. In
        /// that case the fields read before the failing node already hold the new values. Optional
        /// nodes are each read in their own try, so a missing one does not fail the load.
        /// </summary>
        public bool bloadMachineInfoFromDisk()
        {
            try
            {
                XmlDocument xdocLoadmachineFile = new XmlDocument();

                // The main file takes priority, and the temp credentials file is only a fallback
                // when the main one is absent.
                if (File.Exists(sMachineInfoDiskFileName))
                {
                    //its our main credential file located in backup folder
                    string sdata = string.Empty;

                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(sMachineInfoDiskFileName, oSettings._MK, ref sdata);
                    }

                    // An empty result means the secure load produced nothing, and the thrown
                    // exception turns into a false return below.
                    if (string.IsNullOrEmpty(sdata))
                    {
                        throw new Exception("Failed to load main credential file");
                    }

                    xdocLoadmachineFile.LoadXml(sdata);
                }
                else
                {
                    //it may be located in temp credential file
                    string sdata = string.Empty;

                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(oSettings._DalvoniaPaths.TempCredentialsPath, oSettings._MK, ref sdata);
                    }

                    if (string.IsNullOrEmpty(sdata))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }

                    xdocLoadmachineFile.LoadXml(sdata);

                }
                                   
                try
                {
                    // A missing or non-numeric State falls back to Activated.
                    this.ActState = (Settings.ActivationState)Convert.ToInt32(xdocLoadmachineFile.SelectSingleNode("MachineInfo/State").InnerText);
                }
                catch (Exception)
                {
                    this.ActState = Settings.ActivationState.Activated;
                }

                // Any non-zero integer counts as true, and a non-numeric value throws and fails
                // the whole load.
                this.bIsHasPolicy = (Convert.ToInt32(xdocLoadmachineFile.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText) == 0 ? false : true);
                this.IsBackupPaused = (Convert.ToInt32(xdocLoadmachineFile.SelectSingleNode("MachineInfo/IsBackupPaused").InnerText) == 0 ? false : true);
                this.sMachineGUID = xdocLoadmachineFile.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                this.sEncryptionPassWord = xdocLoadmachineFile.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText;
                this.sAccountPassWord = xdocLoadmachineFile.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                this.sAccountEmail = xdocLoadmachineFile.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                this.sSystemAccount = xdocLoadmachineFile.SelectSingleNode("MachineInfo/SystemAccount").InnerText;
                this.sMachineName = xdocLoadmachineFile.SelectSingleNode("MachineInfo/MachineName").InnerText;

                //Workarounds for empty sSystemAccount and sMachineName
                if (string.IsNullOrEmpty(this.sMachineName)) this.sMachineName = System.Environment.MachineName;
                if (string.IsNullOrEmpty(this.sSystemAccount)) this.sSystemAccount = System.Environment.UserName;

                try
                {
                    // Any text other than "0" is true. A missing node throws inside this try and
                    // yields false.
                    this.IsSqlActivated = (xdocLoadmachineFile.SelectSingleNode("MachineInfo/IsSQLActivated").InnerText == "0" ? false : true);
                }
                catch (Exception)
                {
                    this.IsSqlActivated = false;
                }
                try
                {
                    XmlNode actCodeNode = xdocLoadmachineFile.SelectSingleNode("MachineInfo/ActivationCode");
                    if (actCodeNode != null)
                        this._activationCode = actCodeNode.InnerText;
                }
                catch (Exception) { }


                try
                {
                    // Only "1" counts as hashed. A missing node leaves the current value, which
                    // the constructor set to false.
                    var isHassedNode = xdocLoadmachineFile.SelectSingleNode("MachineInfo/IsPasswordHashed");
                    if (isHassedNode != null)
                        this.IsPasswordPreHashed = isHassedNode.InnerText == "1";
                }
                catch (Exception)
                {
                    this.IsPasswordPreHashed = false;
                }
                try
                {
                    var fullNameNode = xdocLoadmachineFile.SelectSingleNode("MachineInfo/FullName");
                    if (fullNameNode != null)
                    {
                        this.FullName = fullNameNode.InnerText;
                    }
                }
                catch { }

                try
                {
                    // A missing node leaves ActType at its current value, while non-numeric text
                    // falls back to Email.
                    XmlNode node = xdocLoadmachineFile.SelectSingleNode("MachineInfo/ActivationType");
                    if (node!=null)
                        this.ActType = (ActivationType)Convert.ToInt32(node.InnerText);

                }
                catch 
                {
                    this.ActType = ActivationType.Email;
                }

                try
                {
                    // A missing node leaves Email3 unchanged, and only an exception resets it to
                    // an empty string.
                    XmlNode node = xdocLoadmachineFile.SelectSingleNode("MachineInfo/Email3");
                    if(node!=null)
                        this.Email3 = node.InnerText;
                }
                catch
                {
                    this.Email3 = "";
                }

                return true;
            }
            catch (Exception) 
            {
                return false;
            }
        }

        #endregion
    }

}
