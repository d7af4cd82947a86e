using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>UI helpers of the client: resource strings and images, font, size/speed text, message box.</summary>
    public static class GHelper
    {
        private static readonly string[] _sizeUnits = { "B", "KB", "MB", "GB", "TB" };
        private static readonly string[] _keyPrefixes = { "IDS_", "ID_", "LBL_", "BTN_" };

        /// <summary>The string of the resource dll (Rescources.dll); without it, the plain text the key names.</summary>
        public static string GetResourceString(string key, bool bGeneric = false)
        {
            try
            {
                ResourceManager rm = null;
                if (DalvoniaResource.GetResInstance(ref rm))
                {
                    string s = rm.GetString(key);
                    if (s != null)
                        return s;
                }
            }
            catch (Exception)
            {
            }
            string text = key;
            foreach (string prefix in _keyPrefixes)
            {
                if (text.StartsWith(prefix) && text.Length > prefix.Length)
                {
                    text = text.Substring(prefix.Length);
                    break;
                }
            }
            text = text.Replace('_', ' ').Trim().ToLowerInvariant();
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>The image (or icon) of the image resource dll (ImageResources.dll); without it, a blank placeholder.</summary>
        public static ResourceImage GetResourceImage(string key, Control owner)
        {
            try
            {
                ResourceManager rm = null;
                if (DalvoniaImageResource.GetResInstance(ref rm))
                    return new ResourceImage(rm.GetObject(key));
            }
            catch (Exception)
            {
            }
            return new ResourceImage(null);
        }

        public static string GetFont()
        {
            return SystemFonts.DefaultFont.FontFamily.Name;
        }

        public static string SizeFormat(ulong size)
        {
            double value = size;
            int unit = 0;
            while (value >= 1024 && unit < _sizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return string.Format("{0:0.##} {1}", value, _sizeUnits[unit]);
        }

        public static string SizeFormat(long size)
        {
            return SizeFormat((ulong)Math.Max(0, size));
        }

        public static string SpeedFormat(ulong bytesPerSecond)
        {
            return SizeFormat(bytesPerSecond) + "/s";
        }

        public static string AddBS(string path)
        {
            return path.EndsWith("\\") ? path : path + "\\";
        }

        public static DialogResult GMessageBox(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return global::GMessageBox.MsgBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }

    /// <summary>An image resource, used by the forms as an Image or as a window Icon.</summary>
    public sealed class ResourceImage
    {
        private readonly object _value;

        public ResourceImage(object value)
        {
            _value = value;
        }

        public static implicit operator Image(ResourceImage r)
        {
            if (r._value is Image)
                return (Image)r._value;
            if (r._value is Icon)
                return ((Icon)r._value).ToBitmap();
            return new Bitmap(16, 16);
        }

        public static explicit operator Icon(ResourceImage r)
        {
            return r._value as Icon ?? SystemIcons.Application;
        }
    }
}
