/*
 * Holds the backup, throttling, TLS, block-level and logging options and applies new values sent
 * as XML. The constructor copies the live values from the Settings singleton, and ParseXML
 * overlays an XML document on such a copy, so elements the XML omits keep their live values.
 * ApplySettings compares the incoming XML with the saved copy. Only if they differ does it write
 * the values into the live configuration, rebuild the Windows scheduled tasks from it, store the
 * XML, and reload logging when that switch changed. The log check must read the configuration
 * before ApplyConfig overwrites it, and ApplySchedules must read it after.
 */
using System;
using System.IO;
using System.Xml;
using Dalvonia;
using Dalvonia.Scheduler;
using LanreNor;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleSettings : IEquatable<InvisibleSettings>
    {
        private InvisibleSettings _instance;

        public bool EnableBackupInterval { get; set; }
        public bool EnableScheduleEndTime { get; set; }
        public bool EnableThrottling { get; set; }
        public bool EnableScheduledThrottling { get; set; }
        public bool EnableSSL { get; set; }
        public bool EnableLogs { get; set; }

        public int BackupInterval { get; set; }
        public int ScannerInterval { get; set; }
        public int BackupScheduleStartTime { get; set; }
        public int BackupScheduleEndTime { get; set; }
        public int BackupScheduleDays { get; set; }
        public int ThrottleScheduleStartTime { get; set; }
        public int ThrottleScheduleEndTime { get; set; }
        public int ThrottleSpeed { get; set; }
        public string BlockLevelExtensions { get; set; }

        /// <summary>
        /// Compares every public option, BlockLevelExtensions included by string value; a single
        /// difference makes the two unequal.
        /// </summary>
        public bool Equals(InvisibleSettings other)
        {
            if (other == null) return false;

            return (
                this.EnableBackupInterval.Equals(other.EnableBackupInterval) &&
                this.EnableScheduleEndTime.Equals(other.EnableScheduleEndTime) &&
                this.EnableThrottling.Equals(other.EnableThrottling) &&
                this.EnableScheduledThrottling.Equals(other.EnableScheduledThrottling) &&
                this.EnableSSL.Equals(other.EnableSSL) &&
                this.BackupInterval.Equals(other.BackupInterval) &&
                this.ScannerInterval.Equals(other.ScannerInterval) &&
                this.BackupScheduleStartTime.Equals(other.BackupScheduleStartTime) &&
                this.BackupScheduleEndTime.Equals(other.BackupScheduleEndTime) &&
                this.BackupScheduleDays.Equals(other.BackupScheduleDays) &&
                this.ThrottleScheduleStartTime.Equals(other.ThrottleScheduleStartTime) &&
                this.ThrottleScheduleEndTime.Equals(other.ThrottleScheduleEndTime) &&
                this.ThrottleSpeed.Equals(other.ThrottleSpeed) &&
                this.EnableLogs.Equals(other.EnableLogs) &&
                this.BlockLevelExtensions.Equals(other.BlockLevelExtensions));
        }

        /// <summary>
        /// Every property starts from the live configuration, so ParseXML only needs to change what
        /// an XML document names.
        /// </summary>
        public InvisibleSettings()
        {
            EnableBackupInterval = Settings.GetInstance()._Configurations.EnableBackupInterval;
            // The end-time switch is derived: a stored end time of -1 means no end time, and any
            // other value, e.g. 0, turns it on.
            EnableScheduleEndTime = (Settings.GetInstance()._Configurations.ScheduleEndTime == -1) ? false : true;
            EnableThrottling = Settings.GetInstance()._Configurations.ThrottleEnabled;
            EnableScheduledThrottling = Settings.GetInstance()._Configurations.EnableTimedThrottling;
            EnableSSL = Settings.GetInstance()._Configurations.EnableSSL;
            EnableLogs = Settings.GetInstance()._Configurations.EnableLog;
            BackupInterval = Settings.GetInstance()._Configurations.BackupInterval;
            ScannerInterval = Settings.GetInstance()._Configurations.FullScanInterval;
            BackupScheduleStartTime = Settings.GetInstance()._Configurations.ScheduleStartTime;
            BackupScheduleEndTime = Settings.GetInstance()._Configurations.ScheduleEndTime;
            BackupScheduleDays = Settings.GetInstance()._Configurations.ScheduleDays;
            ThrottleScheduleStartTime = Settings.GetInstance()._Configurations.ThrottleStartTime;
            ThrottleScheduleEndTime = Settings.GetInstance()._Configurations.ThrottleEndTime;
            ThrottleSpeed = Settings.GetInstance()._Configurations.ThrottleSpeedBytes;
            BlockLevelExtensions = Settings.GetInstance()._Configurations.BlockLevelExt;
        }

        /// <summary>
        /// Builds on a fresh copy of the live configuration, not on this instance. Booleans are
        /// true only for the exact text "1", so "true" or "yes" give false. Convert.ToInt32 throws
        /// FormatException for text such as "10m" and OverflowException beyond the int range.
        /// Neither is caught here, so ApplySettings passes them on to its caller.
        /// </summary>
        private InvisibleSettings ParseXML(string xml)
        {
            InvisibleSettings newSettings = new InvisibleSettings();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            // Backup Settings
            var node_enable_backup_interval = doc.SelectSingleNode("root/settings/enable_backup_interval");
            if (node_enable_backup_interval != null) newSettings.EnableBackupInterval = (node_enable_backup_interval.InnerText == "1");

            var node_backup_interval = doc.SelectSingleNode("root/settings/backup_interval");
            if (node_backup_interval != null) newSettings.BackupInterval = Convert.ToInt32(node_backup_interval.InnerText);

            var node_scanner_interval = doc.SelectSingleNode("root/settings/scanner_interval");
            if (node_scanner_interval != null) newSettings.ScannerInterval = Convert.ToInt32(node_scanner_interval.InnerText);

            var node_enable_schedule_end = doc.SelectSingleNode("root/settings/enable_schedule_end");
            if (node_enable_schedule_end != null) newSettings.EnableScheduleEndTime = (node_enable_schedule_end.InnerText == "1");

            var node_schedule_start_time = doc.SelectSingleNode("root/settings/schedule_start_time");
            if (node_schedule_start_time != null) newSettings.BackupScheduleStartTime = Convert.ToInt32(node_schedule_start_time.InnerText);

            var node_schedule_end_time = doc.SelectSingleNode("root/settings/schedule_end_time");
            if (node_schedule_end_time != null) newSettings.BackupScheduleEndTime = Convert.ToInt32(node_schedule_end_time.InnerText);

            var node_schedule_days = doc.SelectSingleNode("root/settings/schedule_days");
            if (node_schedule_days != null) newSettings.BackupScheduleDays = Convert.ToInt32(node_schedule_days.InnerText);

            //Throttle Settings
            var node_enable_throttling = doc.SelectSingleNode("root/settings/enable_throttling");
            if (node_enable_throttling != null) newSettings.EnableThrottling = (node_enable_throttling.InnerText == "1");

            var node_throttle_speed = doc.SelectSingleNode("root/settings/throttle_speed");
            if (node_throttle_speed != null) newSettings.ThrottleSpeed = Convert.ToInt32(node_throttle_speed.InnerText);

            var node_enable_throttling_schedule = doc.SelectSingleNode("root/settings/enable_throttling_schedule");
            if (node_enable_throttling_schedule != null) newSettings.EnableScheduledThrottling = (node_enable_throttling_schedule.InnerText == "1");

            var node_throttle_start_time = doc.SelectSingleNode("root/settings/throttle_start_time");
            if (node_throttle_start_time != null) newSettings.ThrottleScheduleStartTime = Convert.ToInt32(node_throttle_start_time.InnerText);

            var node_throttle_end_time = doc.SelectSingleNode("root/settings/throttle_end_time");
            if (node_throttle_end_time != null) newSettings.ThrottleScheduleEndTime = Convert.ToInt32(node_throttle_end_time.InnerText);

            // TLS and File Blocks Settings
            var node_enable_ssl = doc.SelectSingleNode("root/settings/enable_ssl");
            if (node_enable_ssl != null) newSettings.EnableSSL = (node_enable_ssl.InnerText == "1");

            var node_blocklevel_extensions = doc.SelectSingleNode("root/settings/blocklevel_extensions");
            if (node_blocklevel_extensions != null) newSettings.BlockLevelExtensions = node_blocklevel_extensions.InnerText;

            // Logging Settings
            var node_enable_log = doc.SelectSingleNode("root/settings/enable_logs");
            if (node_enable_log != null) newSettings.EnableLogs = (node_enable_log.InnerText == "1");

            return newSettings;
        }

        /// <summary>
        /// A missing side and any difference both return Corrupted, so ApplySettings reads NoError
        /// as "nothing changed" and anything else as "apply".
        /// </summary>
        private PolicyErrors CompareSettings(InvisibleSettings newSettings, InvisibleSettings oldSettings)
        {
            if(oldSettings == null || newSettings== null)
                return PolicyErrors.Corrupted;

            if (!newSettings.Equals(oldSettings))
                return PolicyErrors.Corrupted;

            return PolicyErrors.NoError;
        }

        /// <summary>
        /// Returns null when no saved file exists, which makes the comparison report a change. The
        /// saved XML goes through ParseXML, so it is compared after the same overlay on the live
        /// configuration as the incoming XML. A malformed file makes Load throw.
        /// </summary>
        private InvisibleSettings LoadSavedInvisibleSettings()
        {
            if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath))
                return null;

            var oSettingsDoc = new XmlDocument();
            oSettingsDoc.XmlResolver = null;
            oSettingsDoc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath);
            if(!string.IsNullOrEmpty( oSettingsDoc.OuterXml))
                return ParseXML(oSettingsDoc.OuterXml);

            return null;
        }

        /// <summary>
        /// The XML is parsed first so that text which is not well-formed is never written; any
        /// exception during parsing or saving gives false.
        /// </summary>
        private bool SaveSettings(string settingsXml)
        {
            try
            {
                var oSettingsDoc = new XmlDocument();
                oSettingsDoc.XmlResolver = null;
                oSettingsDoc.LoadXml(settingsXml);

                Settings.SaveXml(oSettingsDoc, Settings.GetInstance()._DalvoniaPaths.InvisibleClientSettingsPath);

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Copies the values into the live configuration and persists it with SaveConfig.
        /// EnableScheduleEndTime has no setting of its own; the constructor derives it from
        /// ScheduleEndTime.
        /// </summary>
        private void ApplyConfig(InvisibleSettings settingsObj)
        {
            Settings.GetInstance()._Configurations.EnableBackupInterval = settingsObj.EnableBackupInterval;
            Settings.GetInstance()._Configurations.ScheduleEndTime = settingsObj.BackupScheduleEndTime;
            Settings.GetInstance()._Configurations.ThrottleEnabled = settingsObj.EnableThrottling;
            Settings.GetInstance()._Configurations.EnableTimedThrottling = settingsObj.EnableScheduledThrottling;
            Settings.GetInstance()._Configurations.EnableSSL = settingsObj.EnableSSL;
            Settings.GetInstance()._Configurations.EnableLog = settingsObj.EnableLogs;

            Settings.GetInstance()._Configurations.BackupInterval = settingsObj.BackupInterval;
            Settings.GetInstance()._Configurations.FullScanInterval = settingsObj.ScannerInterval;
            Settings.GetInstance()._Configurations.ScheduleStartTime = settingsObj.BackupScheduleStartTime;
            Settings.GetInstance()._Configurations.ScheduleEndTime = settingsObj.BackupScheduleEndTime;
            Settings.GetInstance()._Configurations.ScheduleDays = settingsObj.BackupScheduleDays;
            Settings.GetInstance()._Configurations.ThrottleStartTime = settingsObj.ThrottleScheduleStartTime;
            Settings.GetInstance()._Configurations.ThrottleEndTime = settingsObj.ThrottleScheduleEndTime;
            Settings.GetInstance()._Configurations.ThrottleSpeedBytes = settingsObj.ThrottleSpeed;
            Settings.GetInstance()._Configurations.BlockLevelExt = settingsObj.BlockLevelExtensions;

            Settings.GetInstance().SaveConfig();
        }

        /// <summary>
        /// Must run before ApplyConfig. It compares the live EnableLog with the new value, e.g.
        /// live false and new true gives true; after ApplyConfig the two would always match.
        /// </summary>
        private bool LogSettingsChanged(bool enableLog)
        {
            try
            {
                return Settings.GetInstance()._Configurations.EnableLog != enableLog;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the live configuration rather than settingsObj, so it sees the new values only
        /// after ApplyConfig has run. Any exception, including a task-name setting that is null
        /// when ToString is called on it, makes it return false, possibly after some tasks were
        /// already changed.
        /// </summary>
        private bool ApplySchedules(InvisibleSettings settingsObj)
        {
            try
            {
                var curSettings = Settings.GetInstance();

                string strStartTaskName = curSettings.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.CurrentUser).ToString();
                string strEndTaskName = curSettings.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.CurrentUser).ToString();
                // In branded builds the product name replaces the word Dalvonia in the task names,
                // so removal targets the tasks under their branded names.
                if (curSettings._brandingVars.IsBranded)
                {
                    strStartTaskName = strStartTaskName.Replace("Dalvonia", curSettings._brandingVars.ProductName);
                    strEndTaskName = strEndTaskName.Replace("Dalvonia", curSettings._brandingVars.ProductName);
                }

                // Throttle tasks are set only when throttling and its schedule are both on; in
                // every other case both tasks are removed by name.
                if (curSettings._Configurations.ThrottleEnabled)
                {
                    if (curSettings._Configurations.EnableTimedThrottling)
                    {
                        WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                        WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);
                    }
                    else
                    {
                        WindowsTaskScheduler.StartBackupInstance.vRemoveTask(strStartTaskName);
                        WindowsTaskScheduler.StartBackupInstance.vRemoveTask(strEndTaskName);
                    }
                }
                else
                {
                    WindowsTaskScheduler.StartBackupInstance.vRemoveTask(strStartTaskName);
                    WindowsTaskScheduler.StartBackupInstance.vRemoveTask(strEndTaskName);
                }

                string strScheduleStartTaskName = curSettings.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.CurrentUser).ToString();
                string strScheduleEndTaskName = curSettings.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.CurrentUser).ToString();
                if (curSettings._brandingVars.IsBranded)
                {
                    strScheduleStartTaskName = strScheduleStartTaskName.Replace("Dalvonia", curSettings._brandingVars.ProductName);
                    strScheduleEndTaskName = strScheduleEndTaskName.Replace("Dalvonia", curSettings._brandingVars.ProductName);
                }

                // In interval mode the start and end backup tasks are removed. Otherwise the start
                // task is set, and the end task is set only for an end time of 0 or more; -1
                // removes it.
                if (curSettings._Configurations.EnableBackupInterval)
                {
                    WindowsTaskScheduler.StartBackupInstance.vRemoveTask(strScheduleStartTaskName);
                    WindowsTaskScheduler.EndBackupInstance.vRemoveTask(strScheduleEndTaskName);
                }
                else
                {
                    if (curSettings._Configurations.ScheduleEndTime >= 0)
                        WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                    else
                    {
                        WindowsTaskScheduler.EndBackupInstance.vRemoveTask(strScheduleEndTaskName);
                    }

                    WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);
                }

                return true;
            }
            catch(Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns true without changing anything when the incoming XML matches the saved one, and
        /// then both out flags stay false even if forcerunbackup is set. Otherwise needRestart
        /// becomes true whether or not the later steps succeed. ParseXML errors on the incoming XML
        /// are not caught.
        /// </summary>
        public bool ApplySettings(string settingsXml, out bool needRestart, out bool shouldRunNow)
        {
            needRestart = false;
            shouldRunNow = false;

            var oldSettings = LoadSavedInvisibleSettings();
            var newSettings = ParseXML(settingsXml);

            if (CompareSettings(oldSettings, newSettings) == PolicyErrors.NoError)  // it doesn't return errors
                return true;

            needRestart = true;

            var toReloadLogSettings = LogSettingsChanged(newSettings.EnableLogs);

            ApplyConfig(newSettings);

            var appliedSettings = ApplySchedules(newSettings);
            // The non-short-circuit |= makes SaveSettings run even when the schedules were
            // applied, so the result is true if either step succeeded.
            appliedSettings |= SaveSettings(settingsXml);
            if (toReloadLogSettings)
                vReloadLogSettings();

            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(settingsXml);
                // shouldRunNow becomes true only when forcerunbackup compares equal to "true"; "1"
                // leaves it false, and so does any exception while parsing.
                var node = doc.SelectSingleNode("root/settings/forcerunbackup");
                if (node == null)
                    shouldRunNow = false;
                else
                    shouldRunNow = node.InnerText.CompareTo("true") == 0;

            }
            catch(Exception ex)
            {

            }

            return appliedSettings;
        }

        /// <summary>
        /// Pushes the live EnableLog switch into the logger and then reloads its global settings
        /// for MainLog.txt; exceptions from either step are swallowed.
        /// </summary>
        public void vReloadLogSettings()
        {
            try
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                Dalvonia.CommonTypes.CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch
            {
            }
        }
    }
}
