/*
 * Switches the shared CPU mode to TurboMode while the user is away and restores the previous mode
 * on return. Two sources signal absence: a one-second timer that reads the Windows last-input time
 * and treats 60 seconds without input as idle, and the SessionSwitch event for lock and unlock.
 * Both funnel into SystemEvents_PowerModeChanged, which saves CoreStaticMembers.oSettings.CPUMode
 * on Suspend and writes it back on Resume. The boolean fields coordinate the two sources so the
 * Turbo switch is not re-applied while already active. vIntializeWindowsEventsListiners must run
 * before vStopWindowsEventsListiners, because the timer is created only there.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.Win32;
using JalteTra;

namespace Dalvonia.CommonTypes
{
    class CPUModesHandler
    {
        #region init idling vars

         /// <summary>
         /// Managed mirror of the Win32 LASTINPUTINFO structure. cbSize must hold the structure
         /// size before the call, and dwTime receives the tick count of the last keyboard or mouse
         /// input.
         /// </summary>
         [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public int dwTime;

            /// <summary>
            /// Two sequential 4-byte fields, so this evaluates to 8.
            /// </summary>
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        /// <summary>
        /// Mode captured at the last Suspend and restored at Resume. It stays None until the first
        /// Suspend, so a Resume before any Suspend writes None into the settings.
        /// </summary>
        private eunmCPUMode enumLastCPUModeBeforeSuspend = eunmCPUMode.None;
        /// <summary>
        /// Set once 60 idle seconds are seen and cleared when input returns, so Suspend fires once
        /// per idle period rather than on every tick.
        /// </summary>
        private bool bIdleTimeEncountered = false;
        /// <summary>
        /// Reset on each idle entry and set after the first resume, limiting the idle path to one
        /// Resume per idle period.
        /// </summary>
        private bool bResumeCalled = false;
        /// <summary>
        /// Set while the session is locked, so the idle path does not issue a second Suspend on top
        /// of the lock's.
        /// </summary>
        private bool bSessionLockedFired = false;
        /// <summary>
        /// Set by unlock, so the idle path skips its own Resume when the unlock already restored
        /// the mode.
        /// </summary>
        private bool bSessionUnLockedFired = false;
        private System.Timers.Timer oIdleTimer = null;

        #endregion

        /// <summary>
        /// The null check means the SessionSwitch subscription and timer setup happen once;
        /// repeated calls only re-enable the existing timer.
        /// </summary>
        public void vIntializeWindowsEventsListiners()
        {
            if (oIdleTimer == null)
            {
                // listen for session lock/unlock
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

                oIdleTimer = new System.Timers.Timer();
                oIdleTimer.Interval = 1000;
                oIdleTimer.Elapsed += oIdleTimer_Elapsed;
            }
            oIdleTimer.Enabled = true;
        }

        /// <summary>
        /// Throws if called before vIntializeWindowsEventsListiners, since oIdleTimer is still null
        /// then.
        /// </summary>
        public void vStopWindowsEventsListiners()
        {
            oIdleTimer.Stop();
        }


        /// <summary>
        /// The timer disables itself on entry and re-enables at the end, so a slow tick cannot
        /// overlap the next one on another thread-pool thread.
        /// </summary>
        void oIdleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            oIdleTimer.Enabled = false;
            LASTINPUTINFO struLastInputInfo;
            int nIdleTimeResult = 0;
            struLastInputInfo = new LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to be set to the structure size before the call.
            struLastInputInfo.cbSize = Marshal.SizeOf(struLastInputInfo);
            struLastInputInfo.dwTime = 0;
            // Get the last input information
            if (GetLastInputInfo(out struLastInputInfo))
            {
                int nTickCount = struLastInputInfo.dwTime;
                // Calculate the difference between the Tick Count 
                // at last Input and current Tick Count!
                nIdleTimeResult = Environment.TickCount - nTickCount;
            }

            int nIdleTime;
            // If GetLastInputInfo fails, the result stays 0 and this tick changes nothing.
            if (nIdleTimeResult > 0)
            {
                // Divide the Idle Time by 1000 
                // to convert into Seconds!
                nIdleTime = nIdleTimeResult / 1000;
                // Continuing the example, 75000 / 1000 = 75 seconds, which is at least 60. On the
                // first such tick the flag is still false, so the branch runs.
                if (nIdleTime >= 60 && !bIdleTimeEncountered)
                {
                    bIdleTimeEncountered = true;
                    // A lock already switched to Turbo and saved the real mode. A second Suspend
                    // here would overwrite that saved mode with TurboMode.
                    if (!bSessionLockedFired)
                    {
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                        // Cleared so the later idle-end branch is allowed to issue the Resume.
                        bSessionUnLockedFired = false;
                    }
                    bResumeCalled = false;
                    CoreStaticMembers.ologger.LogToFile(" IDLE TIME : ..... " + nIdleTime.ToString(), LogActionStatus.PARTIAL, LogActionType.INFORMATION);
                }
                else if (nIdleTime < 60 && bIdleTimeEncountered)
                {
                    nIdleTime = nIdleTimeResult;
                    bIdleTimeEncountered = false;
                    if (!bResumeCalled)
                    {
                        // If an unlock already restored the mode, another Resume is skipped.
                        if (!bSessionUnLockedFired)
                        {
                            SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                        }
                        bResumeCalled = true;                        
                    }
                }
            }
            oIdleTimer.Enabled = true;
        }



        /// <summary>
        /// A lock counts as leaving the desk and an unlock as returning. Other switch reasons are
        /// ignored.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    // I left my desk
                    if (!bIdleTimeEncountered)
                    {
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                    }
                    bSessionLockedFired = true;
                    bSessionUnLockedFired = false;
                    CoreStaticMembers.ologger.LogToFile(" Session Lock : ..... ", LogActionStatus.PARTIAL, LogActionType.INFORMATION);
                    break;
                case SessionSwitchReason.SessionUnlock:
                    // I returned to my desk
                    SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                    bSessionUnLockedFired = true;
                    bSessionLockedFired = false;
                    CoreStaticMembers.ologger.LogToFile(" Session UnLock : ..... ", LogActionStatus.PARTIAL, LogActionType.INFORMATION);
                    break;
            }
        }

        public void vSwitchModes()
        {
        }

        /// <summary>
        /// Called directly from the timer and session handlers with a constructed event argument
        /// and null sender. Suspend returns early so only one branch runs.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                enumLastCPUModeBeforeSuspend = CoreStaticMembers.oSettings.CPUMode;
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;                
                return;
            }
            if (e.Mode == PowerModes.Resume)
            {
                CoreStaticMembers.oSettings.CPUMode = enumLastCPUModeBeforeSuspend;                        
            }
        }
    } 
}
