/*
 * Extends the timers Timer so it can report the milliseconds left until the next Elapsed by
 * keeping a due time. Start sets that time to now plus Interval. Each Elapsed moves it on the same
 * way when AutoReset is on, and Stop sets it to now, so TimeLeft drops to about zero.
 */
using System;
using System.Timers;

//https://stackoverflow.com/questions/1630382/how-to-check-how-much-time-left-until-the-end-of-the-system-timers-timer

namespace Dalvonia.PIN
{
    public class TimerPlus : System.Timers.Timer
    {
        private DateTime m_dueTime;
        public TimerPlus()
            : base()
        {
            this.Elapsed += new ElapsedEventHandler(this.ElapsedAction);
        }


        protected void Dispose()
        {
            this.Elapsed -= new ElapsedEventHandler(this.ElapsedAction);
            base.Dispose();
        }

        public double TimeLeft
        {
            // Goes negative once the due time passes without being moved on, for example after a
            // one-shot Elapsed with AutoReset off.
            get { return (this.m_dueTime - DateTime.Now).TotalMilliseconds; }
        }

        public void Start()
        {
            this.m_dueTime = DateTime.Now.AddMilliseconds(this.Interval);
            base.Start();
        }

        private void ElapsedAction(object sender, ElapsedEventArgs e)
        {
            if (this.AutoReset)
            {
                this.m_dueTime = DateTime.Now.AddMilliseconds(this.Interval);
            }
        }

        public new void Stop()
        {
            this.m_dueTime = DateTime.Now;
            base.Stop();
        }
    }
}
