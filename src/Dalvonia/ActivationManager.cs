/*
 * Signs the user in, finds the online server and the matching remote machine, and activates or
 * signs up this computer against the online service. Each public operation builds an online
 * handler object, wires its complete, error and progress events to private handlers in this class,
 * sends one request, and then checks a Last*Error field. Complete handlers parse the XML reply,
 * change the shared Settings instance (URLs, online settings, configuration, policy files,
 * scheduler tasks, activation state) and report an outcome code through _actionComplete or
 * _actionError. The Last*Error fields are the only path from a handler's error event back to the
 * method that sent the request.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.IO;
using System.Management;


using Dalvonia.CommonTypes;
using LanreNor;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Microsoft.Win32;
using static Dalvonia.Settings;


namespace Dalvonia
{
    /// <summary>
    /// Each public operation overwrites machineInfo and the relevant handler field, and the
    /// complete handlers read machineInfo back, so a handler always works with the MachineInfo
    /// created by the latest call on this instance.
    /// </summary>
    public class ActivationManager
    {
        /// <summary>
        /// Process-wide Settings instance; almost every method here changes it in memory and
        /// persists it through SaveConfig or SaveUserInfo.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        
        /// <summary>
        /// Holds an Activate or Signup handler; GetActivationState also puts a fresh Activate here
        /// only to call bCheckStatus, without wiring any events.
        /// </summary>
        private OnlineHandlerBase ActivationgObj;
        private ActivateWithToken ActTok;
        private ListMachines ListMachinesObj;
        private GetServerURL GetServerURLObj;
        private GetServerURLFromIP GetServerURLFromIPObj;
        private MachineInfo machineInfo;
        /// <summary>
        /// Written only by OnListMachinesError and read by ListMachines and ListMachinesWithToken
        /// right after vSendOnlineHandlerRequest returns; zero means no error.
        /// </summary>
        private DalvoniaErrorCodes LastListMachineError;
        /// <summary>
        /// Shared by GetServerURL and GetServerURLFromIP, both of which route errors through
        /// OnGetServerURLError; reset to zero before each server attempt.
        /// </summary>
        private DalvoniaErrorCodes LasServerURLError;
        /// <summary>
        /// Filled by the activation error handler, which the parameter checks in Activate and
        /// ActivateWithToken also call directly; reset to zero at the start of Activate,
        /// ActivateWithToken and Signup.
        /// </summary>
        private DalvoniaErrorCodes LastActError;

		/// <summary>
		/// Carries an outcome code and an optional string dictionary to the UI. Most paths invoke
		/// it without a null check, so a subscriber has to be attached before any public method is
		/// called.
		/// </summary>
		public event SharedEvents.ActionCompeleteDelegate _actionComplete;
		/// <summary>
		/// The public methods check it for null before their final report, but input validation and
		/// the parse failure paths of the complete handlers invoke it directly.
		/// </summary>
		public event SharedEvents.ActionErrorDelegate _actionError;

		/// <summary>
		/// Set true only by ActivateWithToken and false by Activate; the shared activation complete
		/// handler decrypts DeploymentResult only while it is true.
		/// </summary>
		private bool _activateWithToken; 
        /// <summary>
        /// Nothing to set up here; each operation creates its own handler and MachineInfo when
        /// called.
        /// </summary>
        public ActivationManager()
        {
		}

		#region Public Methods
		/// <summary>
		/// Check activaion status
		/// </summary>
		public void GetActivationState(object ErrorCode)
		{
			// Decides which panel the UI should show and reports it through one _actionComplete
			// call. No request is sent; only the local activation status, registry values and the
			// Settings state are read.
			CoreStaticMembers.ologger.LogToFile("ENTER GetActivationState", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
			
			// The three registry values are read before the status check so both branches can use
			// them; ToString is applied directly to what GetValue returns.
			string email = _settingsObj.GetValue("Email", Settings.SettingsType.Registry).ToString();
			string password = _settingsObj.GetValue("Password", Settings.SettingsType.Registry).ToString();
			string name = _settingsObj.GetValue("Name", Settings.SettingsType.Registry).ToString();

			// Only bCheckStatus is used on this handler, against MachineInfoPath, so no events are
			// wired to it.
			ActivationgObj = new Activate();
			
			// A false result from bCheckStatus takes the activated branch, as its log line says;
			// true takes the not-activated branch.
			if (!ActivationgObj.bCheckStatus(_settingsObj._DalvoniaPaths.MachineInfoPath))
			{
				CoreStaticMembers.ologger.LogToFile("User is Activated", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
				machineInfo = new MachineInfo();
				// The saved machine info is pushed into Settings so later online calls run with
				// the stored account, machine GUID, machine name, system account and encryption
				// password.
				machineInfo.bloadMachineInfoFromDisk();
				_settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,
					machineInfo.AccountPassWord,
					machineInfo.MachineGUID,
					machineInfo.MachineName,
					machineInfo.SystemAccount,
					machineInfo.EncryptionPassWord);

				// callback with (ERROR_ACTIVATED)
				_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_ACTIVATED, null);
			}
			else
			{
				CoreStaticMembers.ologger.LogToFile("User is NOT Activated", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
				// Both registry credentials empty means nobody is logged in; the locally saved
				// machine info then picks between three codes.
				if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(password))
				{
					CoreStaticMembers.ologger.LogToFile("Error Code: MissingOnlineSetup", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
					// callback with (ERROR_NOT_LOGGEDIN)
					bool isActivated = false;
					// isActivated stays false when the file cannot be loaded, which ends in
					// ERROR_NOT_LOGGEDIN.
					MachineInfo info = new MachineInfo();
					if (info.bloadMachineInfoFromDisk())
					{
						// Any saved state other than InProcess counts as activated here, including
						// states that the two checks below do not handle.
						isActivated = (info.ActState != Settings.ActivationState.InProcess);
					}
					if (isActivated)
					{
						// Trace: ActState NotDataSelected gives ERROR_USER_NOT_ACTIVATED; ActState
						// ComputerSettings while Settings is not in ShowInfoPanel gives
						// ERROR_USER_ACTIVATED_DATA_NOT_SELECTED; a ShowInfoPanel Settings state
						// wins over ComputerSettings because it is tested first; ActState
						// Activated falls through to ERROR_NOT_LOGGEDIN.
						if (info.ActState == ActivationState.NotDataSelected || _settingsObj._State == ActivationState.ShowInfoPanel)
						{
							_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_USER_NOT_ACTIVATED, null);
							return;
						}
						else if (info.ActState == ActivationState.ComputerSettings)
						{
							_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_USER_ACTIVATED_DATA_NOT_SELECTED, null);
							return;
						}
					}

					// default
					_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_NOT_LOGGEDIN, null);
				}
				else
				{
					// At least one of email and password is present in the registry on this path.
					CoreStaticMembers.ologger.LogToFile("Error Code: Success", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);

					// build the dictionary (ERROR_SUCCESS)
					Dictionary<string, string> accountInfo = new Dictionary<string, string>();
					XmlDocument loginDoc = new XmlDocument();

					// The Settings state is tested before the credentials, so a panel state is
					// reported with an empty dictionary even when one credential is missing.
					if (_settingsObj._State == ActivationState.NotDataSelected || _settingsObj._State == ActivationState.ShowInfoPanel)
					{
						CoreStaticMembers.ologger.LogToFile("Show Data Selection Panel", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
						_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_USER_NOT_ACTIVATED, accountInfo);
						return;
					}
					else if (_settingsObj._State == ActivationState.ComputerSettings)
					{
						CoreStaticMembers.ologger.LogToFile("Show Settings Panel", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
						_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_USER_ACTIVATED_DATA_NOT_SELECTED, accountInfo);
						return;
					}

					// Example: email set and password empty, with Settings in no panel state,
					// reports ERROR_INVALID_ONLINE_SETTINGS with a null dictionary.
					if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
					{
						_actionComplete((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
						return;
					}
					
					// These key names match the ones Activate and Signup read from their
					// dictionary parameter.
					accountInfo.Add("Name", name);
					accountInfo.Add("Email", email);
					accountInfo.Add("Password", password);
					CoreStaticMembers.ologger.LogToFile("Show Verify Your Account Panel", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
					// callback with (ERROR_ALREADY_LOGGEDIN)
					_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_ALREADY_LOGGEDIN, accountInfo);
				}
			}
		}

		/// <summary>
		/// Replaces machineInfo with a new object that only stores the password, so a complete
		/// handler that runs later reads this new object. The activation handler stops with
		/// ERROR_SHOW_ENCRYPTION_PASSWORD when the policy allows one; this is the public method in
		/// this class that stores it.
		/// </summary>
		public void SetEncryptionPassword(string password)
		{
			machineInfo = new MachineInfo();
			machineInfo.vSaveEncryptionPassword(password);
		}

		#endregion

		#region GetServerUrl Events

		/// <summary>
		/// Handles the GetServerURL reply: stores the server URL and link source ID in
		/// configuration and persists them, or records the server's error code for the retry loop
		/// in GetServerURL.
		/// </summary>
		private void OnGetServerURLComplete(string sXMLResponse)
		{
			try
			{
				XmlDocument d = new XmlDocument();
				// A null resolver keeps XmlDocument from fetching external DTDs or entities
				// referenced by the server reply.
				d.XmlResolver = null;
				d.LoadXml(sXMLResponse);

				//Error Checking
				XmlNode n = d.SelectSingleNode("/OnlineApi/Response/ErrorCode");
				// A reply with no ErrorCode node is treated as success; a non-numeric code throws
				// and ends in the catch below.
				if (n != null)
				{
					DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)(Convert.ToInt32(n.InnerText));
					// A nonzero code is only recorded and raises no event here; GetServerURL sees
					// it after the request returns and moves on to the next server.
					if ((int)errorCode != 0)
					{
                        OnGetServerURLError(errorCode, string.Empty);
						return;
					}
				}

                // The URL is assigned before the source ID is checked, so a reply that has
                // ServerURL but lacks SourcID leaves the new URL in memory while SaveConfig is
                // skipped.
                XmlNode ServerURLNode = d.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");
                if (ServerURLNode != null)
                {
                    _settingsObj._Configurations.OnlineServiceURL = ServerURLNode.InnerText;
                }
                else
		        {
			        throw (new Exception("No Server URL specified in response or XML is malformed"));
		        }

                // The element is looked up under the name SourcID. A value of "0" means use the
                // AppConfig:LinkSourceID value from the config file; "17", for example, is stored
                // as "17".
                XmlNode sourceIDNode = d.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");
                if (sourceIDNode != null)
                {
                    if (sourceIDNode.InnerText == "0")
                    {
                        _settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", Settings.SettingsType.Config);
                    }
                    else
                    {
                        _settingsObj._Configurations.LinkSourceID = sourceIDNode.InnerText;
                    }
                }
                else
                {
                    throw (new Exception("No Server URL specified in response or XML is malformed"));
                }
                // Both values are persisted before success is announced, so subscribers reacting
                // to the code see the saved configuration.
                _settingsObj.SaveConfig();
		        _actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_URL_SET_SUCCESS, null);
			}
			catch (Exception e)
			{
				// Missing nodes and parse errors end here. LasServerURLError stays zero on this
				// path, so the calling loop treats the server as answered and stops trying others.
				CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
				_actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
			}
		}

        /// <summary>
        /// Same parsing as OnGetServerURLComplete but for the IP based lookup, and it reports
        /// ERROR_URL_SET_FROM_IP_SUCCESS; changes to the reply format must be made in both
        /// handlers.
        /// </summary>
        private void OnGetServerURLFromIPComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument d = new XmlDocument();
                d.XmlResolver = null;
                // Same handling as in the other server URL handler: no resolver is used for the
                // reply.
                d.LoadXml(sXMLResponse);

                //Error Checking
                XmlNode n = d.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (n != null)
                {
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)(Convert.ToInt32(n.InnerText));
                    if ((int)errorCode != 0)
                    {
                        // Errors go through the shared OnGetServerURLError, so GetServerURLFromIP
                        // retries the next server exactly as GetServerURL does.
                        OnGetServerURLError(errorCode, string.Empty);
                        return;
                    }
                }

                XmlNode ServerURLNode = d.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");
                if (ServerURLNode != null)
                {
                    // The URL stays in memory even if the SourcID check below throws, because
                    // SaveConfig is only reached after both nodes are found.
                    _settingsObj._Configurations.OnlineServiceURL = ServerURLNode.InnerText;
                }
                else
                {
                    throw (new Exception("No Server URL specified in response or XML is malformed"));
                }

                XmlNode sourceIDNode = d.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");
                if (sourceIDNode != null)
                {
                    // "0" again selects the AppConfig:LinkSourceID fallback; any other text is
                    // stored as given.
                    if (sourceIDNode.InnerText == "0")
                    {
                        _settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", Settings.SettingsType.Config);
                    }
                    else
                    {
                        _settingsObj._Configurations.LinkSourceID = sourceIDNode.InnerText;
                    }
                }
                else
                {
                    // A missing SourcID is handled like a missing ServerURL and ends in the catch.
                    throw (new Exception("No Server URL specified in response or XML is malformed"));
                }
                _settingsObj.SaveConfig();
                // Distinct success code so the UI can tell the IP lookup apart from the credential
                // lookup.
                _actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_URL_SET_FROM_IP_SUCCESS, null);
            }
            catch (Exception e)
            {
                // As in the other handler, the loop in GetServerURLFromIP sees no recorded error
                // after this and stops.
                CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
            }
        }

        /// <summary>
        /// Records the code only and ignores the XML; the method that sent the request reports it
        /// through _actionError after vSendOnlineHandlerRequest returns.
        /// </summary>
        private void OnGetServerURLError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            this.LasServerURLError = enumErrorCode;
        }

        #endregion

        #region ListMachines Events

        /// <summary>
        /// Handles the machine list reply: reports account state, plan figures and which remote
        /// machine belongs to this computer through one _actionComplete call, or records an error
        /// code for ListMachines or ListMachinesWithToken to report.
        /// </summary>
        private void OnListMachinesComplete(string sXMLResponse)
        {
            try
		    {
			    XmlDocument d = new XmlDocument();
			    // External resources are not resolved while loading the server reply.
			    d.XmlResolver = null;
			    d.LoadXml(sXMLResponse);
                MiniUserInfo miniUserInfo;
			    //Error Checking
			    XmlNode n = d.SelectSingleNode("/OnlineApi/Response/ErrorCode");
			    // An absent ErrorCode node counts as success and parsing continues.
			    if (n != null)
			    {
				    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)(Convert.ToInt32(n.InnerText));
				    if ((int)errorCode != 0)
				    {
                        Dictionary<string, string> SpaceDictionary = new Dictionary<string, string>();

                        // ACCOUNT_NOT_EXIST is reported as a completion carrying a Token entry
                        // when ADToken has text and an empty LM entry. LastListMachineError stays
                        // zero, so ListMachinesWithToken treats this server as successful and
                        // saves its URL.
                        if (errorCode == DalvoniaErrorCodes.ACCOUNT_NOT_EXIST)
                        {
                            XmlNode tokeNode = d.SelectSingleNode("OnlineApi/Response/Message/ADToken");
                            if(tokeNode != null && !string.IsNullOrEmpty(tokeNode.InnerText))
                                SpaceDictionary.Add("Token", tokeNode.InnerText);

                            SpaceDictionary.Add("LM", "");
                            _actionComplete(DalvoniaErrorCodes.ACCOUNT_NOT_EXIST, SpaceDictionary);
                            return;
                        }
                        else if (errorCode == DalvoniaErrorCodes.ACCOUNT_INCORRECT)
                        {
                            XmlNode blockedNode = d.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
                            // The comparison lowercases first, so "True" or "TRUE" also turns the
                            // code into ERROR_BLOCKED_USER.
                            if (blockedNode != null && !string.IsNullOrEmpty(blockedNode.InnerText) && blockedNode.InnerText.ToLowerInvariant().CompareTo("true") == 0)
                            {
                                errorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_BLOCKED_USER;
                            }
                        }
                        // callback with given error
					    OnListMachinesError(errorCode, string.Empty);
                        // The code now sits in LastListMachineError, and the calling method raises
                        // _actionError with it once the request returns.
                        return;
				    }
			    }

                // The defaults of a new MiniUserInfo are used when the Account node or its
                // attributes are missing.
                miniUserInfo = new MiniUserInfo();
                
                #region Parse UserInfo
                // The Account element sits under Machines, next to the Machine elements parsed
                // below.
                XmlNode userInfo = d.SelectSingleNode("/OnlineApi/Response/Message/Machines/Account");
                if (userInfo != null && userInfo.Attributes != null)
                {
                    try
                    {
                        // Each attribute has its own try, so a missing attribute (GetNamedItem
                        // returns null and InnerText throws) or a bad number defaults only that
                        // field.
                        int val = Convert.ToInt32(userInfo.Attributes.GetNamedItem("PlanType").InnerText);
                        miniUserInfo.PlanType = (OnlineSettings.PlanType)val;
                    }
                    catch (Exception)
                    {
                        miniUserInfo.PlanType = OnlineSettings.PlanType.Unknown;
                    }
                    try
                    {
                        string val = userInfo.Attributes.GetNamedItem("AccountColdCapacity").InnerText;
                        // "-1" maps to ulong.MaxValue, "5368709120" to that number; any other
                        // negative value fails Convert.ToUInt64 and gives 0.
                        miniUserInfo.ColdCap = (val == "-1" ? ulong.MaxValue : Convert.ToUInt64(val));
                    }
                    catch (Exception)
                    {
                        miniUserInfo.ColdCap = 0;
                    }
                    try
                    {
                        string val = userInfo.Attributes.GetNamedItem("UsedComputers").InnerText;
                        // A missing or non-numeric count becomes 0, as does ComputersCapacity
                        // below.
                        miniUserInfo.UsedComputers = Convert.ToInt32(val);
                    }
                    catch (Exception)
                    {
                        miniUserInfo.UsedComputers = 0;
                    }
                    try
                    {
                        string val = userInfo.Attributes.GetNamedItem("ComputersCapacity").InnerText;
                        miniUserInfo.ComputersCapacity = Convert.ToInt32(val);
                    }
                    catch (Exception)
                    {
                        miniUserInfo.ComputersCapacity = 0;
                    }
                }
                #endregion

                bool readMachineKeyFailed = false;
                // The local key is read once before the loop; readMachineKeyFailed later chooses
                // which local value the server's MachineKey is compared with.
                ulong machineKey = Dalvonia.ContinueBackupManager.BackupDataArchiveManager.ReadMachineKeyFromRegistry(out readMachineKeyFailed);

                //get all machine/list/data/URL
                XmlNode mchNode = d.SelectSingleNode("/OnlineApi/Response/Message/Machines");
			    // Without a Machines node the result is ERROR_NO_ONLINE_MACHINE with a null
			    // dictionary.
			    if (mchNode != null)
			    {
					XmlNodeList machineNodes = mchNode.SelectNodes("Machine");
                    bool bFoundUrl = false;
                    bool bFoundDefaultValue = false;
                    // The dictionary always carries PlanType as an integer string plus ColdCap,
                    // UsedComputers and ComputersCapacity; the def* keys and the keys of the
                    // matched machine are added only when found.
                    Dictionary<string, string> spaceWithoutUrlDictionary = new Dictionary<string, string>();
                    spaceWithoutUrlDictionary.Add("PlanType", ((int)miniUserInfo.PlanType).ToString());
                    spaceWithoutUrlDictionary.Add("ColdCap", miniUserInfo.ColdCap.ToString());
                    spaceWithoutUrlDictionary.Add("UsedComputers", miniUserInfo.UsedComputers.ToString());
                    spaceWithoutUrlDictionary.Add("ComputersCapacity", miniUserInfo.ComputersCapacity.ToString());

                    if (machineNodes != null)
				    {
						//loop to the all guids
                        DateTime lastActivityDateTime = DateTime.MinValue;
                        // Nodes are visited from last to first in document order, so a match near
                        // the end of the list is found before earlier ones.
                        for (int i = machineNodes.Count - 1; i >= 0; i--)
                        {
                            XmlNode tempItem = machineNodes[i];
							
							// Machines without attributes or without a GUID are skipped and
							// influence neither defaults nor the match.
							if(tempItem.Attributes != null)
							{
								//get guid
								XmlNode GUIDNode = tempItem.Attributes.GetNamedItem("GUID");

								if(GUIDNode != null && !string.IsNullOrEmpty(GUIDNode.InnerText))
								{
                                    XmlNode statusNode = tempItem.Attributes.GetNamedItem("Status");
                                    // An empty Status skips the machine through the else branch
                                    // below.
                                    if(!string.IsNullOrEmpty(statusNode.InnerText))
                                    {
                                        MachineInfo.MachineStatus machineStatus = MachineInfo.MachineStatus.Active;
                                        try
                                        {
                                            // A non-numeric status skips the machine rather than
                                            // keeping the Active default.
                                            machineStatus = (MachineInfo.MachineStatus)Convert.ToInt32(statusNode.InnerText);
                                        }
                                        catch (Exception)
                                        {
                                            continue;
                                        }

                                        // Archived and deleted machines are never offered.
                                        switch (machineStatus)
                                        {
                                            case MachineInfo.MachineStatus.Archive:
                                            case MachineInfo.MachineStatus.Deleted:
                                                continue;
                                        }

                                        // InstantVault and ColdVault machines pass the status
                                        // checks but are left out of both the default selection
                                        // and the URL match.
                                        if (machineStatus != MachineInfo.MachineStatus.InstantVault && machineStatus != MachineInfo.MachineStatus.ColdVault)
                                        {
                                            XmlNode computerNameNode = tempItem.Attributes.GetNamedItem("ComputerName");

                                            XmlNode backupSizeNode, backupSizeColdNode, lastActivityNode;
                                            backupSizeNode = tempItem.Attributes.GetNamedItem("UsedSpace");
                                            backupSizeColdNode = tempItem.Attributes.GetNamedItem("ColdUsedSpace");
                                            // Each of these may be null; the dictionary writes
                                            // below use empty strings in that case.
                                            lastActivityNode = tempItem.Attributes.GetNamedItem("LastActivityDate");

                                            #region Set Default Values
                                            // Starts false; set only when this machine's date is
                                            // later than the best seen so far.
                                            // lastActivityDateTime starts at DateTime.MinValue, so
                                            // the first parseable date always counts as newer.
                                            bool IsCurrentMachineMoreRecent = false;
                                            try
                                            {
                                                // The attribute is read as a Windows file time and
                                                // converted to local time; a missing attribute or
                                                // bad number throws and leaves the flag false.
                                                DateTime lastActivityDate = DateTime.FromFileTime(Convert.ToInt64(lastActivityNode.InnerText));
                                                if (lastActivityDate > lastActivityDateTime)
                                                {
                                                    IsCurrentMachineMoreRecent = true;
                                                    lastActivityDateTime = lastActivityDate;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                IsCurrentMachineMoreRecent = false;
                                            }

                                            // Trace with B last in the document (date t1) and A
                                            // earlier (t2, later than t1): B is visited first and
                                            // fills def*; A is newer and replaces them. A machine
                                            // with no parseable date still becomes the default
                                            // when no default exists yet.
                                            if (!bFoundDefaultValue || IsCurrentMachineMoreRecent)
							                {
								                //save to node
                                                spaceWithoutUrlDictionary["defGUID"] = GUIDNode.InnerText;
                                                spaceWithoutUrlDictionary["defCompName"] = (computerNameNode != null ? computerNameNode.InnerText : "");
                                                spaceWithoutUrlDictionary["defBackupSize"] = (backupSizeNode != null ? backupSizeNode.InnerText : "");
                                                spaceWithoutUrlDictionary["defBackupSizeCold"] = (backupSizeColdNode != null ? backupSizeColdNode.InnerText : "");
                                                spaceWithoutUrlDictionary["defLastActivity"] = (lastActivityNode != null ? lastActivityNode.InnerText : "");

								                //save to global vars
								                bFoundDefaultValue = true;
							                }
                                            #endregion

                                            #region Set Actual Values - From Url Node
                                            // Only Active machines can supply the real DataURL;
                                            // other kept statuses contribute defaults only.
                                            if (machineStatus == MachineInfo.MachineStatus.Active)
                                            {
                                                XmlNode urlNode = tempItem.Attributes.GetNamedItem("DataURL");
                                                if (urlNode != null && !string.IsNullOrEmpty(urlNode.InnerText))
                                                {
                                                    XmlNode machineKeyNode = tempItem.Attributes.GetNamedItem("MachineKey");
                                                    if (machineKeyNode != null && !string.IsNullOrEmpty(machineKeyNode.InnerText))
                                                    {
                                                        try
                                                        {
                                                            // The Int64 is cast to ulong, so negative text wraps
                                                            // around, for example "-2" becomes
                                                            // 18446744073709551614, and must match the local key
                                                            // bit for bit.
                                                            ulong serverMachineKey = (ulong)Convert.ToInt64(machineKeyNode.InnerText);
                                                            ulong machineKeyLocal = Dalvonia.ContinueBackupManager.BackupDataArchiveManager.BuildMachineKey(GUIDNode.InnerText);
                                                            // When the registry read failed, the server key is
                                                            // compared with the value that read returned;
                                                            // otherwise with BuildMachineKey applied to this
                                                            // machine's GUID. Any mismatch skips the machine.
                                                            if (readMachineKeyFailed)
                                                            {
                                                                if (serverMachineKey != machineKey)
                                                                    continue;
                                                            }
                                                            else if (serverMachineKey != machineKeyLocal)
                                                                continue;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // An unparsable MachineKey is logged and the machine
                                                            // skipped, so one bad entry does not abort the whole
                                                            // list.
                                                            CoreStaticMembers.ologger.LogException("Failed parsing machine key", ex);
                                                            continue;
                                                        }

                                                        //save to global vars
                                                        bFoundUrl = true;
                                                        // The keys without the def prefix describe the
                                                        // machine whose key matched this computer.
                                                        spaceWithoutUrlDictionary["DataURL"] = urlNode.InnerText;
                                                        spaceWithoutUrlDictionary["GUID"] = GUIDNode.InnerText;
                                                        spaceWithoutUrlDictionary["ComputerName"] = (computerNameNode != null ? computerNameNode.InnerText : "");
                                                        spaceWithoutUrlDictionary["BackupSize"] = (backupSizeNode != null ? backupSizeNode.InnerText : "");
                                                        spaceWithoutUrlDictionary["BackupSizeCold"] = (backupSizeColdNode != null ? backupSizeColdNode.InnerText : "");
                                                        spaceWithoutUrlDictionary["LastActivity"] = (lastActivityNode != null ? lastActivityNode.InnerText : "");

                                                        // Leaving the loop here means machines earlier in
                                                        // the document are never examined and can no longer
                                                        // replace the def* values.
                                                        break;
                                                    }
                                                }
                                            }
                                            #endregion
                                        }
                                    }
                                    else
                                        continue;
								}
							}
						}
					    
					}
                    
                    // The code depends only on whether a key-matched URL was found; defaults alone
                    // still give ERROR_NO_ONLINE_MACHINE, but with the filled dictionary.
                    _actionComplete((!bFoundUrl ? DalvoniaErrorCodes.ERROR_NO_ONLINE_MACHINE : DalvoniaErrorCodes.ERROR_LOGIN_SUCCESS), spaceWithoutUrlDictionary);
			    }
			    else
                {
                    _actionComplete(DalvoniaErrorCodes.ERROR_NO_ONLINE_MACHINE, null);
                }
		    }
		    catch(Exception e)
		    {
			    CoreStaticMembers.ologger.LogToFile("Failed parsing machines list... Activating new machine", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
			    CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Error);
			    // Parse failures go to _actionError directly and leave LastListMachineError
			    // untouched, so ListMachinesWithToken ends its loop on this server.
			    _actionError(DalvoniaErrorCodes.ERROR_NO_ONLINE_MACHINE, null);
		    }

            
        }

	    /// <summary>
	    /// Progress is ignored; this method is also attached to the progress events of both server
	    /// URL handlers.
	    /// </summary>
	    private void OnListMachinesProgress(BackupProgressInfo oProgressInfo)
	    {
	    }

        /// <summary>
        /// Stores the code only; the calling method reports it after the request returns.
        /// </summary>
        private void OnListMachinesError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
	    {
            this.LastListMachineError = enumErrorCode;
	    }

        #endregion

        /// <summary>
        /// Looks up the account's machines with a token, trying each configured server in turn
        /// until one answers without a recorded error, and saves that server as the active one.
        /// </summary>
        public void ListMachinesWithToken(string username, string password, string token)
        {
            // CultureInfo with an empty name is the invariant culture, so numbers and dates parsed
            // by the handlers on this thread do not depend on the user's regional settings; the
            // change stays on the thread after the method returns.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
			CoreStaticMembers.ologger.LogToFile("ENTER List Machines", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
			
			// All three values are required; any empty one is reported immediately without sending
			// a request.
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(token))
			{
				CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Warning);
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
				return;
			}
			
			machineInfo = new MachineInfo();
			machineInfo.AccountEmail = username;
			machineInfo.AccountPassWord = password;
			
			ListMachinesObj = new ListMachines();
			ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.OnListMachinesComplete);
			ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.OnListMachinesError);
			ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.OnListMachinesProgress);
            // An empty server list is reported as ERROR_INVALID_ONLINE_SETTINGS, and only when a
            // subscriber is attached.
            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
            }

            // Entries with no ServerInfo or an empty ServerURL are skipped without counting as
            // attempts.
            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    // Reset before each attempt so an error from a previous server cannot hide a
                    // success on this one.
                    LastListMachineError = 0;
                    _settingsObj.LoadOnlineSettings(username, password);
                    // The per-server URL is set after LoadOnlineSettings and before SetSettings,
                    // so the handler is given settings that point at this server.
                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;
                    ListMachinesObj.SetSettings(_settingsObj);
                    ListMachinesObj.SetToken(token);
                    ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);
                    // The complete handler has already reported its result while the request ran;
                    // here only success is decided. Example: server 1 records an error, server 2
                    // returns none, so server 2's URL and SourceID are saved and the loop stops.
                    if ((int)LastListMachineError == 0)
                    {
                        _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;
                        _settingsObj._Configurations.LinkSourceID = serverInfo.Value.SourceID;
                        _settingsObj.SaveConfig();
                        break;
                    }
                }
            }

            // A nonzero value means the last attempted server recorded an error, that is, no
            // attempted server succeeded.
            if ((int)LastListMachineError != 0)
            {
                if (_actionError != null)
                    _actionError(LastListMachineError, null);
            }
        }

        #region ListMachines public function

        /// <summary>
        /// Single attempt against one configuration, with no server list loop; the activation code
        /// travels in machineInfo.
        /// </summary>
        public void ListMachines(string username, string password = "", string activationCode = "")
        {
            // Invariant culture for this thread, as in the other public operations.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER List Machines", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            
            // Password is required here even though it has a default value in the signature.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Warning);
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;
            machineInfo.ActivationCode = activationCode;

            ListMachinesObj = new ListMachines();
            ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.OnListMachinesComplete);
            ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.OnListMachinesError);
            ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.OnListMachinesProgress);
            // Marks this as a manual login; the token path calls SetToken instead.
            ListMachinesObj.isManualLogin(true);
            // Reset so only an error from this request can be reported below.
            LastListMachineError = 0;
            _settingsObj.LoadOnlineSettings(username, password);
            ListMachinesObj.SetSettings(_settingsObj);
            ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

            // An error recorded during vSendOnlineHandlerRequest is raised here; results of a
            // successful reply were already delivered by OnListMachinesComplete.
            if ((int)LastListMachineError != 0)
            {
                if (_actionError != null)
                    _actionError(LastListMachineError, null);
            }
        }

        #endregion

        #region GetServerURL public function

        /// <summary>
        /// Finds the server URL for an account, trying each configured server in turn. Only the
        /// username is required; password and deployment token may be empty.
        /// </summary>
        public void GetServerURL(string username, string password, string deploymentToken = "")
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER GetServerURL", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);

            if (string.IsNullOrEmpty(username))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email received", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Warning);
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;

            // Completion and error both go to the server URL handlers above; progress reuses the
            // empty list machines handler.
            GetServerURLObj = new GetServerURL();
            GetServerURLObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.OnGetServerURLComplete);
            GetServerURLObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.OnGetServerURLError);
            GetServerURLObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.OnListMachinesProgress);
            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
            }

            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    LasServerURLError = 0;
                    // Credentials are reloaded on every attempt before the candidate URL is
                    // applied and handed to the handler.
                    _settingsObj.LoadOnlineSettings(username, password);
                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;
                    GetServerURLObj.SetSettings(_settingsObj);
                    // The deployment token is passed even when empty.
                    GetServerURLObj.SetToken(deploymentToken);
                    GetServerURLObj.vSendOnlineHandlerRequest(machineInfo);
                    // Unlike ListMachinesWithToken, nothing is saved here; OnGetServerURLComplete
                    // persists the URL it receives. A parse failure there leaves the error at
                    // zero, which also stops the loop.
                    if ((int)LasServerURLError == 0)
                        break;
                }
            }

            // Reports the error recorded by the last attempted server once no server succeeded.
            if ((int)LasServerURLError != 0)
            {
                if (_actionError != null)
                    _actionError(LasServerURLError, null);
            }
        }

        /// <summary>
        /// Looks up the server URL without any account, trying each configured server until one
        /// answers without a recorded error.
        /// </summary>
        public void GetServerURLFromIP()
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER GetServerURL", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);

            // An empty MachineInfo is sent, since this lookup carries no credentials.
            machineInfo = new MachineInfo();

            GetServerURLFromIPObj = new GetServerURLFromIP();
            GetServerURLFromIPObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.OnGetServerURLFromIPComplete);
            GetServerURLFromIPObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.OnGetServerURLError);
            GetServerURLFromIPObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.OnListMachinesProgress);
            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
            }

            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    LasServerURLError = 0;
                    // Online settings are loaded with null credentials before each attempt.
                    _settingsObj.LoadOnlineSettings(null, null);
                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;
                    GetServerURLFromIPObj.SetSettings(_settingsObj);
                    GetServerURLFromIPObj.vSendOnlineHandlerRequest(machineInfo);
                    // As in GetServerURL, saving and the success event happen in the completion
                    // handler during the request.
                    if ((int)LasServerURLError == 0)
                        break;
                }
            }

            if ((int)LasServerURLError != 0)
            {
                if (_actionError != null)
                    _actionError(LasServerURLError, null);
            }
        }

        #endregion

        #region Activate public function

        /// <summary>
        /// Activates this computer from a dictionary of account values or, when param is null, from
        /// the temporary credentials file. Results arrive through
        /// ActivationgObj_OnlineHandlerActionCompleteEvent while the request runs.
        /// </summary>
        public void Activate(object param)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            // Clears the token mode so the completion handler skips the DeploymentResult
            // decryption.
            _activateWithToken = false;
            // Cleared first so parameter errors recorded below survive until the final check.
            LastActError = 0;
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            
			ActivationgObj = new Activate();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.ActivationgObj_OnlineHandlerActionProgressEvent);
            
            machineInfo = new MachineInfo();
                
            if (param != null)
            {
				// param must be a Dictionary<string, string>; the indexer throws
				// KeyNotFoundException for an absent key, so Email, Password, ActType, Email3 and
				// ActCode must all be present even when empty.
				Dictionary<string, string> accInfo = (Dictionary<string, string>)param;
                
				if(!string.IsNullOrEmpty(accInfo["Email"]))
				{
					machineInfo.AccountEmail = accInfo["Email"];
				}
				else
				{
					// A missing email throws to the caller instead of raising an event.
					throw new Exception("Invalid or NO Email specified for activation");
				}

				if(!string.IsNullOrEmpty(accInfo["Password"]))
				{
					machineInfo.AccountPassWord = accInfo["Password"];
				}
				else
				{
					CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
					// An empty password only records ERROR_PARSING_PARAMS; execution continues and
					// the request is still sent, so a later error from the request replaces this
					// code.
					this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
				}

                if (string.IsNullOrEmpty(accInfo["ActType"]))
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Activation type parameter specified for activation");
                    this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
                }
                else
                {
                    // Example: ActType "2" becomes the ActivationType with value 2; non-numeric
                    // text throws to the caller.
                    machineInfo.ActType = (MachineInfo.ActivationType)Convert.ToInt32(accInfo["ActType"]);
                }

                // A null Email3 value becomes an empty string.
                machineInfo.Email3 = accInfo["Email3"] ?? "";

				// An empty ActCode leaves ActivationCode untouched.
				if(!string.IsNullOrEmpty(accInfo["ActCode"]))
				{
					machineInfo.ActivationCode = accInfo["ActCode"];
				}
            }
            else
            {
                // The temporary credentials file is the one written by vCreateTempCredentialsFile
                // during an earlier activation call.
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                {
                    machineInfo.bloadMachineInfoFromDisk();
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
                }
            }
			
			// GUIDs are generated before the file is written and settings are reloaded, so both
			// carry the same MachineGUID.
			machineInfo.vGenerateAuthenticationGUIDz();
            // Writes the current credentials, GUID, system account, encryption password,
            // activation type and Email3 so a later call with a null param can reload them.
            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                                        machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,
                                                        machineInfo.ActType, "", machineInfo.Email3);
 
			/// Re-load Settings, for email and password added machine guid, machine name, system account, paths, etc
			CoreStaticMembers.ologger.LogToFile("Load Online Settings", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            // Settings now get the machine GUID, name and system account in addition to the
            // credentials, before the request is built from them.
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,
                    machineInfo.AccountPassWord,
                    machineInfo.MachineGUID,
                    machineInfo.MachineName,
                    machineInfo.SystemAccount,
                    machineInfo.EncryptionPassWord);

			// Now send activation request to server and wait for complete or error events
			CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            // Success handling, settings changes and the _actionComplete report all happen inside
            // this call through the completion handler.
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
			
				
            // Reports an error recorded by the handler or by the parameter checks above.
            if ((int)LastActError != 0)
            {
                if (_actionError != null)
                    _actionError(LastActError, null);
            }
        }

        /// <summary>
        /// Activates with a deployment token and policy limits; the password is flagged as
        /// pre-hashed and a successful reply may carry an encrypted replacement password in
        /// DeploymentResult.
        /// </summary>
        public void ActivateWithToken(string email, string password, string token, string policyName, ulong instantLimit, ulong coldLimit)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            // Enables the DeploymentResult branch in the shared completion handler.
            _activateWithToken = true;
            LastActError = 0;
            CoreStaticMembers.ologger.LogToFile("ENTER ActivateWithToken", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);

            // ActTok uses the same three event handlers as the other activation paths.
            ActTok = new ActivateWithToken();
            ActTok.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActTok.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.ActivationgObj_OnlineHandlerErrorEvent);
            ActTok.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();

            // When the new MachineInfo reports no loaded online setup, the arguments are used;
            // otherwise the temporary credentials file is loaded.
            if (!machineInfo.bIsOnlineSetupLoaded)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    machineInfo.AccountEmail = email;
                }
                else
                {
                    // Only a missing email throws; missing password and token are recorded as
                    // ERROR_PARSING_PARAMS and the request is still sent.
                    throw new Exception("Invalid or NO Email specified for activation");
                }

                if (!string.IsNullOrEmpty(password))
                {
                    machineInfo.AccountPassWord = password;
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
                }

                if (string.IsNullOrEmpty(token))
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Token specified for activation");
                    this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
                }

                // The password is marked as already hashed, and the email also serves as the full
                // name.
                machineInfo.IsPasswordPreHashed = true;
                machineInfo.FullName = email;
            }
            else
            {
                // Same fallback to the temporary credentials file as in Activate.
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                {
                    machineInfo.bloadMachineInfoFromDisk();
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    this.ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ERROR_PARSING_PARAMS, "");
                }
            }
			
            // GUIDs are generated before the credentials file and settings are written, as in
            // Activate.
            machineInfo.vGenerateAuthenticationGUIDz();
            ActTok.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                                        machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,
                                                        machineInfo.ActType, "", machineInfo.Email3);
            
            /// Re-load Settings, for email and password added machine guid, machine name, system account, paths, etc
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,
                    machineInfo.AccountPassWord,
                    machineInfo.MachineGUID,
                    machineInfo.MachineName,
                    machineInfo.SystemAccount,
                    machineInfo.EncryptionPassWord);

            // Token parameters and settings are handed to the handler after LoadOnlineSettings, so
            // the request uses the reloaded settings.
            ActTok.SetParams(token, policyName, instantLimit, coldLimit);
            ActTok.SetSettings(_settingsObj);
            // Now send activation request to server and wait for complete or error events
            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            ActTok.vSendOnlineHandlerRequest(machineInfo);
            // Any error recorded during the request or by the checks above is raised here.
            if ((int)LastActError != 0)
            {
                if (_actionError != null)
                    _actionError(LastActError, null);
            }
        }
		
		/// <summary>
		/// Creates a new account and activates this computer through the Signup handler, which
		/// shares the activation complete handler, so a successful reply is processed the same way
		/// as an activation.
		/// </summary>
		public void Signup(object param)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            
            // Cleared before the request so only this call's errors are reported.
            LastActError = 0;
			// Stored in ActivationgObj, the same field Activate uses.
			ActivationgObj = new Signup();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.ActivationgObj_OnlineHandlerActionProgressEvent);
            
            machineInfo = new MachineInfo();
                
            if (param != null)
            {
				// Needs Email, Password and Name keys in the dictionary; unlike Activate, any
				// empty value throws instead of being recorded.
				Dictionary<string, string> accInfo = (Dictionary<string, string>)param;
                
				if(!string.IsNullOrEmpty(accInfo["Email"]))
				{
					machineInfo.AccountEmail = accInfo["Email"];
				}
				else
				{
					throw new Exception("Invalid or NO Email specified for Signup");
				}

				if(!string.IsNullOrEmpty(accInfo["Password"]))
				{
					machineInfo.AccountPassWord = accInfo["Password"];
				}
				else
				{
					throw new Exception("Invalid or NO password specified for Signup");
				}
				
				if(!string.IsNullOrEmpty(accInfo["Name"]))
				{
					machineInfo.FullName = accInfo["Name"];
				}
				else
				{
					throw new Exception("Invalid or NO Full Name specified for Signup");
				}
            }
            else
            {
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                {
                    machineInfo.bloadMachineInfoFromDisk();
                }
                else
                {
                    // Without a dictionary and without the temporary credentials file, Signup
                    // throws rather than recording ERROR_PARSING_PARAMS.
                    throw new Exception("Invalid or NO Parameters specified for activation");
                }
            }
			
			// GUIDs, credentials file and settings are prepared in the same order as in Activate.
			machineInfo.vGenerateAuthenticationGUIDz();
            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                                        machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,
                                                        machineInfo.ActType, "", machineInfo.Email3);
			
			/// Re-load Settings, for email and password added machine guid, machine name, system account, paths, etc
			CoreStaticMembers.ologger.LogToFile("Load Online Settings", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,
                    machineInfo.AccountPassWord,
                    machineInfo.MachineGUID,
                    machineInfo.MachineName,
                    machineInfo.SystemAccount,
                    machineInfo.EncryptionPassWord);

			// Now send activation request to server and wait for complete or error events
			CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
            // The reply is handled during this call by the activation completion handler.
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
            if ((int)LastActError != 0)
            {
                if (_actionError != null)
                    _actionError(LastActError, null);
            }
        }

        #endregion

        #region Activate Events Handler

        /// <summary>
        /// Activation progress is ignored.
        /// </summary>
        private void ActivationgObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        	
        }

		/// <summary>
		/// Stores the code for Activate, ActivateWithToken and Signup to report after the request
		/// returns; the XML is ignored.
		/// </summary>
		private void ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
		    this.LastActError = enumErrorCode;
        }

		/// <summary>
		/// Turns an activation or signup reply into settings: storage limits, flags, policy or
		/// default policy files, scheduler tasks and the activation state, then reports one outcome
		/// code. Every exception in any step ends in the catch at the bottom.
		/// </summary>
		private void ActivationgObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {			
			try
			{
                CoreStaticMembers.ologger.LogToFile("ENTER ActivationgObj_OnlineHandlerActionCompleteEvent", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
				XmlDocument d = new XmlDocument();
				// External resources are not resolved while loading the reply.
				d.XmlResolver = null;
				d.LoadXml(sXMLResponse);

				// Unlike the other handlers, ErrorCode is required here; a missing node throws and
				// is reported as ERROR_INVALID_ONLINE_SETTINGS.
				DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)(Convert.ToInt32(d.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText));
                // A conflict becomes a computers limit code, refined by SubErrorCode; a missing or
                // unrecognised sub code keeps the generic ERROR_COMPUTERS_LIMIT_EXCEEDED.
                if (enumErrorCode == DalvoniaErrorCodes.ERROR_CONFLICT_ROW)
                {
                    enumErrorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_COMPUTERS_LIMIT_EXCEEDED;

                    //now check if its data, computers, or misMatch total
                    XmlNode subNode = d.SelectSingleNode("OnlineApi/Response/Message/SubErrorCode");
                    if (subNode != null && !string.IsNullOrEmpty(subNode.InnerText))
                    {
                        switch ((SeatsExceededSubError)(Convert.ToInt32(subNode.InnerText)))
                        {
                            case SeatsExceededSubError.DATA_EXCEEDED: enumErrorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_COMPUTERS_DATA_LIMIT_EXCEEDED; break;
                            case SeatsExceededSubError.NUM_COMPUTRES_EXCEEDED: enumErrorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_COMPUTERS_COMP_LIMIT_EXCEEDED; break;
                            case SeatsExceededSubError.MIS_MATCH_TOTAL: enumErrorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_COMPUTERS_LIMIT_EXCEEDED; break;
                        }
                    }
                }
                else if (enumErrorCode == DalvoniaErrorCodes.ACCOUNT_INCORRECT)
                {
                    // A "true" BlockedUser flag in any letter case turns an incorrect account into
                    // ERROR_BLOCKED_USER.
                    XmlNode blockedNode = d.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
                    if (blockedNode != null && !string.IsNullOrEmpty(blockedNode.InnerText) && blockedNode.InnerText.ToLowerInvariant().CompareTo("true") == 0)
                    {
                        enumErrorCode = (DalvoniaErrorCodes)NotificationErrorCodes.ERROR_BLOCKED_USER;
                    }
                }

				CoreStaticMembers.ologger.LogToFile("Activation Error Code: " + enumErrorCode.ToString(), JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
				// Zero means success; every other code, including the remapped ones, goes to the
				// final else branch.
				if ((int)enumErrorCode == 0)
				{
                    #region Check Deployment Token;
                    // Only token activations read DeploymentResult; a missing or empty node leaves
                    // the password as it was.
                    if (_activateWithToken && d.SelectSingleNode("OnlineApi/Response/Message/DeploymentResult") != null)
                    {
                        string result = d.SelectSingleNode("OnlineApi/Response/Message/DeploymentResult").InnerText;
                        if (!string.IsNullOrEmpty(result))
                        {
                            string lockedDPK_Str = string.Empty;
                            try
                            {
                                // The key file dpk.enc is read from the application base directory
                                // through LoadSecureFile with the key Settings provides; a failure
                                // is wrapped and ends in the outer catch.
                                Settings.LoadSecureFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dpk.enc"), Settings.GetInstance()._DK, ref lockedDPK_Str);
                            }
                            catch (Exception e)
                            {
                                throw new Exception("Failed reading DPK", e);
                            }

                            if (string.IsNullOrEmpty(lockedDPK_Str))
                            {
                                throw new Exception("Failed reading DPK. Key is null or empty");
                            }

                            try
	                        {
		                        // The result is Base64 decoded, decrypted with the RSA key loaded
		                        // from XML using PKCS#1 v1.5 padding (fOAEP false), then read as
		                        // UTF-8. The text becomes the account password and is saved
		                        // immediately; any failure rethrows, so none of the settings below
		                        // are applied.
		                        RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                                provider.FromXmlString(lockedDPK_Str);
                                byte[] encryptToken = Convert.FromBase64String(result);
                                byte[] decryptToken = provider.Decrypt(encryptToken, false);
                                string decryptTokenToString = Encoding.UTF8.GetString(decryptToken);
                                if(string.IsNullOrEmpty(decryptTokenToString))
                                    throw new Exception("Failed reading DPK DX or its simply empty");

                                result = decryptTokenToString;

                                machineInfo.AccountPassWord = result;
                                machineInfo.vSaveMachineInfo();
	                        }
	                        catch (Exception ex)
	                        {
		                        throw new Exception("Failed reading DPK DX", ex);
	                        }
                        }
                    }
                    #endregion

					// Load logged in user info
                    bool saveUserInfo = false;
					// All user fields share one try with an empty catch: the first missing node or
					// bad number stops the rest of the block. saveUserInfo is set only after the
					// plan type line, so an earlier failure leaves it false unless later blocks
					// set it.
					if (d.SelectSingleNode("OnlineApi/Response/Message/root/User") != null)
					{
						try
						{
							// Live free space
                            _settingsObj._OnlineSettings.UsedSpaceUser = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/User/UsedSpace").InnerText);
							
							// Backup Space Limit Status
                            XmlNode usercapacityNode = d.SelectSingleNode("OnlineApi/Response/Message/root/User/Capacity");
							// For Intelli, "0" is stored as 1, "-1" as 0 and other text parsed;
							// for example "0" gives 1, "-1" gives 0, "500" gives 500. The value 1
							// is later used to zero the account total.
							if(usercapacityNode != null)
							{
								if (_settingsObj.IsIntelli())
								{
									if (usercapacityNode.InnerText == "0")
									{
										_settingsObj._OnlineSettings.TotalSpaceUser = 1;
									}
                                    else
                                    {
                                        if (usercapacityNode.InnerText == "-1")
                                            _settingsObj._OnlineSettings.TotalSpaceUser = 0;
                                        else
                                            _settingsObj._OnlineSettings.TotalSpaceUser = ulong.Parse(usercapacityNode.InnerText);
                                    }
								}
								else
								{
                                    // Without Intelli, "-1" is stored as 0 and everything else
                                    // parsed, so "0" stays 0.
                                    if (usercapacityNode.InnerText == "-1")
                                        _settingsObj._OnlineSettings.TotalSpaceUser = 0;
                                    else
								        _settingsObj._OnlineSettings.TotalSpaceUser = ulong.Parse(usercapacityNode.InnerText);
								}
							}

							// Live free cold space
							_settingsObj._OnlineSettings.UsedColdStorageUser = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdUsedSpace").InnerText);
							
							// Backup Cold Space Limit Status
							XmlNode coldcapacitytNode = d.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdCapacity");
							// Cold capacity follows the same mapping as the user's hot capacity
							// above.
							if(coldcapacitytNode != null)
							{
								if (_settingsObj.IsIntelli())
								{
									if (coldcapacitytNode.InnerText == "0")
									{
										_settingsObj._OnlineSettings.TotalColdStorageUser = 1;
									}
                                    else
                                    {
                                        if (coldcapacitytNode.InnerText == "-1")
                                            _settingsObj._OnlineSettings.TotalColdStorageUser = 0;
                                        else
                                            _settingsObj._OnlineSettings.TotalColdStorageUser = ulong.Parse(coldcapacitytNode.InnerText);
                                    }
								}
								else
								{
                                    if (coldcapacitytNode.InnerText == "-1")
                                        _settingsObj._OnlineSettings.TotalColdStorageUser = 0;
                                    else
								        _settingsObj._OnlineSettings.TotalColdStorageUser = ulong.Parse(coldcapacitytNode.InnerText);
								}
							}

							// Admin user status
							//if bool.parse is fail (means loginsaved.xml doesn't contain this line or there is a problem in this line) then we should not show data selection panel
							//that contains refresh button
							_settingsObj._OnlineSettings.IsAdmin = bool.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/User/IsAdmin").InnerText);
                            // A missing AllowNonLocalDrives node makes InnerText throw, which
                            // selects the config fallback below.
                            XmlNode allowNonLocalDrivesNode = d.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowNonLocalDrives");
                            try
                            {
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = bool.Parse(allowNonLocalDrivesNode.InnerText);
                            }
                            catch (Exception)
                            {
                                string value = (string)_settingsObj.GetValue("AppConfig:AllowNonLocalDrivesBackup", Settings.SettingsType.Config);
                                // The fallback is true only for the config value "1"; an absent
                                // value gives false.
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = (!string.IsNullOrEmpty(value) && value == "1");
                            }
                            // The drive list is loaded only when allowed; nothing here unloads it
                            // otherwise.
                            if (_settingsObj._OnlineSettings.AllowNonLocalDrivesBackup)
                            {
                                LocalDrivesEnumHandler.LoadLocalDrivesList(false);
                            }
							
							// Custom Encrytion Allowed
                            XmlNode allowCustomEncryptionNode = d.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowCustomEncryption");
                            try
                            {
                                _settingsObj._OnlineSettings.AllowCustomEncryption = bool.Parse(allowCustomEncryptionNode.InnerText);
                            }
                            catch (Exception)
                            {
                                string value = (string)_settingsObj.GetValue("AppConfig:AllowCustomEncryption", Settings.SettingsType.Config);
                                // Unlike the drives fallback, an absent config value allows custom
                                // encryption; only a value other than "1" disables it.
                                _settingsObj._OnlineSettings.AllowCustomEncryption = (string.IsNullOrEmpty(value) || value == "1");
                            }

							// SubFreq "0" marks a trial; a missing Plan/SubFreq node throws and
							// skips the remaining user fields.
							if(d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/SubFreq").InnerText == "0")
							{
								_settingsObj._OnlineSettings.IsTrial = true;
							}
							else
							{
								_settingsObj._OnlineSettings.IsTrial = false;
							}
                            
                            XmlNode regEndDateNode = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/RegEndDate");
                            try
                            {
                                // The end date is read as a UTC file time; a missing node or bad
                                // number gives DateTime.MaxValue.
                                _settingsObj._OnlineSettings.registrationEndDate = (regEndDateNode != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndDateNode.InnerText)) : DateTime.MaxValue);
                            }
                            catch(Exception)
                            {
                                _settingsObj._OnlineSettings.registrationEndDate = DateTime.MaxValue;
                            }

                            XmlNode planTypeNode = d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            if (planTypeNode != null)
						    {
							    // Plan type is parsed with int.Parse, so a non-numeric value stops
							    // the block before saveUserInfo is set.
							    int type = int.Parse(planTypeNode.InnerText);
							    _settingsObj._OnlineSettings.planType = (OnlineSettings.PlanType)type;
						    }
                            // Set here rather than at the start, so user info is saved only when
                            // parsing got this far.
                            saveUserInfo = true;

                            XmlNode userIDNode = d.SelectSingleNode("OnlineApi/Response/Message/root/User/UserID");
                            if (userIDNode != null)
						    {
							    // A missing UserID leaves the previous value; a non-numeric one
							    // throws into the empty catch after saveUserInfo is already set.
							    ulong userID = ulong.Parse(userIDNode.InnerText);
							    _settingsObj._OnlineSettings.UserID = userID;
						    }
						}
						catch
						{
						}
                        
					}

					// Load logged in user Account info
                    // NO NEED FOR CHECK BECAUSE ITS NORMAL THAT SUBSCRIPTION HAS 0 GBS OR EVEN NO SUBSCRIPTION AT ALL
					if (d.SelectSingleNode("OnlineApi/Response/Message/root/Account") != null)
					{
                        try
                        {
                            // Live free space for this account
                            _settingsObj._OnlineSettings.UsedSpaceAccount = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UsedSpace").InnerText);
                            // Set only after UsedSpace parses; the other account fields each have
                            // their own try and do not affect this flag, except the AccountFlags
                            // fallback.
                            saveUserInfo = true;
                        }
                        catch
                        {
                        }
						
                        try
                        {
                            // Live free cold storage space for this account
                            _settingsObj._OnlineSettings.UsedColdStorageAccount = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/Account/ColdUsedSpace").InnerText);
                        }
                        catch(Exception)
                        {
                        }

						// OCR status
						if(_settingsObj._OnlineSettings.IsIntelligentArchive)
						{
                            try
                            {
							    // OCR is read only for intelligent archive accounts and forced off
							    // for all others.
							    _settingsObj._OnlineSettings.IsOCREnabled = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/OCR").InnerText == "1";
                            }
                            catch(Exception)
                            {
                                _settingsObj._OnlineSettings.IsOCREnabled = false;
                            }
						}
						else
							_settingsObj._OnlineSettings.IsOCREnabled = false;
						
                        // SQL status
                        try
                        {
						    // SQL is enabled only when the node text is exactly "1"; a missing
						    // node turns it off.
						    _settingsObj._OnlineSettings.IsMSSQLEnabled = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/SQL").InnerText == "1";
                        }
                        catch(Exception)
                        {
                            _settingsObj._OnlineSettings.IsMSSQLEnabled = false;
                        }


                        // account flags
                        try
                        {
                            // A missing or non-numeric AccountFlags value falls back to NONE and
                            // still marks user info for saving.
                            _settingsObj._OnlineSettings.AccountFlags = (OnlineSettings.AccountFlagsEnum)Convert.ToInt64(d.SelectSingleNode("OnlineApi/Response/Message/root/Account/AccountFlags").InnerText);
                            CoreStaticMembers.ologger.LogToFile("Account flags: " + _settingsObj._OnlineSettings.AccountFlags.ToString());
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.AccountFlags = OnlineSettings.AccountFlagsEnum.NONE;
                            saveUserInfo = true;
                        }


                        #region Compression
                        try
                        {
                            // All five lists are read before any is stored, so one missing node
                            // leaves all five configuration values unchanged.
                            string strCompressedArchives = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/CompressedArchives").InnerText;
                            string strDocuments = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Documents").InnerText;
                            string strAudio = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Audio").InnerText;
                            string strImages = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Images").InnerText;
                            string strVideo = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Video").InnerText;

                            _settingsObj._Configurations.NonCompArchives = strCompressedArchives;
                            _settingsObj._Configurations.NonCompDocuments = strDocuments;
                            _settingsObj._Configurations.NonCompAudio = strAudio;
                            _settingsObj._Configurations.NonCompImages = strImages;
                            _settingsObj._Configurations.NonCompVideo = strVideo;
                        }
                        catch (Exception)
                        {
                        }
                        #endregion


                        #region Rename Exclusion Settings

                        try
                        {
                            string sRenameExcludeSettings = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/RenameExclude").InnerText;

                            // The exclusion XML is regenerated only when the text differs from the
                            // stored value, ignoring letter case.
                            bool bResult = string.Compare(_settingsObj._Configurations.RenameExclude, sRenameExcludeSettings, true) != 0;

                            if(bResult)
                            {
                                Policy oPolicy = new Policy();
                                oPolicy.GenerateAutoExcludeRenameXML(sRenameExcludeSettings);
                                _settingsObj._Configurations.RenameExclude = sRenameExcludeSettings;
                            }

                        }
                        catch(Exception)
                        {
                        }

                        #endregion
					}

					// Get Other Account info
					if(d.SelectSingleNode("OnlineApi/Response/Message/root/Plan") != null)
					{
                        // Backup Space Limit for this subs plan
                        try
                        {
                            // "-1" means unlimited and is stored as ulong.MaxValue.
                            string plan_capacity = d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Capacity").InnerText;
                            _settingsObj._OnlineSettings.TotalSpaceAccount = (plan_capacity == "-1" ? ulong.MaxValue : ulong.Parse(plan_capacity));
                            saveUserInfo = true;
                        }
                        catch(Exception)
                        {
                        }

                        try
                        {
                            string addictionalTotalSpaceString = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/HotBonusSpace").InnerText;
                            // Example: Capacity "100" and HotBonusSpace "20" give 120; an
                            // unlimited total stays ulong.MaxValue because 0 is added instead.
                            _settingsObj._OnlineSettings.TotalSpaceAccount += (_settingsObj._OnlineSettings.TotalSpaceAccount == ulong.MaxValue ? 0 : ulong.Parse(addictionalTotalSpaceString));
                        }
                        catch (Exception)
                        {
                        }
					
                        // Backup Cold Space Limit for this subs plan
                        try
                        {
                            XmlNode planColdCapacity = d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/ColdCapacity");
                            // Cold capacity keeps its previous value when the node is absent; "-1"
                            // again means ulong.MaxValue.
                            if(planColdCapacity != null)
                                _settingsObj._OnlineSettings.TotalColdStorageAccount = ( planColdCapacity.InnerText == "-1" ? ulong.MaxValue : ulong.Parse(planColdCapacity.InnerText));
                        }
                        catch(Exception)
                        {
                        }

                        try
                        {
                            string addictionalTotalColdSpaceString = d.SelectSingleNode("OnlineApi/Response/Message/root/Account/ColdBonusSpace").InnerText;
                            // Cold bonus follows the hot bonus rule: added unless the total is
                            // already ulong.MaxValue.
                            _settingsObj._OnlineSettings.TotalColdStorageAccount += (_settingsObj._OnlineSettings.TotalColdStorageAccount == ulong.MaxValue ? 0 : ulong.Parse(addictionalTotalColdSpaceString));
                        }
                        catch (Exception)
                        {
                        }


						// Account plan type to check if its free account (IsFreeAccount=true) plan or normal premium one (IsFreeAccount=false)
                        try
                        {
                            XmlNode planTypeNode = d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            
                            if (planTypeNode != null)
                            {
                                // TotalSpaceAccount is unsigned, so this holds only when it is 0;
                                // with plan type 0 that makes a free account.
                                if( (int.Parse(planTypeNode.InnerText) == 0) && (_settingsObj._OnlineSettings.TotalSpaceAccount <= 0))
                                {
                                    // Free Account 
                                    _settingsObj._OnlineSettings.IsFreeAccount = true;
                                    XmlNode IsPremiumNode = d.SelectSingleNode("OnlineApi/Response/Message/root/Plan/IsPremium");
                                    if (IsPremiumNode != null)
                                    {
                                        // An empty IsPremium counts as 0; any positive number
                                        // marks the free account as premium.
                                        int nIsPremium = (string.IsNullOrEmpty(IsPremiumNode.InnerText)) ? 0 : int.Parse(IsPremiumNode.InnerText);

                                        // premium account for intelli plan
                                        // info is coming from account subscription  "IsPremium" field
                                        _settingsObj._OnlineSettings.IsPremiumAccount = (nIsPremium > 0);
                                    }
                                    else 
                                    {
                                        _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                    }  
                                }
                                else
                                {
                                    // premium account
                                    _settingsObj._OnlineSettings.IsFreeAccount = false;
                                    _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                }                                



                                // check first activation for the applying the forcedthrottle to save client bandwidth
                                bool isFirstActivation0 = (_settingsObj._State == ActivationState.ComputerSettings || _settingsObj._State == ActivationState.RefreshComputerSettings || _settingsObj._State == ActivationState.Activated);
                                // Free accounts without premium get forced throttling on every
                                // activation reply.
                                if(_settingsObj._OnlineSettings.IsFreeAccount && !_settingsObj._OnlineSettings.IsPremiumAccount)
                                {
                                    // activation - update indexing info
                                    if(!isFirstActivation0)
                                    {
                                        // The backup interval is changed only when Settings is in
                                        // none of the three states above.
                                        _settingsObj._Configurations.BackupInterval = 720;
                                    }
                                    
                                    // forcing throttle
                                    _settingsObj._Configurations.ThrottleEnabled = true;
                                    _settingsObj._Configurations.IsThrottleEnabledNow = true;

                                    // Default of 131072 bytes (1024 × 128); a config value that
                                    // fails Convert.ToInt32 keeps the default, and zero or
                                    // negative values are reset to it.
                                    long bw = 1024 * 128L;
                                    try { bw = Convert.ToInt32(_settingsObj.GetValue("AppConfig:DefaultThrottleSpeedFree", Settings.SettingsType.Config)); }
                                    catch(Exception) {}
                                    if(bw <= 0) bw = 1024*128;
                                    _settingsObj._Configurations.ThrottleSpeedBytes = (int)bw;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
					}

					// Get Your Computers Account Space Limit and Live Free Space (/OnlineApi/Response/Message/root/Machines/Machine/)
					if(d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine") != null)
					{
                        // Both used-space values sit in one try, so a missing cold value also
                        // skips setting saveUserInfo here.
                        try
                        {
                            // Live free space for this machine
                            _settingsObj._OnlineSettings.UsedSpaceMachine = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/UsedSpace").InnerText);
						
                            // Live free cold space for this machine
                            _settingsObj._OnlineSettings.UsedColdStorageMachine = ulong.Parse(d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdUsedSpace").InnerText);
                            saveUserInfo = true;
                        }
                        catch
                        {
                        }
						
                        try
                        {
                            // Account Hot Capacity
                            string msgCape = d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Capacity").InnerText;
                            // Machine hot and cold capacities use the same Intelli mapping as the
                            // user capacities; both share one try, so a bad hot value also skips
                            // the cold one.
                            if (_settingsObj.IsIntelli())
                            {
                                if (msgCape == "0")
                                {
                                    _settingsObj._OnlineSettings.TotalSpaceMachine = 1;
                                }
                                else
                                {
                                    if (msgCape == "-1")
                                        _settingsObj._OnlineSettings.TotalSpaceMachine = 0;
                                    else
                                        _settingsObj._OnlineSettings.TotalSpaceMachine = ulong.Parse(msgCape);
                                }
                            }
                            else
                            {
                                if (msgCape == "-1")
                                    _settingsObj._OnlineSettings.TotalSpaceMachine = 0;
                                else
                                    _settingsObj._OnlineSettings.TotalSpaceMachine = ulong.Parse(msgCape);
                            }

                            // Account Cold Capacity
                            string msgColdCape = d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdCapacity").InnerText;
                            if (_settingsObj.IsIntelli())
                            {
                                if (msgColdCape == "0")
                                {
                                    _settingsObj._OnlineSettings.TotalColdStorageMachine = 1;
                                }
                                else
                                {
                                    if (msgColdCape == "-1")
                                        _settingsObj._OnlineSettings.TotalColdStorageMachine = 0;
                                    else
                                        _settingsObj._OnlineSettings.TotalColdStorageMachine = ulong.Parse(msgColdCape);
                                }
                            }
                            else
                            {
                                if (msgColdCape == "-1")
                                    _settingsObj._OnlineSettings.TotalColdStorageMachine = 0;
                                else
                                    _settingsObj._OnlineSettings.TotalColdStorageMachine = ulong.Parse(msgColdCape);
                            }
                            saveUserInfo = true;
                        }
                        catch
                        {
                        }
					}

                    // A stored 1 at user or machine level, which the Intelli mapping produces from
                    // "0", zeroes the account's cold total.
                    if(_settingsObj._OnlineSettings.TotalColdStorageUser == 1 ||
                        _settingsObj._OnlineSettings.TotalColdStorageMachine == 1)
                    {
                        _settingsObj._OnlineSettings.TotalColdStorageAccount = 0;
                    }

                    // Same rule for hot storage; for example Intelli user Capacity "0" becomes 1
                    // and sets TotalSpaceAccount to 0.
                    if (_settingsObj._OnlineSettings.TotalSpaceMachine == 1 ||
                        _settingsObj._OnlineSettings.TotalSpaceUser == 1)
                    {
                        _settingsObj._OnlineSettings.TotalSpaceAccount = 0;
                    }

                    // Nothing here resets this flag to false once it has been set.
                    if (_settingsObj._OnlineSettings.TotalSpaceAccount == 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount == 0)
                    {
                        _settingsObj._OnlineSettings.IsSearchOnlyUser = true;
                    }

                    // Hot and cold gives 3, hot only 1, cold only 2; when both totals are 0,
                    // StorageType keeps its previous value.
                    if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = 3;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount <= 0)
                    {
                        _settingsObj._Configurations.StorageType = 1;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount <= 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = 2;
                    }

					// Configuration is saved on every successful reply; user info only when one of
					// the blocks above parsed far enough.
					_settingsObj.SaveConfig();

                    if(saveUserInfo)
					    _settingsObj.SaveUserInfo();

                    //Policy
                    XmlNode policyNode = d.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Policy");
                    // A Policy node in the reply selects the policy branch; without one, default
                    // policy files are installed and the state becomes NotDataSelected.
                    if (policyNode != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("User Has Policy from server", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        // Policy fetched
                        XmlDocument policyDoc= new XmlDocument();
						// The node is reloaded into its own document, whose root is the Policy
						// element, so the XPaths below start at "Policy/Settings".
						policyDoc.LoadXml(policyNode.OuterXml);

						Policy policyObj = new Policy();
                        policyObj.ApplyPolicy(policyDoc);
                        // The registry values are read from configuration after ApplyPolicy has
                        // run.
                        Policy.ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);

                        #region Apply throttle
                        #region Get Strings for names Windows Tasks Scheduler for both Dalvonia and Genie
                        // The four task names come from the config file and are used below to
                        // remove tasks.
                        string startBackupTaskName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.Config).ToString();
                        string endBackupTaskName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.Config).ToString();
                        string startThrottleTaskName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.Config).ToString();
                        string endThrottleTaskName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.Config).ToString();

                        // For a branded build, "Dalvonia" inside each configured name is replaced
                        // by the brand's ProductName before tasks are removed.
                        if (_settingsObj._brandingVars.IsBranded)
                        {
                            startBackupTaskName = startBackupTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            endBackupTaskName = endBackupTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            startThrottleTaskName = startThrottleTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            endThrottleTaskName = endThrottleTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                        }
                        #endregion

                        // Timed throttling sets both start and end throttle tasks; otherwise, or
                        // with throttling off, both throttle tasks are removed by name.
                        if (_settingsObj._Configurations.ThrottleEnabled)
                        {
                            if (_settingsObj._Configurations.EnableTimedThrottling)
                            {
                                Dalvonia.Scheduler.WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                                Dalvonia.Scheduler.WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);
                            }
                            else
                            {
                                Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(startThrottleTaskName);
                                Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(endThrottleTaskName);
                            }
                        }
                        else
                        {
                            Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(startThrottleTaskName);
                            Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(endThrottleTaskName);
                        }

                        // With interval backups both scheduled backup tasks are removed; otherwise
                        // the end task is set only when ScheduleEndTime is zero or more, and the
                        // start task is always set.
                        if (_settingsObj._Configurations.EnableBackupInterval)
                        {
                            Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(startBackupTaskName);
                            Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(endBackupTaskName);
                        }
                        else
                        {
                            if (_settingsObj._Configurations.ScheduleEndTime >= 0)
                                Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                            else
                            {
                                Dalvonia.Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(endBackupTaskName);
                            }

                            Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);
                        }
                        #endregion

                        //Saving Has Policy to temp credential XML
						machineInfo.bIsHasPolicy = true;

                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent)");
						// The machine info, now marked as having a policy, is saved before the
						// passcode, uninstall and encryption password settings are applied.
						machineInfo.vSaveMachineInfo();

						#region Passcode / Uninstall / Encryption Password policy

						// Only an EnableClientPasscode of "1" changes anything: a non-empty
						// ClientPasscode creates the entry, an empty or missing one removes it.
						try
						{
							XmlNode passcodeNode = policyDoc.SelectSingleNode("Policy/Settings/EnableClientPasscode");
							if (passcodeNode != null && passcodeNode.InnerText == "1")
							{
								XmlNode clientPasscodeNode = policyDoc.SelectSingleNode("Policy/Settings/ClientPasscode");
                                if (clientPasscodeNode != null && !string.IsNullOrEmpty(clientPasscodeNode.InnerText))
                                {
                                    Dalvonia.Policy.CreatePassCodeEntry(clientPasscodeNode.InnerText);
                                }
                                else
                                {
                                    Policy.RemovePassCodeEntry();
                                }
							}
						}
						catch (Exception)
						{
							// Not found in policy
						}

						//uninstall
						try
						{
							// "0" creates the uninstall lock and any other value removes it; a
							// missing node leaves the lock as it is.
							XmlNode enableUninstall = policyDoc.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
							if(enableUninstall != null)
							{
								if (enableUninstall.InnerText == "0")
								{
									Policy.CreateUninstallLock();
								}
								else
								{
									Policy.RemoveUninstallLock();
								}
							}
						}
						catch (Exception)
						{
							// Not found in policy
						}

						//encryption password
						try
						{
							// When an encryption password is allowed, the handler reports
							// ERROR_SHOW_ENCRYPTION_PASSWORD and returns, so SetState(Activated)
							// and ERROR_ACTIVATION_SUCCESS are not reached on this path.
							XmlNode enableEncryptionPassword = policyDoc.SelectSingleNode("Policy/Settings/AllowEncryptionPassword");
							if (enableEncryptionPassword != null && enableEncryptionPassword.InnerText == "1")
							{
								_actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_SHOW_ENCRYPTION_PASSWORD, null);
                                return;
							}
						}
						catch (Exception)
						{
							// Not found in policy
						}

						#endregion //Passcode / Uninstall / Encryption Password policy

                        //sync computer settings
                        if (_settingsObj.SetState(ActivationState.Activated))
                        {
                            // A false return from SetState throws and ends in the outer catch as
                            // ERROR_INVALID_ONLINE_SETTINGS.
                            _actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_ACTIVATION_SUCCESS, null);
                        }
                        else
                            throw (new Exception("Failed to set Fully Activated state"));
                    }
                    else
                    {
                        // The inner lock takes the same object; .NET monitors are re-entrant, so
                        // the same thread does not block on it.
                        lock (Settings._machineInfoLock)
                        {
                            CoreStaticMembers.ologger.LogToFile("User Has NO Policy from server", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);


                            //1- Save has Policy to false
                            XmlDocument activationInfo = new XmlDocument();

                            string activationString = string.Empty;
                            CoreStaticMembers.ologger.LogToFile("Loading temp credential files", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                            lock (Settings._machineInfoLock)
                            {
                                // The temporary credentials file is decrypted with the Settings
                                // key passed here; empty content throws.
                                Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref activationString);
                            }
                            
                            if (string.IsNullOrEmpty(activationString))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }

                            CoreStaticMembers.ologger.LogToFile("setting temp credential files", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                            activationInfo.LoadXml(activationString);
                            // The IsHasPolicy element must exist in the file; if it does not, the
                            // lookup returns null and the assignment throws.
                            activationInfo.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText = "0";
                            CoreStaticMembers.ologger.LogToFile("Saving temp credential files", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                            Settings.SaveSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, activationInfo.InnerXml);
                        }

                        //2- Create empty Policy.xml, empty AutoExclude.xml
                        CoreStaticMembers.ologger.LogToFile("Writing Dummy Policy files", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        // The policy file is overwritten (append false) with an empty Policy root
                        // before ApplySettingsonPolicy runs.
                        StreamWriter sw = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                        sw.WriteLine("<Policy></Policy>");
                        sw.Close();

                        //3- Apply settings on policy which will result in setting all the registry entries
                        CoreStaticMembers.ologger.LogToFile("Applying Policy settings", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        Policy p = new Policy();
                        p.ApplySettingsonPolicy();

                        //4- Copy AutoExclude.xml, Rules.xml, SmartSelection.xml from the root directory to their working locations
                        CoreStaticMembers.ologger.LogToFile("Copying Auto Exclude", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        // Each copy overwrites the destination; a missing template in
                        // RootDirectory throws and aborts the rest.
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + @"AutoExclude.xml", _settingsObj._DalvoniaPaths.AutoExcludeXMLPath, true);
                        CoreStaticMembers.ologger.LogToFile("Copying Rules", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + @"Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                        CoreStaticMembers.ologger.LogToFile("Copying Smart Selection", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + @"SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + @"SmartSelection.xml", true);
                        
                        //5- Init AutoExclude with list in memory and save on _settingsObj._DalvoniaPaths.AutoExcludeXMLPath
                        XmlDocument AutoexcludeDocCore = new XmlDocument();
                        CoreStaticMembers.ologger.LogToFile("Loading Auto Exclude from root", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        // The root template is loaded again and GenerateAutoExcludeXML writes to
                        // AutoExcludeXMLPath, the same path the copy above has just filled.
                        AutoexcludeDocCore.Load(_settingsObj._DalvoniaPaths.RootDirectory + @"AutoExclude.xml");
                        CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude from template", JalteTra.LogActionStatus.Normal, JalteTra.LogActionType.Logic);
                        p.GenerateAutoExcludeXML(AutoexcludeDocCore, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);

                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent), Settings state: PendingDataSelection");
                        
                        //sync computer settings
                        if (_settingsObj.SetState(ActivationState.NotDataSelected))
                        {
                            // Reports that activation succeeded but data has not been selected
                            // yet; a SetState failure throws instead.
                            _actionComplete((DalvoniaErrorCodes)NotificationErrorCodes.ERROR_USER_NOT_ACTIVATED, null);
                        }
                        else
                            throw (new Exception("Failed to set Pending Data selection state"));
                    }					
				}
				else
				{
					// Server errors arrive as a completion code with a dictionary that is empty
					// unless a token applies.
					Dictionary<string, string> serverErrorResponse = new Dictionary<string, string>();
                    
                    // Like in the machine list handler, ACCOUNT_NOT_EXIST passes the ADToken on as
                    // "Token" when it has text.
                    if (enumErrorCode == DalvoniaErrorCodes.ACCOUNT_NOT_EXIST)
                    {
                        XmlNode tokeNode = d.SelectSingleNode("OnlineApi/Response/Message/ADToken");
                        if (tokeNode != null && !string.IsNullOrEmpty(tokeNode.InnerText))
                            serverErrorResponse.Add("Token", tokeNode.InnerText);   
                    }
                    
					// Callback with enumErrorCode
					_actionComplete(enumErrorCode, serverErrorResponse);
				}
			}
			catch(Exception e)
            {
                // Exceptions are reported through _actionComplete, not _actionError, and settings
                // already changed before the failure stay changed.
                CoreStaticMembers.ologger.LogException("Activation :: " + e.Message, e);
                _actionComplete((DalvoniaErrorCodes)OnlineErrorCodes.ERROR_INVALID_ONLINE_SETTINGS, null);
            }
        }
		#endregion //Activate Events Handler

        /// <summary>
        /// Sets the COFMileStone value under this product's uninstall registry key once the machine
        /// has an account saved on disk.
        /// </summary>
        public static void WriteCOFMileStone()
        {
            // Nothing is written on macOS.
            if (Platform.IsMacRunning()) return;

            MachineInfo mi = new MachineInfo();
            // Without a readable machine info file or without an account email, nothing is
            // written.
            if (!mi.bloadMachineInfoFromDisk())
                return;

            if (string.IsNullOrEmpty(mi.AccountEmail))
                return;

            Settings cfg = Settings.GetInstance();
            // Fixed subkey name under the Windows Uninstall key.
            string uninstallChildName = "Dalvonia2";

            try
            {
                RegistryKey regkey, localMachine;

                localMachine = Registry.LocalMachine;

                // The key is opened for writing and created when absent; writing under
                // HKEY_LOCAL_MACHINE needs sufficient rights, and a denial throws into the catch
                // below, where it is only logged.
                regkey = localMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uninstallChildName, true);

                if (regkey == null)
                {
                    regkey = localMachine.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uninstallChildName);
                    if (regkey == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed creating uninstall key in registry");
                        return;
                    }
                }

                // Written only when absent; an existing value is never changed.
                if (regkey.GetValue("COFMileStone") == null)
                {
                    regkey.SetValue("COFMileStone", "1");
                }

                if (regkey != null)
                {
                    // The key handle is closed on the normal path.
                    regkey.Close();
                }
            }
            catch (Exception ex)
            {
                // Registry failures are logged and not passed on, so callers cannot tell whether
                // the value was written.
                CoreStaticMembers.ologger.LogException("Exception while saving COFMileStone in registry");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

        }
	}
}
