/*
 * Draws a panel as a rounded rectangle with a corner radius of 10, filled with its BackColor. The
 * outline uses Ui.Line, or Ui.Accent with a thicker pen while Highlight is set.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EnlaceLAN
{
    public class Card : Panel
    {
        /// <summary>
        /// A plain field: setting it does not repaint the panel, so the new border shows only after
        /// the next paint, for example after Invalidate.
        /// </summary>
        public bool Highlight;

        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Ui.Surface;
            Padding = new Padding(16, 14, 16, 14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Using one pixel less than the size keeps the right and bottom border edges inside
            // the drawable area.
            var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Ui.Rounded(bounds, 10))
            {
                using (var fill = new SolidBrush(BackColor)) g.FillPath(fill, path);
                using (var border = new Pen(Highlight ? Ui.Accent : Ui.Line, Highlight ? 1.6f : 1f)) g.DrawPath(border, path);
            }
        }
    }
}
