using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>A label drawn over its parent's background (the progress bars' percent text).</summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }
    }
}
