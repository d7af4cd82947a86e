/*
 * Holds a file's modification time, byte size and version values, and turns the size and time into
 * display strings. The date layout depends on a local setting that is read again on every access
 * of ModDate.
 */
using System;
using Dalvonia;
using QuavaNix;

namespace QuavaNix.Restore
{
    public struct ViewInfo
    {
        public DateTime ModificationDate { get; set; }

        public ulong FileSize { get; set; }

        public string VersionNumber { get; set; }

        public int OriginalVnum { get; set; }

        public string Size
        {
            get { return GHelper.SizeFormat(FileSize); }
        }

        public string ModDate
        {
            get
            {
                // A nonzero local EditionMode value selects year-first order with AM/PM before the
                // time; zero gives month-first order with AM/PM last.
                int numFormat = Convert.ToInt32(Dalvonia.Settings.GetInstance().GetValue("AppConfig:EditionMode", Dalvonia.Settings.SettingsType.Local));

                int time = ModificationDate.Hour;
                string apmTime = "AM";
                // Converts the 0-23 hour to a 12-hour clock: hour 0 becomes 12 AM, 13 becomes 1
                // PM, and 12 stays 12 PM.
                if (time == 0)
                {
                    time = 12;
                }
                else if (time >= 12)
                {
                    time %= 12;
                    apmTime = "PM";

                    if (time == 0)
                    {
                        time = 12;
                    }
                }
                int day = ModificationDate.Day;
                // Each part is zero-padded to two digits, so day 5 gives 05; the year is not
                // padded.
                string d = string.Format((day < 10 ? "0{0}" : "{0}"), day);
                int month = ModificationDate.Month;
                string m = string.Format((month < 10 ? "0{0}" : "{0}"), month);
                string y = string.Format("{0}", ModificationDate.Year);
                string hh = string.Format((time < 10 ? "0{0}" : "{0}"), (time));
                string mm = string.Format((ModificationDate.Minute < 10 ? "0{0}" : "{0}"), ModificationDate.Minute);
                string ss = string.Format((ModificationDate.Second < 10 ? "0{0}" : "{0}"), ModificationDate.Second);


                if (numFormat != 0)
                    return string.Format("{0}/{1}/{2} {3} {4}:{5}:{6}", y, m, d, apmTime, hh, mm, ss);
                else
                    return string.Format("{0}/{1}/{2} {3}:{4}:{5} {6}", m, d, y, hh, mm, ss, apmTime);
            }
        }

    }
}
