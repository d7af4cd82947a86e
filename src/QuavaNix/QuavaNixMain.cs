using System;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.PIN;

namespace QuavaNix
{
    /// <summary>The client app: starts the log and settings (as the engine does), shows the restore window, with a tray icon while a restore runs.</summary>
    public static partial class QuavaNixMain
    {
        private static RestoreForm _restoreForm;
        private static NotifyIcon _tray;

        [STAThread]
        public static void Main(string[] args)
        {
            DalvoniaBackupManager.InitLogAndSettings();
            var serverCheck = new ServerCheck();
            serverCheck.logEvent += (message, type, status) => CoreStaticMembers.ologger.LogToFile(message, status, type);
            serverCheck.IsServerAndSameUser();
            StartBackupClient();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (ClientAccess.Instance().AllowAccess())
            {
                _restoreForm = new RestoreForm();
                Application.Run(_restoreForm);
            }
            CloseApp();
        }

        public static bool IsInteractive()
        {
            return Environment.UserInteractive || Environment.GetEnvironmentVariable("DISPLAY") != null; // Mono answers false even on a desktop
        }

        public static void ShowTray()
        {
            if (_tray == null)
            {
                _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = GHelper.GetResourceString("APP_TITLE", true) };
                _tray.DoubleClick += (s, e) => { if (_restoreForm != null) { _restoreForm.Show(); _restoreForm.Activate(); } };
            }
            _tray.Visible = true;
        }

        /// <summary>The restore window was closed while its restore goes on: it stays reachable from the tray.</summary>
        public static void UIClosing()
        {
            ShowTray();
        }

        private static bool _closing;

        public static void CloseApp()
        {
            if (_closing)
                return; // Mono's Application.Exit raises the closing form's FormClosing again, which calls here
            _closing = true;
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
            Application.Exit();
        }
    }
}
