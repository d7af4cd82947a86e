using System.Collections.Generic;
using System.Drawing;

namespace Dalvonia.Theme
{
    /// <summary>The client's colour theme: the colour of each ColorIds name.</summary>
    public static class ThemeLoader
    {
        private static readonly Color _base = Color.FromArgb(0, 120, 215);
        private static readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>
        {
            { "BASE", _base }, { "HEADER", Color.White }, { "FOOTER", Color.FromArgb(240, 240, 240) },
            { "BUTTON", _base }, { "Button", _base }, { "ButtonBlueColor", _base }, { "PROGRESS", _base },
            { "LOADER", _base }, { "COLOR", _base }, { "DisabledButtonBackColor", Color.FromArgb(200, 200, 200) },
            { "BtnPrimaryUpFore", Color.White }, { "BtnPrimaryUpBack", _base },
            { "BtnPrimaryHoverBack", Color.FromArgb(0, 100, 190) }, { "BtnPrimaryPressedBack", Color.FromArgb(0, 84, 160) },
            { "ForegroundWhite", Color.White }, { "BackgroundBlue", _base }, { "BackgroundBlueLight", Color.FromArgb(204, 228, 247) },
            { "BackgroundBlueHover", Color.FromArgb(0, 100, 190) }, { "TabHeaderBack", Color.White },
            { "TabFooterBack", Color.FromArgb(240, 240, 240) }, { "LinkColor", _base }, { "ActiveLinkColor", Color.FromArgb(0, 84, 160) },
            { "EditableButtonsBack", Color.White },
        };

        public static Color GetColor(ColorIds id)
        {
            Color c;
            return _colors.TryGetValue(id.ToString(), out c) ? c : SystemColors.Control;
        }
    }
}
