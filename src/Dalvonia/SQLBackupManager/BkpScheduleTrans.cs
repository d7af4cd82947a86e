/*
 * Holds the settings for a transaction-log backup schedule as plain properties and writes them
 * into an XML settings document as a TransactionalLog element. The only behaviour is vSaveXML,
 * which callers run after setting the properties. It reads Trans to choose between an enabled
 * element with schedule children and a bare disabled one. When enabled, it writes at most one
 * schedule kind, checked in the order every-few-hours, daily, weekly. Each kind stores its time as
 * a count of minutes and, where it has days, a value OR-combined from DaysOfWeek.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32; 
using Microsoft.Win32.TaskScheduler;
using Dalvonia.CommonTypes;
namespace Dalvonia.SQLBackupManager
{
    public class BkpScheduleTrans : BkpScheduleClass
	{
        #region Property Members

        /// <summary>
        /// Schedule-kind flags. vSaveXML tests them in this order and the first true one wins, so
        /// if more than one is set, only the earliest is saved.
        /// </summary>
        private bool bRunEveryHoursTrans = false;
        private bool bRunDailyTrans = false;
        private bool bRunWeeklyTrans = false;

        //Run Every Hours - Trans
        private int sRunEveryHoursTransVal;
        /// <summary>
        /// Added to RunEveryHoursTransVal * 60 to form the interval in minutes. There is no range
        /// check, so 90 here simply adds 90 minutes.
        /// </summary>
        private int sRunEveryMinsTrans;

        //Daily - Trans
        private SharedClass.enumAMPM sRunDailyAMPMTrans;
        /// <summary>
        /// Hour on a 12-hour clock. Together with RunDailyAMPMTrans it is turned into minutes since
        /// midnight when saved.
        /// </summary>
        private int sRunDailyHoursTrans;
        private int sRunDailyMinsTrans;

        //Weekly - Trans
        private SharedClass.enumAMPM sRunWeeklyAMPMTrans;
        /// <summary>
        /// Weekly time fields, converted to minutes exactly like the daily ones.
        /// </summary>
        private int sRunWeeklyHoursTrans;
        private int sRunWeeklyMinsTrans;

        /// <summary>
        /// Day flags read only by the every-few-hours schedule. The weekly schedule uses the
        /// separate WeeklyTran flags below.
        /// </summary>
        private bool bMonTran = false;
        private bool bTueTran = false;
        private bool bWedTran = false;
        private bool bThurTran = false;
        private bool bFriTran = false;
        private bool bSatTran = false;
        private bool bSunTran = false;

        /// <summary>
        /// Day flags for the weekly schedule. The daily schedule takes no days at all.
        /// </summary>
        private bool bMonWeeklyTran = false;
        private bool bTueWeeklyTran = false;
        private bool bWedWeeklyTran = false;
        private bool bThurWeeklyTran = false;
        private bool bFriWeeklyTran = false;
        private bool bSatWeeklyTran = false;
        private bool bSunWeeklyTran = false;

        /// <summary>
        /// Master switch. When false, vSaveXML writes only Enabled=False and ignores every other
        /// setting.
        /// </summary>
        private bool bTrans = false;

        #endregion

        #region Property Methods

        /// <summary>
        /// The properties are plain pass-throughs with no validation. All conversion happens only
        /// in vSaveXML.
        /// </summary>
        public bool RunEveryHoursTrans
        {
            get{ return bRunEveryHoursTrans; }
            set{ bRunEveryHoursTrans = value; }
        }
        public bool RunDailyTrans
        {
            get{ return bRunDailyTrans; }
            set{ bRunDailyTrans = value; }
        }

        public bool RunWeeklyTrans
        {
            get { return bRunWeeklyTrans; }
            set { bRunWeeklyTrans = value; }
        }
        public int RunEveryHoursTransVal
        {
            get{ return sRunEveryHoursTransVal; }
            set{ sRunEveryHoursTransVal = value; }
        }
        public int RunEveryMinsTrans
        {
            get{ return sRunEveryMinsTrans; }
            set{ sRunEveryMinsTrans = value; }
        }

        /// <summary>
        /// AM/PM selector. When saving, any value other than AM is treated as PM.
        /// </summary>
        public SharedClass.enumAMPM RunDailyAMPMTrans
        {
            get{ return sRunDailyAMPMTrans; }
            set{ sRunDailyAMPMTrans = value; }
        }

        public int RunDailyHoursTrans
        {
            get{ return sRunDailyHoursTrans; }
            set{ sRunDailyHoursTrans = value; }
        }
        public int RunDailyMinsTrans
        {
            get{ return sRunDailyMinsTrans; }
            set{ sRunDailyMinsTrans = value; }
        }

        public SharedClass.enumAMPM RunWeeklyAMPMTrans
        {
            get{ return sRunWeeklyAMPMTrans; }
            set{ sRunWeeklyAMPMTrans = value; }
        }
        public int RunWeeklyHoursTrans
        {
            get{ return sRunWeeklyHoursTrans; }
            set{ sRunWeeklyHoursTrans = value; }
        }
        public int RunWeeklyMinsTrans
        {
            get{ return sRunWeeklyMinsTrans; }
            set{ sRunWeeklyMinsTrans = value; }
        }

        public bool MonTran
        {
            get{ return bMonTran; }
            set{ bMonTran = value; }
        }
        public bool TueTran
        {
            get{ return bTueTran; }
            set{ bTueTran = value; }
        }
        public bool WedTran
        {
            get{ return bWedTran; }
            set{ bWedTran = value; }
        }
        public bool ThurTran
        {
            get{ return bThurTran; }
            set{ bThurTran = value; }
        }
        public bool FriTran
        {
            get{ return bFriTran; }
            set{ bFriTran = value; }
        }
        public bool SatTran
        {
            get{ return bSatTran; }
            set{ bSatTran = value; }
        }
        public bool SunTran
        {
            get{ return bSunTran; }
            set{ bSunTran = value; }
        }

        public bool MonWeeklyTran
        {
            get { return bMonWeeklyTran; }
            set { bMonWeeklyTran = value; }
        }
        public bool TueWeeklyTran
        {
            get { return bTueWeeklyTran; }
            set { bTueWeeklyTran = value; }
        }
        public bool WedWeeklyTran
        {
            get { return bWedWeeklyTran; }
            set { bWedWeeklyTran = value; }
        }
        public bool ThurWeeklyTran
        {
            get { return bThurWeeklyTran; }
            set { bThurWeeklyTran = value; }
        }
        public bool FriWeeklyTran
        {
            get { return bFriWeeklyTran; }
            set { bFriWeeklyTran = value; }
        }
        public bool SatWeeklyTran
        {
            get { return bSatWeeklyTran; }
            set { bSatWeeklyTran = value; }
        }
        public bool SunWeeklyTran
        {
            get { return bSunWeeklyTran; }
            set { bSunWeeklyTran = value; }
        }

        public bool Trans
        {
            get { return bTrans; }
            set { bTrans = value; }
        }

        #endregion

        /// <summary>
        /// Appends one TransactionalLog element to the root element of doc, so doc must already
        /// have a DocumentElement. Calling it twice on the same document appends two elements.
        /// </summary>
        public void vSaveXML(XmlDocument doc)
        {
            XmlElement rootNode = doc.CreateElement("TransactionalLog");

            if(Trans)
            {
                try
                {
                    rootNode.SetAttribute("Enabled","True");
                    // The element is attached before its children are built. An exception later in
                    // the try therefore leaves a partly filled element in doc, and the catch only
                    // logs it.
                    XmlNode currNode = doc.DocumentElement.AppendChild(rootNode);

                    // Type is created empty before the branch. If none of the three kind flags is
                    // set, it stays empty and no time or days are written.
                    XmlNode typeNode = currNode.AppendChild(doc.CreateElement("Type"));
                    if (RunEveryHoursTrans)	// Every X hours
				    {
                        // The schedule type is stored as the integer value of the
                        // BackupScheduleType member.
                        typeNode.InnerText = Convert.ToString(Convert.ToInt32(BkpScheduleClass.BackupScheduleType.EveryFewHours));
					    // Interval in minutes: for example, 2 hours and 30 minutes gives 2*60+30 =
					    // 150.
					    currNode.AppendChild(doc.CreateElement("Minutes")).InnerText = Convert.ToString(Convert.ToInt32(RunEveryHoursTransVal) * 60 + Convert.ToInt32(RunEveryMinsTrans));

                        XmlNode daysNode = currNode.AppendChild(doc.CreateElement("Days"));
                        // Bitmask built by OR-ing the DaysofWeek value of each selected day. With
                        // no day selected it stays 0.
                        int nValue = 0;
						// With all seven days selected, the value comes from the NoneOfTheAbove
						// member instead of from combining the individual days.
						if ( MonTran && TueTran && WedTran && ThurTran && FriTran && SatTran && SunTran )	// All days
						{
							DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.NoneOfTheAbove));
							nValue |= dayOfWeek.DaysofWeek;
						}
						else
						{
							if ( MonTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Monday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( TueTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Tuesday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( WedTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Wednesday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( ThurTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Thursday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( FriTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Friday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( SatTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Saturday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( SunTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Sunday));
								nValue |= dayOfWeek.DaysofWeek;
							}
						}
						daysNode.InnerText = Convert.ToString(nValue);
 				    }
                    else if ( RunDailyTrans ) // Daily
                    {
                        // The daily schedule writes only a start time and no Days element.
                        typeNode.InnerText = Convert.ToString(Convert.ToInt32(BkpScheduleClass.BackupScheduleType.Daily));
                        XmlNode minutesFromNode = currNode.AppendChild(doc.CreateElement("MinutesFrom"));

                        // Converts the 12-hour setting to minutes since midnight: 9:15 AM gives
                        // 9*60+15 = 555, and 3:30 PM gives 720+180+30 = 930.
                        if ( RunDailyAMPMTrans == SharedClass.enumAMPM.AM )
						{
                            minutesFromNode.InnerText = Convert.ToString(Convert.ToInt32(RunDailyHoursTrans) * 60 + Convert.ToInt32(RunDailyMinsTrans));
						}
						else
						{
                            minutesFromNode.InnerText = Convert.ToString(720 + Convert.ToInt32(RunDailyHoursTrans) * 60 + Convert.ToInt32(RunDailyMinsTrans)); // Take Noon's minutes too
						}
                    }
                    else if ( RunWeeklyTrans ) // Weekly
                    {
                        typeNode.InnerText = Convert.ToString(Convert.ToInt32(BkpScheduleClass.BackupScheduleType.Weekly));
                        XmlNode minutesFromNode = currNode.AppendChild(doc.CreateElement("MinutesFrom"));
                        {
                            // Same AM/PM conversion as the daily branch, but using the weekly hour
                            // and minute fields.
                            if ( RunWeeklyAMPMTrans == SharedClass.enumAMPM.AM )
						    {
                                minutesFromNode.InnerText = Convert.ToString(Convert.ToInt32(RunWeeklyHoursTrans) * 60 + Convert.ToInt32(RunWeeklyMinsTrans));
						    }
						    else
						    {
                                minutesFromNode.InnerText = Convert.ToString(720 + Convert.ToInt32(RunWeeklyHoursTrans) * 60 + Convert.ToInt32(RunWeeklyMinsTrans)); // Take Noon's minutes too
						    }
                        }

                        // Days mask built the same way as for the every-few-hours schedule, but
                        // from the WeeklyTran flags.
                        XmlNode daysNode = currNode.AppendChild(doc.CreateElement("Days"));
                        int nValue = 0;
						if ( MonWeeklyTran && TueWeeklyTran && WedWeeklyTran && ThurWeeklyTran && FriWeeklyTran && SatWeeklyTran && SunWeeklyTran )	// All days
						{
							DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.NoneOfTheAbove));
							nValue |= dayOfWeek.DaysofWeek;
						}
						else
						{
							if ( MonWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Monday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( TueWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Tuesday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( WedWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Wednesday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( ThurWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Thursday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( FriWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Friday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( SatWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Saturday));
								nValue |= dayOfWeek.DaysofWeek;
							}
							if ( SunWeeklyTran )	// Individual days
							{
								DaysOfWeek dayOfWeek = new DaysOfWeek(Convert.ToInt32(DaysOfWeek.enumDaysOfTheWeek.Sunday));
								nValue |= dayOfWeek.DaysofWeek;
							}
						}
						daysNode.InnerText = Convert.ToString(nValue);
                    }
                }
                catch(Exception ex)
                {
                    // Errors are logged and not rethrown, so the caller is not told that the save
                    // failed.
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
			}
			else	// not schedule enabled
            {
                // A disabled schedule still gets an element carrying only Enabled=False, so it is
                // recorded in the document rather than left out.
                rootNode.SetAttribute("Enabled","False");
                doc.DocumentElement.AppendChild(rootNode);
            }
        }
    }
}
