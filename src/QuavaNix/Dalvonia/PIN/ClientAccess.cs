/*
 * Gates client actions behind a PIN dialog and locks the user out for a configured interval after
 * an aborted entry. AllowAccess and ForceAccessCheck show the PIN form when pass codes are
 * enabled. An Abort result saves the failure time to settings, starts the allowance timer and
 * shows the lockout warning. Later calls read the remaining lockout from the running timer or,
 * when no timer exists yet, from the saved failure time, so a lockout carries across restarts. In
 * AllowAccess, a successful entry lets later calls pass without a dialog for five minutes.
 */
using System;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace Dalvonia.PIN
{
    internal class ClientAccess
    {
        private static ClientAccess _instance;
        private TimerPlus _allowanceTimer;

        public static ClientAccess Instance()
        {
            // Creates the instance on the first call and returns that same object afterwards.
            return _instance ?? (_instance = new ClientAccess());
        }

        /// <summary>
        /// Reset when a lockout timer starts and set when the lockout ends through
        /// StopAllowanceTimer or the elapsed handler.
        /// </summary>
        private ManualResetEvent _allowClient = new ManualResetEvent(false);

        private ClientAccess()
        {
            try
            {
                // The setting is read as minutes and stored as seconds, so "10" becomes 600; a
                // missing or non-numeric value lands in the catch and keeps 900 seconds.
                string bypassMinutes = (string)Settings.GetInstance().GetValue("AppConfig:PINBypassMins", Settings.SettingsType.AppConfig);
                _allowedIntervalSeconds = int.Parse(bypassMinutes);
                _allowedIntervalSeconds *= 60;
            }
            catch (Exception)
            {
                _allowedIntervalSeconds = 900;
            }

            try
            {
                // Restores the failure time saved by an earlier run so
                // GetBlockRemainingTimeSeconds can resume the lockout; if reading fails, the
                // failure time falls back to MinValue.
                _lastFailedAccess = Settings.GetInstance()._Configurations.LastFailedClientAccess;
            }
            catch (Exception)
            {
                _lastFailedAccess = DateTime.MinValue;
            }
        }

        private void ShowWarningMessage(int remainingTime)
        {
            // Values of 60 seconds or more are shown in whole minutes rounded up: 61 shows 2
            // minutes, 120 shows 2 minutes and 59 shows 59 seconds.
            bool inMinutes = false;
            if (remainingTime >= 60)
            {
                inMinutes = true;
                bool hasRemainder = remainingTime % 60 != 0;
                remainingTime /= 60;
                if (hasRemainder)
                    remainingTime++;
            }

            string format = GHelper.GetResourceString("IDS_CLIENT_LOCKED_WARNING", true);
            string unit = inMinutes
                ? GHelper.GetResourceString("IDS_MINUTES", true)
                : GHelper.GetResourceString("IDS_SECONDS", true);

            MessageBox.Show(string.Format(format, remainingTime, unit),
                GHelper.GetResourceString("APP_TITLE", true),
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public void ResetAccessRights()
        {
            // Clears the failure and success times and saves the cleared failure time, so the next
            // AllowAccess neither reuses a success nor starts a lockout from the saved time.
            _lastFailedAccess = DateTime.MinValue;
            _lastSuccessAccess = DateTime.MinValue;
            Settings settings = Settings.GetInstance();
            settings._Configurations.LastFailedClientAccess = _lastFailedAccess;
            settings.SaveConfig();
        }

        public bool ForceAccessCheck()
        {
            if (!Settings.GetInstance()._Configurations.EnablePassCode)
                return true;

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("PIN dialog, stack: " + Environment.StackTrace);

            Dalvonia.Forms.PIN pinForm = new Dalvonia.Forms.PIN();
            DialogResult result = pinForm.ShowDialog();
            if (result == DialogResult.OK)
                return true;

            // Only Abort counts as a failed attempt that starts the full lockout; any other non-OK
            // result just denies access.
            if (result == DialogResult.Abort)
            {
                _lastFailedAccess = DateTime.UtcNow;
                _lastSuccessAccess = DateTime.MinValue;
                Settings settings = Settings.GetInstance();
                settings._Configurations.LastFailedClientAccess = _lastFailedAccess;
                settings.SaveConfig();
                StartAllowanceTimer(true, 0);
                ShowWarningMessage(_allowedIntervalSeconds);
            }
            return false;
        }

        public bool AllowAccess(bool requestPass = true)
        {
            if (!Settings.GetInstance()._Configurations.EnablePassCode)
                return true;

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("PIN dialog, stack: " + Environment.StackTrace);

            // State is reloaded on each call, and a client that is not activated passes without a
            // PIN.
            Settings.GetInstance().LoadState();
            if (Settings.GetInstance()._State != Settings.ActivationState.Activated)
                return true;

            // A positive remainder means a lockout is still running, so the warning replaces the
            // dialog.
            int remainingSeconds = GetBlockRemainingTimeSeconds();
            if (remainingSeconds > 0)
            {
                ShowWarningMessage(remainingSeconds);
                return false;
            }

            // The remainder is zero here, so any leftover timer is stopped and the event set.
            StopAllowanceTimer();

            // Uses local time because _lastSuccessAccess is set with DateTime.Now, unlike the UTC
            // failure time.
            if ((DateTime.Now - _lastSuccessAccess).TotalMinutes < 5d)
                return true;

            // With requestPass false, access is granted only within the five-minute window and
            // otherwise denied without a dialog.
            if (requestPass)
            {
                Dalvonia.Forms.PIN pinForm = new Dalvonia.Forms.PIN();
                DialogResult result = pinForm.ShowDialog();
                if (result == DialogResult.OK)
                {
                    _lastFailedAccess = DateTime.MinValue;
                    Settings settings = Settings.GetInstance();
                    settings._Configurations.LastFailedClientAccess = _lastFailedAccess;
                    settings.SaveConfig();
                    _lastSuccessAccess = DateTime.Now;
                    return true;
                }

                if (result == DialogResult.Abort)
                {
                    _lastFailedAccess = DateTime.UtcNow;
                    _lastSuccessAccess = DateTime.MinValue;
                    Settings settings = Settings.GetInstance();
                    settings._Configurations.LastFailedClientAccess = _lastFailedAccess;
                    settings.SaveConfig();
                    StartAllowanceTimer(true, 0);
                    ShowWarningMessage(_allowedIntervalSeconds);
                }
            }
            return false;
        }

        private void StopAllowanceTimer()
        {
            if (_allowanceTimer == null)
                return;

            _allowanceTimer.Stop();
            _allowClient.Set();
        }

        private void StartAllowanceTimer(bool bForceNew = false, int intervalms = 0)
        {
            // An intervalms of 0 means the full interval, so 900 seconds gives 900000 ms; without
            // bForceNew a missing timer is left uncreated and an existing one restarts with its
            // old interval.
            int interval = intervalms == 0 ? _allowedIntervalSeconds * 1000 : intervalms;
            if (_allowanceTimer == null)
            {
                if (!bForceNew)
                    return;

                _allowanceTimer = new TimerPlus { Interval = interval };
                _allowanceTimer.Elapsed += new ElapsedEventHandler(OnAllowanceTimerElapsed);
            }
            else if (bForceNew)
            {
                _allowanceTimer.Interval = interval;
            }
            _allowClient.Reset();
            _allowanceTimer.Start();
        }

        private int GetBlockRemainingTimeSeconds()
        {
            // Without a timer, the remainder comes from the saved failure time: with a 900-second
            // interval and a failure 300 seconds ago, 600 is returned and a 600000 ms timer is
            // started for later calls.
            if (_allowanceTimer == null)
            {
                double elapsedSeconds = (DateTime.UtcNow - _lastFailedAccess).TotalSeconds;
                int remainingSeconds = (int)(_allowedIntervalSeconds - elapsedSeconds);
                if (remainingSeconds > 0)
                    StartAllowanceTimer(true, remainingSeconds * 1000);
                if (remainingSeconds < 0)
                    remainingSeconds = 0;
                return remainingSeconds;
            }

            // Milliseconds left are truncated to whole seconds; a value above the full interval
            // counts as no lockout.
            int remainingMs = (int)_allowanceTimer.TimeLeft;
            if (remainingMs > _allowedIntervalSeconds * 1000)
                return 0;
            return remainingMs / 1000;
        }

        private void OnAllowanceTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer object is kept, so later checks read TimeLeft from it.
            _allowClient.Set();
            StopAllowanceTimer();
        }

        private static DateTime _lastFailedAccess = DateTime.MinValue;
        private static DateTime _lastSuccessAccess = DateTime.MinValue;
        private static int _allowedIntervalSeconds = 900;
    }
}
