using System;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.SQLBackupManager;
using QuavaNix;

namespace QuavaNix
{
    /// <summary>Lays out the restore window's small dialogs: a message, optional inputs, a row of buttons.</summary>
    internal static class DialogLayout
    {
        public static void Build(Form form, string title, string message, params Button[] buttons)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.ClientSize = new Size(420, 170);
            Label label = new Label { Text = message, Location = new Point(12, 12), Size = new Size(396, 60) };
            form.Controls.Add(label);
            label.SendToBack();
            int x = form.ClientSize.Width - 12;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                x -= 90;
                buttons[i].Location = new Point(x, 130);
                buttons[i].Size = new Size(84, 28);
                form.Controls.Add(buttons[i]);
            }
        }

        public static Button Button(string key, DialogResult result)
        {
            return new Button { Text = GHelper.GetResourceString(key, true), DialogResult = result };
        }

        public static TextBox Input(Form form, string labelKey, int y, bool password)
        {
            form.Controls.Add(new Label { Text = GHelper.GetResourceString(labelKey, true), Location = new Point(12, y + 3), Size = new Size(120, 20) });
            TextBox box = new TextBox { Location = new Point(140, y), Size = new Size(268, 20), UseSystemPasswordChar = password };
            form.Controls.Add(box);
            return box;
        }
    }

    /// <summary>Asks where a hybrid (local copy) restore reads from, and the network credentials for it.</summary>
    public class HybridLocationSelector : Form
    {
        private readonly TextBox _path, _user, _pass;
        private readonly CheckBox _credentials;

        public string HybridLocationPath { get; private set; }
        public bool HybridCredentialsEnabled { get; private set; }
        public string HybridCredentialsUsername { get; private set; }
        public string HybridCredentialsPassword { get; private set; }

        public HybridLocationSelector(string path, bool credentialsEnabled, string username, string password)
        {
            HybridLocationPath = path;
            HybridCredentialsEnabled = credentialsEnabled;
            HybridCredentialsUsername = username;
            HybridCredentialsPassword = password;
            Button ok = DialogLayout.Button("OK", DialogResult.OK);
            DialogLayout.Build(this, GHelper.GetResourceString("HYBRID_LOCATION", true), string.Empty, ok, DialogLayout.Button("CANCEL", DialogResult.Cancel));
            _path = DialogLayout.Input(this, "HYBRID_PATH", 12, false);
            _credentials = new CheckBox { Text = GHelper.GetResourceString("USE_CREDENTIALS", true), Checked = credentialsEnabled, Location = new Point(12, 40), Size = new Size(300, 20) };
            Controls.Add(_credentials);
            _user = DialogLayout.Input(this, "USER_NAME", 66, false);
            _pass = DialogLayout.Input(this, "PASSWORD", 94, true);
            _path.Text = path;
            _user.Text = username;
            _pass.Text = password;
            ok.Click += (s, e) =>
            {
                HybridLocationPath = _path.Text;
                HybridCredentialsEnabled = _credentials.Checked;
                HybridCredentialsUsername = _user.Text;
                HybridCredentialsPassword = _pass.Text;
            };
        }
    }

    /// <summary>Tells that a restore-and-continue left files unrestored; the user retries, views the log or closes.</summary>
    public class MigrationRestoreFail : Form
    {
        public enum ExitCode { Close, Retry }
        public delegate void ShowRestoreLogDelegate();
        public event ShowRestoreLogDelegate eventShowLog;
        public ExitCode Code = ExitCode.Close;

        public MigrationRestoreFail()
        {
            Button retry = DialogLayout.Button("RETRY", DialogResult.Retry);
            Button log = DialogLayout.Button("VIEW_LOG", DialogResult.None);
            retry.Click += (s, e) => Code = ExitCode.Retry;
            log.Click += (s, e) => { if (eventShowLog != null) eventShowLog(); };
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), GHelper.GetResourceString("MIGRATION_RESTORE_FAILED", true),
                log, retry, DialogLayout.Button("CLOSE", DialogResult.Cancel));
        }
    }
}

namespace Dalvonia.Restore
{
    /// <summary>Asks the encryption password of an encrypted machine and checks it against the machine's password hash.</summary>
    public class PasswordCheck : Form
    {
        private readonly string _hash;
        private readonly TextBox _password;
        private bool _verified;

        public PasswordCheck(string passwordHash)
        {
            _hash = passwordHash;
            Button ok = DialogLayout.Button("OK", DialogResult.None);
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), GHelper.GetResourceString("ENTER_ENCRYPTION_PASSWORD", true),
                ok, DialogLayout.Button("CANCEL", DialogResult.Cancel));
            _password = DialogLayout.Input(this, "PASSWORD", 80, true);
            ok.Click += (s, e) =>
            {
                _verified = string.Equals(Settings.GetSHA(_password.Text), _hash, StringComparison.OrdinalIgnoreCase);
                if (_verified)
                    DialogResult = DialogResult.OK;
                else
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD", true), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
        }

        public bool IsPasswordVerified()
        {
            return _verified;
        }

        public string GetPassword()
        {
            return _password.Text;
        }
    }

    /// <summary>Tells that files in cold storage are first brought back by the server before they download.</summary>
    public class ColdStorageNotification : Form
    {
        public ColdStorageNotification()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), GHelper.GetResourceString("COLD_STORAGE_RESTORE_NOTIFICATION", true),
                DialogLayout.Button("OK", DialogResult.OK));
        }
    }

    /// <summary>Asks whether to restore the files of another computer (a migration) to this one.</summary>
    public class MigrationInfo : Form
    {
        public MigrationInfo(string computerName)
        {
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true),
                GHelper.GetResourceString("MIGRATION_INFO", true) + " " + computerName,
                DialogLayout.Button("YES", DialogResult.Yes), DialogLayout.Button("NO", DialogResult.No));
        }
    }
}

namespace Dalvonia
{
    /// <summary>The version of one file chosen for a version restore.</summary>
    public class FileVersion
    {
        public string SelectedFile = string.Empty;
        public int VersionNumber;
    }

    /// <summary>Tells that the account has expired; the restore goes back to sign-in.</summary>
    public class AccountExpiredMessage : Form
    {
        public AccountExpiredMessage()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), GHelper.GetResourceString("ERR_ACCOUNT_EXPIRED", true),
                DialogLayout.Button("OK", DialogResult.OK));
        }
    }

    /// <summary>Asks whether to abort the previous cold-storage restore jobs to start this one.</summary>
    public class AbortPreviousJobsNotification : Form
    {
        public AbortPreviousJobsNotification()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), GHelper.GetResourceString("ABORT_PREVIOUS_JOBS", true),
                DialogLayout.Button("YES", DialogResult.Yes), DialogLayout.Button("NO", DialogResult.No));
        }
    }
}

namespace Dalvonia.Forms.SQLRunNow
{
    /// <summary>Asks the SQL server to restore to and how to sign in to it.</summary>
    public class ServerAuthentication : Form
    {
        private readonly ComboBox _server, _auth;
        private readonly TextBox _login, _password;

        public ServerAuthentication(string[] serverNames)
        {
            DialogLayout.Build(this, GHelper.GetResourceString("APP_TITLE", true), string.Empty,
                DialogLayout.Button("OK", DialogResult.OK), DialogLayout.Button("CANCEL", DialogResult.Cancel));
            _server = new ComboBox { Location = new Point(140, 12), Size = new Size(268, 20) };
            if (serverNames != null)
                _server.Items.AddRange(serverNames);
            if (_server.Items.Count > 0)
                _server.SelectedIndex = 0;
            _auth = new ComboBox { Location = new Point(140, 40), Size = new Size(268, 20), DropDownStyle = ComboBoxStyle.DropDownList };
            _auth.Items.AddRange(new object[] { SharedClass.AuthenticationType.WindowsAuthentication, SharedClass.AuthenticationType.SQLServerAuthentication });
            _auth.SelectedIndex = 0;
            Controls.Add(_server);
            Controls.Add(_auth);
            _login = DialogLayout.Input(this, "LOGIN", 68, false);
            _password = DialogLayout.Input(this, "PASSWORD", 96, true);
        }

        public string Server { get { return _server.Text; } set { _server.Text = value; } }
        public SharedClass.AuthenticationType Authentication { get { return (SharedClass.AuthenticationType)_auth.SelectedItem; } }
        public string Login { get { return _login.Text; } }
        public string Password { get { return _password.Text; } }
    }
}
