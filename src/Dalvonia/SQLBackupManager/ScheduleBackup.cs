/*
 * Two classes turn backup schedule settings into XML: one for complete backups and one for
 * differential backups. Each holds schedule-kind flags, per-day checkboxes and hour, minute and
 * AM/PM values, which callers set through properties. Calling vSaveXML then appends one child
 * element under the document's existing root element. The first schedule flag that is set, in the
 * order the method tests them, decides the contents. A Type element carries the BackupScheduleType
 * as an integer, followed by kind-specific elements: Minutes (an interval), MinutesFrom (minutes
 * since midnight), Days (OR-combined DaysOfWeek values), Order, or Date (a UTC file time). Most
 * failures are logged and not rethrown, so a partly filled element can be left in the document.
 */
using System;
using System.Xml;
namespace Dalvonia.SQLBackupManager{
	/// <summary>
	/// Settings for the complete-backup schedule. Several Run flags may be true at once, but
	/// vSaveXML acts only on the first true one in the order EveryHours, Daily, Weekly, Monthly,
	/// Once, WinLog.
	/// </summary>
	public class BkpScheduleComp : BkpScheduleClass{
		/// <summary>
		/// Schedule-kind flags tested in order by vSaveXML; none of them is cleared when another is
		/// set, so precedence comes only from the test order.
		/// </summary>
		private bool bRunEveryHours;
		private bool bRunDaily;
		private bool bRunWeekly;
		private bool bRunMonthly;
		private bool bRunOnce;
		private bool bRunatWinLog;
		/// <summary>
		/// Used only when RunOnce is the chosen kind; written as the result of ToFileTimeUtc, a
		/// count of 100-nanosecond ticks.
		/// </summary>
		private DateTime sRunOnceDate;

		/// <summary>
		/// Day checkboxes read only by the every-few-hours branch; they are separate from the
		/// weekly set below.
		/// </summary>
		private bool bIsMon;
		private bool bIsTue;
		private bool bIsWed;
		private bool bIsThur;
		private bool bIsFri;
		private bool bIsSat;
		private bool bIsSun;

		/// <summary>
		/// Day checkboxes read only by the weekly branch.
		/// </summary>
		private bool bIsWMon;
		private bool bIsWTue;
		private bool bIsWWed;
		private bool bIsWThur;
		private bool bIsWFri;
		private bool bIsWSat;
		private bool bIsWSun;

		/// <summary>
		/// Interval parts; vSaveXML folds them into one minute count, hours * 60 + minutes.
		/// </summary>
		private int sEveryHours;
		private int sEveryMins;

		/// <summary>
		/// Daily, weekly and monthly times are held as 12-hour values plus an AM/PM flag; anything
		/// other than AM adds 720 minutes when saved.
		/// </summary>
		private SharedClass.enumAMPM sDailyAMPM;
		private int	   sDailyHours;
		private int    sDailyMins;

		private SharedClass.enumAMPM sWeeklyAMPM;
		private int	   sWeeklyHours;
		private int    sWeeklyMins;

		private SharedClass.enumAMPM sMonthlyAMPM;
		private int	   sMonthlyHours;
		private int    sMonthlyMins;

		#region COMPLETE MEMBERS
		public bool RunEveryHours
		{
			get { return bRunEveryHours;}
			set { bRunEveryHours = value;}}
		public bool RunDaily
		{
			get { return bRunDaily;}
			set { bRunDaily = value;}}
		public bool RunWeekly
		{
			get { return bRunWeekly;}
			set { bRunWeekly = value;}}

		public bool RunMonthly
		{
			get { return bRunMonthly;}
			set { bRunMonthly = value;}}
		public bool RunOnce
		{
			get { return bRunOnce;}
			set { bRunOnce = value;}}
		public bool RunatWinLog
		{
			get { return bRunatWinLog;}
			set { bRunatWinLog = value;}}
		public DateTime RunOnceDate
		{
			get { return sRunOnceDate;}
			set { sRunOnceDate = value;}}


		#region EVERY FEW HOURS DAYS CHECKBOX
		public bool IsMon
		{
			get { return bIsMon;}
			set { bIsMon = value;}}
		public bool IsTue
		{
			get { return bIsTue;}
			set { bIsTue = value;}}
		public bool IsWed
		{
			get { return bIsWed;}
			set { bIsWed = value;}}
		public bool IsThur
		{
			get { return bIsThur;}
			set { bIsThur = value;}}
		public bool IsFri
		{
			get { return bIsFri;}
			set { bIsFri = value;}}
		public bool IsSat
		{
			get { return bIsSat;}
			set { bIsSat = value;}}
		public bool IsSun
		{
			get { return bIsSun;}
			set { bIsSun = value;}}
		#endregion

		#region WEEKLY DAYS CHECKBOX
		public bool IsWMon
		{
			get { return bIsWMon;}
			set { bIsWMon = value;}}
		public bool IsWTue
		{
			get { return bIsWTue;}
			set { bIsWTue = value;}}
		public bool IsWWed
		{
			get { return bIsWWed;}
			set { bIsWWed = value;}}
		public bool IsWThur
		{
			get { return bIsWThur;}
			set { bIsWThur = value;}}
		public bool IsWFri
		{
			get { return bIsWFri;}
			set { bIsWFri = value;}}
		public bool IsWSat
		{
			get { return bIsWSat;}
			set { bIsWSat = value;}}
		public bool IsWSun
		{
			get { return bIsWSun;}
			set { bIsWSun = value;}}
		#endregion
		public int EveryHours
		{
			get { return sEveryHours;}
			set { sEveryHours = value;}}
		public int EveryMins
		{
			get { return sEveryMins;}
			set { sEveryMins = value;}}

		public SharedClass.enumAMPM DailyAMPM
		{
			get { return sDailyAMPM;}
			set { sDailyAMPM = value;}}
		public int  DailyHours
		{
			get { return sDailyHours;}
			set { sDailyHours = value;}}
		public int  DailyMins
		{
			get { return sDailyMins;}
			set { sDailyMins = value;}}

		public SharedClass.enumAMPM WeeklyAMPM
		{
			get { return sWeeklyAMPM;}
			set { sWeeklyAMPM = value;}}
		public int  WeeklyHours
		{
			get { return sWeeklyHours;}
			set { sWeeklyHours = value;}}
		public int  WeeklyMins
		{
			get { return sWeeklyMins;}
			set { sWeeklyMins = value;}}

		public SharedClass.enumAMPM MonthlyAMPM
		{
			get { return sMonthlyAMPM;}
			set { sMonthlyAMPM = value;}}
		public int  MonthlyHours
		{
			get { return sMonthlyHours;}
			set { sMonthlyHours = value;}}
		public int  MonthlyMins
		{
			get { return sMonthlyMins;}
			set { sMonthlyMins = value;}}

		/// <summary>
		/// Which occurrence in the month the monthly run uses; only read by the monthly branch,
		/// which writes its integer value.
		/// </summary>
		private SharedClass.enumRunMonthlyOrder sRunMonthOn;
		public SharedClass.enumRunMonthlyOrder RunMonthOn
		{
			get { return sRunMonthOn;     }
			set { sRunMonthOn = value;    }
		}
		/// <summary>
		/// Single weekday for the monthly schedule; unlike the checkbox sets, it is compared
		/// against individual enum values rather than combined.
		/// </summary>
		private DaysOfWeek.enumDaysOfTheWeek sDays;
		public DaysOfWeek.enumDaysOfTheWeek Days
		{
			get { return sDays;    }
			set { sDays = value;   }
		}
		#endregion

		/// <summary>
		/// Appends a Complete element under doc.DocumentElement and fills it according to the first
		/// true schedule flag. Everything, including the access to the root, sits inside the try. A
		/// null doc or a document without a root element is therefore logged rather than thrown,
		/// and nothing is appended in that case.
		/// </summary>
		public  void vSaveXML(XmlDocument doc)
		{
			try
			{
				// Holds the text for the monthly Days element; it is assigned on every path
				// through the monthly if/else chain before it is read.
				string sDays;

				XmlElement root = doc.DocumentElement;
				XmlElement completeBkpEl = doc.CreateElement("Complete");
				// The complete schedule is always marked Enabled; there is no disabled form here,
				// unlike the differential element.
				completeBkpEl.SetAttribute("Enabled", "True");
				XmlNode completenode = root.AppendChild(completeBkpEl);

				XmlNode typenode;
				// Type is appended before any flag is tested. If no Run flag is true, the Complete
				// element ends up holding an empty Type and nothing else.
				typenode = completenode.AppendChild(doc.CreateElement("Type"));
				if (RunEveryHours)
				{
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.EveryFewHours));

					XmlNode minutesnode;
					minutesnode = completenode.AppendChild(doc.CreateElement("Minutes"));
					// Total interval in minutes; for example EveryHours 2 and EveryMins 15 give 2
					// * 60 + 15 = 135.
					minutesnode.InnerText = Convert.ToString(Convert.ToInt32(EveryHours) * 60 + Convert.ToInt32(EveryMins));

					XmlNode dayBknode;
					dayBknode = completenode.AppendChild(doc.CreateElement("Days"));

					// Accumulates the selected days with bitwise OR; if no checkbox is set it
					// stays 0 and "0" is written.
					int dbbk = 0;

					// When all seven days are checked, the single ALL_DAYS value is used instead
					// of OR-ing each day. The per-day branch below only runs when at least one day
					// is unchecked. Non-short-circuit & is used, but on plain bool properties it
					// yields the same result as &&.
					if ((IsMon) & (IsTue) & (IsWed) & (IsThur) & (IsFri) & (IsSat) & (IsSun))
					{
						// A DaysOfWeek is built from the enum's integer and its DaysofWeek value
						// is taken. The same pattern repeats for every day below.
						DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS));
						dbbk |= doc_local.DaysofWeek;
					}
					else
					{
						if (IsMon)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.MONDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsTue)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.TUESDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsWed)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsThur)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.THURSDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsFri)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.FRIDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsSat)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SATURDAY));
							dbbk |= doc_local.DaysofWeek;
						}
						if (IsSun)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SUNDAY));
							dbbk |= doc_local.DaysofWeek;
						}
					}
					// Written as the decimal string of the combined integer.
					dayBknode.InnerText = Convert.ToString(dbbk);

				}
				else if (RunDaily)
				{
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Daily));

                    XmlNode daysnodeDB;
                    // MinutesFrom is minutes since midnight, built from the 12-hour fields.
                    daysnodeDB = completenode.AppendChild(doc.CreateElement("MinutesFrom"));
                    // AM uses hours * 60 + minutes. Any other value adds 720, so 3:30 PM gives 720
                    // + 180 + 30 = 930, while 3:30 AM gives 210.
                    if (DailyAMPM == SharedClass.enumAMPM.AM)
                        daysnodeDB.InnerText = Convert.ToString(Convert.ToInt32(DailyHours) * 60 + Convert.ToInt32(DailyMins));
                    else
                        daysnodeDB.InnerText = Convert.ToString(720 + Convert.ToInt32(DailyHours) * 60 + Convert.ToInt32(DailyMins));
				}
				else if (RunWeekly)
				{
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Weekly));

					// The weekly element order is MinutesFrom first, then Days; the time is
					// computed the same way as in the daily branch.
					XmlNode daysnodeDB;
					daysnodeDB = completenode.AppendChild(doc.CreateElement("MinutesFrom"));

                    if (WeeklyAMPM == SharedClass.enumAMPM.AM)
                        daysnodeDB.InnerText = Convert.ToString(Convert.ToInt32(WeeklyHours) * 60 + Convert.ToInt32(WeeklyMins));
                    else
                        daysnodeDB.InnerText = Convert.ToString(720 + Convert.ToInt32(WeeklyHours) * 60 + Convert.ToInt32(WeeklyMins));


					XmlNode daysnode;
					daysnode = completenode.AppendChild(doc.CreateElement("Days"));

					int db = 0;

					// Same all-days rule as the interval branch, but over the weekly checkbox set
					// IsW*.
					if ((IsWMon) & (IsWTue) & (IsWWed) & (IsWThur) & (IsWFri) & (IsWSat) & (IsWSun))
					{
						DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS));
						db |= doc_local.DaysofWeek;
					}
					else
					{
						if (IsWMon)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.MONDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWTue)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.TUESDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWWed)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWThur)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.THURSDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWFri)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.FRIDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWSat)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SATURDAY));
							db |= doc_local.DaysofWeek;
						}
						if (IsWSun)
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SUNDAY));
							db |= doc_local.DaysofWeek;
						}
					}
					// An empty weekly selection yields "0", matching the interval branch.
					daysnode.InnerText = Convert.ToString(db);

				}
				else if (RunMonthly)
				{
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Monthly));

					XmlNode daysnodeDB;
					// Monthly time of day, with the same AM/PM conversion as the daily branch.
					daysnodeDB = completenode.AppendChild(doc.CreateElement("MinutesFrom"));

                    if (MonthlyAMPM == SharedClass.enumAMPM.AM)
                        daysnodeDB.InnerText = Convert.ToString(Convert.ToInt32(MonthlyHours) * 60 + Convert.ToInt32(MonthlyMins));
                    else
                        daysnodeDB.InnerText = Convert.ToString(720 + Convert.ToInt32(MonthlyHours) * 60 + Convert.ToInt32(MonthlyMins));

					XmlNode order;
					// Order is appended unconditionally. If RunMonthOn matches none of the five
					// values tested below, the element stays empty.
					order = completenode.AppendChild(doc.CreateElement("Order"));
					// Each branch writes the integer of the same enum value it matched, so the
					// text equals Convert.ToInt32(RunMonthOn) for those five values.
					if (RunMonthOn == (SharedClass.enumRunMonthlyOrder.First))
						order.InnerText = Convert.ToString(Convert.ToInt32(SharedClass.enumRunMonthlyOrder.First));
					else
						if (RunMonthOn == (SharedClass.enumRunMonthlyOrder.Second))
							order.InnerText = Convert.ToString(Convert.ToInt32(SharedClass.enumRunMonthlyOrder.Second));
						else
							if (RunMonthOn == (SharedClass.enumRunMonthlyOrder.Third))
								order.InnerText = Convert.ToString(Convert.ToInt32(SharedClass.enumRunMonthlyOrder.Third));
							else
								if (RunMonthOn == (SharedClass.enumRunMonthlyOrder.Fourth))
									order.InnerText = Convert.ToString(Convert.ToInt32(SharedClass.enumRunMonthlyOrder.Fourth));
								else
									if (RunMonthOn == (SharedClass.enumRunMonthlyOrder.Last))
										order.InnerText = Convert.ToString(Convert.ToInt32(SharedClass.enumRunMonthlyOrder.Last));

					XmlNode daysnode;
					// Days for a monthly schedule holds the value of exactly one weekday.
					daysnode = completenode.AppendChild(doc.CreateElement("Days"));

					// Sunday to Friday are matched explicitly. Every other value of Days,
					// including Saturday, ALL_DAYS or any combined value, reaches the final else
					// and is saved as Saturday.
					if (Days == (DaysOfWeek.enumDaysOfTheWeek.SUNDAY))
					{
						DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SUNDAY));
						sDays = Convert.ToString(doc_local.DaysofWeek);
					}
					else
					if (Days == (DaysOfWeek.enumDaysOfTheWeek.MONDAY))
					{
						DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.MONDAY));
						sDays = Convert.ToString(doc_local.DaysofWeek);
					}
					else
						if (Days == (DaysOfWeek.enumDaysOfTheWeek.TUESDAY))
						{
							DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.TUESDAY));
							sDays = Convert.ToString(doc_local.DaysofWeek);
						}
						else
							if (Days == (DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY))
							{
								DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY));
								sDays = Convert.ToString(doc_local.DaysofWeek);
							}
							else
								if (Days == (DaysOfWeek.enumDaysOfTheWeek.THURSDAY))
								{
									DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.THURSDAY));
									sDays = Convert.ToString(doc_local.DaysofWeek);
								}
								else
									if (Days == (DaysOfWeek.enumDaysOfTheWeek.FRIDAY))
									{
										DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.FRIDAY));
										sDays = Convert.ToString(doc_local.DaysofWeek);
									}
									else
									{
										DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SATURDAY));
										sDays = Convert.ToString(doc_local.DaysofWeek);
									}
					// sDays is definitely assigned here because the chain ends in an unconditional
					// else.
					daysnode.InnerText = sDays;

				}
				else if (RunOnce)
				{
					// The once schedule stores only its moment; no day or time-of-day elements are
					// written.
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Once));

					XmlNode timenode;
					timenode = completenode.AppendChild(doc.CreateElement("Date"));
					// ToFileTimeUtc returns a long, written as its decimal string. It throws
					// ArgumentOutOfRangeException for dates before the file-time epoch, which the
					// catch below logs, leaving Type set and the Date element empty.
					timenode.InnerText = Convert.ToString(RunOnceDate.ToFileTimeUtc());
				}
				else if (RunatWinLog)
				{
					// The logon schedule needs no further data beyond its Type.
					typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.WindowsLogon));
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged through the shared logger and swallowed. Any elements
				// already appended stay in the document, so a caller cannot tell a partial save
				// from a full one.
				CommonTypes.CoreStaticMembers.ologger.LogException(e.Message, e);
			}
		}
	}

	/// <summary>
	/// Settings for the differential-backup schedule. Only interval, daily and weekly kinds exist
	/// here, tried in that order, and the whole schedule is gated by IsDBDiff.
	/// </summary>
	public class BkpScheduleDiff : BkpScheduleClass
	{
		/// <summary>
		/// Decides whether vSaveXML writes a filled, enabled Differential element or an empty one
		/// marked disabled.
		/// </summary>
		private bool bIsDBDiff;
        /// <summary>
        /// Interval flag, tested first; its hour and minute values follow.
        /// </summary>
        private bool bRunEveryHoursDiff;
		private int 	sRunEveryHoursDiffVal;
		private int 	sRunEveryMinsDiffVal;
		/// <summary>
		/// The 12-hour AM/PM fields for daily and weekly runs, converted to minutes since midnight
		/// the same way as in the complete schedule.
		/// </summary>
		private SharedClass.enumAMPM sRunDailyAMPMDiff;
		private SharedClass.enumAMPM sRunWeeklyAMPMDifff;
		private int	    sRunDailyHoursDiff;
		private int     sRunDailyMinsDiff;
		private int     sRunWeeklyHoursDiff;
		private int     sRunWeeklyMinsDiff;

		/// <summary>
		/// Daily and weekly flags, tested after the interval flag in that order.
		/// </summary>
		private bool bRunDailyDiff;
		private bool bRunWeeklyDiff;

		/// <summary>
		/// Day checkboxes used only by the interval branch.
		/// </summary>
		private bool bIsMonDiff;
		private bool bIsTueDiff;
		private bool bIsWedDiff;
		private bool bIsThurDiff;
		private bool bIsFriDiff;
		private bool bIsSatDiff;
		private bool bIsSunDiff;

		/// <summary>
		/// Day checkboxes used only by the weekly branch.
		/// </summary>
		private bool bMonRunWeeklyDiff;
		private bool bTueRunWeeklyDiff;
		private bool bWedRunWeeklyDiff;
		private bool bThurRunWeeklyDiff;
		private bool bFriRunWeeklyDiff;
		private bool bSatRunWeeklyDiff;
		private bool bSunRunWeeklyDiff;

		#region DIFF MEMBERS
		public bool IsDBDiff
		{
				get { return bIsDBDiff;  }
				set { bIsDBDiff = value; }
		}
        public bool RunEveryHoursDiff
         {
				get { return bRunEveryHoursDiff;}
				set { bRunEveryHoursDiff = value;}
    }
		public int RunEveryHoursDiffVal
					{
							get { return sRunEveryHoursDiffVal;}
							set { sRunEveryHoursDiffVal = value;}
					}
		public int RunEveryMinsDiffVal
					{
							get { return sRunEveryMinsDiffVal;}
							set { sRunEveryMinsDiffVal = value;}
					}

		public SharedClass.enumAMPM RunDailyAMPMDiff
        {
              get { return sRunDailyAMPMDiff;}
              set { sRunDailyAMPMDiff = value;}
        }
		public SharedClass.enumAMPM RunWeeklyAMPMDiff
        {
            get { return sRunWeeklyAMPMDifff;}
            set { sRunWeeklyAMPMDifff = value;}
        }
		public int RunDailyHoursDiff
        {
            get { return sRunDailyHoursDiff;}
            set { sRunDailyHoursDiff = value;}
        }
		public int RunDailyMinsDiff
        {
            get { return sRunDailyMinsDiff;}
            set { sRunDailyMinsDiff = value;}
        }
		public int RunWeeklyHoursDiff
        {
            get { return sRunWeeklyHoursDiff;}
            set { sRunWeeklyHoursDiff = value;}
        }
		public int RunWeeklyMinsDiff
        {
            get { return sRunWeeklyMinsDiff;}
            set { sRunWeeklyMinsDiff = value;}
        }

		public bool RunDailyDiff
        {
              get { return bRunDailyDiff;}
              set { bRunDailyDiff = value;}
        }
		public bool RunWeeklyDiff
        {
            get { return bRunWeeklyDiff;}
            set { bRunWeeklyDiff = value;}
        }
		
		public bool IsMonDiff
        {
            get { return bIsMonDiff;}
            set { bIsMonDiff = value;}
        }

		public bool IsTueDiff
        {
            get { return bIsTueDiff;}
            set { bIsTueDiff = value;}
        }

		public bool IsWedDiff
        {
            get { return bIsWedDiff;}
            set { bIsWedDiff = value;}
        }

		public bool IsThurDiff
        {
            get { return bIsThurDiff;}
            set { bIsThurDiff = value;}
        }

		public bool IsFriDiff
        {
            get { return bIsFriDiff;}
            set { bIsFriDiff = value;}
        }

		public bool IsSatDiff
        {
            get { return bIsSatDiff;}
            set { bIsSatDiff = value;}
        }

		public bool IsSunDiff
        {
            get { return bIsSunDiff;}
            set { bIsSunDiff = value;}
        }

		public bool MonRunWeeklyDiff
        {
            get { return bMonRunWeeklyDiff;}
            set { bMonRunWeeklyDiff = value;}
        }

		public bool TueRunWeeklyDiff
        {
            get { return bTueRunWeeklyDiff;}
            set { bTueRunWeeklyDiff = value;}
        }

		public bool WedRunWeeklyDiff
        {
            get { return bWedRunWeeklyDiff;}
            set { bWedRunWeeklyDiff = value;}
        }

		public bool ThurRunWeeklyDiff
        {
            get { return bThurRunWeeklyDiff;}
            set { bThurRunWeeklyDiff = value;}
        }

		public bool FriRunWeeklyDiff
        {
            get { return bFriRunWeeklyDiff;}
            set { bFriRunWeeklyDiff = value;}
        }

		public bool SatRunWeeklyDiff
        {
            get { return bSatRunWeeklyDiff;}
            set { bSatRunWeeklyDiff = value;}
        }

		public bool SunRunWeeklyDiff
        {
            get { return bSunRunWeeklyDiff;}
            set { bSunRunWeeklyDiff = value;}
        }
		#endregion

		/// <summary>
		/// Appends a Differential element under doc.DocumentElement. The element is created before
		/// the IsDBDiff test so both outcomes append the same kind of element.
		/// </summary>
		public void vSaveXML(XmlDocument doc)
        {
            // Creating the element happens outside any try, so a null doc throws to the caller
            // here.
            XmlElement diffBkpEl = doc.CreateElement("Differential");
            if (IsDBDiff) //if there is DB diff
            {
                // Only the enabled path is guarded. In the disabled path below, a missing root
                // element throws to the caller instead of being logged.
                try
                {
                    diffBkpEl.SetAttribute("Enabled", "True");
                    XmlNode diffnode = doc.DocumentElement.AppendChild(diffBkpEl);

                    XmlNode typenode;
                    // As in the complete schedule, Type is appended before any flag is tested.
                    // With IsDBDiff true but no Run flag set, the element holds only an empty
                    // Type.
                    typenode = diffnode.AppendChild(doc.CreateElement("Type"));
                    if (RunEveryHoursDiff)
                    {
                        typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.EveryFewHours));

                        XmlNode minutesnodeBk;
                        minutesnodeBk = diffnode.AppendChild(doc.CreateElement("Minutes"));
                        // Minutes total, for example 1 hour and 30 minutes gives 90.
                        minutesnodeBk.InnerText = Convert.ToString(Convert.ToInt32(RunEveryHoursDiffVal) * 60 + Convert.ToInt32(RunEveryMinsDiffVal));

                        XmlNode daysnodebkDB;
                        daysnodebkDB = diffnode.AppendChild(doc.CreateElement("Days"));
                        // OR-accumulated day values; stays 0 when no day is checked.
                        int dbbk = 0;

                        // All seven checked selects the single ALL_DAYS value; otherwise each
                        // checked day is OR-ed in.
                        if ((IsMonDiff) & (IsTueDiff) & (IsWedDiff) & (IsThurDiff) & (IsFriDiff) & (IsSatDiff) & (IsSunDiff))
                        {
                            DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS));
                            dbbk |= doc_local.DaysofWeek;
                        }
                        else
                        {
                            if (IsMonDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.MONDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsTueDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.TUESDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsWedDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsThurDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.THURSDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsFriDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.FRIDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsSatDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SATURDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                            if (IsSunDiff)
                            {
                                DaysOfWeek doc_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SUNDAY));
                                dbbk |= doc_local.DaysofWeek;
                            }
                        }
                        // Decimal string of the combined day value.
                        daysnodebkDB.InnerText = Convert.ToString(dbbk);
                    }
                    else if (RunDailyDiff)
                    {
                        typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Daily));

                        XmlNode daysnodeDB;
                        // Minutes since midnight for the daily run.
                        daysnodeDB = diffnode.AppendChild(doc.CreateElement("MinutesFrom"));
                        // AM gives hours * 60 + minutes. Any other value adds 720, so 11:05 PM
                        // gives 720 + 660 + 5 = 1385.
                        if (RunDailyAMPMDiff == SharedClass.enumAMPM.AM)
                            daysnodeDB.InnerText = Convert.ToString(Convert.ToInt32(RunDailyHoursDiff) * 60 + Convert.ToInt32(RunDailyMinsDiff));
                        else
                            daysnodeDB.InnerText = Convert.ToString(720 + Convert.ToInt32(RunDailyHoursDiff) * 60 + Convert.ToInt32(RunDailyMinsDiff));
                    }
                    else if (RunWeeklyDiff)
                    {
                        typenode.InnerText = Convert.ToString(Convert.ToInt32(BackupScheduleType.Weekly));

                        XmlNode daysnodeDB;
                        // Weekly time of day, placed before the Days element as in the complete
                        // schedule.
                        daysnodeDB = diffnode.AppendChild(doc.CreateElement("MinutesFrom"));
                        if (RunWeeklyAMPMDiff == SharedClass.enumAMPM.AM)
                            daysnodeDB.InnerText = Convert.ToString(Convert.ToInt32(RunWeeklyHoursDiff) * 60 + Convert.ToInt32(RunWeeklyMinsDiff));
                        else
                            daysnodeDB.InnerText = Convert.ToString(720 + Convert.ToInt32(RunWeeklyHoursDiff) * 60 + Convert.ToInt32(RunWeeklyMinsDiff));

                        XmlNode daysnode;
                        daysnode = diffnode.AppendChild(doc.CreateElement("Days"));
                        // Weekly day accumulator, built from the *RunWeeklyDiff flags rather than
                        // the IsXxxDiff interval checkboxes.
                        int dbbk = 0;

                        // Same all-days rule as the interval branch, applied to the weekly set.
                        if ((MonRunWeeklyDiff) & (TueRunWeeklyDiff) & (WedRunWeeklyDiff) & (ThurRunWeeklyDiff) & (FriRunWeeklyDiff) & (SatRunWeeklyDiff) & (SunRunWeeklyDiff))
                        {
                            DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS));
                            dbbk |= docDB_local.DaysofWeek;

                        }
                        else
                        {
                            if (MonRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.MONDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (TueRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.TUESDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (WedRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.WEDNESDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (ThurRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.THURSDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (FriRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.FRIDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (SatRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SATURDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                            if (SunRunWeeklyDiff)
                            {
                                DaysOfWeek docDB_local = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.SUNDAY));
                                dbbk |= docDB_local.DaysofWeek;
                            }
                        }
                        // An empty weekly selection writes "0".
                        daysnode.InnerText = Convert.ToString(dbbk);

                    }
                }
                catch (Exception e)
                {
                    // Logged and swallowed. The Differential element was appended before any
                    // child, so a failure after that point leaves it marked Enabled but
                    // incomplete.
                    CommonTypes.CoreStaticMembers.ologger.LogException(e.Message, e);
                }
            }
            else
            {
                // A disabled differential schedule is still written, as an empty element with
                // Enabled set to False, so the document always gains a Differential element on
                // this path.
                diffBkpEl.SetAttribute("Enabled", "False");
                doc.DocumentElement.AppendChild(diffBkpEl);
            }
		}
	}
}
