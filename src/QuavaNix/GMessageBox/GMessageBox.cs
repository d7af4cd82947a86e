using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GMessageBox
{
    /// <summary>The client's message box.</summary>
    public static class MsgBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }

    public static class Win32
    {
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        /// <summary>Brings the window to the front; where user32 has no such call (Mono) it stays where it is.</summary>
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            try
            {
                return NativeSetForegroundWindow(hWnd);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
