/*
 * Turns one saved backup-schedule XML document into three schedule objects: one for complete
 * backups, one for differential backups and one for transaction-log backups. arrLoadXML walks the
 * root's children in document order. The Complete, Differential and TransactionalLog sections fill
 * only their own object, while JobID, TempLocation, IsColdStorage, RunNow and Servers are copied
 * into all three. Values are decoded with simple arithmetic: schedule types are compared with the
 * integer form of BackupScheduleType, minute counts are split into hours and minutes, day values
 * are read through DaysOfWeek, and dates are Windows file times. Inside a section, Type must come
 * before MinutesFrom and Days, because those branches test the run flags that Type sets.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using System.Xml;
using System.Collections.Generic;
using static Dalvonia.SQLBackupManager.SharedClass;

namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// Holds the settings that the loader copies into each of the three schedules it builds: job
    /// id, backup kind, temp location, the cold-storage and run-now switches, and the servers with
    /// their databases. arrLoadXML produces the complete, differential and transaction-log
    /// schedules from one XML document.
    /// </summary>
    public class BkpScheduleClass
    {
        #region Private Members
        //Schedule Properties
        private string sJobID;
        /// <summary>
        /// Set by arrLoadXML to Complete, Diff or Trans to match the array slot the object fills;
        /// none of the parsing branches read it.
        /// </summary>
        private SharedClass.BackupType sBkpType;
        private string sLocation;
        private bool bColdStorage;
        private bool bRunNow;
        #endregion

        #region Public Properties
        /// <summary>
        /// Filled from the root-level JobID element, so all three schedules built from one document
        /// carry the same text.
        /// </summary>
        public string JobID
        {
            get { return sJobID; }
            set { sJobID = value; }
        }

        /// <summary>
        /// Assigned once parsing is finished, never taken from the XML itself.
        /// </summary>
        public SharedClass.BackupType BkpType
        {
            get { return sBkpType; }
            set { sBkpType = value; }
        }

        /// <summary>
        /// Filled from the TempLocation element; there is no element named Location.
        /// </summary>
        public string Location
        {
            get { return sLocation; }
            set { sLocation = value; }
        }

        /// <summary>
        /// Parsed with Convert.ToBoolean from IsColdStorage, so the text must be a boolean literal
        /// such as True or false, or the load throws FormatException.
        /// </summary>
        public bool ColdStorage
        {
            get { return bColdStorage; }
            set { bColdStorage = value; }
        }

        /// <summary>
        /// Comes from the RunNow element and is parsed the same way as ColdStorage.
        /// </summary>
        public bool RunNow
        {
            get { return bRunNow; }
            set { bRunNow = value; }
        }

        /// <summary>
        /// Maps each server's Name attribute to the database names listed under it. The loader
        /// replaces this initial empty dictionary with one instance shared by all three schedules,
        /// so adding to one schedule's map changes the other two.
        /// </summary>
        public Dictionary<string, List<string>> ServerDBs = new Dictionary<string, List<string>>();
        #endregion

        /// <summary>
        /// The XML stores a schedule type as the decimal text of this enum's integer value. With no
        /// explicit values these run from 0 for EveryFewHours to 5 for WindowsLogon, so reordering
        /// or inserting members changes how saved files are read.
        /// </summary>
        public enum BackupScheduleType
        {
            EveryFewHours,
            Daily,
            Weekly,
            Monthly,
            Once,
            WindowsLogon
        }


        /// <summary>
        /// This method will parse XML to create an object of classs BkpScheduleClass
        /// </summary>
        /// <param name="xDoc"></param>
        /// <returns></returns>
        public BkpScheduleClass[] arrLoadXML(XmlDocument xDoc)
        {
            // Parses in one pass over the root element's direct children, so a repeated top-level
            // element overwrites the earlier value and unknown element names are skipped. Nothing
            // is read from or written to the instance the method is called on; every result lives
            // in the three new objects. Malformed numbers or booleans, or a duplicate server name,
            // throw and abort the whole load.
            Dictionary<string, List<string>> dDBList = new Dictionary<string, List<string>>();
            List<string> lstDB = new List<string>();
            // One object per backup kind. Each is filled only from its own section plus the shared
            // root-level elements, and keeps its own defaults for anything the XML leaves out.
            BkpScheduleComp bCompSchedule = new BkpScheduleComp();
            BkpScheduleDiff bDiffSchedule = new BkpScheduleDiff();
            BkpScheduleTrans bTransSchedule = new BkpScheduleTrans();
            // Always three slots: index 0 complete, 1 differential, 2 transaction log. All three
            // are filled at the end whether or not the matching sections were present.
            BkpScheduleClass[] arrBkp = new BkpScheduleClass[3];

            // Only direct children of the root are examined here; each section's own children are
            // walked by the inner loops.
            foreach (XmlNode Node in xDoc.DocumentElement.ChildNodes)
            {
                // Unlike the Differential and TransactionalLog branches below, this one has no
                // HasChildNodes test and sets no enabling flag. The complete object is returned
                // even when this section is absent.
                if (Node.Name == "Complete")
                {
                    // Child elements are handled in document order; a child whose name matches no
                    // branch is ignored.
                    foreach (XmlNode Node1 in Node)
                    {
                        // Type picks the schedule style by comparing the text with the integer of
                        // each BackupScheduleType member, so "2" sets RunWeekly. Flags are only
                        // ever set to true, so a second Type element adds a flag rather than
                        // replacing the first.
                        if (Node1.Name == "Type")
                        {
                            //EveryFewHours
                            if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.EveryFewHours)))
                            {
                                // Every-few-hours runs take their interval from Minutes and their
                                // weekdays from Days.
                                bCompSchedule.RunEveryHours = true;
                            }
                            //Daily
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Daily)))
                            {
                                bCompSchedule.RunDaily = true;
                            }
                            //Weekly
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Weekly)))
                            {
                                bCompSchedule.RunWeekly = true;
                            }
                            //Monthly
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Monthly)))
                            {
                                // Monthly runs use MinutesFrom for the time, Days for the single
                                // weekday and Order for which week of the month.
                                bCompSchedule.RunMonthly = true;
                            }
                            //Once
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Once)))
                            {
                                // Once schedules take their moment from the Date element; the
                                // MinutesFrom branch has no case for RunOnce.
                                bCompSchedule.RunOnce = true;
                            }
                            //Windows Login
                            else
                            {
                                // Reached by "5" and by any text that matches none of 0 to 4, so
                                // an unexpected value yields a logon-triggered schedule instead of
                                // an error.
                                bCompSchedule.RunatWinLog = true;
                            }

                        }
                        else if (Node1.Name == "Minutes")
                        {
                            //Running Bkup every few Hours and Minutes
                            int hours = Convert.ToInt32(Node1.InnerText) / 60;
                            // Together with the line above, this splits the Minutes interval by
                            // integer division and remainder: 150 gives 2 hours and 30 minutes,
                            // and 1500 gives 25 hours and 0 minutes, because nothing caps the
                            // hours. The value is stored whatever style Type chose.
                            int mins = Convert.ToInt32(Node1.InnerText) % 60;
                            string status = Convert.ToString(hours);
                            // Padding to two digits and converting back gives the same integer, so
                            // 7 becomes "07" and then 7 again, and the stored values are plain
                            // numbers.
                            bCompSchedule.EveryHours = Convert.ToInt32(status.PadLeft(2, '0'));
                            string status1 = Convert.ToString(mins);
                            bCompSchedule.EveryMins = Convert.ToInt32(status1.PadLeft(2, '0'));
                        }
                        else if (Node1.Name == "MinutesFrom")
                        {
                            //working with daily bkups
                            if (bCompSchedule.RunDaily)
                            {
                                // MinutesFrom is a start time in minutes from midnight and applies
                                // only to a style already chosen. RunDaily, RunWeekly and
                                // RunMonthly are tried in that order, so the value is dropped if
                                // Type has not been read yet or chose every-few-hours, once or
                                // logon.
                                int hours, mins;
                                string daily_status, daily_status1;
                                // Values below 720, meaning before noon, are AM and keep their
                                // hours as they are: 90 gives 1:30 AM, and 0 gives hour 0 for
                                // midnight.
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bCompSchedule.DailyAMPM = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bCompSchedule.DailyAMPM = enumAMPM.PM;
                                    // Noon and later are shifted back by 720 onto a 12-hour clock.
                                    // 810 gives calcmin 90, so 1:30 PM. 720 gives hour 0 PM, not
                                    // 12. No upper bound is applied, so 1500 gives calcmin 780,
                                    // which is 13 hours.
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                daily_status = Convert.ToString(hours);
                                bCompSchedule.DailyHours = Convert.ToInt32(daily_status.PadLeft(2, '0'));
                                daily_status1 = Convert.ToString(mins);
                                bCompSchedule.DailyMins = Convert.ToInt32(daily_status1.PadLeft(2, '0'));
                            }
                            //working with weekly bkups
                            else if (bCompSchedule.RunWeekly)
                            {
                                // Same minutes-from-midnight decoding as the daily branch, written
                                // to the weekly hour, minute and AM/PM fields.
                                int hours, mins;
                                string weekly_status, weekly_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bCompSchedule.WeeklyAMPM = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bCompSchedule.WeeklyAMPM = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                weekly_status = Convert.ToString(hours);
                                bCompSchedule.WeeklyHours = Convert.ToInt32(weekly_status.PadLeft(2, '0'));
                                weekly_status1 = Convert.ToString(mins);
                                bCompSchedule.WeeklyMins = Convert.ToInt32(weekly_status1.PadLeft(2, '0'));
                            }
                            //working with monthly bkups
                            else if (bCompSchedule.RunMonthly)
                            {
                                // Same decoding again, written to the monthly time fields; after
                                // this branch a MinutesFrom for any other style is ignored.
                                int hours, mins;
                                string monthly_status, monthly_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bCompSchedule.MonthlyAMPM = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bCompSchedule.MonthlyAMPM = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                monthly_status = Convert.ToString(hours);
                                bCompSchedule.MonthlyHours = Convert.ToInt32(monthly_status.PadLeft(2, '0'));
                                monthly_status1 = Convert.ToString(mins);
                                bCompSchedule.MonthlyMins = Convert.ToInt32(monthly_status1.PadLeft(2, '0'));
                            }
                        }
                        else if (Node1.Name == "Days")
                        {
                            //working with running bkup on few hours
                            if (bCompSchedule.RunEveryHours)
                            {
                                // Days holds an integer that is handed to DaysOfWeek, and its
                                // IsAllDays and per-day properties are then read. This branch runs
                                // only when Type chose every-few-hours, so Type must come before
                                // Days.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    // IsAllDays turns on all seven flags, and the single-day
                                    // checks below still run. Because flags are set and never
                                    // cleared, a day already marked stays marked.
                                    bCompSchedule.IsMon = true;
                                    bCompSchedule.IsTue = true;
                                    bCompSchedule.IsWed = true;
                                    bCompSchedule.IsThur = true;
                                    bCompSchedule.IsFri = true;
                                    bCompSchedule.IsSat = true;
                                    bCompSchedule.IsSun = true;
                                }

                                // Each day is tested on its own, so a value naming several days
                                // marks each of them.
                                if (dows.IsMonday)
                                {
                                    bCompSchedule.IsMon = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bCompSchedule.IsTue = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bCompSchedule.IsWed = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bCompSchedule.IsThur = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bCompSchedule.IsFri = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bCompSchedule.IsSat = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bCompSchedule.IsSun = true;
                                }
                            }
                            //working with weekly bkups
                            else if (bCompSchedule.RunWeekly)
                            {

                                // Weekly schedules keep their own seven day flags (the IsW set),
                                // separate from the every-few-hours set, and use the same
                                // all-days-then-each-day logic.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    bCompSchedule.IsWMon = true;
                                    bCompSchedule.IsWTue = true;
                                    bCompSchedule.IsWWed = true;
                                    bCompSchedule.IsWThur = true;
                                    bCompSchedule.IsWFri = true;
                                    bCompSchedule.IsWSat = true;
                                    bCompSchedule.IsWSun = true;
                                }

                                if (dows.IsMonday)
                                {
                                    bCompSchedule.IsWMon = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bCompSchedule.IsWTue = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bCompSchedule.IsWWed = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bCompSchedule.IsWThur = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bCompSchedule.IsWFri = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bCompSchedule.IsWSat = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bCompSchedule.IsWSun = true;
                                }
                            }
                            //working with monthly bkups
                            else if (bCompSchedule.RunMonthly)
                            {
                                // A monthly schedule holds a single weekday, so this else-if chain
                                // stops at the first day found from Monday to Sunday: a value
                                // naming Tuesday and Friday keeps only Tuesday. If no day is
                                // found, Days keeps whatever it held before.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));

                                //monday - sunday
                                if (dows.IsMonday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Monday;
                                }
                                else if (dows.IsTuesday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Tuesday;
                                }
                                else if (dows.IsWednesday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Wednesday;
                                }
                                else if (dows.IsThursday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Thursday;
                                }
                                else if (dows.IsFriday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Friday;
                                }
                                else if (dows.IsSaturday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Saturday;
                                }
                                else if (dows.IsSunday)
                                {
                                    bCompSchedule.Days = DaysOfWeek.enumDaysOfTheWeek.Sunday;
                                }
                            }
                        }
                        else if (Node1.Name == "Order")
                        {
                            // Order chooses which occurrence of the weekday in the month to use,
                            // from first to fourth or last, by the same integer-text comparison as
                            // Type. Text that matches none of them leaves RunMonthOn unchanged,
                            // and the element is read whatever the schedule style.
                            if (Node1.InnerText == Convert.ToString(Convert.ToInt32(enumRunMonthlyOrder.First)))
                            {
                                bCompSchedule.RunMonthOn = enumRunMonthlyOrder.First;
                            }
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(enumRunMonthlyOrder.Second)))
                            {
                                bCompSchedule.RunMonthOn = enumRunMonthlyOrder.Second;
                            }
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(enumRunMonthlyOrder.Third)))
                            {
                                bCompSchedule.RunMonthOn = enumRunMonthlyOrder.Third;
                            }
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(enumRunMonthlyOrder.Fourth)))
                            {
                                bCompSchedule.RunMonthOn = enumRunMonthlyOrder.Fourth;
                            }
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(enumRunMonthlyOrder.Last)))
                            {
                                bCompSchedule.RunMonthOn = enumRunMonthlyOrder.Last;
                            }
                        }
                        else if (Node1.Name == "Date")
                        {
                            // Date is a Windows file time, a 64-bit count of 100-nanosecond
                            // intervals, converted to a DateTime whose Kind is Utc, so local
                            // display needs a conversion. Negative or out-of-range counts throw
                            // ArgumentOutOfRangeException.
                            bCompSchedule.RunOnceDate = DateTime.FromFileTimeUtc(Convert.ToInt64(Node1.InnerText));
                        }
                    }
                }
                else if (Node.Name == "Differential" && Node.HasChildNodes)
                {
                    // IsDBDiff marks the differential schedule as configured. A missing or empty
                    // Differential element leaves it at its default, but the object is still
                    // returned in slot 1.
                    bDiffSchedule.IsDBDiff = true;
                    foreach (XmlNode Node1 in Node)
                    {
                        if (Node1.Name == "Type")
                        {
                            //EveryFewHours
                            if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.EveryFewHours)))
                            {
                                // The differential section recognises only every-few-hours, daily
                                // and weekly. Any other Type text sets no flag, so the later
                                // MinutesFrom and Days entries in this section are dropped.
                                bDiffSchedule.RunEveryHoursDiff = true;
                            }
                            //Daily
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Daily)))
                            {
                                bDiffSchedule.RunDailyDiff = true;
                            }
                            //Weekly
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Weekly)))
                            {
                                bDiffSchedule.RunWeeklyDiff = true;
                            }
                        }
                        else if (Node1.Name == "Minutes")
                        {
                            //Running Bkup every few Hours and Minutes
                            int hours = Convert.ToInt32(Node1.InnerText) / 60;
                            // Same interval split as in the complete section: 45 gives 0 hours and
                            // 45 minutes.
                            int mins = Convert.ToInt32(Node1.InnerText) % 60;
                            string status = Convert.ToString(hours);
                            bDiffSchedule.RunEveryHoursDiffVal = Convert.ToInt32(status.PadLeft(2, '0'));
                            string status1 = Convert.ToString(mins);
                            bDiffSchedule.RunEveryMinsDiffVal = Convert.ToInt32(status1.PadLeft(2, '0'));
                        }
                        else if (Node1.Name == "MinutesFrom")
                        {
                            //working with daily bkups
                            if (bDiffSchedule.RunDailyDiff)
                            {
                                // Start-time decoding identical to the complete daily branch; the
                                // differential section has no monthly or once branches.
                                int hours, mins;
                                string daily_status, daily_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bDiffSchedule.RunDailyAMPMDiff = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bDiffSchedule.RunDailyAMPMDiff = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                daily_status = Convert.ToString(hours);
                                bDiffSchedule.RunDailyHoursDiff = Convert.ToInt32(daily_status.PadLeft(2, '0'));
                                daily_status1 = Convert.ToString(mins);
                                bDiffSchedule.RunDailyMinsDiff = Convert.ToInt32(daily_status1.PadLeft(2, '0'));
                            }
                            //working with weekly bkups
                            else if (bDiffSchedule.RunWeeklyDiff)
                            {
                                int hours, mins;
                                string weekly_status, weekly_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bDiffSchedule.RunWeeklyAMPMDiff = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bDiffSchedule.RunWeeklyAMPMDiff = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                weekly_status = Convert.ToString(hours);
                                bDiffSchedule.RunWeeklyHoursDiff = Convert.ToInt32(weekly_status.PadLeft(2, '0'));
                                weekly_status1 = Convert.ToString(mins);
                                bDiffSchedule.RunWeeklyMinsDiff = Convert.ToInt32(weekly_status1.PadLeft(2, '0'));
                            }
                        }
                        else if (Node1.Name == "Days")
                        {
                            //working with running bkup on few hours
                            if (bDiffSchedule.RunEveryHoursDiff)
                            {
                                // Every-few-hours differential runs record their weekdays in the
                                // Is...Diff flags.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    bDiffSchedule.IsMonDiff = true;
                                    bDiffSchedule.IsTueDiff = true;
                                    bDiffSchedule.IsWedDiff = true;
                                    bDiffSchedule.IsThurDiff = true;
                                    bDiffSchedule.IsFriDiff = true;
                                    bDiffSchedule.IsSatDiff = true;
                                    bDiffSchedule.IsSunDiff = true;
                                }

                                if (dows.IsMonday)
                                {
                                    bDiffSchedule.IsMonDiff = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bDiffSchedule.IsTueDiff = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bDiffSchedule.IsWedDiff = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bDiffSchedule.IsThurDiff = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bDiffSchedule.IsFriDiff = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bDiffSchedule.IsSatDiff = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bDiffSchedule.IsSunDiff = true;
                                }
                            }
                            //working with weekly bkups
                            else if (bDiffSchedule.RunWeeklyDiff)
                            {

                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    // Weekly differential runs keep a day set separate from the
                                    // every-few-hours flags above, so a day selection in one style
                                    // is not visible in the other.
                                    bDiffSchedule.MonRunWeeklyDiff = true;
                                    bDiffSchedule.TueRunWeeklyDiff = true;
                                    bDiffSchedule.WedRunWeeklyDiff = true;
                                    bDiffSchedule.ThurRunWeeklyDiff = true;
                                    bDiffSchedule.FriRunWeeklyDiff = true;
                                    bDiffSchedule.SatRunWeeklyDiff = true;
                                    bDiffSchedule.SunRunWeeklyDiff = true;
                                }

                                if (dows.IsMonday)
                                {
                                    bDiffSchedule.MonRunWeeklyDiff = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bDiffSchedule.TueRunWeeklyDiff = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bDiffSchedule.WedRunWeeklyDiff = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bDiffSchedule.ThurRunWeeklyDiff = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bDiffSchedule.FriRunWeeklyDiff = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bDiffSchedule.SatRunWeeklyDiff = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bDiffSchedule.SunRunWeeklyDiff = true;
                                }
                            }
                        }
                    }
                }
                else if (Node.Name == "TransactionalLog" && Node.HasChildNodes)
                {
                    // Trans enables the transaction-log schedule in the same way that IsDBDiff
                    // enables the differential one, and is set only when the element has children.
                    bTransSchedule.Trans = true;
                    foreach (XmlNode Node1 in Node)
                    {
                        if (Node1.Name == "Type")
                        {
                            //EveryFewHours
                            if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.EveryFewHours)))
                            {
                                // As in the differential section, only types 0 to 2 are handled
                                // here; other text leaves every style flag false.
                                bTransSchedule.RunEveryHoursTrans = true;
                            }
                            //Daily
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Daily)))
                            {
                                bTransSchedule.RunDailyTrans = true;
                            }
                            //Weekly
                            else if (Node1.InnerText == Convert.ToString(Convert.ToInt32(BkpScheduleType.Weekly)))
                            {
                                bTransSchedule.RunWeeklyTrans = true;
                            }
                        }
                        else if (Node1.Name == "Minutes")
                        {
                            //Running Bkup every few Hours and Minutes
                            int hours = Convert.ToInt32(Node1.InnerText) / 60;
                            // Interval split again, so 20 gives 0 hours and 20 minutes. The hour
                            // goes to RunEveryHoursTransVal, a field separate from the
                            // RunEveryHoursTrans style flag.
                            int mins = Convert.ToInt32(Node1.InnerText) % 60;
                            string status = Convert.ToString(hours);
                            bTransSchedule.RunEveryHoursTransVal = Convert.ToInt32(status.PadLeft(2, '0'));
                            string status1 = Convert.ToString(mins);
                            bTransSchedule.RunEveryMinsTrans = Convert.ToInt32(status1.PadLeft(2, '0'));
                        }
                        else if (Node1.Name == "MinutesFrom")
                        {
                            //working with daily bkups
                            if (bTransSchedule.RunDailyTrans)
                            {
                                // Daily start time for transaction-log runs, decoded the same way
                                // as the other daily branches.
                                int hours, mins;
                                string daily_status, daily_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bTransSchedule.RunDailyAMPMTrans = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bTransSchedule.RunDailyAMPMTrans = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                daily_status = Convert.ToString(hours);
                                bTransSchedule.RunDailyHoursTrans = Convert.ToInt32(daily_status.PadLeft(2, '0'));
                                daily_status1 = Convert.ToString(mins);
                                bTransSchedule.RunDailyMinsTrans = Convert.ToInt32(daily_status1.PadLeft(2, '0'));
                            }
                            //working with weekly bkups
                            else if (bTransSchedule.RunWeeklyTrans)
                            {
                                int hours, mins;
                                string weekly_status, weekly_status1;
                                if (Convert.ToInt32(Node1.InnerText) < 720)
                                {
                                    bTransSchedule.RunWeeklyAMPMTrans = enumAMPM.AM;
                                    hours = Convert.ToInt32(Node1.InnerText) / 60;
                                    mins = Convert.ToInt32(Node1.InnerText) % 60;
                                }
                                else
                                {
                                    bTransSchedule.RunWeeklyAMPMTrans = enumAMPM.PM;
                                    int calcmin = Convert.ToInt32(Node1.InnerText) - 720;
                                    hours = calcmin / 60;
                                    mins = calcmin % 60;
                                }
                                weekly_status = Convert.ToString(hours);
                                bTransSchedule.RunWeeklyHoursTrans = Convert.ToInt32(weekly_status.PadLeft(2, '0'));
                                weekly_status1 = Convert.ToString(mins);
                                bTransSchedule.RunWeeklyMinsTrans = Convert.ToInt32(weekly_status1.PadLeft(2, '0'));
                            }
                        }
                        else if (Node1.Name == "Days")
                        {
                            //working with running bkup on few hours
                            if (bTransSchedule.RunEveryHoursTrans)
                            {
                                // Every-few-hours transaction-log runs mark the ...Tran day flags.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    bTransSchedule.MonTran = true;
                                    bTransSchedule.TueTran = true;
                                    bTransSchedule.WedTran = true;
                                    bTransSchedule.ThurTran = true;
                                    bTransSchedule.FriTran = true;
                                    bTransSchedule.SatTran = true;
                                    bTransSchedule.SunTran = true;
                                }

                                if (dows.IsMonday)
                                {
                                    bTransSchedule.MonTran = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bTransSchedule.TueTran = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bTransSchedule.WedTran = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bTransSchedule.ThurTran = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bTransSchedule.FriTran = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bTransSchedule.SatTran = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bTransSchedule.SunTran = true;
                                }
                            }
                            //working with weekly bkups
                            else if (bTransSchedule.RunWeeklyTrans)
                            {
                                // Weekly transaction-log runs use the ...WeeklyTran flags, which
                                // are kept apart from the every-few-hours set.
                                DaysOfWeek dows = new DaysOfWeek(Convert.ToInt32(Node1.InnerText));
                                //monday - sunday
                                if (dows.IsAllDays)
                                {
                                    bTransSchedule.MonWeeklyTran = true;
                                    bTransSchedule.TueWeeklyTran = true;
                                    bTransSchedule.WedWeeklyTran = true;
                                    bTransSchedule.ThurWeeklyTran = true;
                                    bTransSchedule.FriWeeklyTran = true;
                                    bTransSchedule.SatWeeklyTran = true;
                                    bTransSchedule.SunWeeklyTran = true;
                                }

                                if (dows.IsMonday)
                                {
                                    bTransSchedule.MonWeeklyTran = true;
                                }
                                if (dows.IsTuesday)
                                {
                                    bTransSchedule.TueWeeklyTran = true;
                                }
                                if (dows.IsWednesday)
                                {
                                    bTransSchedule.WedWeeklyTran = true;
                                }
                                if (dows.IsThursday)
                                {
                                    bTransSchedule.ThurWeeklyTran = true;
                                }
                                if (dows.IsFriday)
                                {
                                    bTransSchedule.FriWeeklyTran = true;
                                }
                                if (dows.IsSaturday)
                                {
                                    bTransSchedule.SatWeeklyTran = true;
                                }
                                if (dows.IsSunday)
                                {
                                    bTransSchedule.SunWeeklyTran = true;
                                }
                            }
                        }
                    }
                }
                else if (Node.Name == "JobID")
                {
                    // The job id is copied into all three objects so they refer to one job; a
                    // later JobID element overwrites an earlier one.
                    bCompSchedule.JobID = Node.InnerText;
                    bDiffSchedule.JobID = Node.InnerText;
                    bTransSchedule.JobID = Node.InnerText;
                }
                else if (Node.Name == "TempLocation")
                {
                    // TempLocation feeds the Location property of each schedule.
                    bCompSchedule.Location = Node.InnerText;
                    bDiffSchedule.Location = Node.InnerText;
                    bTransSchedule.Location = Node.InnerText;
                }
                else if (Node.Name == "IsColdStorage")
                {
                    // Convert.ToBoolean accepts only True or False, ignoring case and surrounding
                    // spaces; anything else throws FormatException and aborts the load.
                    bCompSchedule.ColdStorage = Convert.ToBoolean(Node.InnerText);
                    bDiffSchedule.ColdStorage = Convert.ToBoolean(Node.InnerText);
                    bTransSchedule.ColdStorage = Convert.ToBoolean(Node.InnerText);
                }
                else if (Node.Name == "RunNow")
                {
                    // Parsed the same way, so all three objects carry the same run-now flag.
                    bCompSchedule.RunNow = Convert.ToBoolean(Node.InnerText);
                    bDiffSchedule.RunNow = Convert.ToBoolean(Node.InnerText);
                    bTransSchedule.RunNow = Convert.ToBoolean(Node.InnerText);
                }
                else if (Node.Name == "Servers")
                {
                    // Each child of Servers is one server. Its Name attribute becomes the key, and
                    // the text of each of its children becomes one database name.
                    foreach (XmlNode node1 in Node)
                    {
                        // A new list for each server keeps the servers' databases apart; reusing
                        // one list would give every server the same merged list.
                        lstDB = new List<string>();
                        foreach (XmlNode node2 in node1)
                        {
                            lstDB.Add(node2.InnerText);
                        }
                        // Dictionary.Add throws ArgumentException when two servers share a Name. A
                        // server element without that attribute fails with NullReferenceException.
                        dDBList.Add(node1.Attributes["Name"].Value, lstDB);
                    }
                }
            }
            // All three schedules receive the same dictionary instance. A second Servers element
            // would add to that dictionary and throw on any server name already present.
            bCompSchedule.ServerDBs = dDBList;
            bDiffSchedule.ServerDBs = dDBList;
            bTransSchedule.ServerDBs = dDBList;
            // BkpType is the only value set here that tells the three objects apart by kind, and
            // it matches each object's array slot.
            bCompSchedule.BkpType = SharedClass.BackupType.Complete;
            bDiffSchedule.BkpType = SharedClass.BackupType.Diff;
            bTransSchedule.BkpType = SharedClass.BackupType.Trans;
            // The slot order is fixed, whichever sections the XML contained.
            arrBkp[0] = bCompSchedule;
            arrBkp[1] = bDiffSchedule;
            arrBkp[2] = bTransSchedule;
            return arrBkp;
        }


    }
}
