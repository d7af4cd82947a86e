/*
 * Creates and maintains Windows Task Scheduler entries that start and stop backups and throttling
 * by running the launcher with a command-line switch. Each of the four lazily created instances is
 * bound to one ScheduleType, and its constructor resolves the task name from settings.
 * vSetWindowsScheduler and vSetWindowsThrottleScheduler register weekly tasks under that name, and
 * the next-run and last-run queries read it back. A separate one-minute timer, started by
 * vStartEndTimeChecker and stopped by vRemoveTask, raises BackupEndTimeFiredEvent once the
 * configured end time has passed. LaunchWin8BrowserThroughTaskScheduler is a standalone helper
 * that starts DeskLaunch.exe in the user's session through a short-lived task.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32;
using System.Diagnostics;
using System.Timers;
using JalteTra;
using System.Management;
using Dalvonia.CommonTypes;

namespace Dalvonia.Scheduler
{
    public class WindowsTaskScheduler
    {
        #region Singleton
        /// <summary>
        /// Each static field caches the instance for one ScheduleType; the getters below create it
        /// on first access and return the same object afterwards.
        /// </summary>
        private static WindowsTaskScheduler _StartBackupInstance;
        private static WindowsTaskScheduler _EndBackupInstance;
        private static WindowsTaskScheduler _StartThrottleInstance;
        private static WindowsTaskScheduler _EndThrottleInstance;

        public static WindowsTaskScheduler StartBackupInstance
        {
            get
            {
                if (_StartBackupInstance == null)
                {
                    _StartBackupInstance = new WindowsTaskScheduler(WindowsTaskScheduler.ScheduleType.StartBackupSchedule);
                }
                return _StartBackupInstance;
            }
        }

        public static WindowsTaskScheduler EndBackupInstance
        {
            get
            {
                if (_EndBackupInstance == null)
                {
                    _EndBackupInstance = new WindowsTaskScheduler(WindowsTaskScheduler.ScheduleType.EndBackupSchedule);
                }
                return _EndBackupInstance;
            }
        }

        public static WindowsTaskScheduler StartThrottleInstance
        {
            get
            {
                if (_StartThrottleInstance == null)
                {
                    _StartThrottleInstance = new WindowsTaskScheduler(WindowsTaskScheduler.ScheduleType.StartThrottleSchedule);
                }
                return _StartThrottleInstance;
            }
        }

        public static WindowsTaskScheduler EndThrottleInstance
        {
            get
            {
                if (_EndThrottleInstance == null)
                {
                    _EndThrottleInstance = new WindowsTaskScheduler(WindowsTaskScheduler.ScheduleType.EndThrottleSchedule);
                }
                return _EndThrottleInstance;
            }
        }

        #endregion

        /// <summary>
        /// Created anew by each vStartEndTimeChecker call and stopped only by vRemoveTask.
        /// </summary>
        private System.Timers.Timer oEndTimeChecker;
        /// <summary>
        /// Absolute end time on the day the checker was started; it is not recomputed on later
        /// days.
        /// </summary>
        private DateTime dtiBackupEndtime;
        private Settings oSettings;

        /// <summary>
        /// Name under which this instance registers and queries its task; set once in the
        /// constructor.
        /// </summary>
        private string sTaskName = string.Empty;
        public WindowsTaskScheduler(WindowsTaskScheduler.ScheduleType scheduleType)
        {
            oSettings = Settings.GetInstance();

            // Each ScheduleType reads its own settings key; any value other than the first three
            // falls through to the end-throttle key.
            if (scheduleType == ScheduleType.StartBackupSchedule)
            {
                sTaskName = oSettings.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.String).ToString();
            }

            else if (scheduleType == ScheduleType.EndBackupSchedule)
            {
                sTaskName = oSettings.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.String).ToString();
            }
           
            else if (scheduleType == ScheduleType.StartThrottleSchedule)
            {
                sTaskName = oSettings.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.String).ToString();
            }

            else
            {
                sTaskName = oSettings.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.String).ToString();
            }

            // Branded builds put the product name into the configured task name, so the registered
            // task name differs per brand.
            if(oSettings._brandingVars.IsBranded)
            {
                sTaskName = sTaskName.Replace("Dalvonia", oSettings._brandingVars.ProductName);
            }
        }

        /// <summary>
        /// Registers a one-shot task that runs DeskLaunch.exe with the URL as its argument under
        /// the interactive user's token, so the program starts in the logged-on user's session
        /// rather than the caller's.
        /// </summary>
        public static void LaunchWin8BrowserThroughTaskScheduler(string sURL)
        {
            Settings st = Settings.GetInstance();
            string sDalvoniaPath = st._DalvoniaPaths.RootDirectory + "DeskLaunch.exe";

            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Dalvonia Launch";
                td.Principal.LogonType = TaskLogonType.InteractiveToken;

                //Setting the start time of the task.
                //This will add 2 seconds delay before we start the task.
                TimeTrigger mTrigger = new TimeTrigger(DateTime.Now.AddSeconds(2));
                mTrigger.Enabled = true;

                //If the task is not started after 10 seconds (due to user's disconnection) the task will be deleted
                mTrigger.EndBoundary = DateTime.Now.AddSeconds(10);
                td.Triggers.Add(mTrigger);

                //Adding the action that will be taken when the trigger is fired.
                td.Actions.Add(new ExecAction(sDalvoniaPath, sURL, null));

                //Some miscellaneous settings.
                td.Settings.StartWhenAvailable = true;
                // Once the task expires at its 10-second end boundary, the scheduler removes it 30
                // seconds later, so no separate cleanup call is needed.
                td.Settings.DeleteExpiredTaskAfter = new TimeSpan(0, 0, 0, 30);

                // CreateOrUpdate replaces any earlier task of this name, so repeated launches
                // reuse the single "Dalvonia Launch" entry.
                ts.RootFolder.RegisterTaskDefinition(@"Dalvonia Launch",
                    td,
                    TaskCreation.CreateOrUpdate,
                    null, // No user 
                    null, // No password 
                    TaskLogonType.InteractiveToken);
            }
        }

        /// <summary>
        /// Raised from oEndTimeChecker's Elapsed handler, so subscribers run on the timer's thread,
        /// not the caller's.
        /// </summary>
        public delegate void BackupEndTimeFired();
        public event BackupEndTimeFired BackupEndTimeFiredEvent;

        //We need to send.. smth like a start or end to the executable in order to do the necessary action on service.
        public void vSetWindowsScheduler(bool isStart)
        {
            try
            {
                // iSendTime counts minutes after midnight, as used by AddMinutes below; isStart
                // picks the start time or the end time.
                int iSendTime;
                if (isStart == true)
                    iSendTime = this.oSettings._Configurations.ScheduleStartTime;
                else
                    iSendTime = this.oSettings._Configurations.ScheduleEndTime;

                string sProgramName = oSettings._DalvoniaPaths.DalvoniaLauncherPath;

                int iDays = this.oSettings._Configurations.ScheduleDays;
                if (CoreStaticMembers.ologger != null)
                    CoreStaticMembers.ologger.LogToFile("vSetWindowsScheduler Days: " + iDays.ToString(), LogActionStatus.DebugInfo, LogActionType.Trace);
                // ScheduleDays is a bit mask decoded by DaysOfWeek; its Is* flags are translated
                // one by one into the Task Scheduler's DaysOfTheWeek flags.
                DaysOfWeek days = new DaysOfWeek(iDays);

                DaysOfTheWeek OurDays = (DaysOfTheWeek)0;

                // The stop task always fires every day whatever days are selected; for a start
                // task with no day selected, OurDays stays 0.
                if (days.IsAllDays || !isStart)
                {
                    OurDays |= DaysOfTheWeek.AllDays;
                }
                else
                {
                    if (days.IsFriday)
                        OurDays |= DaysOfTheWeek.Friday;

                    if (days.IsMonday)
                        OurDays |= DaysOfTheWeek.Monday;

                    if (days.IsSaturday)
                        OurDays |= DaysOfTheWeek.Saturday;

                    if (days.IsSunday)
                        OurDays |= DaysOfTheWeek.Sunday;

                    if (days.IsThursday)
                        OurDays |= DaysOfTheWeek.Thursday;

                    if (days.IsTuesday)
                        OurDays |= DaysOfTheWeek.Tuesday;

                    if (days.IsWednesday)
                        OurDays |= DaysOfTheWeek.Wednesday;
                    if (CoreStaticMembers.ologger != null)
                        CoreStaticMembers.ologger.LogToFile("vSetWindowsScheduler Days: " + OurDays.ToString(), LogActionStatus.DebugInfo, LogActionType.Trace);
                }

                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();
                    if (CoreStaticMembers.ologger != null)
                        CoreStaticMembers.ologger.LogToFile("vSetWindowsScheduler TaskCompatibility:" + td.Settings.Compatibility.ToString(), LogActionStatus.DebugInfo, LogActionType.Trace);

                    Settings st = Settings.GetInstance();


                    string sScheduleName = st._brandingVars.IsBranded ? st._brandingVars.ProductName : "Dalvonia";

                    sScheduleName += " Backup";

                    td.RegistrationInfo.Description = sScheduleName;
                    if (st.IsSystemBackup() || st.IsServerMode())
                    {
                        td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    }
                    else
                    {
                        td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    }
                    // The Sunday day passed here is replaced on the next line; the interval 1
                    // repeats the trigger every week.
                    WeeklyTrigger trigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);
                    trigger.DaysOfWeek = OurDays;
                    // E.g. iSendTime 90 gives 01:30 today as the first boundary; the selected
                    // weekdays then decide the later runs.
                    trigger.StartBoundary = DateTime.Today.AddMinutes(iSendTime);
                    trigger.Enabled = true;
                    td.Triggers.Add(trigger);
                    // The launcher receives -Backup or -Stop, which is the switch the service acts
                    // on.
                    if (isStart)
                    {
                        td.Actions.Add(new ExecAction(sProgramName, "-Backup", null));
                    }
                    else
                    {
                        td.Actions.Add(new ExecAction(sProgramName, "-Stop", null));
                    }
                    string sTaskName = this.sTaskName;
                    // In server or system-backup mode the task is registered to run as the System
                    // account with no password; otherwise it runs with the interactive token of
                    // the logged-on user.
                    if (st.IsServerMode() || st.IsSystemBackup())
                    {
                        // Windows Vista and later report major version 6 or higher, where the
                        // highest run level can be requested.
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            td.Principal.RunLevel = TaskRunLevel.Highest;
                        }
                        ts.RootFolder.RegisterTaskDefinition(sTaskName,
                            td, TaskCreation.CreateOrUpdate, "System", null, TaskLogonType.ServiceAccount, null);
                    }
                    else
                    {
                        ts.RootFolder.RegisterTaskDefinition(sTaskName,
                            td,
                            TaskCreation.CreateOrUpdate,
                            null, // No user 
                            null, // No password 
                            TaskLogonType.InteractiveToken);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers get no signal that the task was
                // not created.
                if (CoreStaticMembers.ologger != null)
                    CoreStaticMembers.ologger.LogException("Failed creating Backup schedule task", e);
            }
        }

        /// <summary>
        /// Same registration flow as vSetWindowsScheduler, but for the throttle window: times come
        /// from ThrottleStartTime and ThrottleEndTime, and the launcher gets -StartThrottle or
        /// -EndThrottle.
        /// </summary>
        public void vSetWindowsThrottleScheduler(bool isStart)
        {
            //We need to send.. smth like a start or end to the executable
            // in order to do the necessary action on service.
            try
            {
                int iSendTime;
                if (isStart == true)
                    iSendTime = this.oSettings._Configurations.ThrottleStartTime;
                else
                    iSendTime = this.oSettings._Configurations.ThrottleEndTime;

                string sProgramName = oSettings._DalvoniaPaths.DalvoniaLauncherPath;

                int iDays = this.oSettings._Configurations.ScheduleDays;
                DaysOfWeek days = new DaysOfWeek(iDays);

                // Throttle triggers cover every day, whatever backup days are selected.
                DaysOfTheWeek OurDays = DaysOfTheWeek.AllDays;

                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();

                    Settings st = Settings.GetInstance();


                    string sScheduleName = st._brandingVars.IsBranded ? st._brandingVars.ProductName : "Dalvonia";

                    sScheduleName += " Throttle";

                    td.RegistrationInfo.Description = sScheduleName;
                    if (st.IsSystemBackup() || st.IsServerMode())
                    {
                        td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    }
                    else
                    {
                        td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    }
                    WeeklyTrigger trigger = new WeeklyTrigger(OurDays, 1);

                    trigger.StartBoundary = DateTime.Today.AddMinutes(iSendTime);
                    trigger.Enabled = true;
                    td.Triggers.Add(trigger);
                    if (isStart)
                    {
                        td.Actions.Add(new ExecAction(sProgramName, "-StartThrottle", null));
                    }
                    else
                    {
                        td.Actions.Add(new ExecAction(sProgramName, "-EndThrottle", null));
                    }
                    string sTaskName = this.sTaskName;
                    if (st.IsServerMode() || st.IsSystemBackup())
                    {
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            td.Principal.RunLevel = TaskRunLevel.Highest;
                        }
                        ts.RootFolder.RegisterTaskDefinition(sTaskName,
                            td, TaskCreation.CreateOrUpdate, "System", null, TaskLogonType.ServiceAccount, null);
                    }
                    else
                    {
                        ts.RootFolder.RegisterTaskDefinition(sTaskName,
                            td,
                            TaskCreation.CreateOrUpdate,
                            null, // No user 
                            null, // No password 
                            TaskLogonType.InteractiveToken);
                    }
                }
            }
            catch (Exception e)
            {
                if (CoreStaticMembers.ologger != null)
                    CoreStaticMembers.ologger.LogException("Failed creating Throttle schedule task", e);
            }
        }

        /// <summary>
        /// Arms a 60-second polling timer against today's ScheduleEndTime; for ScheduleEndTime
        /// 1380, the target is 23:00 on the day of this call.
        /// </summary>
        public void vStartEndTimeChecker()
        {
            int iSendTime = this.oSettings._Configurations.ScheduleEndTime;
            dtiBackupEndtime = DateTime.Today.AddMinutes(iSendTime);

            oEndTimeChecker = new System.Timers.Timer();
            oEndTimeChecker.Interval = 60 * 1000;
            oEndTimeChecker.Elapsed += new ElapsedEventHandler(oEndTimeChecker_Elapsed);
            oEndTimeChecker.Enabled = true;
        }

        void oEndTimeChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            // An empty culture name yields the invariant culture, applied to the pool thread that
            // runs this handler.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            // Once the end time has passed, the event is raised on every tick, once a minute,
            // until vRemoveTask stops the timer.
            if (DateTime.Now > dtiBackupEndtime)
            {
                BackupEndTimeFiredEvent();
            }
        }

        /// <summary>
        /// Stops the end-time timer first so no more end events are raised, then deletes the named
        /// task; any exception, such as the task being absent, is swallowed.
        /// </summary>
        public void vRemoveTask(string sTaskName)
        {
            if (oEndTimeChecker != null)
            {
                oEndTimeChecker.Stop();
            }
            try
            {
                using (TaskService ts = new TaskService())
                {
                    ts.RootFolder.DeleteTask(sTaskName, true);
                }
            }
            catch (Exception)
            {
                //already removed
            }
        }

        /// <summary>
        /// Returns the scheduler's next run of this instance's task, or the current time if the
        /// lookup fails, e.g. when no task with that name exists.
        /// </summary>
        public DateTime dtiGetWindowsSchedulerNextRun()
        {

            using (TaskService ts = new TaskService())
            {
                try
                {
                    return ts.GetTask(sTaskName).NextRunTime;

                }
                catch
                {
                    return DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Has three outcomes: a task that never ran (MinValue) reports the current time, a last
        /// run 350 or more days ago reports DateTime.MinValue, and otherwise the real last run is
        /// returned; lookup failures also report the current time.
        /// </summary>
        public DateTime dtiGetWindowsSchedulerLastRun()
        {
            using (TaskService ts = new TaskService())
            {
                try
                {
                    if (ts.GetTask(sTaskName).LastRunTime == DateTime.MinValue)
                    {
                        return DateTime.Now;
                    }
                    else
                    {
                        // E.g. a last run 400 days ago gives TotalDays 400, which is at least 350,
                        // so MinValue is returned.
                        if ((DateTime.Now - ts.GetTask(sTaskName).LastRunTime).TotalDays >= 350)
                        {
                            return System.DateTime.MinValue;
                        }
                        else
                        {
                            return ts.GetTask(sTaskName).LastRunTime;
                        }
                    }

                }
                catch
                {
                    return DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Selects which settings key names the task in the constructor, and keys the four
        /// singleton getters.
        /// </summary>
        public enum ScheduleType
        {
            StartBackupSchedule,
            EndBackupSchedule,
            StartThrottleSchedule,
            EndThrottleSchedule
        };
    }
}
