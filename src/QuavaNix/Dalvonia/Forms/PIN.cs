using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Dalvonia.Forms
{
    /// <summary>
    /// Asks for the client PIN that the policy set (its SHA in HKCU\...\Explorer\GZMK, value Pass, written by
    /// Policy.CreatePassCodeEntry). OK: the PIN is right; Abort: wrong PIN entered MaxTries times; Cancel: closed.
    /// </summary>
    public class PIN : Form
    {
        private const int MaxTries = 3;
        private int _tries;
        private readonly TextBox _pinText = new TextBox { UseSystemPasswordChar = true, Left = 12, Top = 32, Width = 200 };
        private readonly Label _message = new Label { Left = 12, Top = 8, Width = 260 };

        public PIN()
        {
            Text = GHelper.GetResourceString("APP_TITLE", true);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(290, 100);
            _message.Text = GHelper.GetResourceString("IDS_ENTER_PIN", true);
            Button ok = new Button { Text = GHelper.GetResourceString("IDS_OK", true), Left = 12, Top = 64 };
            ok.Click += OkClick;
            Controls.Add(_message);
            Controls.Add(_pinText);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        private void OkClick(object sender, EventArgs e)
        {
            string stored;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK"))
                stored = key == null ? null : key.GetValue("Pass") as string;

            if (stored != null && Settings.GetSHA(_pinText.Text) == stored)
                DialogResult = DialogResult.OK;
            else if (++_tries >= MaxTries)
                DialogResult = DialogResult.Abort;
            else
            {
                _message.Text = GHelper.GetResourceString("IDS_WRONG_PIN", true);
                _pinText.Clear();
            }
        }
    }
}
