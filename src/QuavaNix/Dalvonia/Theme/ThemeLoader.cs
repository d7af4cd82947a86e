using System.Collections.Generic;
using System.Drawing;

namespace Dalvonia.Theme
{
    /// <summary>The client's colour theme: the colour of each theme id (the forms' names are aliases of these ids).</summary>
    public static class ThemeLoader
    {
        private static readonly Color _accent = Color.FromArgb(0, 120, 215);
        private static readonly Dictionary<ColorIds, Color> _colors = new Dictionary<ColorIds, Color>
        {
            { ColorIds.Common_background, Color.White },
            { ColorIds.Common_main_text, Color.FromArgb(38, 38, 38) },
            { ColorIds.Common_header, _accent },
            { ColorIds.Common_header_text, Color.White },
            { ColorIds.Common_footer, Color.FromArgb(240, 240, 240) },
            { ColorIds.Common_footer_text, Color.FromArgb(38, 38, 38) },
            { ColorIds.Common_footer_button_hover, Color.FromArgb(225, 225, 225) },
            { ColorIds.Common_button, _accent },
            { ColorIds.Common_button_hover, Color.FromArgb(0, 100, 190) },
            { ColorIds.Common_button_click, Color.FromArgb(0, 84, 160) },
            { ColorIds.Common_button_disabled, Color.FromArgb(200, 200, 200) },
            { ColorIds.Common_button_text, Color.White },
            { ColorIds.Common_progress_bar, _accent },
            { ColorIds.Common_progress_bar_text, Color.White },
            { ColorIds.Common_progress_bar_container, Color.FromArgb(225, 225, 225) },
            { ColorIds.Signin_create_link, _accent },
            { ColorIds.ActiveLinkColor, Color.FromArgb(0, 84, 160) },
            { ColorIds.Restore_accent, _accent },
        };

        public static Color GetColor(ColorIds id)
        {
            Color c;
            return _colors.TryGetValue(id, out c) ? c : SystemColors.Control;
        }
    }
}
