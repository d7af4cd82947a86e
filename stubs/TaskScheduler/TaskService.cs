// Replacement of the TaskScheduler package (Microsoft.Win32.TaskScheduler) for this build, with only the members the
// code calls. The Windows Task Scheduler is a host (a Windows service) absent here. This stand-in keeps the tasks
// registered in its root folder (name and definition: triggers, actions, settings, principal) in memory for the
// process, where GetTask/FindTask/RootFolder find them again and DeleteTask removes them. It runs nothing: a task's
// LastRunTime stays DateTime.MinValue (never run); NextRunTime is worked out from its enabled triggers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 0x1, Monday = 0x2, Tuesday = 0x4, Wednesday = 0x8, Thursday = 0x10, Friday = 0x20, Saturday = 0x40, AllDays = 0x7F
    }

    [Flags]
    public enum MonthsOfTheYear : short
    {
        January = 0x1, February = 0x2, March = 0x4, April = 0x8, May = 0x10, June = 0x20, July = 0x40, August = 0x80,
        September = 0x100, October = 0x200, November = 0x400, December = 0x800, AllMonths = 0xFFF
    }

    [Flags]
    public enum WhichWeek : short
    {
        FirstWeek = 0x1, SecondWeek = 0x2, ThirdWeek = 0x4, FourthWeek = 0x8, LastWeek = 0x10, AllWeeks = 0x1F
    }

    public enum TaskTriggerType { Time = 1, Daily = 2, Weekly = 3, MonthlyDOW = 5, Logon = 9 }

    public enum TaskLogonType { None = 0, Password = 1, S4U = 2, InteractiveToken = 3, Group = 4, ServiceAccount = 5 }

    public enum TaskRunLevel { LUA = 0, Highest = 1 }

    public enum TaskCreation { CreateOrUpdate = 6 }

    public enum TaskCompatibility { V1 = 0, AT = 1, V2 = 2 }

    public sealed class TaskService : IDisposable
    {
        private static readonly TaskFolder root = new TaskFolder();

        public TaskFolder RootFolder { get { return root; } }

        public TaskDefinition NewTask() { return new TaskDefinition(); }

        // A path of the root folder ("\name" or "name"); null when no such task is registered.
        public Task GetTask(string taskPath) { return root.Find(taskPath.TrimStart('\\')); }

        // Only the root folder exists, so searching all folders is searching it.
        public Task FindTask(string name, bool searchAllFolders) { return root.Find(name); }

        public void Dispose() { }
    }

    public sealed class TaskFolder
    {
        private readonly Dictionary<string, Task> tasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        internal TaskFolder() { }

        internal Task Find(string name)
        {
            lock (tasks)
            {
                Task task;
                return tasks.TryGetValue(name, out task) ? task : null;
            }
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
            Task task = new Task(path, definition);
            lock (tasks)
                tasks[path] = task;
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            lock (tasks)
                if (!tasks.Remove(name) && exceptionOnNotExists)
                    throw new FileNotFoundException("The task " + name + " does not exist.");
        }

        public Task[] GetTasks(Regex filter)
        {
            List<Task> found = new List<Task>();
            lock (tasks)
                foreach (Task task in tasks.Values)
                    if (filter == null || filter.IsMatch(task.Name))
                        found.Add(task);
            return found.ToArray();
        }
    }

    public sealed class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; private set; }

        public TaskDefinition Definition { get; private set; }

        // Nothing runs the task here.
        public DateTime LastRunTime { get { return DateTime.MinValue; } }

        // The earliest time still to come at which an enabled trigger fires; DateTime.MinValue when none will.
        public DateTime NextRunTime
        {
            get
            {
                DateTime next = DateTime.MinValue;
                foreach (Trigger trigger in Definition.Triggers)
                    for (DateTime day = DateTime.Today; trigger.Enabled && day <= DateTime.Today.AddDays(400); day = day.AddDays(1))
                    {
                        DateTime at = day + trigger.StartBoundary.TimeOfDay;
                        if (at > DateTime.Now && at >= trigger.StartBoundary && at <= trigger.EndBoundary && trigger.FiresOn(day))
                        {
                            if (next == DateTime.MinValue || at < next)
                                next = at;
                            break;
                        }
                    }
                return next;
            }
        }
    }

    public sealed class TaskDefinition
    {
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public sealed class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class TaskSettings
    {
        public TaskCompatibility Compatibility { get; set; } = TaskCompatibility.V2;
        public bool StartWhenAvailable { get; set; }
        public TimeSpan DeleteExpiredTaskAfter { get; set; }
    }

    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;
        public DateTime StartBoundary { get; set; }
        public DateTime EndBoundary { get; set; } = DateTime.MaxValue;

        // Whether the trigger fires on this day (at its start boundary's time of day).
        internal abstract bool FiresOn(DateTime day);

        internal static bool Has(DaysOfTheWeek days, DateTime day)
        {
            return ((int)days & (1 << (int)day.DayOfWeek)) != 0;
        }
    }

    public sealed class TimeTrigger : Trigger
    {
        public TimeTrigger() { }

        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }

        internal override bool FiresOn(DateTime day) { return day == StartBoundary.Date; }
    }

    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) { DaysInterval = daysInterval; }

        public short DaysInterval { get; set; }

        internal override bool FiresOn(DateTime day) { return (day - StartBoundary.Date).Days % DaysInterval == 0; }
    }

    public sealed class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }

        internal override bool FiresOn(DateTime day)
        {
            DateTime firstWeek = StartBoundary.Date.AddDays(-(int)StartBoundary.DayOfWeek);
            return Has(DaysOfWeek, day) && (day - firstWeek).Days / 7 % WeeksInterval == 0;
        }
    }

    public sealed class MonthlyDOWTrigger : Trigger
    {
        private readonly MonthsOfTheYear monthsOfYear;

        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth)
        {
            DaysOfWeek = daysOfWeek;
            this.monthsOfYear = monthsOfYear;
            WeeksOfMonth = weeksOfMonth;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public WhichWeek WeeksOfMonth { get; set; }

        internal override bool FiresOn(DateTime day)
        {
            bool inWeek = ((int)WeeksOfMonth & (1 << ((day.Day - 1) / 7))) != 0
                || ((WeeksOfMonth & WhichWeek.LastWeek) != 0 && day.AddDays(7).Month != day.Month);
            return Has(DaysOfWeek, day) && ((int)monthsOfYear & (1 << (day.Month - 1))) != 0 && inWeek;
        }
    }

    public sealed class LogonTrigger : Trigger
    {
        public TimeSpan Delay { get; set; }
        public string UserId { get; set; }

        // It fires at a user's logon, never at a time of day.
        internal override bool FiresOn(DateTime day) { return false; }
    }
}
