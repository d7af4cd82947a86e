using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>A label drawn over its parent's background and the controls under it (the progress bars' percent text over
    /// their band).</summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        // A transparent BackColor shows the parent only: the band under the label is drawn here, and each change of its size
        // draws the label again.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            for (int i = Parent.Controls.GetChildIndex(this) + 1; i < Parent.Controls.Count; i++)
            {
                Control under = Parent.Controls[i];
                using (Brush brush = new SolidBrush(under.BackColor))
                    e.Graphics.FillRectangle(brush, under.Left - Left, under.Top - Top, under.Width, under.Height);
            }
        }

        protected override void OnParentChanged(System.EventArgs e)
        {
            base.OnParentChanged(e);
            if (Parent != null)
                Parent.ControlAdded += (s, a) => a.Control.Resize += (s2, a2) => Invalidate();
        }
    }
}
