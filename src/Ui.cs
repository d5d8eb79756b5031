/*
 * Shared drawing helpers plus a fixed palette and font set for the Windows Forms interface.
 * Rounded builds a rounded-rectangle outline, AnimationsOn follows the system UI-effects setting,
 * and the static colors and fonts are reused across controls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;

namespace EnlaceLAN
{
    public static class Ui
    {
        /// <summary>
        /// Joins four quarter arcs of diameter 2×radius, one per corner, and closes them with
        /// CloseFigure; a radius of 0 or less gives a plain rectangle. The -1 keeps the outline
        /// inside r, since Right and Bottom lie one pixel past it: with r = (0,0,100,40) and radius
        /// 8, the top-right arc starts at x = 83.
        /// </summary>
        public static GraphicsPath Rounded(Rectangle r, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = radius * 2;
            if (d <= 0) { path.AddRectangle(r); return path; }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Reads the Windows UI-effects setting, so motion can be skipped when the user has turned
        /// effects off.
        /// </summary>
        public static bool AnimationsOn { get { return SystemInformation.UIEffectsEnabled; } }
        public static readonly Color Ink = Color.FromArgb(15, 23, 42);        // high-contrast text
        public static readonly Color Muted = Color.FromArgb(100, 116, 139);
        public static readonly Color Line = Color.FromArgb(226, 232, 240);
        public static readonly Color Canvas = Color.FromArgb(241, 245, 249);    // page background
        public static readonly Color Surface = Color.White;                     // cards, fields, nav
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);       // #2563eb
        public static readonly Color AccentDark = Color.FromArgb(29, 78, 216);   // #1d4ed8
        public static readonly Color Ok = Color.FromArgb(5, 150, 105);
        public static readonly Color Warn = Color.FromArgb(180, 83, 9);
        public static readonly Color Danger = Color.FromArgb(220, 38, 38);
        public static readonly Color HeaderFrom = Color.FromArgb(11, 18, 32);
        public static readonly Color HeaderTo = Color.FromArgb(30, 58, 138);

        public static readonly Font Body = new Font("Segoe UI", 9.5f);             // system sans
        public static readonly Font Strong = new Font("Segoe UI", 10f, FontStyle.Bold);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
    }
}
