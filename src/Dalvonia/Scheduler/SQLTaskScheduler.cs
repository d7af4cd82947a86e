/*
 * Registers Windows Task Scheduler tasks that run the launcher with encoded SQL backup arguments,
 * and removes them again. CreateTrigger builds one trigger and stores it in the field for its
 * type; the caller then passes that trigger to SetSQLScheduler, which names the task
 * brand_JOBID_backupType, registers it and records the name with Policy. vRemoveTask,
 * RemoveAllSQLJobs and DeleteCompleteJob delete tasks by that same naming scheme or by the Policy
 * list, and drop the names from Policy. A timer started by vStartEndTimeChecker raises
 * SQLBackupEndTimeFiredEvent once a fixed end time has passed, and vRemoveTask stops that timer.
 */
using System.Collections.Generic;
using System;
using Microsoft.Win32.TaskScheduler;

namespace Dalvonia.Scheduler
{
    public class SQLTaskScheduler
    {

        public enum ScheduleType
        {
            StartSQLBackupSchedule
        }
        private static SQLTaskScheduler _StartSQLBackupInstance;

        /// <summary>
        /// The shared instance is created on the first read and returned on every later read. The
        /// constructor is public, so other instances can still be made separately.
        /// </summary>
        public static SQLTaskScheduler StartSQLBackupInstance
        {
            get
            {
                if (_StartSQLBackupInstance == null)
                {
                    _StartSQLBackupInstance = new SQLTaskScheduler();
                }

                return _StartSQLBackupInstance;
            }
        }

        /// <summary>
        /// Each field holds the trigger from the latest CreateTrigger call of its type; a new call
        /// of the same type replaces it.
        /// </summary>
        private DailyTrigger dTrigger;
        private WeeklyTrigger wTrigger;
        private MonthlyDOWTrigger mTrigger;
        private LogonTrigger lTrigger;
        private TimeTrigger tTrigger;

        public DailyTrigger dailyTrigger
        {
            get { return dTrigger; }
            set { dTrigger = value; }
        }

        public WeeklyTrigger weeklyTrigger
        {
            get { return wTrigger; }
            set { wTrigger = value; }
        }

        public MonthlyDOWTrigger monthlyTrigger
        {
            get { return mTrigger; }
            set { mTrigger = value; }
        }

        public LogonTrigger logonTrigger
        {
            get { return lTrigger; }
            set { lTrigger = value; }
        }

        public TimeTrigger timeTrigger
        {
            get { return tTrigger; }
            set { tTrigger = value; }
        }

        public delegate void SQLBackupEndTimeFired();
        /// <summary>
        /// Raised from the timer's Elapsed handler, which runs on a thread-pool thread rather than
        /// on the caller's thread.
        /// </summary>
        public event SQLBackupEndTimeFired SQLBackupEndTimeFiredEvent;

        public SQLTaskScheduler()
        {
        }

        /// <summary>
        /// Turns a 12-hour clock time into minutes after midnight, the form CreateTrigger expects
        /// as SQLBackupTime. Hours % 12 maps 12 to 0, so 12:15 AM gives 15 and 12:15 PM gives 735;
        /// 2:30 PM gives 2*60 + 30 + 720 = 870.
        /// </summary>
        public int MinutesAfterMidnight(int Hours, int Minutes, SQLBackupManager.SharedClass.enumAMPM AMPMStart)
        {
            int AntiTime = 0;
            if (AMPMStart == SQLBackupManager.SharedClass.enumAMPM.PM) 
                AntiTime = 720;

            return ((Hours % 12) * 60) + Minutes + AntiTime;
            
        }

        private object RetrieveSQLBackupDays(List<DaysOfTheWeek> SelectedDays)
        {

            // XOR of AllDays with itself is zero, so Days starts with no day set.
            DaysOfTheWeek Days = (DaysOfTheWeek)(Convert.ToInt16(DaysOfTheWeek.AllDays) ^ Convert.ToInt16(DaysOfTheWeek.AllDays));

            // Only single days are ORed in. A duplicate changes nothing, and a combined value such
            // as AllDays matches none of the checks, so it is ignored. The result is returned
            // boxed as object.
            foreach (DaysOfTheWeek DayOfTheWeek in SelectedDays)
            {
                if (DayOfTheWeek == DaysOfTheWeek.Monday) Days = DaysOfTheWeek.Monday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Tuesday) Days = DaysOfTheWeek.Tuesday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Wednesday) Days = DaysOfTheWeek.Wednesday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Thursday) Days = DaysOfTheWeek.Thursday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Friday) Days = DaysOfTheWeek.Friday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Saturday) Days = DaysOfTheWeek.Saturday | Days;
                if (DayOfTheWeek == DaysOfTheWeek.Sunday) Days = DaysOfTheWeek.Sunday | Days;
            }

            return Days;
        }

        /// <summary>
        /// Only the trigger for the given type is built and stored; any other TriggerType falls
        /// through and changes nothing. SQLBackupTime is added to today's midnight, so 870 starts
        /// at today 14:30. SelectedDays is used only by Weekly and MonthlyDOW, and startingTime
        /// only by Time.
        /// </summary>
        public void CreateTrigger(TaskTriggerType TriggerType, DaysOfTheWeek SelectedDays, int SQLBackupTime, SQLBackupManager.SharedClass.enumRunMonthlyOrder MonthQuarter, DateTime? startingTime)
        {
            switch(TriggerType)
            {
                case TaskTriggerType.Daily:
                {
                    dailyTrigger = new DailyTrigger(1);
                    dailyTrigger.StartBoundary = System.DateTime.Today.AddMinutes(SQLBackupTime);
                    dailyTrigger.DaysInterval = 1;
                    dailyTrigger.Enabled = true;
                    break;
                }
                case TaskTriggerType.Weekly:
                {
                    // The Sunday passed to the constructor is overwritten right away by
                    // SelectedDays.
                    weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                    weeklyTrigger.DaysOfWeek = SelectedDays;
                    weeklyTrigger.StartBoundary = System.DateTime.Today.AddMinutes(SQLBackupTime);
                    weeklyTrigger.Enabled = true;
                    break;
                }
                case TaskTriggerType.MonthlyDOW:
                {
                    monthlyTrigger = new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek);
                    monthlyTrigger.DaysOfWeek = SelectedDays;

                    switch (MonthQuarter)
                    {
                        case SQLBackupManager.SharedClass.enumRunMonthlyOrder.First: monthlyTrigger.WeeksOfMonth = WhichWeek.FirstWeek; break;
                        case SQLBackupManager.SharedClass.enumRunMonthlyOrder.Second: monthlyTrigger.WeeksOfMonth = WhichWeek.SecondWeek; break;
                        case SQLBackupManager.SharedClass.enumRunMonthlyOrder.Third: monthlyTrigger.WeeksOfMonth = WhichWeek.ThirdWeek; break;
                        case SQLBackupManager.SharedClass.enumRunMonthlyOrder.Fourth: monthlyTrigger.WeeksOfMonth = WhichWeek.FourthWeek; break;
                        // Any value other than First to Fourth, including undefined ones, maps to
                        // LastWeek.
                        default: monthlyTrigger.WeeksOfMonth = WhichWeek.LastWeek; break;
                    }

                    monthlyTrigger.StartBoundary = System.DateTime.Today.AddMinutes(SQLBackupTime);                    
                    monthlyTrigger.Enabled = true;
                    break;
                }
                case TaskTriggerType.Logon:
                {
                    logonTrigger = new LogonTrigger();
                    // Fires ten minutes after the current Windows user logs on; SQLBackupTime
                    // plays no part here.
                    logonTrigger.Delay = TimeSpan.FromMinutes(10);
                    logonTrigger.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    logonTrigger.Enabled = true;
                    break;
                }
                case TaskTriggerType.Time:
                {
                    timeTrigger = new TimeTrigger();
                    // A null startingTime makes .Value throw InvalidOperationException here,
                    // before any trigger is stored.
                    timeTrigger.StartBoundary = startingTime.Value;    //  this value is like > 01-01-2010 at 00:15 in case of setting 15 minutes to trigger.
                    timeTrigger.Enabled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Expects a trigger already built by CreateTrigger. Registers a task under the name
        /// brand_JOBID_backupType, and CreateOrUpdate overwrites an existing task with the same
        /// name. Failures are logged only, and the name is recorded in Policy only after
        /// registration succeeds.
        /// </summary>
        public void SetSQLScheduler(Trigger triggerType, SQLBackupManager.SharedClass.BackupType backupType, string JOBID, bool isStart)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("SetSQLScheduler TaskCompatibility:" + td.Settings.Compatibility.ToString(), JalteTra.LogActionStatus.Successful, JalteTra.LogActionType.FileLog);

                    Dalvonia.Settings settings = Dalvonia.Settings.GetInstance();
                    string productName = settings._brandingVars.IsBranded ? settings._brandingVars.ProductName : "Dalvonia";
                    productName += " SQLBackup";
                    td.RegistrationInfo.Description = productName;

                    string exePath = settings._DalvoniaPaths.DalvoniaLauncherPath;

                    int BackupType = (int)backupType;

                    string ExeArgs = string.Format("-BackupSQL {0} -SQLType {1}"
                                                   , (JOBID)
                                                   , (BackupType)
                                                  );
                    // The plain "-BackupSQL <JOBID> -SQLType <int>" text is UTF-8 encoded, turned
                    // into base64 and prefixed with a dash. The launcher therefore receives a
                    // single token that it must decode.
                    ExeArgs = "-" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ExeArgs));



                    // When isStart is false, no ExecAction is added to the definition.
                    if (isStart)
                    {
                        td.Actions.Add(new ExecAction(exePath, ExeArgs, null));
                    }

                    // System-backup or server mode runs the task under a service account;
                    // otherwise it runs with the logged-on user's interactive token. The
                    // registration branch below makes the same choice.
                    if (settings.IsSystemBackup() || settings.IsServerMode())
                        td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    else
                        td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    
                    td.Triggers.Add(triggerType);

                    string sBranded = settings._brandingVars.IsBranded ? settings._brandingVars.ProductName : "Dalvonia";

                    // Concatenation writes backupType as its enum name, while ExeArgs carries its
                    // integer value. vRemoveTask builds the same name, and DeleteCompleteJob's
                    // regex relies on this layout.
                    string taskName = sBranded + "_" + JOBID + "_" + backupType;

                     
                    if (settings.IsServerMode() || settings.IsSystemBackup())
                    {
                        // RunLevel Highest is set only when the OS major version is 6 or above.
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            td.Principal.RunLevel = TaskRunLevel.Highest;
                        }
                        ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, "System", null, TaskLogonType.ServiceAccount, null);

                    }
                    else
                    {
                        ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken);
                    }

                    // The Policy list is what RemoveAllSQLJobs later walks to find the tasks to
                    // delete.
                    Policy.AddSQLBackupTask(taskName);

                }
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed creating Backup schedule task", ex);
            }
        }
        
        
        
        /// <summary>
        /// The end time is fixed at 3 minutes after today's midnight, which is 00:03. The timer
        /// checks it every 60 seconds, so after 00:03 each tick raises the event until vRemoveTask
        /// stops the timer.
        /// </summary>
        public void vStartEndTimeChecker()
        {
            int sqlBackupEndTime = 3;
            dtSQLBackupEndtime = DateTime.Today.AddMinutes(sqlBackupEndTime);
            oEndTimeChecker = new System.Timers.Timer();
            oEndTimeChecker.Interval = 60000; // 1 minutes
            oEndTimeChecker.Elapsed += new System.Timers.ElapsedEventHandler(oEndTimeChecker_Elapsed);
            oEndTimeChecker.Enabled = true;
        }

        System.Timers.Timer oEndTimeChecker;
        DateTime dtSQLBackupEndtime;
        private void oEndTimeChecker_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // CultureInfo with an empty name is the invariant culture; it is applied to the pool
            // thread that runs this handler.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            if (DateTime.Now > dtSQLBackupEndtime)
            {
                // Raised on every tick after the end time, not just once.
                SQLBackupEndTimeFiredEvent.Invoke();
            }
        }

       
        
        /// <summary>
        /// Stops the end-time timer first, then deletes the task whose name matches the one
        /// SetSQLScheduler builds. Policy forgets the name even when no such task exists. Errors
        /// are logged and not rethrown.
        /// </summary>
        public void vRemoveTask(SQLBackupManager.SharedClass.BackupType backupType, String JOBID)
        {
           

            string sBranded = Dalvonia.Settings.GetInstance()._brandingVars.IsBranded ? Dalvonia.Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";

            // for sql backup we do not specify whether it is auto or manual, as there is no name the sacheduler list
      
            string taskName = "";

			taskName = sBranded + "_" + JOBID + "_" + backupType;


			if (oEndTimeChecker != null)
			{
				oEndTimeChecker.Stop();
			}

            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Passing true searches subfolders as well as the root. The deletion, though,
                    // targets the root folder.
                    if (ts.FindTask(taskName, true) != null)
                        ts.RootFolder.DeleteTask(taskName, true);
                }
                Policy.RemoveSQLBackupTask(taskName);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }
        public static void RemoveAllSQLJobs()
        {
            new SQLTaskScheduler();

            // ToArray takes a snapshot, because the loop removes names from Policy while it
            // iterates.
            string[] taskNames = Policy.GetSQLBackupTasks().ToArray();
            foreach (string taskName in taskNames)
            {
                try
                {
                    using (TaskService ts = new TaskService())
                    {
                        if (ts.FindTask(taskName, true) != null)
                            ts.RootFolder.DeleteTask(taskName, true);
                    }
                    Policy.RemoveSQLBackupTask(taskName);
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    // The first failure ends the loop, so tasks after it stay both registered and
                    // in Policy.
                    return;
                }
            }


        }
        /// <summary>
        /// Deletes every root task, of any backup type, whose name has JOBID between its first two
        /// underscores. For a name like Dalvonia_J1_X, group 1 is J1. A brand or JOBID that
        /// contains an underscore shifts or breaks the match.
        /// </summary>
        public void DeleteCompleteJob(string JOBID)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    System.Text.RegularExpressions.Regex jobName =
                    new System.Text.RegularExpressions.Regex(
                    System.Text.RegularExpressions.Regex.Escape("_") +
                    "([^_]*)" +
                    System.Text.RegularExpressions.Regex.Escape("_"));

                    foreach (var Task in ts.RootFolder.GetTasks(jobName))
                    {
                        // The regex is run again through its pattern string so that group 1 can be
                        // read from the task name.
                        if (System.Text.RegularExpressions.Regex.Match(Task.Name, jobName.ToString()).Groups[1].Value == JOBID)
                        {
                            ts.RootFolder.DeleteTask(Task.Name, true);
                            Policy.RemoveSQLBackupTask(Task.Name);
                        }
                    }

                }
            }
               
           
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Returns the task's next run time. Any exception, for example from a task that cannot be
        /// found, gives the current time instead.
        /// </summary>
        public DateTime dtiGetSQLSchedulerNextRun(string sTaskName)
        {
            using (TaskService ts = new TaskService())
            {
                try
                {
                    Task oTask = ts.GetTask(sTaskName);
                    return oTask.NextRunTime;
                }
                catch { return DateTime.Now; }
            }
        }
        public DateTime dtiGetSQLSchedulerLastRun(string sTaskName)
        {
            using (TaskService ts = new TaskService())
            {
                try
                {
                    Task oTask = ts.GetTask(sTaskName);
                    // LastRunTime equals MinValue when the task has no recorded run, and in that
                    // case the current time is returned as well.
                    if (oTask.LastRunTime == DateTime.MinValue) return DateTime.Now;
                    return oTask.LastRunTime;
                }
                catch { return DateTime.Now; }
            }
        }
        
        public static void RenameSQLIntelligentTasks()
        {
        }

        /// <summary>
        /// Runs schtasks /query for the name, with double quotes removed so the argument stays one
        /// quoted token. Returns whether standard output contains the name as a substring. Only
        /// standard output is captured, and it is read to its end before the process is disposed.
        /// </summary>
        bool taskExists(string taskname)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = "schtasks.exe";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            psi.Arguments = "/query /TN \"" + (taskname ?? string.Empty).Replace("\"", string.Empty) + "\"";

            psi.RedirectStandardOutput = true;
            using (System.Diagnostics.Process pid = System.Diagnostics.Process.Start(psi))
            using (System.IO.StreamReader result = pid.StandardOutput)
            {
                return (result.ReadToEnd().Contains(taskname));

            }
        }
    }
}
