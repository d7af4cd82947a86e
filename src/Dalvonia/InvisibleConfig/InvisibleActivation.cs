/*
 * Runs a silent machine activation from an XML request that holds an account token and a device
 * token. ActivateMachine parses the request and asks ActivationManager first for the server
 * address and then to activate. After each call it reads _lastActivationError, which the manager's
 * two event handlers set, so the result reflects whatever those handlers stored before the call
 * returned. The completion handler sorts the server's answer. Three already-exists codes lead to a
 * server activation lock file in server mode. The continue-restore code builds a BackupMahine from
 * the reply and imports its archive through DoImportBackup. The cancel-restore code issues a
 * second activation with an empty activation code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia;
using LanreNor;
using Dalvonia.ContinueBackupManager;
using ActivationType = Dalvonia.CommonTypes.MachineInfo.ActivationType;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleActivation
    {
        /// <summary>
        /// Created and subscribed in the constructor. Its event callbacks write
        /// _lastActivationError, and ActivateMachine reads it after each call.
        /// </summary>
        private ActivationManager _activationManager;
        /// <summary>
        /// Shared between the event handlers and ActivateMachine. The error handler stores its code
        /// as given, while the completion handler first sets GENERAL_SUCCESS and then overrides it
        /// per case. If no event fires during a call, the value from the previous call on this
        /// instance is still here.
        /// </summary>
        private DalvoniaErrorCodes _lastActivationError;
        
        /// <summary>
        /// Set only by ParseRequest. The same value is sent as both the email and the password in
        /// every manager call and MachineInfo built in this class.
        /// </summary>
        private string AccountToken { get; set; }
        private string DeviceToken { get; set; }

        /// <summary>
        /// Subscribes both handlers at construction, so outcomes raised by later calls on
        /// _activationManager from this instance land in _lastActivationError.
        /// </summary>
        public InvisibleActivation()
        {
            _activationManager = new ActivationManager();
            _activationManager._actionComplete += new SharedEvents.ActionCompeleteDelegate(_activationManager__actionComplete);
            _activationManager._actionError += new SharedEvents.ActionErrorDelegate(_activationManager__actionError);
        }

           //parse the request string and set the corresponding variables
        private void ParseRequest(string xml)
        {
            System.Xml.XmlDocument spec = new System.Xml.XmlDocument();
            // Malformed XML throws XmlException here. Like the exceptions thrown below, it
            // propagates out of ActivateMachine uncaught.
            spec.LoadXml(xml);
            // Both paths are absolute from the document root, so the request must be shaped as
            // root, activate, then account_token and device_token. A missing node and an empty
            // value are treated alike.
            System.Xml.XmlNode node = spec.SelectSingleNode("/root/activate/account_token");
            if (node == null || String.IsNullOrEmpty(node.InnerText))
            {
                throw new Exception("No account token specified for activation");
            }
            System.Xml.XmlNode node1 = spec.SelectSingleNode("/root/activate/device_token");
            if (node1 == null || String.IsNullOrEmpty(node1.InnerText))
            {
                throw new Exception("No device token specified for activation");
            }
            // The tokens are assigned only after both checks pass, so a rejected request leaves
            // any tokens from an earlier call unchanged.
            AccountToken = node.InnerText;
            DeviceToken = node1.InnerText;
        }

        /// <summary>
        /// Returns the code left in _lastActivationError after the manager calls, remapping one
        /// code before returning. Exceptions from ParseRequest are not caught and reach the caller.
        /// </summary>
        public DalvoniaErrorCodes ActivateMachine(string xml)
        {
            ParseRequest(xml);

            _activationManager.GetServerURL(AccountToken,AccountToken,"");//email password

            // If the server address lookup reported an error through the events, activation is
            // skipped and that code is returned.
            if (_lastActivationError != DalvoniaErrorCodes.GENERAL_SUCCESS)
            {
                return _lastActivationError;
            }

            // Request for a server-type activation: the device token goes in as the activation
            // code and Email3 is sent empty.
            Dictionary<string, string> activateParams = new Dictionary<string, string>();
            activateParams["Email"] = AccountToken;            
            activateParams["Password"] = AccountToken;
            activateParams["ActCode"] = DeviceToken;
            activateParams["ActType"] = ((int)ActivationType.SERVER).ToString();
            activateParams["Email3"] = "";

            // If the manager raises its events during this call, the completion handler's restore
            // or second activation also runs within it. _lastActivationError then reflects the
            // last of those outcomes.
            _activationManager.Activate(activateParams);

            if (_lastActivationError == DalvoniaErrorCodes.PROBLEMS_LOADING_ACT_FILE)
            {// activation is done, but the there is a problem retrieving the plan type                
                _lastActivationError = DalvoniaErrorCodes.EDITION_MODE_ERROR;
            }

            return _lastActivationError;
        }

        /// <summary>
        /// Records the failure code for ActivateMachine. The parameter dictionary is ignored.
        /// </summary>
        void _activationManager__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _lastActivationError = errorCode;
        }

        /// <summary>
        /// Filled only in the continue-restore case and read by DoImportBackup instead of being
        /// passed to it. It keeps the machine from the last such reply.
        /// </summary>
        BackupMahine _backedUpMachine;

        /// <summary>
        /// Turns a completion code into _lastActivationError. The three already-exists codes
        /// succeed and set the lock flag, and the two activated-successfully codes succeed as they
        /// are. Any other code is logged and stored as the failure.
        /// </summary>
        void _activationManager__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            bool saveActivationLock = false;
            bool problemGettingDetails = false;
            _lastActivationError = DalvoniaErrorCodes.GENERAL_SUCCESS;
            switch (errorCode)
            {
                case DalvoniaErrorCodes.MACHINE_ALREADY_ACTIVATED:
                    saveActivationLock = true;
                    break;

                case DalvoniaErrorCodes.CLIENT_ALREADY_EXISTS_SERVER_COLD:
                    saveActivationLock = true;
                    break;

                case DalvoniaErrorCodes.CLIENT_ALREADY_EXISTS_SERVER_INSTANT:
                    saveActivationLock = true;
                    break;

                case DalvoniaErrorCodes.MACHINE_ALREADY_EXIST_CONTINUE_RESTORE:
                    //Extract back up info
                    try
                    {
                        // Each dictionary lookup throws KeyNotFoundException when its key is
                        // absent. That exception is caught below and turns the whole case into
                        // MACHINE_ALREADY_EXIST_CANCEL_RESTORE.
                        string ArchiveURL = param["DataURL"];
                        string GUID = param["GUID"];
                        string strPlanType = param["PlanType"];
                        OnlineSettings.PlanType currPlanType;
                        // An empty or non-numeric PlanType falls back to UNLIMITED; for example,
                        // "abc" makes Convert.ToInt32 throw FormatException, which is caught here.
                        // A number outside the enum's named values is cast through unchanged.
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                currPlanType = (OnlineSettings.PlanType)Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                currPlanType = OnlineSettings.PlanType.UNLIMITED;
                            }
                        }
                        else
                        {
                            currPlanType = OnlineSettings.PlanType.UNLIMITED;
                        }

                        // The same string variable is reused for each reply field. Numeric fields
                        // default to 0 when empty or unparsable; for example, "-5" makes
                        // Convert.ToUInt64 throw OverflowException, so ColdCap becomes 0.
                        strPlanType = param["ColdCap"];
                        UInt64 colCap = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                colCap = Convert.ToUInt64(strPlanType);
                            }
                            catch (Exception)
                            {
                                colCap = 0;
                            }
                        }
                        else
                        {
                            colCap = 0;
                        }

                        strPlanType = param["UsedComputers"];
                        int compCap = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                compCap = Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                compCap = 0;
                            }
                        }
                        else
                        {
                            compCap = 0;
                        }

                        strPlanType = param["ComputersCapacity"];
                        int possibleComp = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                possibleComp = Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                possibleComp = 0;
                            }
                        }
                        else
                        {
                            possibleComp = 0;
                        }

                        // An empty ComputerName stays "", but a missing key still throws, as it
                        // does for every field.
                        strPlanType = param["ComputerName"];
                        string machineName = "";
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                machineName = strPlanType;
                            }
                            catch (Exception)
                            {
                                machineName = "";
                            }
                        }
                        else
                        {
                            machineName = "";
                        }

                        // BackupSize feeds UsedSpaceInstant and BackupSizeCold feeds
                        // UsedSpaceColde.
                        strPlanType = param["BackupSize"];
                        UInt64 BackSizes = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                BackSizes = Convert.ToUInt64(strPlanType);
                            }
                            catch (Exception)
                            {
                                BackSizes = 0;
                            }
                        }
                        else
                        {
                            BackSizes = 0;
                        }

                        
                        strPlanType = param["BackupSizeCold"];
                        UInt64 BackSizec = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                BackSizec = Convert.ToUInt64(strPlanType);
                            }
                            catch (Exception)
                            {
                                BackSizec = 0;
                            }
                        }
                        else
                        {
                            BackSizec = 0;
                        }

                        strPlanType = param["LastActivity"];
                        DateTime lastTime;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                // LastActivity is read as a Windows file time, which is
                                // 100-nanosecond ticks since 1601 UTC, converted to local time by
                                // FromFileTime. A negative value throws
                                // ArgumentOutOfRangeException and, like an empty value, becomes
                                // the current time.
                                lastTime = DateTime.FromFileTime(Convert.ToInt64(strPlanType));
                            }
                            catch (Exception)
                            {
                                lastTime = DateTime.Now;
                            }
                        }
                        else
                        {
                            lastTime = DateTime.Now;
                        }
                        // Replaces any machine stored from an earlier reply before the import
                        // reads it.
                        _backedUpMachine = new BackupMahine()
                        {
                            ArchiveURL = ArchiveURL,
                            MachineGUID = GUID,                            
                            ColdCap = colCap,
                            ComputersCapacity = possibleComp,
                            PlanType = currPlanType,
                            UsedComputers = compCap,
                            LastActivity = lastTime,
                            UsedSpaceColde = BackSizec,
                            UsedSpaceInstant = BackSizes,
                            ComputerName = machineName
                        };

                        
                        // The import result becomes the activation result, so a missing source
                        // machine or a failed restore is what ActivateMachine returns. Exceptions
                        // thrown inside DoImportBackup are also caught below.
                        _lastActivationError = DoImportBackup(AccountToken, AccountToken);//email and pass
                    }
                    catch (Exception)
                    {
                        problemGettingDetails = true;
                    }

                    // Any exception while reading the reply or importing is reported as
                    // MACHINE_ALREADY_EXIST_CANCEL_RESTORE instead of its own code.
                    if (problemGettingDetails)
                    {
                        _lastActivationError = DalvoniaErrorCodes.MACHINE_ALREADY_EXIST_CANCEL_RESTORE;
                        return;
                    }

                    break;

                case DalvoniaErrorCodes.MACHINE_ALREADY_EXIST_CANCEL_RESTORE:
                    try
                    {
                        // Fields are parsed as in the restore case, except that empty values
                        // simply keep 0. Every failure in this block is swallowed, so the second
                        // activation below runs whatever the reply contained.
                        string strPlanType = param["PlanType"];
                        OnlineSettings.PlanType currPlanType;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                currPlanType = (OnlineSettings.PlanType)Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                currPlanType = OnlineSettings.PlanType.UNLIMITED;
                            }
                        }
                        else
                        {
                            currPlanType = OnlineSettings.PlanType.UNLIMITED;
                        }

                        strPlanType = param["ColdCap"];
                        UInt64 colCap = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                colCap = Convert.ToUInt64(strPlanType);
                            }
                            catch (Exception)
                            {
                                colCap = 0;
                            }
                        }

                        strPlanType = param["UsedComputers"];
                        int compCap = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                compCap = Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                compCap = 0;
                            }
                        }

                        strPlanType = param["ComputersCapacity"];
                        int possibleComp = 0;
                        if (!String.IsNullOrEmpty(strPlanType))
                        {
                            try
                            {
                                possibleComp = Convert.ToInt32(strPlanType);
                            }
                            catch (Exception)
                            {
                                possibleComp = 0;
                            }
                        }



                        // True only for an UNLIMITED plan with a positive capacity that is fully
                        // used. Capacity 3 with 3 used gives 0 and passes; capacity 3 with 2 used
                        // gives 1 and fails; capacity 0 fails whatever is used.
                        if ((currPlanType == OnlineSettings.PlanType.UNLIMITED) && (possibleComp > 0) && ((possibleComp - compCap) <= 0))
                        {// answer already given, no need to get another answer
                            try
                            {
                                string DefGUID = param["defGUID"];//used for the case that the user wants to start on another computer
                                if (!String.IsNullOrEmpty(DefGUID))
                                {
                                    string defempty = param["defCompName"];

                                    strPlanType = param["defBackupSizeCold"];
                                    UInt64 BackSizec = 0;
                                    if (!String.IsNullOrEmpty(strPlanType))
                                    {
                                        try
                                        {
                                            BackSizec = Convert.ToUInt64(strPlanType);
                                        }
                                        catch (Exception)
                                        {
                                            BackSizec = 0;
                                        }
                                    }
                                    else
                                    {
                                        BackSizec = 0;
                                    }

                                    //Only Home Mode
                                    int editionMode = 0;
                                    // EditionMode comes from installation settings. A non-numeric
                                    // value throws here, and the surrounding catch swallows it,
                                    // skipping the rest of this block.
                                    editionMode = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:EditionMode",Settings.SettingsType.INSTALLATION));
                                    if(editionMode == (int)Activation.EditionModeEnum.HOME_EDITION)
                                    {
                                        BackSizec = 0;
                                        strPlanType = param["defBackupSize"];
                                        UInt64 BackSizes = 0;
                                        if (!String.IsNullOrEmpty(strPlanType))
                                        {
                                            try
                                            {
                                                BackSizes = Convert.ToUInt64(strPlanType);
                                            }
                                            catch (Exception)
                                            {
                                                BackSizes = 0;
                                            }
                                        }
                                        else
                                        {
                                            BackSizes = 0;
                                        }
                                    }

                                    DateTime lstTime = DateTime.Now;

                                    strPlanType = param["defLastActivity"];
                                    if (!String.IsNullOrEmpty(strPlanType))
                                    {
                                        try
                                        {
                                            lstTime = DateTime.FromFileTime(Convert.ToInt64(strPlanType));
                                        }
                                        catch (Exception)
                                        {
                                            lstTime = DateTime.Now;
                                        }
                                    }
                                    else
                                    {
                                        lstTime = DateTime.Now;
                                    }
                                    MachineInfo minfo = new MachineInfo();
                                    minfo.AccountEmail = AccountToken;//email
                                    minfo.AccountPassWord = AccountToken;
                                    minfo.MachineGUID = DefGUID;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                    // Second activation with the same account and an empty activation code. Its
                    // outcome comes back through the same event handlers, so this handler may run
                    // again nested and overwrite _lastActivationError.
                    Dictionary<string, string> activateParams = new Dictionary<string, string>();
                    activateParams["Email"] = AccountToken;//email
                    activateParams["Password"] = AccountToken;
                    activateParams["ActCode"] = "";
                    activateParams["ActType"] = ((int)ActivationType.SERVER).ToString();
                    activateParams["Email3"] = "";

                    _activationManager.Activate(activateParams);
                    break;

                case DalvoniaErrorCodes.MACHINE_ACTIVATED_SUCCESFULLY_AND_START_BACKUP:
                    break;

                case DalvoniaErrorCodes.MACHINE_ACTIVATED_SUCCESFULLY:
                    break;

                default:
                    {

                        // Unrecognised codes are logged and become the result, so ActivateMachine
                        // returns them unchanged.
                        CoreStaticMembers.ologger.LogError("Failed Activation: " + errorCode);

                        _lastActivationError = errorCode;
                        break;
                    }
            }

            //set the activation lock file
            if (saveActivationLock)
            {
                // The lock file is written only in server mode. Outside it, the three
                // already-exists codes succeed without any file being written.
                if (Settings.GetInstance().IsServerMode())
                {
                    Settings.SaveSecureFile(Settings.GetInstance().GetServerActivationLockPath(), 
                        Settings.GetInstance()._SK, "ZXSRV655R76SS");
                }
            }
        }

        /// <summary>
        /// Restores the archive of _backedUpMachine under the given credentials. Returns
        /// SOURCE_MACHINE_NOT_FOUND when no machine or GUID is set and BACKUP_IMPORT_FAILED when
        /// RestoreData fails without the operation being aborted. Otherwise it returns
        /// GENERAL_SUCCESS, so an aborted restore counts as success.
        /// </summary>
        private DalvoniaErrorCodes DoImportBackup(string email, string password)
        {
            // Switches the calling thread to the invariant culture for the rest of its life, not
            // just for this method. It is not restored here.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

            if (_backedUpMachine == null || String.IsNullOrEmpty(_backedUpMachine.MachineGUID))
                return DalvoniaErrorCodes.SOURCE_MACHINE_NOT_FOUND;

            MachineInfo mInfo = new MachineInfo()
            {
                AccountEmail = email,
                AccountPassWord = password,
                MachineGUID = _backedUpMachine.MachineGUID,
            };
            bool isContinued = false;
            // The flag is cleared before the loop test, so the body runs once per call.
            do
            {
                BackupDataArchiveManager archiveManager = new BackupDataArchiveManager();
                archiveManager.BackupDataURL = _backedUpMachine.ArchiveURL;
                archiveManager.MachineInfo = mInfo;

                if (!archiveManager.RestoreData() && !archiveManager.OperationAborted())
                {
                    return DalvoniaErrorCodes.BACKUP_IMPORT_FAILED;
                }

                isContinued = false;
            } while (isContinued);

            return DalvoniaErrorCodes.GENERAL_SUCCESS;
        }

        /// <summary>
        /// Holder for the details read from a continue-restore reply. In this class only ArchiveURL
        /// and MachineGUID are read back, by DoImportBackup.
        /// </summary>
        public class BackupMahine
        {
            public string ArchiveURL;
            public string MachineGUID;            
            public UInt64 UsedSpaceColde;
            public UInt64 UsedSpaceInstant;
            public DateTime LastActivity;
            public string ComputerName;

            public OnlineSettings.PlanType PlanType;
            public int UsedComputers;
            public int ComputersCapacity;
            public UInt64 ColdCap;            

        }

    }
}
