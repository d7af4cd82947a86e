using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text;
using Dalvonia.Core.OCR;
using JalteTra;
using Dalvonia.CommonTypes;
using static Dalvonia.Scanner;
using DordeLix.GSFilters;
using LanreNor;
using System.Management;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;
using static Dalvonia.Scheduler.WindowsTaskScheduler;
using System.Runtime.InteropServices;
using ZDataObj = Dalvonia.DalvoniaDataManager.ZDataObj;
using DalvoniaData = Dalvonia.DalvoniaDataManager.DalvoniaData;
using ColdStorageDataObject = Dalvonia.DalvoniaDataManager.ColdStorageDataObject;

namespace Dalvonia
{
    /// <summary>
    /// Instances hold no state beyond the public IsColdStorageSS flag. Every instance method
    /// reloads the policy file from disk, so two Policy objects see each other's saved changes but
    /// never each other's unsaved in-memory edits.
    /// </summary>
    public class Policy
    {
        /// <summary>
        /// Initialised when the type is first used and shared by every static and instance method.
        /// ApplyOnRegistry, IsMandatoryUpdate and the run-command writers reach it from static
        /// context, which is why it is static.
        /// </summary>
        private static Settings _settingsObj = Settings.GetInstance();

        public bool IsColdStorageSS;

        /// <summary>
        /// Result of GetInstallationPolicy. CurrentUser and AllUsers come from a parsed InstallFlag
        /// registry value, Undetermined from a missing or empty value, and PermissionError from a
        /// registry failure or an unparseable value. WriteRunCommandInRegistry maps AllUsers and
        /// Undetermined to the LocalMachine hive and CurrentUser to the CurrentUser hive, and on
        /// PermissionError it makes no change at all.
        /// </summary>
        private enum InstallationFlag
        {
            PermissionError = -1,
            Undetermined = 0,
            CurrentUser = 1,
            AllUsers = 2
        }

        /// <summary>
        /// This function remove data that is configured to be hot storage
        /// </summary>
        public void RemoveHotStorageData()
        {
            // Loads the saved policy, zeroes the ten category flags and empties CustomItems,
            // Filters and OCRFilters. The cold-storage parts (CSSS and FiltersCS) are left alone;
            // RemoveColdStorageData handles those. Each node is touched only if present, so a
            // policy that lacks some of them is still processed. Load throws if the file is
            // missing or is not well-formed XML, and that exception leaves the method with nothing
            // saved.
            XmlDocument fileXML = new XmlDocument();
            CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            fileXML.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            XmlNode node = fileXML.SelectSingleNode("Policy/Data/Desktop");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Mail");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Documents");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Bookmarks");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Photos");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Music");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Videos");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Office");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Financial");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Books");
            if (node != null) node.InnerText = "0";

            // RemoveAll on an element drops its attributes as well as its children, so the emptied
            // CustomItems keeps only its tag name.
            XmlNode node2 = fileXML.SelectSingleNode("Policy/Data/CustomItems");
            if (node2 != null)
                node2.RemoveAll();

            XmlNode node3 = fileXML.SelectSingleNode("Policy/Filters");
            if (node3 != null)
                node3.RemoveAll();

            node3 = fileXML.SelectSingleNode("Policy/OCRFilters");
            if (node3 != null)
                node3.RemoveAll();

            // The hot data-selection file is deleted before the policy is saved. File.Delete does
            // nothing when only the file itself is missing, but if it throws (a missing directory
            // or a locked file) the edited policy below is never written.
            File.Delete(Settings.GetInstance()._DalvoniaPaths.DataSelectionPath);

            // Only this save makes the flag and node edits above permanent; until then they exist
            // only in the in-memory document.
            Settings.SaveXml(fileXML, _settingsObj._DalvoniaPaths.PolicyXMLPath);
        }


        /// <summary>
        /// This function remove data that is configured to be cold storage
        /// </summary>
        public void RemoveColdStorageData()
        {
            // Cold-storage counterpart of RemoveHotStorageData: it zeroes the CSSS flag, empties
            // FiltersCS and deletes the free data-selection file. The hot category flags,
            // CustomItems and Filters are left untouched.
            XmlDocument fileXML = new XmlDocument();
            CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            fileXML.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            XmlNode nodeCS = fileXML.SelectSingleNode("Policy/Data/CSSS");
            if (nodeCS != null) nodeCS.InnerText = "0";

            XmlNode nodeFilter = fileXML.SelectSingleNode("Policy/FiltersCS");
            if (nodeFilter != null)
                nodeFilter.RemoveAll();

            // As in the hot variant, a throwing delete skips the save that follows, so the policy
            // file keeps its old cold-storage values.
            File.Delete(Settings.GetInstance()._DalvoniaPaths.DataSelectionFreePath);

            Settings.SaveXml(fileXML, _settingsObj._DalvoniaPaths.PolicyXMLPath);
        }


        /// <summary>
        /// This function remove all the configured data and settings from the policyXMLpath and set everything to default values.
        /// </summary>
        public void ResetPolicy()
        {
            // Returns the product to a near-fresh state in a fixed order: first the policy data
            // and settings nodes, then Data.xml, filter nodes and filter files, then the derived
            // selection, smart-selection, queue and auto-exclude files, then a config reload,
            // shell extensions, scheduled tasks and registry flags. Later steps read config that
            // earlier steps reload, so moving steps around can change which task names and
            // shell-extension states are used.
            XmlDocument fileXML = new XmlDocument();
            CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            fileXML.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            XmlNode node = fileXML.SelectSingleNode("Policy/Data/Desktop");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Mail");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Documents");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Bookmarks");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Photos");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Music");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Videos");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Office");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Financial");
            if (node != null) node.InnerText = "0";
            node = fileXML.SelectSingleNode("Policy/Data/Books");
            if (node != null) node.InnerText = "0";
            // Unlike RemoveHotStorageData, this also clears CSSS, so hot and cold smart selections
            // are both switched off.
            node = fileXML.SelectSingleNode("Policy/Data/CSSS");
            if (node != null) node.InnerText = "0";

            XmlNode node2 = fileXML.SelectSingleNode("Policy/Data/CustomItems");
            if (node2 != null)
                node2.RemoveAll();

            // Defaults for the schedule and throttle settings. The start and end times written as
            // -1 here are also set to -1 on the in-memory configuration near the end of the
            // method, so the file and the config agree after a reset.
            node = fileXML.SelectSingleNode("Policy/Settings/EnableBackupInterval");
            if (node != null) node.InnerText = "1";

            node = fileXML.SelectSingleNode("Policy/Settings/BackupInterval");
            if (node != null) node.InnerText = "120";

            node = fileXML.SelectSingleNode("Policy/Settings/ScheduleStartTime");
            if (node != null) node.InnerText = "-1";

            node = fileXML.SelectSingleNode("Policy/Settings/ScheduleEndTime");
            if (node != null) node.InnerText = "-1";

            node = fileXML.SelectSingleNode("Policy/Settings/ThrottleEnabled");
            if (node != null) node.InnerText = "0";

            node = fileXML.SelectSingleNode("Policy/Settings/EnableTimedThrottling");
            if (node != null) node.InnerText = "0";

            node = fileXML.SelectSingleNode("Policy/Settings/ThrottleStartTime");
            if (node != null) node.InnerText = "-1";

            node = fileXML.SelectSingleNode("Policy/Settings/ThrottleEndTime");
            if (node != null) node.InnerText = "-1";

            node = fileXML.SelectSingleNode("Policy/Settings/ScheduleDays");
            if (node != null) node.InnerText = "127";

            node = fileXML.SelectSingleNode("Policy/Settings/AllowPause");
            if (node != null) node.InnerText = "1";

            node = fileXML.SelectSingleNode("Policy/Settings/AllowHiddenFiles");
            if (node != null) node.InnerText = "0";

            node = fileXML.SelectSingleNode("Policy/Settings/AllowAppExit");
            if (node != null) node.InnerText = "1";

            node = fileXML.SelectSingleNode("Policy/Settings/RunBackupNow");
            if (node != null) node.InnerText = "1";

            node = fileXML.SelectSingleNode("Policy/Settings/FullScanInterval");
            if (node != null) node.InnerText = "0";

            // First save: it persists the flag and settings resets. The filter-node clearing below
            // edits the same in-memory document and is persisted only by the second save further
            // down, so an exception between the two saves leaves the filters present in the file.
            Settings.SaveXml(fileXML, _settingsObj._DalvoniaPaths.PolicyXMLPath);


            // Data.xml is replaced by a document holding only an empty Data root, so no items are
            // listed there until vGenerateDataXML runs again.
            XmlDocument DataDoc = new XmlDocument();
            XmlElement dataElem = DataDoc.CreateElement("Data");
            DataDoc.AppendChild(dataElem);
            Settings.SaveXml(DataDoc, _settingsObj._DalvoniaPaths.DataXMLPath);

            XmlNode node3 = fileXML.SelectSingleNode("Policy/Filters");
            if (node3 != null)
                node3.RemoveAll();

            node3 = fileXML.SelectSingleNode("Policy/FiltersCS");
            if (node3 != null)
                node3.RemoveAll();

            node3 = fileXML.SelectSingleNode("Policy/OCRFilters");
            if (node3 != null)
                node3.RemoveAll();

            // Assigning empty InnerText already removes the child nodes; RemoveAll then also drops
            // any attributes, leaving a bare GlobalExclude tag.
            node3 = fileXML.SelectSingleNode("Policy/GlobalExclude");
            if (node3 != null)
            {
                node3.InnerText = "";
                node3.RemoveAll();
            }

            // The hybrid filter node and the hybrid filter file are cleared inside one try whose
            // catch ignores every failure, so a problem here never stops the reset.
            try
            {
                node3 = fileXML.SelectSingleNode("Policy/HybridFilters");
                if (node3 != null)
                {
                    node3.InnerText = "";
                    node3.RemoveAll();
                }

                // HybridFiltersPath is rebuilt by ApplyHybridFilters the next time a policy
                // containing HybridFilters is applied.
                File.Delete(_settingsObj._DalvoniaPaths.HybridFiltersPath);
            }
            catch (Exception exc)
            {

            }

            try
            {
                // FiltersPath is the file ApplyFilters writes from the Filters and FiltersCS
                // nodes. A failed delete is logged and the reset continues.
                File.Delete(_settingsObj._DalvoniaPaths.FiltersPath);
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.FiltersPath);
                CoreStaticMembers.ologger.LogException("Exception Message: ", exc);
            }

            // Second save, persisting the cleared Filters, FiltersCS, OCRFilters, GlobalExclude
            // and HybridFilters nodes on top of the first save's changes.
            Settings.SaveXml(fileXML, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            try
            {
                // Both data-selection files (hot and free) are removed, each inside its own try,
                // so a failure on one does not skip the other.
                File.Delete(_settingsObj._DalvoniaPaths.DataSelectionPath);
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionPath);
                CoreStaticMembers.ologger.LogException("Exception Message: ", exc);
            }


            try
            {
                File.Delete(_settingsObj._DalvoniaPaths.DataSelectionFreePath);
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionFreePath);
                CoreStaticMembers.ologger.LogException("Exception Message: ", exc);
            }

            #region smartlect
            // The editable smart-selection file is overwritten with the shipped default copy,
            // which undoes changes made through EditSmartSelectionExclude. Both paths must be
            // non-empty; a failed copy is only logged.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath) && !string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath))
            {
                try
                {
                    File.Copy(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath, true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(string.Format("Failed to Copy \"{0}\" to \"{1}\"", _settingsObj._DalvoniaPaths.SmartSelectionXMLPath, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath));
                    CoreStaticMembers.ologger.LogException("Exception: ", ex);
                }
            }
            #endregion //smartlect

            // The exclude list that SaveExcludeFilters and UpdateManualSelections write is
            // deleted; any error here is ignored.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                try
                {
                    File.Delete(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
                catch(Exception ex)
                {
                }
            }

            // Both job queue files are deleted. QueueGUI.xml is the file UpdateManualSelections
            // merges from, so after a reset no earlier manual selections are applied again. These
            // deletes are not inside a try, so an exception here ends ResetPolicy before the
            // config and registry steps.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.JobFolder))
            {
                File.Delete(Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "Queue.xml"));
                File.Delete(Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "QueueGUI.xml"));
            }


            // The shipped defaults are read from RootDirectory by plain concatenation, so
            // RootDirectory must end with a separator. Example: a root of C:\App\ gives
            // C:\App\AutoExclude.xml and C:\App\Rules.xml.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RootDirectory))
            {
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    try
                    {
                        XmlDocument autoDoc = new XmlDocument();
                        // A whole XmlDocument is passed, so the InnerXml that
                        // GenerateAutoExcludeXML reads includes the file's root AutoExclude
                        // element, and its AutoExclude/Item query matches the file's items
                        // directly.
                        autoDoc.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
                        GenerateAutoExcludeXML(autoDoc, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException(string.Format("Failed to generate auto exclude XML"));
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RulesXMLPath))
                {
                    try
                    {
                        // Rules.xml is restored from the shipped copy, overwriting whatever
                        // ApplyPolicy last wrote there from a policy's Rulesxml.
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException(string.Format("Failed to Copy \"{0}\" to \"{1}\"", _settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath));
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }

            }

            // Removed again after the auto-exclude regeneration above. That regeneration writes
            // AutoExcludeXMLPath, a different file, so this delete does not undo it.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                File.Delete(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
            }

            // Configuration is reloaded before the registry and scheduler work, so the
            // AllowBackupMarkers and EnableContextMenu values passed next, and the task names read
            // after them, come from the reloaded config.
            _settingsObj.LoadConfigXML(null, false, true);
            ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);

            // Task names come from AppConfig. In branded builds the default product token in each
            // name is swapped for the branded ProductName, so the tasks removed are the ones
            // created under that name. Example: a configured name of the default token followed by
            // StartBackup becomes ProductName followed by StartBackup.
            string startSchedName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.Config).ToString();
            string endSchedName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.Config).ToString();
            string startThrottleSchedName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.Config).ToString();
            string endThrottleSchedName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.Config).ToString();
            if (_settingsObj._brandingVars.IsBranded)
            {
                startSchedName = startSchedName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                endSchedName = endSchedName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                startThrottleSchedName = startThrottleSchedName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                endThrottleSchedName = endThrottleSchedName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
            }
            // All four removals share one try, so a failure on one task skips the tasks after it,
            // and the failure is only logged.
            try
            {
                StartBackupInstance.vRemoveTask(startSchedName);
                EndBackupInstance.vRemoveTask(endSchedName);
                StartBackupInstance.vRemoveTask(startThrottleSchedName);
                StartBackupInstance.vRemoveTask(endThrottleSchedName);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed reseting schedules: ", ex);
            }

            try
            {
                // The overlay handler is optional and is reset only when one exists; an exception
                // is logged and the reset continues.
                if (CoreStaticMembers.oIconOverlayhandler != null) CoreStaticMembers.oIconOverlayhandler.bResetOvelryaEngine();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to Reset IconOverlyEngine EX.Message ..." + ex.Message);
            }

            // Forces both shell extensions off, whatever config was applied two steps earlier:
            // whichever of overlay and context menu is still registered gets unregistered, and
            // Explorer is restarted if anything changed.
            ApplyOnRegistry(false, false);

            // The in-memory config is reset to match the policy defaults written earlier. The
            // stored passcode text is cleared here and its registry value removed next, and
            // everything is persisted by SaveConfig at the end.
            _settingsObj._Configurations.EnablePassCode = false;
            _settingsObj._Configurations.EnableSharing = false;
            _settingsObj._Configurations.PassCode = "";
            _settingsObj._Configurations.LastFailedClientAccess = DateTime.MinValue;
            _settingsObj._Configurations.ScheduleStartTime = -1;
            _settingsObj._Configurations.ScheduleEndTime = -1;
            _settingsObj._Configurations.EnableBackupInterval = true;
            _settingsObj._Configurations.ThrottleEndTime = -1;
            _settingsObj._Configurations.ThrottleStartTime = -1;
            _settingsObj._Configurations.ThrottleEnabled = false;
            _settingsObj._Configurations.IsThrottleEnabledNow = false;
            _settingsObj._Configurations.EnableTimedThrottling = false;

            // These remove the Pass and UninstallLock values under the GZMK key. Their results are
            // ignored, so a missing value does not stop the final save.
            RemovePassCodeEntry();
            RemoveUninstallLock();
            Settings.GetInstance().SaveConfig();
        }

        /// <summary>
        /// This function compare the policy in the PolicyXMLPath and the merged policy
        /// Data selection and filters changes has to do with the PolicyXML path which is huge in files num ...
        /// </summary>
		public PolicyErrors ComparePolicies(string newPolicyXML)
        {
            // Returns the category of the first difference found. Checks run in a fixed order:
            // data selection, custom items, filters, extensions, rules and auto-exclude give
            // DataChange; then schedule gives Schedule, connection gives Connection, hybrid gives
            // Hybrid and the remaining settings give Settings. Zero means no difference. Only the
            // first category is reported. Many checks dereference nodes directly, so both
            // documents must contain those nodes, or a NullReferenceException leaves the method.
            CoreStaticMembers.ologger.LogToFile("Comparing policies");
            // Zero rather than a named member; this is what the method returns when every check
            // passes.
            PolicyErrors returnValue = 0;

            //get localpolicy
            XmlDocument localPolicy = new XmlDocument();
            CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            localPolicy.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            //get merged policy
            XmlDocument mergedPolicy = new XmlDocument();
            // The merged policy arrives as an XML string, and LoadXml throws on malformed text
            // before any comparison runs.
            mergedPolicy.LoadXml(newPolicyXML);

            CoreStaticMembers.ologger.LogToFile("Comparing Data selection");
            //compare data selection
            XmlNode localNode;
            XmlNode mergedNode;


            localNode = localPolicy.SelectSingleNode("Policy/Data/CSSS");
            mergedNode = mergedPolicy.SelectSingleNode("Policy/Data/CSSS");
            // A missing local CSSS always counts as a data change, while a missing merged CSSS is
            // ignored. Example: local 3 with merged absent gives no change; local absent with
            // merged 3 returns DataChange.
            if (localNode == null || (mergedNode != null && localNode.InnerText != mergedNode.InnerText))
            {
                CoreStaticMembers.ologger.LogToFile("Cold Smart selection change detected");
                return PolicyErrors.DataChange;
            }


            // The category flags are compared as text, so "1" and "01" differ. Every one of these
            // nodes must exist in both documents.
            if (localPolicy.SelectSingleNode("Policy/Data/Desktop").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Desktop").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Mail").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Mail").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Documents").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Documents").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Bookmarks").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Bookmarks").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Photos").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Photos").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Music").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Music").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Videos").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Videos").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Office").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Office").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Financial").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Financial").InnerText ||
            localPolicy.SelectSingleNode("Policy/Data/Books").InnerText != mergedPolicy.SelectSingleNode("Policy/Data/Books").InnerText)
            {
                CoreStaticMembers.ologger.LogToFile("Smart selection change detected");
                return PolicyErrors.DataChange;
            }
            //custom items
            if (mergedPolicy.SelectSingleNode("Policy/Data/CustomItems") != null)
            {
                // Compared only when the merged policy has CustomItems, in which case the local
                // node must also exist. Items are compared by position, so the same items in
                // another order count as a change: local [A, B] against merged [B, A] returns
                // DataChange at the first index.
                if (localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count != mergedPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count)
                {
                    CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                    return PolicyErrors.DataChange;
                }
                else
                {
                    for (int i = 0; i < localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count; i++)
                    {
                        if (localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText != mergedPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText)
                        {
                            CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                            return PolicyErrors.DataChange;
                        }
                    }
                }
            }
            //custom exclude items
            if (mergedPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems") != null)
            {
                // Same positional check for CustomExcludeItems, which ApplyDataonPolicy always
                // writes with a single empty item.
                if (localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count != mergedPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count)
                {
                    CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                    return PolicyErrors.DataChange;
                }
                else
                {
                    for (int i = 0; i < localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count; i++)
                    {
                        if (localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText != mergedPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText)
                        {
                            CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                            return PolicyErrors.DataChange;
                        }
                    }
                }
            }

            //compare filters
            try
            {
                // InnerXml is compared as exact text, so a difference in attribute order or
                // whitespace counts as a change. When either Filters node is missing, the
                // dereference throws and the catch reports DataChange; this includes the case
                // where both are missing.
                if (localPolicy.SelectSingleNode("Policy/Filters").InnerXml != mergedPolicy.SelectSingleNode("Policy/Filters").InnerXml)
                {
                    CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return PolicyErrors.DataChange;
                }
            }
            catch (Exception e)
            {
                if (localPolicy.SelectSingleNode("Policy/Filters") == null || mergedPolicy.SelectSingleNode("Policy/Filters") == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return PolicyErrors.DataChange;
                }
            }

            //Filters Cold Storage
            try
            {
                // Same pattern for the cold-storage filters: a text difference, or the node
                // missing on either side, returns DataChange.
                if (localPolicy.SelectSingleNode("Policy/FiltersCS").InnerXml != mergedPolicy.SelectSingleNode("Policy/FiltersCS").InnerXml)
                {
                    CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return PolicyErrors.DataChange;
                }
            }
            catch (Exception e)
            {
                if (localPolicy.SelectSingleNode("Policy/FiltersCS") == null || mergedPolicy.SelectSingleNode("Policy/FiltersCS") == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return PolicyErrors.DataChange;
                }
            }

            #region Hybrid Backup
            try
            {
                // Same pattern for hybrid filters.
                if (localPolicy.SelectSingleNode("Policy/HybridFilters").InnerXml != mergedPolicy.SelectSingleNode("Policy/HybridFilters").InnerXml)
                {
                    CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return PolicyErrors.DataChange;
                }
            }
            catch (Exception e)
            {
                if (localPolicy.SelectSingleNode("Policy/HybridFilters") == null || mergedPolicy.SelectSingleNode("Policy/HybridFilters") == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return PolicyErrors.DataChange;
                }
            }
            #endregion 

            // OCR filters are compared only when the online settings mark an intelligent archive;
            // otherwise OCR filter differences do not cause a report here.
            if (Settings.GetInstance()._OnlineSettings.IsIntelligentArchive)
            {
                try
                {
                    if (localPolicy.SelectSingleNode("Policy/OCRFilters").InnerXml != mergedPolicy.SelectSingleNode("Policy/OCRFilters").InnerXml)
                    {
                        CoreStaticMembers.ologger.LogToFile("OCR Filters change detected");
                        return PolicyErrors.DataChange;
                    }
                }
                catch (Exception e)
                {
                    if (localPolicy.SelectSingleNode("Policy/OCRFilters") == null || mergedPolicy.SelectSingleNode("Policy/OCRFilters") == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Filters change detected");
                        return PolicyErrors.DataChange;
                    }
                }
            }

            // Only the Office, Financial and Misc extension lists are compared.
            // ApplyPolicyExtensions also applies Photo, Music, Video and Custom, but changes to
            // those do not cause a report here. These three items must exist in both documents.
            if (localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText != mergedPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText ||
                localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText != mergedPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText ||
                localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText != mergedPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText)
            {
                CoreStaticMembers.ologger.LogToFile("Extensions change detected");
                return PolicyErrors.DataChange;
            }

            //compare rules
            if (localPolicy.SelectSingleNode("Policy/Rulesxml").InnerXml != mergedPolicy.SelectSingleNode("Policy/Rulesxml").InnerXml)
            {
                CoreStaticMembers.ologger.LogToFile("Rules change detected");
                return PolicyErrors.DataChange;
            }
            // Rules and auto-exclude are compared as whole InnerXml text. ApplyPolicy writes
            // Rulesxml to RulesXMLPath and passes AutoExcludeXML to GenerateAutoExcludeXML, so any
            // textual difference means those files would change.
            if (localPolicy.SelectSingleNode("Policy/AutoExcludeXML").InnerXml != mergedPolicy.SelectSingleNode("Policy/AutoExcludeXML").InnerXml)
            {
                CoreStaticMembers.ologger.LogToFile("Auto exclude change detected");
                return PolicyErrors.DataChange;
            }

            //compare settings
            if (localPolicy.SelectSingleNode("Policy/Settings/Compression").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/Compression").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText)
            {
                CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return PolicyErrors.DataChange;
            }

            // The schedule fields return Schedule rather than DataChange. This block is reached
            // only when every data check above matched.
            if (localPolicy.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BackupInterval").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/BackupInterval").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BlockLevelInterval").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/BlockLevelInterval").InnerText)
            {
                CoreStaticMembers.ologger.LogToFile("Schedule change detected");
                return PolicyErrors.Schedule;
            }

            //AllowAllWifi
            XmlNode localAllowAllWifi = localPolicy.SelectSingleNode("Policy/Settings/AllowAllWifi");
            // Connection nodes are optional. A node absent from the merged policy is never
            // compared, but one present in the merged policy and absent locally is a change.
            // Example: local without EnableSSL and merged with EnableSSL 0 returns Connection.
            XmlNode mergedAllowAllWifi = mergedPolicy.SelectSingleNode("Policy/Settings/AllowAllWifi");

            if ((localAllowAllWifi == null && mergedAllowAllWifi != null))
            {
                CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return PolicyErrors.Connection;
            }

            //Wifi Safe List
            XmlNode localWifiSafeList = localPolicy.SelectSingleNode("Policy/Settings/WifiSafelist");
            XmlNode mergedWifiSafeList = mergedPolicy.SelectSingleNode("Policy/Settings/WifiSafelist");

            if ((localWifiSafeList == null && mergedWifiSafeList != null))
            {
                CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return PolicyErrors.Connection;
            }

            //SSL
            XmlNode mergedSSL = mergedPolicy.SelectSingleNode("Policy/Settings/EnableSSL");
            XmlNode localSSL = localPolicy.SelectSingleNode("Policy/Settings/EnableSSL");
            if (localSSL == null && mergedSSL != null)
            {
                CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return PolicyErrors.Connection;
            }
            // Each merged node present here has a local counterpart, because the three checks
            // above already returned whenever the local node was missing, so the local
            // dereferences cannot be null.
            if (mergedAllowAllWifi != null && localAllowAllWifi.InnerText != mergedAllowAllWifi.InnerText ||
                mergedWifiSafeList != null && localWifiSafeList.InnerText != mergedWifiSafeList.InnerText ||
                (mergedSSL != null && localSSL.InnerText != mergedSSL.InnerText))
            {
                CoreStaticMembers.ologger.LogToFile("Connection settings change detected"); 
                return PolicyErrors.Connection;
            }


            #region Hybrid Backup 
            try
            {
                
                // Hybrid settings follow a stricter rule than connection settings: any of the four
                // nodes missing in either document counts as a change. Each later check runs only
                // while no change has been found, so the first difference decides.
                bool bHybridChanged = false;

                XmlNode localNodeHybrid = localPolicy.SelectSingleNode("Policy/Settings/EnableHybrid");
                XmlNode mergedHybrid = mergedPolicy.SelectSingleNode("Policy/Settings/EnableHybrid");

                XmlNode localHybridPathNode = localPolicy.SelectSingleNode("Policy/Settings/HybridPath");
                XmlNode mergedHybridPathNode = mergedPolicy.SelectSingleNode("Policy/Settings/HybridPath");

                XmlNode localHybridHasLimit = localPolicy.SelectSingleNode("Policy/Settings/HybridHasLimit");
                XmlNode mergedHybridHasLimit = mergedPolicy.SelectSingleNode("Policy/Settings/HybridHasLimit");

                XmlNode localHybridSize = localPolicy.SelectSingleNode("Policy/Settings/LimitHybridSize");
                XmlNode mergedHybridSize = mergedPolicy.SelectSingleNode("Policy/Settings/LimitHybridSize");

                if (localNodeHybrid != null && mergedHybrid != null)
                {
                    if (localNodeHybrid.InnerText != mergedHybrid.InnerText)
                    {
                        bHybridChanged = true;
                    }
                }
                else
                    bHybridChanged = true;

                if (bHybridChanged == false)
                {
                    if (localHybridPathNode != null && mergedHybridPathNode != null)
                    {
                        if (localHybridPathNode.InnerText != mergedHybridPathNode.InnerText)
                            bHybridChanged = true;
                    }
                    else
                        bHybridChanged = true;
                }

                if (bHybridChanged == false)
                {
                    if (localHybridHasLimit != null && mergedHybridHasLimit != null)
                    {
                        if (localHybridHasLimit.InnerText != mergedHybridHasLimit.InnerText)
                            bHybridChanged = true;
                    }
                    else
                        bHybridChanged = true;
                }

                if (bHybridChanged == false)
                {
                    if (localHybridSize != null && mergedHybridSize != null)
                    {
                        if (localHybridSize.InnerText != mergedHybridSize.InnerText)
                            bHybridChanged = true;
                    }
                    else
                        bHybridChanged = true;
                }
                if (bHybridChanged)
                {
                    CoreStaticMembers.ologger.LogToFile("Hybrid settings change detected");
                    return PolicyErrors.Hybrid;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the hybrid nodes is reported as Hybrid rather than
                // leaving the method.
                CoreStaticMembers.ologger.LogException("Exception Parsing hybrid settings: ", ex);
                CoreStaticMembers.ologger.LogToFile("Hybrid settings possible change");
                return PolicyErrors.Hybrid;
            }
            #endregion //HybridBackup


            // The remaining behaviour settings report Settings. These nodes are dereferenced
            // directly, so they must exist in both documents.
            if (localPolicy.SelectSingleNode("Policy/Settings/GameMode").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/GameMode").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowPause").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/AllowPause").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText)
            {
                CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return PolicyErrors.Settings;
            }

            #region passcode
            // For passcode, sharing, uninstall and image settings, a node missing in either
            // document or differing in text returns Settings, and no log line is written.
            XmlNode localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/EnableClientPasscode");
            XmlNode mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/EnableClientPasscode");

            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }

            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }

            localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/ClientPasscode");
            mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/ClientPasscode");

            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }

            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }

            localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/EnableClientSharing");
            mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/EnableClientSharing");

            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }

            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }


            #endregion

            #region uninstall/restore/image settings
            //uninstall
            localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
            mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }
            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }

            //generate image
            localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/GenerateImage");
            mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/GenerateImage");
            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }
            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }

            //max image size
            localPolicyNode = localPolicy.SelectSingleNode("Policy/Settings/MaxImgSize");
            mergedPolicyNode = mergedPolicy.SelectSingleNode("Policy/Settings/MaxImgSize");
            if (localPolicyNode == null || mergedPolicyNode == null)
            {
                return PolicyErrors.Settings;
            }
            if (localPolicyNode.InnerText != mergedPolicyNode.InnerText)
            {
                return PolicyErrors.Settings;
            }
            #endregion

            #region Edge Case Update
            // These three settings sit inside a try: if any node is missing in either document,
            // the NullReferenceException is caught and Settings is returned.
            try
            {
                if (localPolicy.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText ||
                   localPolicy.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText ||
                   localPolicy.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText != mergedPolicy.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText)
                {
                    CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return PolicyErrors.Settings;
                }
            }
            catch
            {
                return PolicyErrors.Settings;
            }
            #endregion

            try
            {
                // AllowAppExit must exist in both documents with the same text, or Settings is
                // returned.
                XmlNode node1 = localPolicy.SelectSingleNode("Policy/Settings/AllowAppExit");
                XmlNode node2 = mergedPolicy.SelectSingleNode("Policy/Settings/AllowAppExit");

                if (node2 == null || node1 == null || node1.InnerText != node2.InnerText)
                {
                    CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return PolicyErrors.Settings;
                }

                //startup
                XmlNode node3 = mergedPolicy.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");
                // Startup is compared with the actual Run registry entries rather than with the
                // local policy: a merged value of "0" means off and any other text means on.
                // Example: merged 1 with no Run value under either hive returns Settings. If the
                // merged policy has no such node, startup is not checked.
                if (node3 != null)
                {
                    bool bIsLocalOnStart = IsRunDalvoniaOnStartup();
                    bool bIsMergedOnStart = (node3.InnerText != "0");
                    if (bIsMergedOnStart != bIsLocalOnStart)
                    {
                        CoreStaticMembers.ologger.LogToFile("Startup change detected");
                        return PolicyErrors.Settings;
                    }
                }
            }
            catch
            {
                return PolicyErrors.Settings;
            }


            // Reached only when every check above passed, so this returns zero.
            return returnValue;
        }


        /// <summary>
        /// Reads the InstallFlag value from the product's Uninstall key under LocalMachine, with
        /// the product key chosen by IsIntelli. A parsed 0 maps to AllUsers and any other integer
        /// to CurrentUser. A missing or empty value gives Undetermined. A value that fails
        /// int.Parse is logged and stays PermissionError, and any other exception also gives
        /// PermissionError. Example: "0" gives AllUsers, "1" gives CurrentUser and "x" gives
        /// PermissionError.
        /// </summary>
        private static InstallationFlag GetInstallationPolicy()
        {
            InstallationFlag ret = InstallationFlag.PermissionError;
            try
            {
                Settings _settingsObj = Settings.GetInstance();
                string productname = "Dalvonia2";
                if (_settingsObj.IsIntelli()) productname = "DalvoniaIntelli";

                string installationFlag = ReadRegistery(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productname, "InstallFlag");
                if (!string.IsNullOrEmpty(installationFlag))
                {
                    try
                    {
                        ret = (int.Parse(installationFlag) == 0) ? InstallationFlag.AllUsers : InstallationFlag.CurrentUser;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Error parsing installationFlag: ", ex);
                    }
                }
                else
                {
                    ret = InstallationFlag.Undetermined;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception while reading registry: ", ex);
                ret = InstallationFlag.PermissionError;
            }
            return ret;
        }

        /// <summary>
        /// True when a Run value named TRAY_NAME has non-empty text under either LocalMachine or
        /// CurrentUser. WriteRunCommandInRegistry writes under the same name, so the two stay
        /// paired. In system-backup mode ReadRegistery reads LocalMachine for both lookups.
        /// </summary>
        public static bool IsRunDalvoniaOnStartup()
        {
            string appname = Settings.GetInstance().TRAY_NAME;
            string globalOnStart = ReadRegistery(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", appname);
            string localOnStart = ReadRegistery(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", appname);

            //either global or local exist run on startup
            return (!string.IsNullOrEmpty(globalOnStart) || !string.IsNullOrEmpty(localOnStart));
        }

        /// <summary>
        /// Collects, from the children of a policy filter element, only the nodes marked with the
        /// exclude MaskType, and turns them into FileFilter entries for SaveExcludeFilters.
        /// ParseFilters returns early on those same nodes, so exclude nodes are handled here and
        /// include nodes there.
        /// </summary>
        private List<LanreNor.FileFilter> ParseExcludedFiles(XmlNodeList info)
        {
            List<LanreNor.FileFilter> retList = new List<LanreNor.FileFilter>();
            foreach (XmlNode n in info)
            {
                {
                    try
                    {
                        // Nodes whose MaskType is not exclude are skipped. A missing or
                        // non-numeric MaskType is logged and the node is skipped as well.
                        if (Convert.ToInt32(n.Attributes["MaskType"].Value) != (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.exclude)
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed reading masktype. skipping entry", e);
                        continue;
                    }
                }
                // -1 marks a Type that could not be read. It passes the type test below, so such a
                // node is kept and treated as a file, with bIsFolder false.
                int type = -1;
                {
                    try
                    {
                        type = Convert.ToInt32(n.Attributes["Type"].Value);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Fail, LogActionType.Other);
                    }
                }

                // A missing Path leaves the empty string, and the test below then drops the node.
                string xPath = "";
                {
                    try
                    {
                        xPath = n.Attributes["Path"].Value;
                    }
                    catch (Exception e)
                    {
                    }
                }

                // Only types numerically at or below PathType.folder are kept. Only the first
                // result of GetFilteredPath is used, and an empty result drops the node.
                if (type <= (int)DalvoniaDataManager.ZDataObj.ZPath.PathType.folder && string.IsNullOrEmpty(xPath) == false)
                {
                    List<string> udd = DataXMLGenerator.GetFilteredPath(xPath);
                    if (udd.Count == 0) continue;
                    xPath = udd[0];
                    // Forward slashes become the primary separator. On Windows that leaves no "//"
                    // behind, so the next replacement only changes anything where the forward
                    // slash is itself the primary separator.
                    xPath = xPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    xPath = xPath.Replace("//", "/");

                    LanreNor.FileFilter tempFilter = new LanreNor.FileFilter()
                    {
                        Path = xPath,
                        bIsFolder = (type == (int)DalvoniaDataManager.ZDataObj.ZPath.PathType.folder)
                    };
                    retList.Add(tempFilter);
                }
            }

            return retList;
        }

        /// <summary>
        /// Writes the exclude filters to AutoExcludeXMLPathEx, replacing any earlier contents: a
        /// Data root of Item elements, each with path, exclude 1, type 1 for a folder or 0 for a
        /// file, and an empty Desc. An empty list still writes an empty Data root.
        /// </summary>
        private void SaveExcludeFilters(List<LanreNor.FileFilter> filters)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlDocument xdocRetval = new XmlDocument();
            XmlElement xDataElem = xdocRetval.CreateElement("Data");
            foreach (LanreNor.FileFilter c in filters)
            {
                XmlElement itemElement = xdocRetval.CreateElement("Item");

                XmlAttribute pathAttribute = xdocRetval.CreateAttribute("path");
                // Separators are normalised, then doubled backslashes are collapsed once. Example
                // on Windows: c:/data//x becomes c:\data\\x and then c:\data\x.
                pathAttribute.InnerText = c.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace("\\\\", "\\");
                itemElement.Attributes.Append(pathAttribute);

                XmlAttribute excludeAttribute = xdocRetval.CreateAttribute("exclude");
                excludeAttribute.InnerText = "1";
                itemElement.Attributes.Append(excludeAttribute);

                XmlAttribute typeAttribute = xdocRetval.CreateAttribute("type");
                typeAttribute.InnerText = (c.bIsFolder) ? "1" : "0";
                itemElement.Attributes.Append(typeAttribute);

                XmlAttribute descAttribute = xdocRetval.CreateAttribute("Desc");
                descAttribute.InnerText = "";
                itemElement.Attributes.Append(descAttribute);

                xDataElem.AppendChild(itemElement);
            }
            xdocRetval.AppendChild(xDataElem);
            Settings.SaveXml(xdocRetval, Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPathEx);
        }

        /// <summary>
        /// this function apply filters retrived from the policyXML into the filterXML
        /// this function does not edit the policy file in any way
        /// </summary>
        /// <param name="PolicyDoc"></param>
        private void ApplyFilters(XmlDocument PolicyDoc)
        {
            // Rebuilds FiltersPath from scratch. Every child of the first Filters element, then of
            // the first FiltersCS element, goes through ParseFilters into one shared Filters root,
            // while the exclude-type children of both are collected by ParseExcludedFiles. The
            // exclude list is saved first and the filters file second. The policy document itself
            // is only read.
            CoreStaticMembers.ologger.LogToFile("Applying policy filters");

            XmlDocument xmldoc = new XmlDocument();

            // GetElementsByTagName searches the whole document, so a Filters element anywhere in
            // it is found, not only Policy/Filters. Only the first match of each name is used.
            XmlNodeList filtersList = PolicyDoc.GetElementsByTagName("Filters");
            XmlNodeList filtersListCS = PolicyDoc.GetElementsByTagName("FiltersCS");

            XmlNode FiltersElement = xmldoc.CreateElement("Filters");
            xmldoc.AppendChild(FiltersElement);

            List<LanreNor.FileFilter> exludedFolders = new List<LanreNor.FileFilter>();
            List<LanreNor.FileFilter> exludedFoldersCS = new List<LanreNor.FileFilter>();

            // An element with no children adds nothing, and an absent element behaves the same,
            // yet the filters file is still written with an empty root.
            if (filtersList.Count > 0) //should contain just one Filters element
            {
                XmlNode FilterElm = filtersList[0];
                if ((FilterElm).ChildNodes.Count > 0)
                {
                    foreach (XmlNode info in (FilterElm).ChildNodes)
                    {
                        ParseFilters(info, ref xmldoc, ref FiltersElement);
                    }
                    exludedFolders = ParseExcludedFiles(FilterElm.ChildNodes);
                }
            }

            if (filtersListCS.Count > 0)
            {
                XmlNode FilterElm = filtersListCS[0];
                if ((FilterElm).ChildNodes.Count > 0)
                {
                    foreach (XmlNode info in (FilterElm).ChildNodes)
                    {
                        ParseFilters(info, ref xmldoc, ref FiltersElement);
                    }
                    exludedFoldersCS = ParseExcludedFiles(FilterElm.ChildNodes);
                    // Hot and cold-storage excludes are combined into one list and written to one
                    // file.
                    exludedFolders.AddRange(exludedFoldersCS);
                }
            }
            SaveExcludeFilters(exludedFolders);
            Settings.SaveXml(xmldoc, _settingsObj._DalvoniaPaths.FiltersPath);
        }

        /// <summary>
        /// Writes HybridFiltersPath with a HybridFilters root holding one Filter per usable child
        /// of the policy's first HybridFilters element. EnableHybridFilters is switched on, and the
        /// config saved, whenever that element has any child node, even if ParseHybridFilters
        /// dropped every child; it is never switched off here. The file is written even when the
        /// root is empty.
        /// </summary>
        private void ApplyHybridFilters(XmlDocument PolicyDoc)
        {
            CoreStaticMembers.ologger.LogToFile("Applying policy hybrid filters");

            XmlDocument xmldoc = new XmlDocument();

            XmlNodeList filtersList = PolicyDoc.GetElementsByTagName("HybridFilters");

            XmlNode FiltersElement = xmldoc.CreateElement("HybridFilters");
            xmldoc.AppendChild(FiltersElement);

            if (filtersList.Count > 0) //should contain just one Filters element
            {
                XmlNode FilterElm = filtersList[0];
                if ((FilterElm).ChildNodes.Count > 0)
                {
                    bool bParsedAtleastOneItem = false;
                    foreach (XmlNode info in (FilterElm).ChildNodes)
                    {
                        ParseHybridFilters(info, ref xmldoc, ref FiltersElement);
                        bParsedAtleastOneItem = true;
                    }

                    if (bParsedAtleastOneItem)
                    {
                        _settingsObj._Configurations.EnableHybridFilters = true;
                        _settingsObj.SaveConfig();
                    }
                }
            }

            Settings.SaveXml(xmldoc, _settingsObj._DalvoniaPaths.HybridFiltersPath);
        }

        /// <summary>
        /// Turns one hybrid filter node into a Filter element whose text is the expanded path. The
        /// path is normalised, passed through GetFilteredPath (first result only; an empty result
        /// throws and the node is logged and skipped) and normalised again. A node with no mask, no
        /// size and no date yields nothing. Unlike ParseFilters, exclude-type nodes are kept,
        /// FOLDERID_ tokens are not expanded, Type is always written as 1 and no ID is added.
        /// </summary>
        private void ParseHybridFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {
                String path = info.Attributes["Path"].Value;
                path = path.Replace("//", "/");

                path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                List<string> filtPaths = DataXMLGenerator.GetFilteredPath(path);
                if (filtPaths.Count == 0)
                    throw new Exception("No paths found for Hybrid location: " + path);

                path = filtPaths[0];
                path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                path = path.Replace("//", "/");

                int type = 0;
                try
                {
                    type = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Fail, LogActionType.Other);
                }
                string mask = String.Empty;
                try
                {
                    mask = info.Attributes["Mask"].Value;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks", LogActionStatus.Fail, LogActionType.Other);
                }
                int maskType = 0;
                try
                {
                    maskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include", LogActionStatus.Fail, LogActionType.Other);
                }
                // Size and Date are optional; a missing or non-numeric value leaves 0 or
                // DateTime.MinValue, and either of those means no rule of that kind.
                ulong size = 0;
                try
                {
                    size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception e)
                {
                }
                DateTime date = DateTime.MinValue;
                try
                {
                    // Date is read as a Windows file time in UTC. It is written back below with
                    // ToFileTime, which gives the same number for a UTC value, so the attribute
                    // round-trips unchanged.
                    date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                }
                catch (Exception e)
                {
                }

                // A filter with no mask, no size and no date restricts nothing, so it is not
                // written.
                if (string.IsNullOrEmpty(mask) &&
                    size == 0 &&
                    date == DateTime.MinValue)
                {
                    return;
                }

                // The filter's text is the expanded path rather than a Path attribute, which
                // differs from the elements ParseFilters writes.
                XmlNode filter = xmldoc.CreateElement("Filter");
                filter.InnerText = path;

                XmlAttribute typeAttribute = xmldoc.CreateAttribute("Type");
                typeAttribute.Value = "1";
                filter.Attributes.Append(typeAttribute);

                if (!string.IsNullOrEmpty(mask))
                {
                    XmlAttribute maskAttribute = xmldoc.CreateAttribute("Mask");
                    maskAttribute.Value = mask;
                    filter.Attributes.Append(maskAttribute);

                    XmlAttribute maskTypeAttribute = xmldoc.CreateAttribute("MaskType");
                    // MaskType is written as 0 for include and 2 for any other value, including
                    // values outside the enum.
                    maskTypeAttribute.Value = ((maskType == (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.include) ? "0" : "2");
                    filter.Attributes.Append(maskTypeAttribute);

                    //beween 7 and 8, a new attribute was introduced, to be compatible with old filters.xml
                    //if the attribute is missing we assume it to be a normal mask
                    bool isRegularExpression = false;
                    try
                    {
                        // Convert.ToBoolean accepts only True or False text, in any case. A value
                        // of "1" throws, is caught and leaves false, so a policy that writes 1
                        // gets IsRegEx 0.
                        isRegularExpression = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not", LogActionStatus.Fail, LogActionType.Other);
                    }

                    XmlAttribute isRegExAttribute = xmldoc.CreateAttribute("IsRegEx");
                    isRegExAttribute.Value = (isRegularExpression) ? "1" : "0";
                    filter.Attributes.Append(isRegExAttribute);
                }
                else
                {
                    XmlAttribute maskTypeAttribute = xmldoc.CreateAttribute("MaskType");
                    maskTypeAttribute.Value = ((maskType == (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.include) ? "0" : "2");
                    filter.Attributes.Append(maskTypeAttribute);
                }

                if (size > 0)
                {

                    XmlAttribute sizeAttribute = xmldoc.CreateAttribute("Size");
                    sizeAttribute.Value = size.ToString();
                    filter.Attributes.Append(sizeAttribute);
                }

                if (date > DateTime.MinValue)
                {
                    XmlAttribute dateAttribute = xmldoc.CreateAttribute("Date");
                    dateAttribute.Value = date.ToFileTime().ToString();
                    filter.Attributes.Append(dateAttribute);
                }

                FiltersElement.AppendChild(filter);
            }
            catch (Exception e)
            {
                // Any failure in this node, including a missing Path attribute, is logged and the
                // node is skipped; the other hybrid filters are still parsed.
                CoreStaticMembers.ologger.LogToFile("Failed to parse hybrid filter node", LogActionStatus.Fail, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Fail, LogActionType.Other);
            }
        }


        /// <summary>
        /// Converts one policy filter node into a Filter element on FiltersElement. It normalises
        /// separators, expands a leading FOLDERID_ token to a local folder and reads Type, Mask,
        /// MaskType, Size and Date with defaults on failure. It drops exclude-type nodes, which
        /// ParseExcludedFiles handles, and nodes with no mask, size or date. Otherwise it appends
        /// attributes and a fresh ID. Failures are logged, and several folder lookups drop the node
        /// by returning early.
        /// </summary>
        private void ParseFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {
                String path = info.Attributes["Path"].Value;
                path = path.Replace("//", "/");
                path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // Only the first matching token prefix is handled, and Replace substitutes it
                // wherever it occurs in the path. Most folders get a trailing separator from AddBS
                // before substitution, whereas USERPROFILE has any trailing separator removed.
                if (path.StartsWith("FOLDERID_"))
                {
                    if (path.StartsWith("FOLDERID_Contacts"))
                    {
                        // Contacts is built from EmailPathInfo.GetParentPath of the Desktop folder
                        // with the literal Contacts name appended, rather than from its own folder
                        // lookup.
                        string UserProfile = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                        UserProfile += @"Contacts";
                        UserProfile = PathHelper.AddBS(UserProfile);
                        path = path.Replace("FOLDERID_Contacts", UserProfile);
                    }
                    else if (path.StartsWith("FOLDERID_ProgramData"))
                    {
                        string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        ProgramData = PathHelper.AddBS(ProgramData);
                        path = path.Replace("FOLDERID_ProgramData", ProgramData);
                    }
                    else if (path.StartsWith("FOLDERID_Documents"))
                    {
                        string MyDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        MyDocs = PathHelper.AddBS(MyDocs);
                        path = path.Replace("FOLDERID_Documents", MyDocs);
                    }
                    else if (path.StartsWith("FOLDERID_Desktop"))
                    {
                        string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        Desktop = PathHelper.AddBS(Desktop);
                        path = path.Replace("FOLDERID_Desktop", Desktop);
                    }
                    else if (path.StartsWith("FOLDERID_Downloads"))
                    {
                        // Major version 5 and below are skipped outright, so there the node yields
                        // no filter.
                        if (System.Environment.OSVersion.Version.Major <= 5)
                        {
                            return;
                        }
                        IntPtr pDownloadPath;
                        // Fixed known-folder identifier. A nonzero result or an empty path drops
                        // the node. On success the returned buffer is copied to a managed string
                        // and then released with FreeCoTaskMem.
                        if (Settings.SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out pDownloadPath) == 0)
                        {
                            string Downloads = Marshal.PtrToStringUni(pDownloadPath);
                            Downloads = PathHelper.AddBS(Downloads);
                            Marshal.FreeCoTaskMem(pDownloadPath);

                            if (string.IsNullOrEmpty(Downloads))
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path", LogActionStatus.Fail, LogActionType.Data);
                                return;
                            }

                            path = path.Replace("FOLDERID_Downloads", Downloads);
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path", LogActionStatus.Fail, LogActionType.Data);
                            return;
                        }

                        path = path.Replace("//", "/");
                    }
                    else if (path.StartsWith("FOLDERID_Favorites"))
                    {
                        string Favorites = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                        Favorites = PathHelper.AddBS(Favorites);
                        path = path.Replace("FOLDERID_Favorites", Favorites);
                    }
                    else if (path.StartsWith("FOLDERID_USERPROFILE"))
                    {
                        // USERPROFILE comes from the environment. If it is unset, the token stays
                        // unreplaced in the path and the filter is written with the token in it.
                        string userprofile = Environment.GetEnvironmentVariable("userprofile");
                        if (!string.IsNullOrEmpty(userprofile))
                        {
                            userprofile = PathHelper.RemoveBS(userprofile);
                            path = path.Replace("FOLDERID_USERPROFILE", userprofile);
                        }
                    }
                    else if (path.StartsWith("FOLDERID_Music"))
                    {
                        string Music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                        Music = PathHelper.AddBS(Music);
                        path = path.Replace("FOLDERID_Music", Music);
                    }
                    else if (path.StartsWith("FOLDERID_Pictures"))
                    {
                        string Pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        Pictures = PathHelper.AddBS(Pictures);
                        path = path.Replace("FOLDERID_Pictures", Pictures);
                    }
                    else if (path.StartsWith("FOLDERID_Videos"))
                    {
                        string Videos = String.Empty;
                        try
                        {
                            StringBuilder path2 = new StringBuilder(259);
                            // CSIDL_MYVIDEO is passed to SHGetFolderPath with a 259-character
                            // buffer; an exception or an empty result drops the node.
                            int CSIDL_MYVIDEO = 0x000e;
                            Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO, IntPtr.Zero, 0, path2);
                            Videos = path2.ToString();
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path", LogActionStatus.Fail, LogActionType.Data);
                            return;
                        }
                        if (string.IsNullOrEmpty(Videos))
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path", LogActionStatus.Fail, LogActionType.Data);
                            return;
                        }

                        path = path.Replace("FOLDERID_Videos", Videos);
                    }
                }

                // Normalised again, because the substituted folders may contain either separator.
                path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                path = path.Replace("//", "/");

                int type = 0;
                try
                {
                    type = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Fail, LogActionType.Other);
                }
                string mask = String.Empty;
                try
                {
                    mask = info.Attributes["Mask"].Value;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks", LogActionStatus.Fail, LogActionType.Other);
                }
                int maskType = 0;
                try
                {
                    maskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                    // Exclude-type nodes are not written as filters; ParseExcludedFiles collects
                    // them into the exclude list instead. A MaskType that cannot be read is
                    // treated as include, and the node continues.
                    if (maskType == (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.exclude)
                        return;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include", LogActionStatus.Fail, LogActionType.Other);
                }
                ulong size = 0;
                try
                {
                    size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read size rule from filters node, assuming no size rule", LogActionStatus.Fail, LogActionType.Other);
                }
                DateTime date = DateTime.MinValue;
                try
                {
                    date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to read date rule from filters node, assuming no date rule", LogActionStatus.Fail, LogActionType.Other);
                }

                // Without a mask, a size or a date the node carries no rule and is skipped.
                if (string.IsNullOrEmpty(mask) &&
                    size == 0 &&
                    date == DateTime.MinValue)
                {
                    return;
                }
                // Attributes are appended in a fixed order: Path, then includeSub for folders,
                // then type, the mask attributes, Size, Date and ID.
                XmlAttribute pathAttribute = xmldoc.CreateAttribute("Path");
                pathAttribute.Value = path;

                XmlNode filter = xmldoc.CreateElement("Filter");
                filter.Attributes.Append(pathAttribute);

                // Folder and includeall types are both written as the folder type with includeSub
                // 1, so the filter also applies below that folder.
                if (type == (int)DalvoniaDataManager.ZDataObj.ZPath.PathType.folder || type == (int)DalvoniaDataManager.ZDataObj.ZPath.PathType.includeall)
                {
                    path = PathHelper.AddBS(path);
                    XmlAttribute includesubAttibute = xmldoc.CreateAttribute("includeSub");
                    includesubAttibute.Value = "1";
                    filter.Attributes.Append(includesubAttibute);
                    type = (int)DalvoniaDataManager.ZDataObj.ZPath.PathType.folder;
                }

                XmlAttribute typeAttribute = xmldoc.CreateAttribute("type");
                typeAttribute.Value = type.ToString();
                filter.Attributes.Append(typeAttribute);


                // With a mask, Mask, MaskType and isRegEx are written. Without one, only MaskType
                // is written next to the size or date rule.
                if (!string.IsNullOrEmpty(mask))
                {
                    XmlAttribute maskAttribute = xmldoc.CreateAttribute("Mask");
                    maskAttribute.Value = mask;
                    filter.Attributes.Append(maskAttribute);


                    XmlAttribute maskTypeAttribute = xmldoc.CreateAttribute("MaskType");
                    // As in ParseHybridFilters, 0 is written for include and 2 for anything else;
                    // exclude never reaches this point because it returned earlier.
                    maskTypeAttribute.Value = ((maskType == (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.include) ? "0" : "2");
                    filter.Attributes.Append(maskTypeAttribute);

                    //beween 7 and 8, a new attribute was introduced, to be compatible with old filters.xml
                    //if the attribute is missing we assume it to be a normal mask
                    bool isRegularExpression = false;
                    try
                    {
                        isRegularExpression = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not", LogActionStatus.Fail, LogActionType.Other);
                    }

                    XmlAttribute isRegExAttribute = xmldoc.CreateAttribute("isRegEx");
                    isRegExAttribute.Value = (isRegularExpression) ? "1" : "0";
                    filter.Attributes.Append(isRegExAttribute);
                }
                else
                {

                    XmlAttribute maskTypeAttribute = xmldoc.CreateAttribute("MaskType");
                    maskTypeAttribute.Value = ((maskType == (int)DalvoniaDataManager.ZDataObj.ZMask.MaskType.include) ? "0" : "2");
                    filter.Attributes.Append(maskTypeAttribute);

                }

                if (size > 0)
                {

                    XmlAttribute sizeAttribute = xmldoc.CreateAttribute("Size");
                    sizeAttribute.Value = size.ToString();
                    filter.Attributes.Append(sizeAttribute);
                }

                if (date > DateTime.MinValue)
                {
                    XmlAttribute dateAttribute = xmldoc.CreateAttribute("Date");
                    dateAttribute.Value = date.ToFileTime().ToString();
                    filter.Attributes.Append(dateAttribute);
                }

                // A new 32-digit hex ID (GUID format N) is generated on every apply, so the IDs in
                // FiltersPath change each time, even when the policy does not.
                XmlAttribute IDAttr = xmldoc.CreateAttribute("ID");
                IDAttr.Value = Guid.NewGuid().ToString("N");
                filter.Attributes.Append(IDAttr);

                FiltersElement.AppendChild(filter);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to parse filter node", LogActionStatus.Fail, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Fail, LogActionType.Other);
            }
        }

        /// <summary>
        /// This function apply the new cofiguration PolicyXML file, replacing the old PolicyXML file
        /// </summary>
        /// <param name="xdocActivationResult">the policy xml document</param>
        public bool ApplyPolicy(XmlDocument xdocActivationResult)
        {
            // Persists an incoming policy and regenerates every derived file from it, in an order
            // that later steps depend on: settings into config, policy file, rules file, filters,
            // hybrid filters, auto-exclude, smart-selection base copy, extensions, Data.xml and
            // finally manual selections. Any exception ends the method with false and no log line,
            // and every step completed before it stays applied. Hybrid-filter failures alone are
            // caught and logged without stopping the rest.
            CoreStaticMembers.ologger.LogToFile("Applying policy");
            try
            {
                if (xdocActivationResult.SelectSingleNode("Policy/Settings") != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Applying settings on config.xml");
                    // Settings from the policy are loaded into configuration first, so the
                    // run-on-startup check and the later steps see the new values. The flags
                    // passed here differ from those in the else branch below.
                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml, true, false);
                    //since we already apply merged local settings (with policy), 
                    //we need to check for run on startup in the policy's settings section before it gets merged
                    if (!_settingsObj.IsServerMode())
                    {
                        XmlNode node = xdocActivationResult.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");
                        if (node != null)
                        {
                            // "0" means off and any other text means on. Example: policy 1 with no
                            // Run value present writes the Run entry; policy 0 with one present
                            // removes it. Server mode skips this check entirely.
                            bool bIsMergedOnStart = (node.InnerText != "0");
                            bool bIsLocalOnStart = IsRunDalvoniaOnStartup();

                            if (bIsMergedOnStart != bIsLocalOnStart)
                            {
                                CoreStaticMembers.ologger.LogError("Dalvonia startup option has changed");
                                // The argument is the remove flag, hence the negation.
                                WriteRunCommandInRegistry(!bIsMergedOnStart);
                            }
                        }
                    }
                }
                else
                {
                    //dalvonia intelligent contains a different settings section and does not allow to write dalvonia specific settings, 
                    XmlNode rootSettingsNode = xdocActivationResult.CreateElement("Settings");

                    // When the policy has no Settings section, one is built from the current
                    // config values and appended, so the saved policy file always has Settings and
                    // ComparePolicies finds these nodes next time. Only this fixed set of keys is
                    // copied; EnableAutoExclude and EnableLog, which ApplySettingsonPolicy writes,
                    // are not among them.
                    XmlElement CompressionElem = xdocActivationResult.CreateElement("Compression");
                    CompressionElem.InnerText = _settingsObj.GetValue("AppConfig:Compression", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(CompressionElem);

                    XmlElement GameModeElem = xdocActivationResult.CreateElement("GameMode");
                    GameModeElem.InnerText = _settingsObj.GetValue("AppConfig:GameMode", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(GameModeElem);

                    XmlElement CDPModeElem = xdocActivationResult.CreateElement("CDPMode");
                    CDPModeElem.InnerText = _settingsObj.GetValue("AppConfig:CDPMode", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(CDPModeElem);

                    XmlElement AllowPauseElem = xdocActivationResult.CreateElement("AllowPause");
                    AllowPauseElem.InnerText = _settingsObj.GetValue("AppConfig:AllowPause", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(AllowPauseElem);

                    XmlElement AllowHiddenFilesElem = xdocActivationResult.CreateElement("AllowHiddenFiles");
                    AllowHiddenFilesElem.InnerText = _settingsObj.GetValue("AppConfig:AllowHiddenFiles", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(AllowHiddenFilesElem);

                    XmlElement AllowBackupMarkersElem = xdocActivationResult.CreateElement("AllowBackupMarkers");
                    AllowBackupMarkersElem.InnerText = _settingsObj.GetValue("AppConfig:AllowBackupMarkers", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(AllowBackupMarkersElem);

                    XmlElement AllowBatteryModeElem = xdocActivationResult.CreateElement("AllowBatteryMode");
                    AllowBatteryModeElem.InnerText = _settingsObj.GetValue("AppConfig:AllowBatteryMode", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(AllowBatteryModeElem);

                    XmlElement EnableContextMenuElem = xdocActivationResult.CreateElement("EnableContextMenu");
                    EnableContextMenuElem.InnerText = _settingsObj.GetValue("AppConfig:EnableContextMenu", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(EnableContextMenuElem);

                    XmlElement EnableCMIncludeElem = xdocActivationResult.CreateElement("EnableCMInclude");
                    EnableCMIncludeElem.InnerText = _settingsObj.GetValue("AppConfig:EnableCMInclude", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(EnableCMIncludeElem);

                    XmlElement EnableCMExcludeElem = xdocActivationResult.CreateElement("EnableCMExclude");
                    EnableCMExcludeElem.InnerText = _settingsObj.GetValue("AppConfig:EnableCMExclude", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(EnableCMExcludeElem);

                    XmlElement RunBackupNowElem = xdocActivationResult.CreateElement("RunBackupNow");
                    RunBackupNowElem.InnerText = _settingsObj.GetValue("AppConfig:RunBackupNow", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(RunBackupNowElem);

                    XmlElement BlockLevelExtElem = xdocActivationResult.CreateElement("BlockLevelExt");
                    BlockLevelExtElem.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelExt", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(BlockLevelExtElem);

                    XmlElement ForcedVssExtElem = xdocActivationResult.CreateElement("ForcedVssExt");
                    ForcedVssExtElem.InnerText = _settingsObj.GetValue("AppConfig:ForcedVssExt", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ForcedVssExtElem);

                    XmlElement ThrottleEnabledElem = xdocActivationResult.CreateElement("ThrottleEnabled");
                    ThrottleEnabledElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEnabled", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ThrottleEnabledElem);

                    XmlElement ThrottleSpeedBytesElem = xdocActivationResult.CreateElement("ThrottleSpeedBytes");
                    ThrottleSpeedBytesElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleSpeedBytes", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ThrottleSpeedBytesElem);

                    XmlElement EnableTimedThrottlingElem = xdocActivationResult.CreateElement("EnableTimedThrottling");
                    EnableTimedThrottlingElem.InnerText = _settingsObj.GetValue("AppConfig:EnableTimedThrottling", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(EnableTimedThrottlingElem);

                    XmlElement ThrottleStartTimeElem = xdocActivationResult.CreateElement("ThrottleStartTime");
                    ThrottleStartTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleStartTime", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ThrottleStartTimeElem);

                    XmlElement ThrottleEndTimeElem = xdocActivationResult.CreateElement("ThrottleEndTime");
                    ThrottleEndTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEndTime", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ThrottleEndTimeElem);

                    XmlElement EnableBackupIntervalElem = xdocActivationResult.CreateElement("EnableBackupInterval");
                    EnableBackupIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:EnableBackupInterval", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(EnableBackupIntervalElem);

                    XmlElement BackupIntervalElem = xdocActivationResult.CreateElement("BackupInterval");
                    BackupIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:BackupInterval", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(BackupIntervalElem);

                    XmlElement ScheduleStartTimeElem = xdocActivationResult.CreateElement("ScheduleStartTime");
                    ScheduleStartTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleStartTime", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ScheduleStartTimeElem);

                    XmlElement BlockLevelIntervalElem = xdocActivationResult.CreateElement("BlockLevelInterval");
                    BlockLevelIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelInterval", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(BlockLevelIntervalElem);

                    XmlElement ScheduleEndTimeElem = xdocActivationResult.CreateElement("ScheduleEndTime");
                    ScheduleEndTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleEndTime", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ScheduleEndTimeElem);

                    XmlElement ScheduleDaysElem = xdocActivationResult.CreateElement("ScheduleDays");
                    ScheduleDaysElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleDays", Settings.SettingsType.Config).ToString();
                    rootSettingsNode.AppendChild(ScheduleDaysElem);

                    // The section is appended to the first Policy element in the document; a
                    // document without one throws here, and ApplyPolicy returns false.
                    xdocActivationResult.GetElementsByTagName("Policy")[0].AppendChild(rootSettingsNode);


                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml, false, false);
                }


                //saving policy xml
                if (xdocActivationResult.SelectSingleNode("Policy") != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Saving Policy file to disk");
                    // Only the Policy element's outer XML is written, so an XML declaration or any
                    // content outside Policy is dropped. The file is overwritten, not appended to.
                    StreamWriter Policysw = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                    Policysw.WriteLine(xdocActivationResult.SelectSingleNode("Policy").OuterXml);
                    Policysw.Close();
                }

                if (xdocActivationResult.SelectSingleNode("Policy/Rulesxml") != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Applying rules xml");
                    // The rules file receives the whole Rulesxml element, its own tag included.
                    StreamWriter RulesSw = new StreamWriter(_settingsObj._DalvoniaPaths.RulesXMLPath, false);
                    RulesSw.WriteLine(xdocActivationResult.SelectSingleNode("Policy/Rulesxml").OuterXml);
                    RulesSw.Close();
                }

                // ApplyFilters runs only when Policy/Filters exists; a policy with only FiltersCS
                // leaves the previous filters and exclude files in place.
                if (xdocActivationResult.SelectSingleNode("Policy/Filters") != null)
                {
                    ApplyFilters(xdocActivationResult);
                }

                try
                {
                    if (xdocActivationResult.SelectSingleNode("Policy/HybridFilters") != null)
                    {
                        // Hybrid filters are optional; an exception here is logged and the policy
                        // apply continues with auto-exclude and the later steps.
                        ApplyHybridFilters(xdocActivationResult);
                    }
                }
                catch(Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Could not apply policy hybrid filters", ex);
                }

                CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude file"); // might fail but should not
                // If the policy has no AutoExcludeXML node, GenerateAutoExcludeXML returns false
                // and the previous auto-exclude file is left as it is. An exception from it ends
                // ApplyPolicy with false.
                GenerateAutoExcludeXML(xdocActivationResult.SelectSingleNode("Policy/AutoExcludeXML"), _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);


                // JobFolder and RootDirectory are joined by concatenation, so both must end with a
                // separator. The base SmartSelection.xml is copied only if the job copy is
                // missing, so extension edits accumulate on the job copy. ApplyPolicyExtensions
                // loads this file and would throw without it.
                if (!File.Exists(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml"))
                {
                    CoreStaticMembers.ologger.LogToFile("Copying smart selection base");
                    File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml", true);
                }

                if (xdocActivationResult.SelectSingleNode("Policy/Extensions") != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Applying extensions");
                    ApplyPolicyExtensions(xdocActivationResult);
                }

                //data to the policy file should always be saved as the last thing to preseve previously selected data
                if (xdocActivationResult.SelectSingleNode("Policy/Data") != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Applying data selection");
                    // Data.xml is regenerated through DataXMLGenerator. When the OCR mode is on,
                    // non-OCR versions of the OCR paths are removed first.
                    vGenerateDataXML();
                }

                //merge the new policy with the user selection
                UpdateManualSelections();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Merges filters loaded from QueueGUI.xml in the job folder into Data.xml and the exclude
        /// list. Nothing happens when the queue file is missing or holds no filters. Each target
        /// document is loaded only if its file exists. MergeXmls receives null for a missing one,
        /// and only the non-null results are saved back.
        /// </summary>
        private void UpdateManualSelections()
        {
            CoreStaticMembers.ologger.LogToFile("Updating user manual selections");
            String QueuePath = PathHelper.AddBS(_settingsObj._DalvoniaPaths.JobFolder) + "QueueGUI.xml";
            if (!File.Exists(QueuePath))
            {
                CoreStaticMembers.ologger.LogToFile("Could not find file: " + QueuePath);
                return;
            }

            Dictionary<string, List<GsFilter>> man_filters = new Dictionary<string, List<GsFilter>>();
            // The dictionary is filled by LoadFilters through ref; its Count decides whether
            // anything is merged.
            DataQueueHandler.LoadFilters(QueuePath, ref man_filters);
            if (man_filters.Count > 0)
            {
                XmlDocument DataDoc = null;
                if (File.Exists(_settingsObj._DalvoniaPaths.DataXMLPath))
                {
                    DataDoc = new XmlDocument();
                    DataDoc.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                }

                XmlDocument AEXDoc = null;
                if (File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    AEXDoc = new XmlDocument();
                    AEXDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                DataQueueHandler.MergeXmls(ref DataDoc, ref AEXDoc, man_filters, true);

                if (DataDoc != null)
                {
                    Settings.SaveXml(DataDoc, _settingsObj._DalvoniaPaths.DataXMLPath);
                }
                if (AEXDoc != null)
                {
                    Settings.SaveXml(AEXDoc, _settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
            }
        }

        /// <summary>
        /// Copies extension lists from the policy into the job folder's SmartSelection.xml,
        /// matching policy Item names to plugin names: Office to Officefiles, Financial to
        /// financialfiles, Photo to imagefiles, Music to musicfiles, Video to videofiles, Misc to
        /// Miscellaneous and Custom to CustomFiles. A missing policy item or plugin node is
        /// skipped. Load throws if the file does not exist; ApplyPolicy copies the base file first
        /// to avoid that. Returns true once the file has loaded.
        /// </summary>
        private bool ApplyPolicyExtensions(XmlDocument policyXml)
        {
            XmlDocument xSmartSelectDoc = new XmlDocument();
            xSmartSelectDoc.Load(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");

            if (xSmartSelectDoc == null)
                return false;

            XmlNode officeNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Office']");

            if (officeNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='Officefiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = officeNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode financNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']");
            if (financNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='financialfiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = financNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            XmlNode imageNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Photo']");
            if (imageNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='imagefiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = imageNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            XmlNode musicNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Music']");
            if (musicNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='musicfiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = musicNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            XmlNode videoFilesNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Video']");
            if (videoFilesNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='videofiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = videoFilesNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            XmlNode miscellaneousNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']");
            if (miscellaneousNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = miscellaneousNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }


                //somtimes typo causes the extension set to be miscellaneous pluginname='Miscellaneous '
                xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous ']/item/ext");
                // If both spellings of the plugin name exist, both receive the same Misc list.
                if (xn != null)
                {
                    xn.InnerText = miscellaneousNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            XmlNode customNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Custom']");
            if (customNode != null)
            {
                XmlNode xn = xSmartSelectDoc.SelectSingleNode("smartdata/data[@pluginname='CustomFiles']/item/ext");
                if (xn != null)
                {
                    xn.InnerText = customNode.InnerText;
                    Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            // Final save, which writes the document even when no node changed. The saves inside
            // each branch above write the same document with the edits made so far.
            Settings.SaveXml(xSmartSelectDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");

            return true;
        }

        /// <summary>
        /// Lists existing profile folders by pairing every WMI Win32_Account name with every
        /// logical drive under a Users folder. Example: drive C:\ and account Guest give
        /// C:\\Users\Guest\ from the format string; that form is checked with Directory.Exists and
        /// stored as C:\Users\Guest\ once doubled backslashes are collapsed. A failure for one pair
        /// is logged and skipped, but a WMI failure propagates.
        /// </summary>
        string[] GetUsersDirectoriesSystem()
        {
            List<string> folders = new List<string>();
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Account");
            foreach (var s in searcher.Get())
            {
                string n = (string)((System.Management.ManagementObject)s)["Name"];
                if (!string.IsNullOrEmpty(n))
                {
                    folders.Add(n);
                }
            }

            // AddDrivePathForCurrentUser
            string[] drives = Environment.GetLogicalDrives();
            // now for every drive , generate the item.
            List<string> retValues = new List<string>();
            foreach (string d in drives)
            {
                string path = string.Empty;
                foreach (string f in folders)
                {
                    try
                    {
                        path = (string.Format("{0}\\Users\\{1}\\", d, f));
                        if (System.IO.Directory.Exists(path))
                        {
                            retValues.Add(path.Replace("\\\\", "\\"));
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed determining path for user: " + f, e);
                    }
                }
            }
            return retValues.ToArray();
        }

        /// <summary>
        /// this function generates the rename auto exclude xml from a comma separated list of template paths
        /// and saves the excluded extensions in the configuration.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public bool GenerateAutoExcludeRenameXML(string items)
        {
            // Builds the rename auto-exclude file from a comma-separated template list, following
            // the same path rules as GenerateAutoExcludeXML but without Desc attributes. Entries
            // containing $$ALLPATHS$$ produce no items; their extension is collected instead and
            // stored, semicolon-joined, in RenameExcludedExtensions. Returns false and writes
            // nothing if building the document throws. The file write and the config save come
            // after that try.
            items = ReplaceTemplatePaths(items);
            // Empty entries between commas are dropped, and each remaining entry is trimmed before
            // canonicalisation.
            string[] itemsList = items.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // we apply the path till all other places to exclude some paths
            string userprofile = Platform.GetUserProfilePath();
            CoreStaticMembers.ologger.LogToFile("User path: " + userprofile);
            // Sibling folders of the current profile are the candidates for the
            // all-users-except-current token. Directory.GetParent and GetDirectories run before
            // the try below, so an unusable profile path throws out of the method.
            string profile_parent = Directory.GetParent(Platform.GetUserProfilePath()).FullName;
            CoreStaticMembers.ologger.LogToFile("User(s) path: " + profile_parent);
            string[] users_path = Directory.GetDirectories(profile_parent);
            string all_users_path = GetAllUsersFolder();
            CoreStaticMembers.ologger.LogToFile("All users path: " + all_users_path);
            // Only fixed drives take part in $$ALLDRIVES$$ expansion, so removable and network
            // drives get no items.
            List<DriveInfo> localDrives = new List<DriveInfo>();
            //get only fixed drives
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType == DriveType.Fixed)
                {
                    localDrives.Add(di);
                    CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + di.Name + " | Root: " + di.RootDirectory);
                }
            }

            // retrive the windows path .
            string windows_path = Platform.GetWinPath();
            CoreStaticMembers.ologger.LogToFile("Windows path: " + windows_path);
            string win_drive = Path.GetPathRoot(windows_path);
            CoreStaticMembers.ologger.LogToFile("Sys Drive: " + win_drive);

            string seperator = @"\";
            seperator = Path.DirectorySeparatorChar + "";


            XmlDocument xmlexdoc = new XmlDocument();
            XmlElement dataElem = xmlexdoc.CreateElement("Data");
            xmlexdoc.AppendChild(dataElem);


            List<string> extensionsList = new List<string>();

            try
            {
                foreach (string pathTemp in itemsList)
                {
                    string path = MyPathCanonicalize(pathTemp.Trim());
                    // Entries that still start with a backslash are skipped. ReplaceTemplatePaths
                    // first rewrites the known root-level names into $$ALLDRIVES$$ form so that
                    // they survive this check.
                    if (path.StartsWith("\\"))
                    {
                        continue;
                    }
                    int type = 0;
                    // A trailing backslash marks a folder (type 1); anything else is a file (type
                    // 0).
                    if (path.EndsWith("\\"))
                    {
                        type = 1;
                    }

                    

                    if (path.Contains("$$ALLPATHS$$"))
                    {
                        // The extension runs from the first dot to the end of the entry and is
                        // lower-cased, so $$ALLPATHS$$\*.TMP gives .tmp. A dot earlier in the path
                        // would make the extension start there instead. Each extension is kept
                        // once.
                        int index = path.IndexOf('.');
                        if (index != -1)
                        {
                            string ext = path.Substring(index, path.Length - index).Trim().ToLower();
                            if (!extensionsList.Contains(ext))
                            {
                                extensionsList.Add(ext);
                            }
                        }
                        continue;
                    }

                    else if (path.Contains("$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        foreach (var user in users_path)
                        {
                            // Every sibling profile folder except the current profile and the
                            // all-users folder becomes a folder exclude that includes subfolders.
                            if (user != userprofile && user != all_users_path)
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                XmlAttribute pathAttributeIE = xmlexdoc.CreateAttribute("path");
                                pathAttributeIE.Value = user + seperator;
                                itemElement.Attributes.Append(pathAttributeIE);

                                XmlAttribute attrtype1 = xmlexdoc.CreateAttribute("type");
                                attrtype1.Value = "1";
                                itemElement.Attributes.Append(attrtype1);

                                XmlAttribute subFolderAttribute1 = xmlexdoc.CreateAttribute("includeSub");
                                subFolderAttribute1.Value = "1";
                                itemElement.Attributes.Append(subFolderAttribute1);

                                XmlAttribute attr1 = xmlexdoc.CreateAttribute("exclude");
                                attr1.Value = "1";
                                itemElement.Attributes.Append(attr1);

                                dataElem.AppendChild(itemElement);
                            }
                        }
                        continue;
                    }
                    else if (path.Contains("*."))
                    {
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            foreach (DriveInfo di in localDrives)
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                // The mask is the text after the last backslash and the folder is
                                // the text before it; the folder part is then filled in per fixed
                                // drive. Example: $$ALLDRIVES$$\*.crmlog on drives C:\ and D:\
                                // gives path C:\ with mask *.crmlog and path D:\ with mask
                                // *.crmlog, neither including subfolders.
                                int mask_index = path.LastIndexOf(@"\");

                                XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                pathAttribute.Value = path.Substring(0, mask_index).Replace("$$ALLDRIVES$$", di.Name).TrimStart();
                                itemElement.Attributes.Append(pathAttribute);

                                XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                                attrType.Value = "1";
                                itemElement.Attributes.Append(attrType);


                                XmlAttribute attrMask = xmlexdoc.CreateAttribute("mask");
                                attrMask.Value = path.Substring(mask_index + 1);
                                itemElement.Attributes.Append(attrMask);

                                XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                                subFolderAttribute.Value = "0";
                                itemElement.Attributes.Append(subFolderAttribute);


                                XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                                attr.Value = "1";
                                itemElement.Attributes.Append(attr);

                                dataElem.AppendChild(itemElement);
                            }
                        }
                        else
                        {
                            XmlElement itemElement = xmlexdoc.CreateElement("Item");

                            int mask_index = path.LastIndexOf(@"\");
                            // Here the folder part keeps its trailing backslash. An entry with no
                            // backslash at all (mask_index -1) gives an empty folder part, which
                            // is replaced by the system drive. Example: *.log gives path C:\ with
                            // mask *.log when Windows is on C:.
                            string item_path = path.Substring(0, mask_index + 1);
                            if (item_path == "")
                            {
                                item_path = win_drive;
                            }
                            XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                            pathAttribute.Value = item_path;
                            itemElement.Attributes.Append(pathAttribute);

                            XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                            attrType.Value = "1";
                            itemElement.Attributes.Append(attrType);

                            XmlAttribute attrMask = xmlexdoc.CreateAttribute("mask");
                            attrMask.Value = path.Substring(mask_index + 1);
                            itemElement.Attributes.Append(attrMask);

                            XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                            subFolderAttribute.Value = "0";
                            itemElement.Attributes.Append(subFolderAttribute);

                            XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                            attr.Value = "1";
                            itemElement.Attributes.Append(attr);

                            dataElem.AppendChild(itemElement);
                        }
                    }
                    else
                    {
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            type = 0;
                            if (path.EndsWith("\\"))
                            {
                                type = 1;
                            }
                            foreach (DriveInfo di in localDrives)
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                // The token and its backslash are replaced by the drive name,
                                // which already ends with a separator: $$ALLDRIVES$$\pagefile.sys
                                // on C:\ becomes C:\pagefile.sys with type 0 and no subfolders.
                                pathAttribute.Value = path.Replace(@"$$ALLDRIVES$$\", di.Name).TrimStart();
                                itemElement.Attributes.Append(pathAttribute);

                                XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                                attrType.Value = type.ToString();
                                itemElement.Attributes.Append(attrType);

                                // these auto exlude items should be with the subfolders option set to true if it is a folder.
                                XmlAttribute includeSubAttribute = xmlexdoc.CreateAttribute("includeSub");
                                includeSubAttribute.Value = (type.ToString() == "1") ? "1" : "0";
                                itemElement.Attributes.Append(includeSubAttribute);

                                XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                                attr.Value = "1";
                                itemElement.Attributes.Append(attr);

                                dataElem.AppendChild(itemElement);
                            }
                        }
                        else
                        {
                            XmlElement itemElement = xmlexdoc.CreateElement("Item");

                            XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                            // Plain paths are written unchanged with includeSub 1, whether they
                            // name a file or a folder.
                            pathAttribute.Value = path;
                            itemElement.Attributes.Append(pathAttribute);

                            XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                            attrType.Value = type.ToString();
                            itemElement.Attributes.Append(attrType);

                            //these auto exlude items should be with the subfolders option set to true if it is a folder.
                            XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                            subFolderAttribute.Value = "1";
                            itemElement.Attributes.Append(subFolderAttribute);

                            XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                            attr.Value = "1";
                            itemElement.Attributes.Append(attr);

                            dataElem.AppendChild(itemElement);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed creating rename exclude xml.", e);
                return false;
            }


            CoreStaticMembers.ologger.LogToFile("END Adding drives rules -- Now saving XML");

            // Overwrites RenameAutoExclude, whose path is read from Settings at call time.
            TextWriter tw = new StreamWriter(Settings.GetInstance()._DalvoniaPaths.RenameAutoExclude, false);
            tw.WriteLine(xmlexdoc.OuterXml);
            try
            {
                tw.Close();
            }
            catch (Exception) { }

            // Stored even when empty, which clears any earlier list. Example: .tmp and .bak give
            // ".tmp;.bak".
            Settings.GetInstance()._Configurations.RenameExcludedExtensions = string.Join(";", extensionsList.ToArray());
            Settings.GetInstance().SaveConfig();
            CoreStaticMembers.ologger.LogToFile("Done saving auto exclude xml");
            return true;
        }

        /// <summary>
        /// Expands the $$...$$ tokens in an auto-exclude template to this machine's folders and
        /// prepares the text for XML parsing. In system-backup mode the per-user folders are
        /// blanked, so their tokens expand to nothing; entries built on them then usually start
        /// with a backslash and are skipped by the generators. Machine-wide folders such as
        /// Windows, program files and temp still expand. Each lookup is logged.
        /// </summary>
        private string ReplaceTemplatePaths(string template)
        {
            CoreStaticMembers.ologger.LogToFile("AEX template: " + template);

            //general 
            string desktop_path = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            CoreStaticMembers.ologger.LogToFile("Desktop path: " + desktop_path);

            string start_path = Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);
            CoreStaticMembers.ologger.LogToFile("start menu path: " + start_path);

            string common_program_files = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
            CoreStaticMembers.ologger.LogToFile("Common prog files: " + common_program_files);

            string program_files = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            CoreStaticMembers.ologger.LogToFile("prog files: " + program_files);

            string local_appdata = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            CoreStaticMembers.ologger.LogToFile("App data local: " + local_appdata);

            string roaming_appdata = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            CoreStaticMembers.ologger.LogToFile("App data roaming: " + roaming_appdata);

            string usr_profile = Platform.GetUserProfilePath();
            CoreStaticMembers.ologger.LogToFile("User path: " + usr_profile);
            
            string profile_parent = Directory.GetParent(Platform.GetUserProfilePath()).FullName;
            CoreStaticMembers.ologger.LogToFile("User(s) path: " + profile_parent);
            string[] users_path = Directory.GetDirectories(profile_parent);

            string all_users_path = GetAllUsersFolder();
            CoreStaticMembers.ologger.LogToFile("All users path: " + all_users_path);

            string narator_path = Environment.GetFolderPath(System.Environment.SpecialFolder.Cookies);
            CoreStaticMembers.ologger.LogToFile("cookies path: " + narator_path);

            string temp_int = Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
            CoreStaticMembers.ologger.LogToFile("internet cache: " + temp_int);

            string my_pictures = Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            CoreStaticMembers.ologger.LogToFile("Pictures: " + my_pictures);

            // The videos folder comes from SHGetFolderPath with CSIDL_MYVIDEO. Any failure leaves
            // it empty, so that token expands to nothing.
            string my_videos = string.Empty;
            try
            {
                StringBuilder path = new StringBuilder(259);
                int CSIDL_MYVIDEO = 0x000e;
                Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO, IntPtr.Zero, 0, path);
                my_videos = path.ToString();
            }
            catch (Exception e)
            {
            }
            CoreStaticMembers.ologger.LogToFile("Videos: " + my_videos);

            string my_music = Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic);
            CoreStaticMembers.ologger.LogToFile("Music: " + my_music);

            string win_temp_path = Path.GetTempPath();
            CoreStaticMembers.ologger.LogToFile("Win Temp path: " + win_temp_path);

            List<DriveInfo> localDrives = new List<DriveInfo>();
            //get only fixed drives
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType == DriveType.Fixed)
                {
                    localDrives.Add(di);
                    CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + di.Name + " | Root: " + di.RootDirectory);
                }
            }

            // retrive the windows path .
            string windows_path = Platform.GetWinPath();
            CoreStaticMembers.ologger.LogToFile("Windows path: " + windows_path);
            string win_drive = Path.GetPathRoot(windows_path);
            CoreStaticMembers.ologger.LogToFile("Sys Drive: " + win_drive);

            // System-backup mode blanks the per-user values listed below; the machine-wide values
            // read above are kept.
            if (Settings.GetInstance().IsSystemBackup())
            {
                desktop_path = "";
                start_path = "";
                local_appdata = "";
                roaming_appdata = "";
                usr_profile = "";
                try
                {
                    users_path = new string[0];
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting users directories via WMI", e);
                    users_path = new string[0];
                }
                all_users_path = "";
                narator_path = "";
                temp_int = "";
                my_pictures = "";
                my_videos = "";
                my_music = "";
            }

            // Tokens are expanded first, then the leading-backslash rewrites run. Those rewrites
            // match anywhere in the text, so an entry \hiberfil.sys becomes
            // $$ALLDRIVES$$\hiberfil.sys and later yields one item per fixed drive. \$$CACHENAME$$
            // becomes $$ALLDRIVES$$\ followed by the cache directory name and a separator, for
            // example $$ALLDRIVES$$\cachedir\. Removing the comment markers turns any
            // commented-out template text into ordinary content.
            string xml_str = template.Replace("$$P_DESKTOP$$", desktop_path).
                Replace("$$NO_BACKUP_ZONE$$", _settingsObj._OnlineSettings.NoBackupZone).
                Replace("$$NO_DALVONIA_ZONE$$", _settingsObj._OnlineSettings.NoDalvoniaZone).
                Replace("$$P_STARTMENU$$", start_path).
                Replace("$$P_WIN$$", windows_path).
                Replace("$$P_COMMON_APPDATA$$", common_program_files).
                Replace("$$P_PROGRAM_FILES$$", program_files).
                Replace("$$P_LOCAL_APPDATA$$", local_appdata).
                Replace("$$P_APPDATA$$", roaming_appdata).
                Replace("$$P_COOKIES$$", narator_path).
                Replace("$$P_WINTEMP$$", win_temp_path).
                Replace("$$P_MYMUSIC$$", my_music).
                Replace("$$P_MYVIDEOS$$", my_videos).
                Replace("$$P_MYPICTURES$$", my_pictures).
                Replace("$$P_INTERNET_CACHE$$", temp_int).
                Replace("-->", "").Replace("<!--", "").
                //added this to get the hiberfil and pagefile to be excluded
                Replace("$$ALLDRIVES$$ is only valid in AutoEx file,", "").
                Replace(@"\*.crmlog", @"$$ALLDRIVES$$\*.crmlog").
                Replace(@"\hiberfil.sys", @"$$ALLDRIVES$$\hiberfil.sys").
                Replace(@"\pagefile.sys", @"$$ALLDRIVES$$\pagefile.sys").
                Replace(@"\" + @"$$CACHENAME$$", @"$$ALLDRIVES$$\" + PathHelper.AddBS(_settingsObj.DalvoniaCacheDirName));

            //wrap types in CDATA section
            xml_str = xml_str.Replace(@"<Type>", @"<Type><![CDATA[");
            // Wrapping Type content in CDATA lets it contain characters such as < or & without
            // breaking the LoadXml call in GenerateAutoExcludeXML.
            xml_str = xml_str.Replace(@"</Type>", @"]]></Type>");

            CoreStaticMembers.ologger.LogToFile("AEX Adjusted: " + xml_str);

            return xml_str;
        }

        /// <summary>
        /// this function applies all the auto exclude paths that a user did not pick.
        /// even if the user picked a folder, then the content of the folder is not included unless explicitly picked.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="excludeXmlPath"></param>
        /// <returns></returns>
        public bool GenerateAutoExcludeXML(XmlNode xml, string excludeXmlPath)
        {
            // Returns false without writing when the target path is empty or xml is null.
            // Otherwise it expands the template in xml's InnerXml, parses it and writes one
            // exclude Item per template entry to excludeXmlPath, overwriting it; $$ALLDRIVES$$
            // entries yield one Item per fixed drive and $$ALL_USERS_EX_CURRENT_AND_ALL$$ one per
            // profile. InnerXml must hold an AutoExclude root: ApplyPolicy passes the node
            // wrapping it, ResetPolicy the whole document. Parse and IO errors propagate.
            if (string.IsNullOrEmpty(excludeXmlPath)) return false;

            string seperator = @"\";
            seperator = Path.DirectorySeparatorChar + "";

            if (xml != null)
            {
                string xml_str = ReplaceTemplatePaths(xml.InnerXml);

                // we apply the path till all other places to exclude some paths
                string userprofile = Platform.GetUserProfilePath();
                CoreStaticMembers.ologger.LogToFile("User path: " + userprofile);
                string profile_parent = Directory.GetParent(Platform.GetUserProfilePath()).FullName;
                CoreStaticMembers.ologger.LogToFile("User(s) path: " + profile_parent);
                // Profile folders, the all-users folder, the fixed drives and the system drive are
                // gathered up front and reused for every item.
                string[] users_path = Directory.GetDirectories(profile_parent);
                string all_users_path = GetAllUsersFolder();
                CoreStaticMembers.ologger.LogToFile("All users path: " + all_users_path);
                List<DriveInfo> localDrives = new List<DriveInfo>();
                //get only fixed drives
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    if (di.DriveType == DriveType.Fixed)
                    {
                        localDrives.Add(di);
                        CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + di.Name + " | Root: " + di.RootDirectory);
                    }
                }

                // retrive the windows path .
                string windows_path = Platform.GetWinPath();
                CoreStaticMembers.ologger.LogToFile("Windows path: " + windows_path);
                string win_drive = Path.GetPathRoot(windows_path);
                CoreStaticMembers.ologger.LogToFile("Sys Drive: " + win_drive);

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xml_str);

                XmlDocument xmlexdoc = new XmlDocument();
                XmlElement dataElem = xmlexdoc.CreateElement("Data");
                xmlexdoc.AppendChild(dataElem);

                CoreStaticMembers.ologger.LogToFile("Adding drives rules");
                // Items are processed in document order, and the output keeps that order.
                foreach (XmlNode nd in xmldoc.SelectNodes("AutoExclude/Item"))
                {
                    // Each Item's first child holds the path, and its second child, if there is
                    // one, the category written as Desc. The XmlNodeList indexer returns null past
                    // the end, so an Item with one child gets an empty Desc. In branded builds the
                    // default product token in the category is swapped for the product name.
                    string path = MyPathCanonicalize(nd.ChildNodes[0].InnerText);
                    string TheCategory = string.Empty;
                    if (nd.ChildNodes[1] != null)
                    {
                        TheCategory = nd.ChildNodes[1].InnerText;
                        if (TheCategory.Contains("Dalvonia") && _settingsObj._brandingVars.IsBranded)
                        {
                            TheCategory = TheCategory.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                        }
                    }
                    if (path.StartsWith("\\"))
                    {
                        continue;
                    }
                    int type = 0;
                    if (path.EndsWith("\\"))
                    {
                        type = 1;
                    }

                    CoreStaticMembers.ologger.LogToFile("Adding path: " + path);

                    // Same branching as GenerateAutoExcludeRenameXML, plus a Desc attribute. There
                    // is no $$ALLPATHS$$ branch here, so such an entry is written as a plain path.
                    if (path.Contains("$$ALL_USERS_EX_CURRENT_AND_ALL$$"))  // all users
                    {
                        foreach (var user in users_path)
                        {
                            if (user != userprofile && user != all_users_path)
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                pathAttribute.Value = user + seperator;
                                itemElement.Attributes.Append(pathAttribute);

                                XmlAttribute attrtype1 = xmlexdoc.CreateAttribute("type");
                                attrtype1.Value = "1";
                                itemElement.Attributes.Append(attrtype1);

                                XmlAttribute subFolderAttribute1 = xmlexdoc.CreateAttribute("includeSub");
                                subFolderAttribute1.Value = "1";
                                itemElement.Attributes.Append(subFolderAttribute1);

                                XmlAttribute attr1 = xmlexdoc.CreateAttribute("exclude");
                                attr1.Value = "1";
                                itemElement.Attributes.Append(attr1);

                                XmlAttribute Desc1 = xmlexdoc.CreateAttribute("Desc");
                                Desc1.Value = TheCategory;
                                itemElement.Attributes.Append(Desc1);

                                dataElem.AppendChild(itemElement);
                            }
                        }
                        continue;
                    }
                    else
                        if (path.Contains("*."))
                        {
                            if (path.Contains("$$ALLDRIVES$$"))
                            {
                                foreach (DriveInfo di in localDrives)
                                {
                                    XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                    // As in the rename variant, the folder part is the text before
                                    // the last backslash and the mask the text after it. Example:
                                    // $$ALLDRIVES$$\*.crmlog on fixed drive D:\ gives path D:\
                                    // with mask *.crmlog.
                                    int mask_index = path.LastIndexOf(@"\");

                                    XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                    pathAttribute.Value = path.Substring(0, mask_index).Replace("$$ALLDRIVES$$", di.Name).TrimStart();
                                    itemElement.Attributes.Append(pathAttribute);

                                    XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                                    attrType.Value = "1";
                                    itemElement.Attributes.Append(attrType);


                                    XmlAttribute attrMask = xmlexdoc.CreateAttribute("mask");
                                    attrMask.Value = path.Substring(mask_index + 1);
                                    itemElement.Attributes.Append(attrMask);

                                    XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                                    subFolderAttribute.Value = "0";
                                    itemElement.Attributes.Append(subFolderAttribute);


                                    XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                                    attr.Value = "1";
                                    itemElement.Attributes.Append(attr);

                                    XmlAttribute Desc = xmlexdoc.CreateAttribute("Desc");
                                    Desc.Value = TheCategory;
                                    itemElement.Attributes.Append(Desc);

                                    dataElem.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                int mask_index = path.LastIndexOf(@"\");
                                // An empty folder part comes from an entry such as *.tmp with no
                                // backslash, which is then anchored at the root of the system
                                // drive.
                                string item_path = path.Substring(0, mask_index + 1);
                                if (item_path == "")
                                {
                                    item_path = win_drive;
                                }
                                XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                pathAttribute.Value = item_path;
                                itemElement.Attributes.Append(pathAttribute);

                                XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                                attrType.Value = "1";
                                itemElement.Attributes.Append(attrType);

                                XmlAttribute attrMask = xmlexdoc.CreateAttribute("mask");
                                attrMask.Value = path.Substring(mask_index + 1);
                                itemElement.Attributes.Append(attrMask);

                                XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                                subFolderAttribute.Value = "0";
                                itemElement.Attributes.Append(subFolderAttribute);

                                XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                                attr.Value = "1";
                                itemElement.Attributes.Append(attr);

                                XmlAttribute Desc = xmlexdoc.CreateAttribute("Desc");
                                Desc.Value = TheCategory;
                                itemElement.Attributes.Append(Desc);

                                dataElem.AppendChild(itemElement);
                            }
                            continue;
                        }
                    else
                    {
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            type = 0;
                            if (path.EndsWith("\\"))
                            {
                                type = 1;
                            }
                            foreach (DriveInfo di in localDrives)
                            {
                                XmlElement itemElement = xmlexdoc.CreateElement("Item");

                                XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                                // Example: $$ALLDRIVES$$\hiberfil.sys on drive C:\ becomes
                                // C:\hiberfil.sys with type 0. A trailing backslash would instead
                                // make it a folder with subfolders included.
                                pathAttribute.Value = path.Replace(@"$$ALLDRIVES$$\", di.Name).TrimStart();
                                itemElement.Attributes.Append(pathAttribute);

                                XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                                attrType.Value = type.ToString();
                                itemElement.Attributes.Append(attrType);

                                // these auto exlude items should be with the subfolders option set to true if it is a folder.
                                XmlAttribute includeSubAttribute = xmlexdoc.CreateAttribute("includeSub");
                                includeSubAttribute.Value = (type.ToString() == "1") ? "1" : "0";
                                itemElement.Attributes.Append(includeSubAttribute);

                                XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                                attr.Value = "1";
                                itemElement.Attributes.Append(attr);

                                XmlAttribute Desc = xmlexdoc.CreateAttribute("Desc");
                                Desc.Value = TheCategory;
                                itemElement.Attributes.Append(Desc);

                                dataElem.AppendChild(itemElement);
                            }
                        }
                        else
                        {
                            XmlElement itemElement = xmlexdoc.CreateElement("Item");

                            XmlAttribute pathAttribute = xmlexdoc.CreateAttribute("path");
                            pathAttribute.Value = path;
                            itemElement.Attributes.Append(pathAttribute);

                            XmlAttribute attrType = xmlexdoc.CreateAttribute("type");
                            attrType.Value = type.ToString();
                            itemElement.Attributes.Append(attrType);

                            //these auto exlude items should be with the subfolders option set to true if it is a folder.
                            XmlAttribute subFolderAttribute = xmlexdoc.CreateAttribute("includeSub");
                            subFolderAttribute.Value = "1";
                            itemElement.Attributes.Append(subFolderAttribute);

                            XmlAttribute attr = xmlexdoc.CreateAttribute("exclude");
                            attr.Value = "1";
                            itemElement.Attributes.Append(attr);

                            XmlAttribute Desc = xmlexdoc.CreateAttribute("Desc");
                            Desc.Value = TheCategory;
                            itemElement.Attributes.Append(Desc);

                            dataElem.AppendChild(itemElement);
                        }
                    }
                }


                CoreStaticMembers.ologger.LogToFile("END Adding drives rules -- Now saving XML");

                // The writer is closed to flush the file; an exception from closing is ignored.
                TextWriter tw = new StreamWriter(excludeXmlPath, false);
                tw.WriteLine(xmlexdoc.OuterXml);
                try
                {
                    tw.Close();
                }
                catch (Exception) { }
                CoreStaticMembers.ologger.LogToFile("Done saving auto exclude xml");

                return true;
            }
            return false;
        }

        /// <summary>
        /// this function applies the data selection list ontop of the policy xml.
        /// </summary>
        /// <param name="checkBoxes">these are the checkboxes provided in the data selection form</param>
        /// <param name="FilesFoldersList">the list of files and folders to be included</param>
        /// <returns></returns>
        public bool ApplyDataonPolicy(Dictionary<string, int> checkBoxes, List<string> FilesFoldersList, bool bIsFreeAccount = false, List<ColdStorageDataObject> FilesFoldersListColdStorage = null, DalvoniaDataManager.DalvoniaData ColdStorageSSTypes = DalvoniaData.None, List<OCRObjects> ocrItems = null)
        {
            // Rebuilds the Policy/Data section from the user's data-selection choices and
            // regenerates Data.xml. Checkbox keys become child elements, and checked categories
            // also yield FileFilter entries for what they already cover. Custom, OCR and
            // cold-storage items go into CustomItems, leaving out any cold-storage item an earlier
            // filter covers. Returns true after saving and regenerating, or false, with a log
            // entry, on any exception. A failure before the save leaves the policy file unchanged,
            // though the OCR cleanup may already have run.
            try
            {
                #region update_policy_xml
                // the policy of an indiviual is free in some cases, like several branded plans we provide, like if the product is intelli Archive
                // thus we should not need to disable this part.
                // this part is editing the policy when the user wishes to use product control data. not it should allow to not force this,
                // but force the policy in case the product is branded.
                bool isBranded = false;
                // isBranded is true only for a branded build whose account has hot or cold space.
                // Example: branded with TotalSpaceAccount 0 and TotalColdStorageAccount 0 gives
                // false; branded with cold space 5 gives true; an unbranded build always gives
                // false.
                if (_settingsObj._brandingVars.IsBranded == true)
                {
                    if ((_settingsObj._OnlineSettings.TotalSpaceAccount == 0)
                        && (_settingsObj._OnlineSettings.TotalColdStorageAccount == 0))
                    {

                        isBranded = false;
                    }
                    else
                        isBranded = true;
                }
                else
                    isBranded = false;

                // When true, custom items are tagged itemCS and get no FileFilter, and the
                // cold-storage list is ignored.
                bool bLeaveSettingsUnchanged = bIsFreeAccount || isBranded;

                List<LanreNor.FileFilter> exludedFolders = new List<LanreNor.FileFilter>();

                #region Applying on the policy xml
                if (File.Exists(_settingsObj._DalvoniaPaths.PolicyXMLPath))
                {
                    try
                    {
                        // Hidden and read-only are cleared so that the final Save can overwrite
                        // the file; any failure here is ignored, and the Save then decides whether
                        // writing works.
                        FileAttributes fa = File.GetAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath);
                        if ((fa & FileAttributes.Hidden) == FileAttributes.Hidden || (fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            fa = fa & ~FileAttributes.Hidden;
                            fa = fa & ~FileAttributes.ReadOnly;
                            File.SetAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath, fa);
                        }
                    }
                    catch (Exception exg)
                    {
                    }
                }
                XmlDocument policyDoc = new XmlDocument();
                policyDoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

                // removing the old items if existed.
                if (policyDoc.SelectSingleNode("Policy/Data") != null)
                {
                    // The whole old Data section is removed and rebuilt, so any child not
                    // recreated below is lost.
                    policyDoc.SelectSingleNode("Policy").RemoveChild(policyDoc.SelectSingleNode("Policy/Data"));
                }

                // format structure now.
                //<Data>
                //  <desktop>1</desktop>
                //  <documents>1</documents>
                //  <bookmarks>1</bookmarks>
                //<CustomItems>

                //</CustomItems>
                //</Data>
                XmlNode dataElement = policyDoc.CreateElement("Data");

                foreach (KeyValuePair<string, int> kvPair in checkBoxes)
                {
                    // Keys become element names, so each key must be a valid XML name or
                    // CreateElement throws and the method returns false. Values are written as
                    // integers, and 1 marks a checked category.
                    XmlElement checkElem = policyDoc.CreateElement(kvPair.Key);
                    checkElem.InnerText = kvPair.Value.ToString();
                    dataElement.AppendChild(checkElem);

                    if (kvPair.Value == 1)
                    {
                        CoreStaticMembers.ologger.LogToFile("Adding desktop selection");
                        // Category keys are matched case-insensitively. A key that matches none
                        // still gets its element but contributes no filters. Each branch expands
                        // the category's data objects into lower-cased FileFilter entries; folders
                        // get a trailing separator, and an include mask becomes an extension list.
                        if (kvPair.Key.Equals("desktop", StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Desktop))
                            {
                                foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                {
                                    if (!String.IsNullOrEmpty(dpath.stPath))
                                    {
                                        LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                        filter.Path = dpath.stPath.ToLower();
                                        filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = PathHelper.AddBS(filter.Path);
                                        }
                                        // Only include masks become filter masks; an exclude mask
                                        // leaves the filter covering the whole path.
                                        if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                        }
                                        // These filters are used only later in this method, to
                                        // decide which cold-storage items are already covered.
                                        exludedFolders.Add(filter);
                                    }
                                }
                            }
                        }
                        else
                            if (kvPair.Key.Equals("mail", StringComparison.CurrentCultureIgnoreCase))
                            {
                                CoreStaticMembers.ologger.LogToFile("Adding mail selection");
                                foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.EmailClients))
                                {
                                    foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(dpath.stPath))
                                        {
                                            LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                            filter.Path = dpath.stPath.ToLower();
                                            filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                            if (filter.bIsFolder)
                                            {
                                                filter.Path = PathHelper.AddBS(filter.Path);
                                            }
                                            if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                            {
                                                filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                            }
                                            exludedFolders.Add(filter);
                                        }
                                    }
                                }
                            }
                            else
                                if (kvPair.Key.Equals("documents", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Adding docs selection");
                                    foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.MyDocuments))
                                    {
                                        foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                        {
                                            if (!String.IsNullOrEmpty(dpath.stPath))
                                            {
                                                LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                filter.Path = dpath.stPath.ToLower();
                                                filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                if (filter.bIsFolder)
                                                {
                                                    filter.Path = PathHelper.AddBS(filter.Path);
                                                }
                                                if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                {
                                                    filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                }
                                                exludedFolders.Add(filter);
                                            }
                                        }
                                    }
                                }
                                else
                                    if (kvPair.Key.Equals("bookmarks", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Adding bookmarks selection");
                                        foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Bookmarks_Favorites))
                                        {
                                            foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                            {
                                                if (!String.IsNullOrEmpty(dpath.stPath))
                                                {
                                                    LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                    filter.Path = dpath.stPath.ToLower();
                                                    filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                    if (filter.bIsFolder)
                                                    {
                                                        filter.Path = PathHelper.AddBS(filter.Path);
                                                    }
                                                    if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                    {
                                                        filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                    }
                                                    exludedFolders.Add(filter);
                                                }
                                            }
                                        }
                                    }
                                    else
                                        if (kvPair.Key.Equals("Photos", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Adding Photos selection");
                                            foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.MyPictures))
                                            {
                                                foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                {
                                                    if (!String.IsNullOrEmpty(dpath.stPath))
                                                    {
                                                        LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                        filter.Path = dpath.stPath.ToLower();
                                                        filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                        if (filter.bIsFolder)
                                                        {
                                                            filter.Path = PathHelper.AddBS(filter.Path);
                                                        }
                                                        if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                        {
                                                            filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                        }
                                                        exludedFolders.Add(filter);

                                                    }
                                                }
                                            }
                                        }
                                        else
                                            if (kvPair.Key.Equals("Music", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Adding Music selection");
                                                foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.MyMusic))
                                                {
                                                    foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                    {
                                                        if (!String.IsNullOrEmpty(dpath.stPath))
                                                        {
                                                            LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                            filter.Path = dpath.stPath.ToLower();
                                                            filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                            if (filter.bIsFolder)
                                                            {
                                                                filter.Path = PathHelper.AddBS(filter.Path);
                                                            }
                                                            if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                            {
                                                                filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                            }
                                                            exludedFolders.Add(filter);

                                                        }
                                                    }
                                                }
                                            }
                                            else
                                                if (kvPair.Key.Equals("Videos", StringComparison.CurrentCultureIgnoreCase))
                                                {
                                                    CoreStaticMembers.ologger.LogToFile("Adding Videos selection");
                                                    foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Videos))
                                                    {
                                                        foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                        {
                                                            if (!String.IsNullOrEmpty(dpath.stPath))
                                                            {
                                                                LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                                filter.Path = dpath.stPath.ToLower();
                                                                filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                                if (filter.bIsFolder)
                                                                {
                                                                    filter.Path = PathHelper.AddBS(filter.Path);
                                                                }
                                                                if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                                {
                                                                    filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                                }
                                                                exludedFolders.Add(filter);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                    if (kvPair.Key.Equals("Office", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Adding Office selection");
                                                        foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Office))
                                                        {
                                                            foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                            {
                                                                if (!String.IsNullOrEmpty(dpath.stPath))
                                                                {
                                                                    LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                                    filter.Path = dpath.stPath.ToLower();
                                                                    filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                                    if (filter.bIsFolder)
                                                                    {
                                                                        filter.Path = PathHelper.AddBS(filter.Path);
                                                                    }
                                                                    if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                                    {
                                                                        filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                                    }
                                                                    exludedFolders.Add(filter);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                        if (kvPair.Key.Equals("Financial", StringComparison.CurrentCultureIgnoreCase))
                                                        {
                                                            CoreStaticMembers.ologger.LogToFile("Adding Finc selection");
                                                            foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Financial))
                                                            {
                                                                foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                                {
                                                                    if (!String.IsNullOrEmpty(dpath.stPath))
                                                                    {
                                                                        LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                                        filter.Path = dpath.stPath.ToLower();
                                                                        filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                                        if (filter.bIsFolder)
                                                                        {
                                                                            filter.Path = PathHelper.AddBS(filter.Path);
                                                                        }
                                                                        if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                                        {
                                                                            filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                                        }
                                                                        exludedFolders.Add(filter);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                            if (kvPair.Key.Equals("Books", StringComparison.CurrentCultureIgnoreCase))
                                                            {
                                                                CoreStaticMembers.ologger.LogToFile("Adding Books selection");
                                                                foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Books))
                                                                {
                                                                    foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                                    {
                                                                        if (!String.IsNullOrEmpty(dpath.stPath))
                                                                        {
                                                                            LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                                            filter.Path = dpath.stPath.ToLower();
                                                                            filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                                            if (filter.bIsFolder)
                                                                            {
                                                                                filter.Path = PathHelper.AddBS(filter.Path);
                                                                            }
                                                                            if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                                            {
                                                                                filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                                            }
                                                                            exludedFolders.Add(filter);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else //misc
                                                                if (kvPair.Key.Equals("Miscellaneous", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    CoreStaticMembers.ologger.LogToFile("Adding Miscellaneous selection");
                                                                    foreach (ZDataObj dataObj in new DalvoniaDataManager().GetDataObject(DalvoniaData.Misc))
                                                                    {
                                                                        foreach (ZDataObj.ZPath dpath in dataObj.DataPaths)
                                                                        {
                                                                            if (!String.IsNullOrEmpty(dpath.stPath))
                                                                            {
                                                                                LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                                                                filter.Path = dpath.stPath.ToLower();
                                                                                filter.bIsFolder = dpath.type == ZDataObj.ZPath.PathType.folder;
                                                                                if (filter.bIsFolder)
                                                                                {
                                                                                    filter.Path = PathHelper.AddBS(filter.Path);
                                                                                }
                                                                                if (dataObj.Mask.type == ZDataObj.ZMask.MaskType.include && !string.IsNullOrEmpty(dataObj.Mask.stMask))
                                                                                {
                                                                                    filter.Mask = ScanOptions.GenerateExtensionsList(dataObj.Mask.stMask);
                                                                                }
                                                                                exludedFolders.Add(filter);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                    }
                }

                //create a separate excluded items for custom nodes
                XmlNode excludedItems = policyDoc.CreateElement("CustomExcludeItems");
                // CustomExcludeItems is always written with one empty item element, and
                // ComparePolicies compares it by position.
                XmlNode item = policyDoc.CreateElement("item");
                item.InnerText = "";
                excludedItems.AppendChild(item);
                dataElement.AppendChild(excludedItems);

                XmlNode CustomNode = policyDoc.CreateElement("CustomItems");

                XmlDocument local_data = new XmlDocument();
                try
                {
                    // Data.xml is read to learn whether a custom path was already stored as a file
                    // or a folder. If loading fails the document stays empty, and HasChildNodes is
                    // false below.
                    local_data.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                }
                catch { }

                if (FilesFoldersList != null)
                {

                    CoreStaticMembers.ologger.LogToFile("Adding Files/Folders selection");
                    // Duplicates are removed by exact, case-sensitive string match, so C:\A and
                    // c:\a are both kept.
                    Dictionary<string, bool> itemGuard = new Dictionary<string, bool>(FilesFoldersList.Count);
                    foreach (string itDet in FilesFoldersList)
                    {
                        //make sure a path is inserten once for remoing dublicates
                        bool dummy = false;
                        if (!itemGuard.TryGetValue(itDet, out dummy))
                        {
                            itemGuard[itDet] = true;
                            // The element name is itemCS for free accounts and when settings are
                            // left unchanged, and item otherwise.
                            XmlElement itemElement = policyDoc.CreateElement((bIsFreeAccount || bLeaveSettingsUnchanged) ? "itemCS" : "item");
                            itemElement.InnerText = itDet;
                            CustomNode.AppendChild(itemElement);

                            // The path is looked up both as given and with a separator appended,
                            // since Data.xml may store folders with a trailing separator.
                            string local_item_path_att = Settings.XPathLiteral(itDet);
                            string local_item_path_folder = Settings.XPathLiteral(itDet + System.IO.Path.DirectorySeparatorChar);

                            if (!bIsFreeAccount && !bLeaveSettingsUnchanged)
                            {
                                bool IsFolder = false;

                                // Filters are built only when Data.xml loaded with content;
                                // otherwise the item is written to the policy without a filter.
                                if (local_data.HasChildNodes)
                                {
                                    if (local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]") != null || local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_folder + "]") != null)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("ApplyDataonPolicy Adding File/Folder (already exists in old data.xml");
                                        if (local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]") != null)
                                        {
                                            XmlNode AlreadyDataElement = local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]");
                                            if (AlreadyDataElement != null)
                                            {
                                                // A stored type of "0" means a file and any other
                                                // value a folder. The type attribute must exist, or
                                                // the access throws and the method returns false.
                                                IsFolder = (AlreadyDataElement.Attributes["type"].Value != "0");
                                            }

                                        }
                                        else
                                        {
                                            XmlNode AlreadyDataElement = local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_folder + "]");
                                            if (AlreadyDataElement != null && AlreadyDataElement.Attributes != null)
                                            {
                                                IsFolder = (AlreadyDataElement.Attributes["type"].Value != "0");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For a path not in Data.xml, a trailing separator marks a
                                        // folder; otherwise File.Exists and Directory.Exists
                                        // decide, and a path that exists as neither stays a file.
                                        if (itDet.EndsWith(Path.AltDirectorySeparatorChar + "") || itDet.EndsWith(Path.DirectorySeparatorChar + ""))
                                        {
                                            IsFolder = true;
                                        }
                                        else
                                            if (File.Exists(itDet))
                                            {
                                                IsFolder = false;
                                            }
                                            else
                                            {
                                                if (itDet.EndsWith(Path.AltDirectorySeparatorChar + "") || itDet.EndsWith(Path.DirectorySeparatorChar + ""))
                                                {
                                                    IsFolder = true;
                                                }
                                                else
                                                    if (File.Exists(itDet))
                                                    {
                                                        IsFolder = false;
                                                    }
                                                    else
                                                        if (Directory.Exists(itDet))
                                                        {
                                                            IsFolder = true;
                                                        }
                                            }
                                    }
                                    if (!string.IsNullOrEmpty(itDet))
                                    {
                                        LanreNor.FileFilter filter = new LanreNor.FileFilter(); ;
                                        filter.Path = itDet.ToLower();
                                        if (IsFolder)
                                        {
                                            filter.Path = PathHelper.AddBS(filter.Path);
                                        }
                                        filter.bIsFolder = IsFolder;
                                        exludedFolders.Add(filter);
                                    }
                                }
                            }
                        }
                    }
                }

                if (ocrItems != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Adding OCR selection");

                    // OCR items are deduplicated by exact path and written as itemOCR with the
                    // language as a number. Each also becomes an OCR-flagged filter whose mask is
                    // the configured OCR extensions.
                    Dictionary<string, bool> itemGuard = new Dictionary<string, bool>(ocrItems.Count);
                    List<string> OCRFilesToKeep = new List<string>();
                    List<string> OCRFoldersToKeep = new List<string>();
                    foreach (OCRObjects ocrItem in ocrItems)
                    {
                        CoreStaticMembers.ologger.LogToFile("Adding OCR path: " + ocrItem.Path);

                        //make sure a path is inserten once for remoing dublicates
                        bool dummy = false;
                        if (!itemGuard.TryGetValue(ocrItem.Path, out dummy))
                        {
                            itemGuard[ocrItem.Path] = true;

                            XmlElement itemOCRElement = policyDoc.CreateElement("itemOCR");
                            itemOCRElement.InnerText = ocrItem.Path;
                            itemOCRElement.SetAttribute("language", ((long)ocrItem.Language).ToString());
                            CustomNode.AppendChild(itemOCRElement);

                            if (!string.IsNullOrEmpty(ocrItem.Path))
                            {
                                LanreNor.FileFilter filter = new LanreNor.FileFilter();
                                filter.Path = ocrItem.Path.ToLower();
                                if (ocrItem.IsFolder)
                                {
                                    filter.Path = PathHelper.AddBS(filter.Path);
                                }
                                filter.bIsFolder = ocrItem.IsFolder;
                                filter.bIsOCR = true;
                                filter.OCRlanguage = ocrItem.Language;
                                filter.Mask = _settingsObj._OnlineSettings.OCRExtensions;
                                exludedFolders.Add(filter);
                            }

                            if (ocrItem.IsFolder) OCRFoldersToKeep.Add(ocrItem.Path);
                            else OCRFilesToKeep.Add(ocrItem.Path);

                            CoreStaticMembers.ologger.LogToFile("OCR path added successfully");


                        }
                    }

                    // cleanout the rest of non ocr versions
                    if (OCRFoldersToKeep.Count > 0)
                    {
                        try
                        {
                            // DeleteNonOCRDirectories and DeleteNonOCRFiles are called with the
                            // kept OCR paths; failures are ignored, so the policy is still saved.
                            CoreStaticMembers.oVersioningManager.DeleteNonOCRDirectories(OCRFoldersToKeep);
                        }
                        catch (Exception exv)
                        { }
                    }

                    if (OCRFilesToKeep.Count > 0)
                    {
                        try
                        {
                            CoreStaticMembers.oVersioningManager.DeleteNonOCRFiles(OCRFilesToKeep);
                        }
                        catch (Exception exv)
                        { }
                    }
                }

                #region cold Storage

                // Cold-storage items are considered only for accounts whose custom items were
                // turned into filters above.
                if (FilesFoldersListColdStorage != null && bIsFreeAccount == false && bLeaveSettingsUnchanged == false)
                {
                    CoreStaticMembers.ologger.LogToFile("Adding Cold Storage selection");

                    // for cold storage (local)
                    foreach (ColdStorageDataObject csdata in FilesFoldersListColdStorage)
                    {
                        if (!String.IsNullOrEmpty(csdata.Path))
                        {
                            string itDet = csdata.Path;
                            bool skippAdding = false;
                            bool IsFolder = false;
                            string local_item_path_att = Settings.XPathLiteral(itDet);
                            string local_item_path_folder = Settings.XPathLiteral(itDet + System.IO.Path.DirectorySeparatorChar);
                            // The same file-or-folder decision as for custom items. When Data.xml
                            // did not load, IsFolder stays false.
                            if (local_data.HasChildNodes)
                            {
                                if (local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]") != null || local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_folder + "]") != null)
                                {
                                    if (local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]") != null)
                                    {
                                        XmlNode AlreadyDataElement = local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_att + "]");
                                        if (AlreadyDataElement != null)
                                        {
                                            IsFolder = (AlreadyDataElement.Attributes["type"].Value != "0");
                                        }
                                    }
                                    else
                                    {
                                        XmlNode AlreadyDataElement = local_data.SelectSingleNode("Data/Item[@path=" + local_item_path_folder + "]");
                                        if (AlreadyDataElement != null)
                                        {
                                            IsFolder = (AlreadyDataElement.Attributes["type"].Value != "0");
                                        }
                                    }
                                }
                                else
                                {
                                    if (itDet.EndsWith(Path.AltDirectorySeparatorChar + "") || itDet.EndsWith(Path.DirectorySeparatorChar + ""))
                                    {
                                        IsFolder = true;
                                    }
                                    else
                                        if (File.Exists(itDet))
                                        {
                                            IsFolder = false;
                                        }
                                        else
                                            if (Directory.Exists(itDet))
                                            {
                                                IsFolder = true;
                                            }
                                }
                            }


                            // A folder gets a trailing separator, so that the prefix test below
                            // compares it against folder filters, which also end with one.
                            if (IsFolder)
                            {
                                itDet = PathHelper.AddBS(itDet);
                            }
                            // An item is skipped when covered. A folder filter without masks
                            // covers anything whose path starts with the filter path, ignoring
                            // case; a folder filter with masks covers only files beneath it whose
                            // extension equals a mask; a file filter covers only an exactly equal
                            // path. Example: filter c:\docs\ with mask .pdf skips C:\Docs\a.PDF
                            // but keeps C:\Docs\a.txt and C:\Docs\sub\. Matching needs mask
                            // entries in the dotted form that GetExtension returns.
                            foreach (LanreNor.FileFilter filter in exludedFolders)
                            {
                                if (filter.bIsFolder)
                                {
                                    // Compares the first filter.Path.Length characters; when the
                                    // item is shorter than the filter path the comparison is
                                    // nonzero and nothing is skipped.
                                    if (String.Compare(filter.Path, 0, itDet, 0, filter.Path.Length, true) == 0)
                                    {
                                        if (filter.Mask != null && filter.Mask.Count > 0)
                                        {
                                            //only file can be subfiles
                                            if (IsFolder)
                                            {
                                                //not a file so we only hit if no general mask
                                                continue;
                                            }
                                            foreach (string mask in filter.Mask)
                                            {
                                                if (!String.IsNullOrEmpty(mask))
                                                {
                                                    string ext = Path.GetExtension(itDet);
                                                    if (String.Compare(mask, ext, true) == 0)
                                                    {
                                                        skippAdding = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            skippAdding = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    if (String.Compare(filter.Path, itDet, true) == 0)
                                    {
                                        skippAdding = true;
                                        break;
                                    }
                                }
                            }

                            if (!skippAdding)
                            {
                                XmlElement itemElement = policyDoc.CreateElement("itemCS");
                                // The item text is the path followed by whatever csdata.GetTags
                                // returns.
                                itemElement.InnerText = itDet + csdata.GetTags();
                                CustomNode.AppendChild(itemElement);
                            }
                        }

                    }
                }
                #endregion //cold Storage

                dataElement.AppendChild(CustomNode);
                try
                {
                    // The cold smart-selection set is stored as its integer value in a CSSS
                    // element under CustomItems; None writes nothing.
                    if (ColdStorageSSTypes != DalvoniaDataManager.DalvoniaData.None)
                    {
                        XmlElement ColdStorageAplict = policyDoc.CreateElement("CSSS");
                        ColdStorageAplict.InnerText = Convert.ToInt32(ColdStorageSSTypes).ToString();
                        CustomNode.AppendChild(ColdStorageAplict);
                    }
                }
                catch (Exception ex) { }

                // empty global exclude node not used
                XmlNode GlobalExclude = policyDoc.CreateElement("GlobalExclude");
                // GlobalExclude is written empty.
                dataElement.AppendChild(GlobalExclude);

                //now appling on the policy DOC
                policyDoc.GetElementsByTagName("Policy")[0].AppendChild(dataElement);

                // Saved with XmlDocument.Save directly; Data.xml is then regenerated from the
                // saved policy.
                policyDoc.Save(_settingsObj._DalvoniaPaths.PolicyXMLPath);

                #endregion
                #endregion
                
                vGenerateDataXML();
                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception generating data xml: ", e);
                return false;
            }
        }

        /// <summary>
        /// this function replace the value in the policy xml about the settings that are allowed to be edited by the user
        /// and applies them on the configuration
        /// </summary>
        /// <returns></returns>
        public bool ApplySettingsonPolicy()
        {

            // Builds a Settings node from the current config values for the user-editable keys and
            // merges it into the saved policy: an existing child with the same name is replaced, a
            // missing one is appended, and all other children stay as they are. The policy is
            // saved and the same values are loaded back into config. Returns true whenever it
            // finishes; load and save errors propagate.
            XmlDocument policyXML = new XmlDocument();
            policyXML.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            XmlNode settingsNode = policyXML.CreateElement("Settings");

            XmlElement CompressionElem = policyXML.CreateElement("Compression");
            CompressionElem.InnerText = _settingsObj.GetValue("AppConfig:Compression", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(CompressionElem);

            XmlElement GameModeElem = policyXML.CreateElement("GameMode");
            GameModeElem.InnerText = _settingsObj.GetValue("AppConfig:GameMode", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(GameModeElem);

            XmlElement CDPModeElem = policyXML.CreateElement("CDPMode");
            CDPModeElem.InnerText = _settingsObj.GetValue("AppConfig:CDPMode", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(CDPModeElem);

            XmlElement EnableAutoExcludeElem = policyXML.CreateElement("EnableAutoExclude");
            EnableAutoExcludeElem.InnerText = _settingsObj.GetValue("AppConfig:EnableAutoExclude", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableAutoExcludeElem);

            XmlElement AllowPauseElem = policyXML.CreateElement("AllowPause");
            AllowPauseElem.InnerText = _settingsObj.GetValue("AppConfig:AllowPause", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(AllowPauseElem);

            XmlElement AllowHiddenFilesElem = policyXML.CreateElement("AllowHiddenFiles");
            AllowHiddenFilesElem.InnerText = _settingsObj.GetValue("AppConfig:AllowHiddenFiles", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(AllowHiddenFilesElem);

            XmlElement AllowBackupMarkersElem = policyXML.CreateElement("AllowBackupMarkers");
            AllowBackupMarkersElem.InnerText = _settingsObj.GetValue("AppConfig:AllowBackupMarkers", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(AllowBackupMarkersElem);

            XmlElement AllowBatteryModeElem = policyXML.CreateElement("AllowBatteryMode");
            AllowBatteryModeElem.InnerText = _settingsObj.GetValue("AppConfig:AllowBatteryMode", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(AllowBatteryModeElem);

            XmlElement EnableContextMenuElem = policyXML.CreateElement("EnableContextMenu");
            EnableContextMenuElem.InnerText = _settingsObj.GetValue("AppConfig:EnableContextMenu", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableContextMenuElem);

            XmlElement EnableCMIncludeElem = policyXML.CreateElement("EnableCMInclude");
            EnableCMIncludeElem.InnerText = _settingsObj.GetValue("AppConfig:EnableCMInclude", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableCMIncludeElem);

            XmlElement EnableCMExcludeElem = policyXML.CreateElement("EnableCMExclude");
            EnableCMExcludeElem.InnerText = _settingsObj.GetValue("AppConfig:EnableCMExclude", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableCMExcludeElem);

            XmlElement RunBackupNowElem = policyXML.CreateElement("RunBackupNow");
            RunBackupNowElem.InnerText = _settingsObj.GetValue("AppConfig:RunBackupNow", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(RunBackupNowElem);

            XmlElement BlockLevelExtElem = policyXML.CreateElement("BlockLevelExt");
            BlockLevelExtElem.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelExt", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(BlockLevelExtElem);

            XmlElement ForcedVssExtElem = policyXML.CreateElement("ForcedVssExt");
            ForcedVssExtElem.InnerText = _settingsObj.GetValue("AppConfig:ForcedVssExt", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ForcedVssExtElem);

            XmlElement ThrottleEnabledElem = policyXML.CreateElement("ThrottleEnabled");
            ThrottleEnabledElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEnabled", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ThrottleEnabledElem);

            XmlElement ThrottleSpeedBytesElem = policyXML.CreateElement("ThrottleSpeedBytes");
            ThrottleSpeedBytesElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleSpeedBytes", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ThrottleSpeedBytesElem);

            XmlElement EnableTimedThrottlingElem = policyXML.CreateElement("EnableTimedThrottling");
            EnableTimedThrottlingElem.InnerText = _settingsObj.GetValue("AppConfig:EnableTimedThrottling", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableTimedThrottlingElem);

            XmlElement ThrottleStartTimeElem = policyXML.CreateElement("ThrottleStartTime");
            ThrottleStartTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleStartTime", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ThrottleStartTimeElem);

            XmlElement ThrottleEndTimeElem = policyXML.CreateElement("ThrottleEndTime");
            ThrottleEndTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEndTime", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ThrottleEndTimeElem);

            XmlElement EnableBackupIntervalElem = policyXML.CreateElement("EnableBackupInterval");
            EnableBackupIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:EnableBackupInterval", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(EnableBackupIntervalElem);

            XmlElement BackupIntervalElem = policyXML.CreateElement("BackupInterval");
            BackupIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:BackupInterval", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(BackupIntervalElem);

            XmlElement ScheduleStartTimeElem = policyXML.CreateElement("ScheduleStartTime");
            ScheduleStartTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleStartTime", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ScheduleStartTimeElem);

            XmlElement ScheduleEndTimeElem = policyXML.CreateElement("ScheduleEndTime");
            ScheduleEndTimeElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleEndTime", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ScheduleEndTimeElem);

            XmlElement ScheduleDaysElem = policyXML.CreateElement("ScheduleDays");
            ScheduleDaysElem.InnerText = _settingsObj.GetValue("AppConfig:ScheduleDays", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(ScheduleDaysElem);

            XmlElement BlockLevelIntervalElem = policyXML.CreateElement("BlockLevelInterval");
            BlockLevelIntervalElem.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelInterval", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(BlockLevelIntervalElem);

            XmlElement LogElem = policyXML.CreateElement("EnableLog");
            LogElem.InnerText = _settingsObj.GetValue("AppConfig:EnableLog", Settings.SettingsType.Config).ToString();
            settingsNode.AppendChild(LogElem);

            // If the policy has no Settings section at all, the freshly built node is appended as
            // a whole.
            XmlNode oldSettingsNode = policyXML.SelectSingleNode("Policy/Settings");
            if (oldSettingsNode == null)
            {
                policyXML.GetElementsByTagName("Policy")[0].AppendChild(settingsNode);
            }
            else
            {
                foreach (XmlNode child in settingsNode.ChildNodes)
                {
                    XmlNode oldChild = oldSettingsNode.SelectSingleNode(child.Name);
                    // Clones are inserted so that settingsNode keeps its children while they are
                    // being enumerated; inserting the originals would move them out of the
                    // collection in the middle of the loop.
                    if (oldChild != null) oldSettingsNode.ReplaceChild(child.Clone(), oldChild);
                    else oldSettingsNode.AppendChild(child.Clone());
                }
            }
            Settings.SaveXml(policyXML, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            // Whether settingsNode was appended to the policy or only cloned from, its OuterXml is
            // the same.
            _settingsObj.LoadConfigXML(settingsNode.OuterXml, false, false);

            return true;
        }

        /// <summary>
        /// Sets the ext text of the editable smart-selection entry whose guihtml attribute equals
        /// the type's enum name, then saves. An unknown type changes nothing, but the file is still
        /// rewritten. ResetSmartSelectionExclude undoes the change from the shipped copy.
        /// </summary>
        public void EditSmartSelectionExclude(string ext, DataSelectionType type)
        {
            XmlDocument SmartSelectionEditableXml = new XmlDocument();
            SmartSelectionEditableXml.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);

            string local_type = Settings.XPathLiteral(type.ToString());
            XmlNode xn = SmartSelectionEditableXml.SelectSingleNode("smartdata/data[@guihtml=" + local_type + "]/item/ext");
            if (xn != null)
            {
                xn.InnerText = ext;
            }

            Settings.SaveXml(SmartSelectionEditableXml, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
        }

        /// <summary>
        /// Returns the editable entry's ext text for the type, or an empty string when no such
        /// entry exists.
        /// </summary>
        public string GetSmartSelectionExclude(DataSelectionType type)
        {
            XmlDocument SmartSelectionEditableXml = new XmlDocument();
            SmartSelectionEditableXml.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            string local_type = Settings.XPathLiteral(type.ToString());
            XmlNode xn = SmartSelectionEditableXml.SelectSingleNode("smartdata/data[@guihtml=" + local_type + "]/item/ext");
            if (xn != null)
            {
                return xn.InnerText;
            }
            return "";
        }

        /// <summary>
        /// Copies the ext text of the matching entry from the default smart-selection file into the
        /// editable one. Nothing is written when the default file has no such entry; if only the
        /// editable file lacks it, that file is saved unchanged.
        /// </summary>
        public void ResetSmartSelectionExclude(DataSelectionType type)
        {
            XmlDocument SmartSelectionDefaultXml = new XmlDocument();
            SmartSelectionDefaultXml.Load(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath);

            string local_type = Settings.XPathLiteral(type.ToString());
            XmlNode xn = SmartSelectionDefaultXml.SelectSingleNode("smartdata/data[@guihtml=" + local_type + "]/item/ext");

            if (xn != null)
            {
                string fromSmartSelection = xn.InnerText;
                XmlDocument SmartSelectionEditableXml = new XmlDocument();
                SmartSelectionEditableXml.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
                XmlNode ssxml = SmartSelectionEditableXml.SelectSingleNode("smartdata/data[@guihtml=" + local_type + "]/item/ext");
                {
                    if (ssxml != null)
                    {
                        ssxml.InnerText = fromSmartSelection;
                    }
                }

                Settings.SaveXml(SmartSelectionEditableXml, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);

            }
        }

        /// <summary>
        /// Regenerates Data.xml from the current policy through DataXMLGenerator. When the online
        /// settings enable intelligent mode with OCR, the generator's OCR rules are first passed to
        /// ApplyOCROnDB. The method is static, so ApplyPolicy, ApplyDataonPolicy and outside
        /// callers all share it.
        /// </summary>
        public static void vGenerateDataXML(bool bApplyOCRRules = true)
        {
            CoreStaticMembers.ologger.LogToFile("Generating DataXML");
            DataXMLGenerator dataXmlGenerator = new DataXMLGenerator(true);
            dataXmlGenerator.vParsePolicy();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                List<SingleRuleItem> ocrRules = dataXmlGenerator.GetOCRRules();
                if (ocrRules != null && ocrRules.Count > 0)
                {
                    ApplyOCROnDB(ocrRules);
                }
            }
            dataXmlGenerator.vGenerateDataXML(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
        }

        /// <summary>
        /// Splits the OCR rules into directory and file paths, keeping each path once, and passes
        /// each list to the matching DeleteNonOCR call. A rule that throws while being classified
        /// is skipped, and deletion errors are ignored.
        /// </summary>
        static void ApplyOCROnDB(List<SingleRuleItem> ocrRules)
        {
            List<string> filesToDeleteDB = new List<string>();
            List<string> foldersToDeleteDB = new List<string>();
            foreach (SingleRuleItem rule in ocrRules)
            {
                try
                {
                    if (rule.isDirectory())
                    {
                        if (!foldersToDeleteDB.Contains(rule.m_sItemPath))
                        {
                            foldersToDeleteDB.Add(rule.m_sItemPath);
                        }
                    }
                    else
                    {
                        if (!filesToDeleteDB.Contains(rule.m_sItemPath))
                        {
                            filesToDeleteDB.Add(rule.m_sItemPath);
                        }
                    }
                }
                catch (Exception ek)
                { }
            }

            if (filesToDeleteDB != null && filesToDeleteDB.Count > 0)
            {
                try
                {

                    CoreStaticMembers.oVersioningManager.DeleteNonOCRFiles(filesToDeleteDB);
                }
                catch (Exception ek)
                { }
            }

            if (foldersToDeleteDB != null && foldersToDeleteDB.Count > 0)
            {
                try
                {
                    CoreStaticMembers.oVersioningManager.DeleteNonOCRDirectories(foldersToDeleteDB);
                }
                catch (Exception ek)
                { }
            }

        }

        /// <summary>
        /// On Windows, returns the parent of the common desktop folder, so C:\Users\Public\Desktop
        /// gives C:\Users\Public; on macOS it returns a fixed path. Any failure, including an empty
        /// shell result, gives an empty string, which never matches a profile folder in the
        /// generators.
        /// </summary>
        private static string GetAllUsersFolder()
        {
            //until the Apple.SpecialFolder.CommonApplicationData is fixed, hard code the value
            if (Platform.IsMacRunning()) return "/Users/Shared";


            try
            {
                StringBuilder path = new StringBuilder(259);
                int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
                Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DESKTOPDIRECTORY, IntPtr.Zero, 0, path);
                return Directory.GetParent(path.ToString()).FullName;
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// PathCanonicalize from shlwapi writes the path with its . and .. segments resolved into
        /// dst and returns false on failure.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool PathCanonicalize([Out] StringBuilder dst, string src);

        /// <summary>
        /// Returns the canonical form, or the input unchanged when the call fails. The output
        /// buffer holds 260 characters. Example: C:\a\.\b\..\c gives C:\a\c.
        /// </summary>
        public static string MyPathCanonicalize(string path)
        {
            StringBuilder outParameter = new StringBuilder(260);        
            if (!PathCanonicalize(outParameter, path)) return path;	
            return outParameter.ToString();
        }

        #region Registry

        /// <summary>
        /// Brings Explorer's overlay and context-menu extensions in line with the two flags.
        /// Registration is detected from the default value of each extension's CLSID key, where
        /// null means absent. An extension is registered only when it is absent and wanted, and
        /// unregistered only when it is present and unwanted. If anything changed, Explorer is
        /// restarted through SetupHelper with a wait of up to 15000 ms. Does nothing in the intelli
        /// build; failures are logged.
        /// </summary>
        public static void ApplyOnRegistry(bool IsInstallOverLay, bool IsInstallContextMenu)
        {
            if (_settingsObj.IsIntelli()) return;
            string CurrentKeyOverlay = ReadRegistery(Registry.ClassesRoot, @"CLSID\{9DB6687B-FDB2-4284-AF2A-4562D4EB371D}", "");
            string CurrentKeyContextMenu = ReadRegistery(Registry.ClassesRoot, @"CLSID\{88DE42CC-760E-4BF4-B305-0B0B9374A7E3}", "");

            bool bRestartExplorer = false;

            if (CurrentKeyOverlay == null)
            {
                if (IsInstallOverLay)
                {
                    try
                    {
                        // Regsvr32 runs silently and is waited for, so the Explorer restart below
                        // happens only after registration has finished.
                        System.Diagnostics.Process.Start("Regsvr32", "/s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "Overlay.dll\"").WaitForExit();
                        bRestartExplorer = true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed registering overlay", e);
                    }
                }
            }
            else
            {
                if (IsInstallOverLay == false)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", "/u /s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "Overlay.dll\"").WaitForExit();
                        bRestartExplorer = true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed unregistering overlay", e);
                    }
                }
            }

            if (CurrentKeyContextMenu == null)
            {
                if (IsInstallContextMenu)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", "/s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "ContextMenu.dll\"").WaitForExit();
                        bRestartExplorer = true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed registering context menu", e);
                    }
                }
            }
            else
            {
                if (IsInstallContextMenu == false)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", "/u /s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "ContextMenu.dll\"").WaitForExit();
                        bRestartExplorer = true;
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed unregistering Context Menu", e);
                    }
                }
            }

            // Explorer is restarted at most once, even when both extensions changed.
            if (bRestartExplorer)
            {
                try
                {
                    System.Diagnostics.Process.Start("\"" + _settingsObj._DalvoniaPaths.RootDirectory + "SetupHelper.exe\"", " -w -p \"" + _settingsObj._DalvoniaPaths.RootDirectory + "GSRunAsUser.exe\" -restart explorer.exe").WaitForExit(15000);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed restarting explorer.exe", e);
                }
            }
        }

        /// <summary>
        /// Reads a value under Application as a string, or null when the key or the value is
        /// missing or reading fails. In system-backup mode the hive argument is replaced by
        /// LocalMachine. The name is upper-cased before lookup; registry value names are
        /// case-insensitive, so the same value is found, and an empty name reads the key's default
        /// value.
        /// </summary>
        public static string ReadRegistery(RegistryKey rk, string Application, string KeyName)
        {

            if (Settings.GetInstance().IsSystemBackup())
            {
                rk = Registry.LocalMachine;
            }
            RegistryKey TheKey = rk.OpenSubKey(Application);
            if (TheKey == null) return null;
            try
            {
                // GetValue returns null for a missing value, ToString then throws, and the catch
                // turns that into a null result after closing the key.
                string KeyValue = TheKey.GetValue(KeyName.ToUpper()).ToString();
                TheKey.Close();
                return KeyValue;
            }
            catch (Exception ex)
            {
                TheKey.Close();
                return null;
            }
        }

        /// <summary>
        /// Adds or removes a Run value named after the product (the branded name or the default)
        /// with a Restore suffix. It lives under CurrentUser, or under LocalMachine in
        /// system-backup mode. The command starts the QuavaNixAppName executable from RootDirectory
        /// through the launcher with -Delay. Failures are logged, and there is no return value.
        /// </summary>
        public static void WriteRestoreRunCommandInRegistry(bool bRemoveEntry = false)
        {

            InstallationFlag flag = Policy.GetInstallationPolicy();

            RegistryKey installMode = Microsoft.Win32.Registry.CurrentUser;
            if (Settings.GetInstance().IsSystemBackup())
            {
                installMode = Microsoft.Win32.Registry.LocalMachine;
            }

            string appname = Settings.GetInstance()._brandingVars.IsBranded ?
                Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            string regName = string.Format(@"{0} Restore", appname);


            if (bRemoveEntry)
            {
                CoreStaticMembers.ologger.LogError("Removing run command from registry");
                if (!DeleteFromRegistry(installMode, @"Software\Microsoft\Windows\CurrentVersion\Run", regName))
                {
                    CoreStaticMembers.ologger.LogError("Failed removing restore launch command from registry");
                    return;
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Writing run command to registry");

                // The command line is the quoted launcher path, then the quoted application path,
                // then -Delay; the quotes keep paths containing spaces intact.
                string runValue = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath, _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().QuavaNixAppName);

                if (!WriteToRegistry(installMode, @"Software\Microsoft\Windows\CurrentVersion\Run", regName, runValue))
                {
                    CoreStaticMembers.ologger.LogError("Failed writing restore launch command to registry");
                }
            }
        }

        /// <summary>
        /// Adds or removes the TRAY_NAME Run value that IsRunDalvoniaOnStartup checks. The hive
        /// follows the install mode: AllUsers or Undetermined use LocalMachine, CurrentUser uses
        /// CurrentUser, and PermissionError returns without any change; system-backup mode forces
        /// LocalMachine. The value starts MainExecName from RootDirectory through the launcher with
        /// -Delay. Exceptions are logged.
        /// </summary>
        public static void WriteRunCommandInRegistry(bool bRemoveEntry = false)
        {
            try
            {
                

                InstallationFlag flag = Policy.GetInstallationPolicy();


                //chnage the way registry settings are being applied based on policy regardless of version user i running
                RegistryKey installMode = Microsoft.Win32.Registry.LocalMachine;

                string appName = Settings.GetInstance().TRAY_NAME;
                switch (flag)
                {
                    case Policy.InstallationFlag.Undetermined:
                    case Policy.InstallationFlag.AllUsers:
                        {
                            installMode = Microsoft.Win32.Registry.LocalMachine;
                            break;
                        }
                    case Policy.InstallationFlag.CurrentUser:
                        {
                            installMode = Microsoft.Win32.Registry.CurrentUser;
                            break;
                        }
                    default:
                        {
                            CoreStaticMembers.ologger.LogError("Failed to determine installation mode from registry... Possible permission error, Will do no change to registry");
                            return;
                        }
                }
                if (Settings.GetInstance().IsSystemBackup())
                {
                    installMode = Microsoft.Win32.Registry.LocalMachine;
                }

                if (bRemoveEntry)
                {
                    CoreStaticMembers.ologger.LogError("Removing run command from registry");
                    if (!DeleteFromRegistry(installMode, @"Software\Microsoft\Windows\CurrentVersion\Run", appName))
                    {
                        CoreStaticMembers.ologger.LogError("Failed removing run command from registry");
                        return;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Writing run command to registry");



                    string runValue = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath, 
                        _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                    if (!WriteToRegistry(installMode, @"Software\Microsoft\Windows\CurrentVersion\Run", appName, runValue))
                    {
                        CoreStaticMembers.ologger.LogError("Failed writing run command to registry");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed writing run command to registry: ", ex);
            }
        }

        /// <summary>
        /// Ensures that a key exists: it opens the key writable and returns true, or otherwise
        /// creates it and returns whether creation produced a key. Exceptions from opening or
        /// creating propagate to the caller. System-backup mode redirects to LocalMachine.
        /// </summary>
        public static bool CreateRegistryKey(RegistryKey rk, string path)
        {
            if (Settings.GetInstance().IsSystemBackup())
            {
                rk = Registry.LocalMachine;
            }
            RegistryKey TheKey = rk.OpenSubKey(path, true);
            if (TheKey != null)
            {
                TheKey.Close();
                return true;
            }
            TheKey = rk.CreateSubKey(path, RegistryKeyPermissionCheck.Default);
            if (TheKey != null)
                TheKey.Close();
            return (TheKey != null);
        }

        /// <summary>
        /// Sets a string value on an existing key, returning false when the key cannot be opened
        /// writable or SetValue throws. The key is not created here, so callers that write under
        /// GZMK call CreateRegistryKey first.
        /// </summary>
        public static bool WriteToRegistry(RegistryKey rk, string Path, string KeyName, string value)
        {
            if (Settings.GetInstance().IsSystemBackup())
            {
                rk = Registry.LocalMachine;
            }
            RegistryKey Program = rk.OpenSubKey(Path, true);
            if (Program == null) return false;
            try
            {
                Program.SetValue(KeyName, value);

            }
            catch (Exception ex)
            {
                Program.Close();
                return false;
            }

            Program.Close();
            return true;
        }

        /// <summary>
        /// Deletes a value from an existing key. DeleteValue throws when the value does not exist,
        /// so removing an absent value returns false, the same result as a real failure.
        /// </summary>
        public static bool DeleteFromRegistry(RegistryKey rk, string Path, string KeyName)
        {
            if (Settings.GetInstance().IsSystemBackup())
            {
                rk = Registry.LocalMachine;
            }
            RegistryKey Program = rk.OpenSubKey(Path, true);
            if (Program == null) return false;
            try
            {
                Program.DeleteValue(KeyName);

            }
            catch (Exception ex)
            {
                Program.Close();
                return false;
            }

            Program.Close();
            return true;
        }

        /// <summary>
        /// Ensures the GZMK key under CurrentUser and stores the result of Settings.GetSHA for the
        /// passcode as the value Pass. Returns false if the key could not be ensured or the write
        /// failed.
        /// </summary>
        public static bool CreatePassCodeEntry(string passcode)
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool status = false;
            if (checker)
            {
                status = WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "Pass", Settings.GetSHA(passcode));
                CoreStaticMembers.ologger.LogToFile("PCode written to registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }
        /// <summary>
        /// Creates the GZMK key if needed, then deletes Pass. When no Pass value exists the result
        /// is false and the log reports Failed.
        /// </summary>
        public static bool RemovePassCodeEntry()
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool status = false;
            if (checker)
            {
                status = DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "Pass");
                CoreStaticMembers.ologger.LogToFile("PCode removed from registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// Writes UninstallLock = 1 under GZMK in CurrentUser; RemoveUninstallLock deletes it
        /// again.
        /// </summary>
        public static bool CreateUninstallLock()
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool status = false;
            if (checker)
            {
                status = WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock", "1");
                CoreStaticMembers.ologger.LogToFile("Uninstall Lock written to registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// Stores the required version as ForceUpdate in the LocalMachine GZMK key;
        /// IsMandatoryUpdate compares against it.
        /// </summary>
        public static bool CreateMandatoryUpdateLock(string versionNumber)
        {
            bool checker = CreateRegistryKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool status = false;
            if (checker)
            {
                status = WriteToRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate", versionNumber);
                CoreStaticMembers.ologger.LogToFile("Mandatory update Lock written to registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// True while a ForceUpdate version is stored and the given version is not newer than it.
        /// When the given version is newer, the lock is deleted, the config update fields are reset
        /// and saved, and false is returned. Example: stored 2.5.0 checked with 2.5.0 gives true;
        /// checked with 2.5.1 it clears the lock and gives false. Missing or unparseable versions
        /// give false, including single numbers such as 7 that Version.TryParse rejects, and so
        /// does any exception.
        /// </summary>
        public static bool IsMandatoryUpdate(string versionNumber)
        {
            try
            {
                if (CreateRegistryKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK") == true)
                {
                    string stVer = ReadRegistery(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate");

                    System.Version currentVer, forcedVer;
                    if (!string.IsNullOrEmpty(stVer) && Version.TryParse(stVer, out forcedVer) && Version.TryParse(versionNumber, out currentVer))
                    {
                        if (currentVer.CompareTo(forcedVer) > 0)
                        {
                            //no longer need the lock
                            DeleteFromRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate");

                            // Config is reloaded from disk first; the two update fields are then
                            // cleared and saved.
                            _settingsObj.LoadConfigXML(null, false, false);
                            _settingsObj._Configurations.MandatoryUpdateVersionNumber = "";
                            _settingsObj._Configurations.updateLevel = Configurations.UpdateLevel.Default;
                            _settingsObj.SaveConfig();
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Deletes UninstallLock; the result is false when the value was not present.
        /// </summary>
        public static bool RemoveUninstallLock()
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool status = false;
            if (checker)
            {
                status = DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock");
                CoreStaticMembers.ologger.LogToFile("Uninstall Lock removed from registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// Each SQL task is stored as a value named after the task, set to 1, under GZMK\SQLTasks
        /// in CurrentUser, or in LocalMachine in system-backup mode through the helpers.
        /// </summary>
        public static bool AddSQLBackupTask(string taskName)
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");
            bool status = false;
            if (checker)
            {
                status = WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks", taskName, "1");
                CoreStaticMembers.ologger.LogToFile("SQL task written to registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// Deletes the task's value; the result is false if it did not exist.
        /// </summary>
        public static bool RemoveSQLBackupTask(string taskName)
        {
            bool checker = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");
            bool status = false;
            if (checker)
            {
                status = DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks", taskName);
                CoreStaticMembers.ologger.LogToFile("SQL task removed from registry: " + (status ? "Success" : "Failed"));
            }
            return status;
        }

        /// <summary>
        /// Returns the value names under GZMK\SQLTasks as task names, or an empty list when the key
        /// is missing. It reads CurrentUser directly.
        /// </summary>
        public static List<String> GetSQLBackupTasks()
        {
            List<String> retval = new List<string>();

            RegistryKey tasksKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");
            if (tasksKey == null) return retval;
            String[] stNodeList = tasksKey.GetValueNames();
            tasksKey.Close();
            foreach (String prop in stNodeList)
            {
                retval.Add(prop);
            }

            return retval;
        }

        #endregion
    }

}
