/*
 * Owner-drawn WinForms controls: a gradient header panel with a status badge, a timer-driven
 * spinner, a countdown ring, a status pill and a flat button. The four painted controls turn on
 * user painting with double buffering and draw everything in OnPaint, disposing each brush, pen,
 * font and path through using blocks. Callers configure them through public fields, which have no
 * setters. Changing a field does not repaint on its own, so the caller must call Invalidate.
 * UiButton is the exception: it recomputes its colors whenever Enabled changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EnlaceLAN {
  // ===========================================================================
  //  DISENO COMPARTIDO
  // ===========================================================================
  public sealed class GradientHeader : Panel {
    /// <summary>
    /// An empty BadgeText hides the badge entirely, and an empty Subtitle skips the second line.
    /// </summary>
    public string Title = "", Subtitle = "", BadgeText = "Escuchando";
    public bool BadgeActive = true;
    public GradientHeader() {
      // With AllPaintingInWmPaint and UserPaint, the background erase is skipped and OnPaint draws
      // everything. ResizeRedraw repaints on every resize, so the gradient and the right-aligned
      // badge follow the width.
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      DoubleBuffered = true; ResizeRedraw = true; Height = 96; Dock = DockStyle.Top; BackColor = Ui.HeaderFrom;
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle r = ClientRectangle;
      using (LinearGradientBrush b = new LinearGradientBrush(r, Ui.HeaderFrom, Ui.HeaderTo, 20f)) { g.FillRectangle(b, r); }
      using (GraphicsPath p = new GraphicsPath()) {
        // The 460 px circle starts 320 px from the right edge, so it overhangs by 140 px and is
        // clipped. At width 800 it spans x 480 to 940.
        p.AddEllipse(r.Width - 320, -140, 460, 460);
        // The glow fades from white at alpha 70 in the centre to fully transparent at the edge.
        using (PathGradientBrush pgb = new PathGradientBrush(p)) { pgb.CenterColor = Color.FromArgb(70,255,255,255); pgb.SurroundColors = new Color[]{ Color.FromArgb(0,255,255,255) }; g.FillPath(pgb, p); }
      }
      using (Font tf = new Font("Segoe UI Semibold", 17f))
      using (Font sf = new Font("Segoe UI", 9f))
      using (SolidBrush tb = new SolidBrush(Color.White))
      using (SolidBrush sb = new SolidBrush(Color.FromArgb(199,210,254))) {
        g.DrawString(Title, tf, tb, 26, 20);
        if (!string.IsNullOrEmpty(Subtitle)) g.DrawString(Subtitle, sf, sb, 28, 60);
      }
      if (!string.IsNullOrEmpty(BadgeText)) {
        using (Font bf = new Font("Segoe UI", 8.5f, FontStyle.Bold)) {
          Size msz = TextRenderer.MeasureText(BadgeText, bf);
          // The badge is the measured text width plus 34 px for the dot and padding, right-aligned
          // 26 px from the edge. For text 70 px wide on an 800 px header, w is 104 and x is 670.
          int w = msz.Width + 34, h = 26, x = r.Width - w - 26, y = 30;
          Rectangle br = new Rectangle(x, y, w, h);
          using (GraphicsPath rp = Ui.Rounded(br, 13))
          using (SolidBrush fill = new SolidBrush(Color.FromArgb(38,255,255,255)))
          using (Pen rim = new Pen(Color.FromArgb(90,255,255,255))) { g.FillPath(fill, rp); g.DrawPath(rim, rp); }
          // The 7 px dot sits 12 px in, and the text starts at 24 px, just right of it.
          Rectangle dot = new Rectangle(br.X + 12, br.Y + 10, 7, 7);
          using (SolidBrush dotFill = new SolidBrush(BadgeActive ? Color.FromArgb(52,211,153) : Color.FromArgb(148,163,184))) g.FillEllipse(dotFill, dot);
          using (SolidBrush text = new SolidBrush(Color.White)) g.DrawString(BadgeText, bf, text, br.X + 24, br.Y + 5);
        }
      }
    }
  }

  public sealed class Spinner : Control {
    /// <summary>
    /// The Forms timer ticks on the UI thread, so Tick can change angle and call Invalidate
    /// directly. At 24 degrees per 45 ms tick, one turn takes 15 ticks, or 675 ms.
    /// </summary>
    int angle; readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 45 };
    public Spinner() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      DoubleBuffered = true; Size = new Size(22,22); BackColor = Color.Transparent;
      timer.Tick += delegate { angle = (angle + 24) % 360; Invalidate(); };
    }
    /// <summary>
    /// Start is skipped when the timer is already running. Turning it off, or having
    /// Ui.AnimationsOn false, stops the timer and repaints; angle is not reset, so the arc freezes
    /// where it was.
    /// </summary>
    public void Spin(bool on) { if (on && Ui.AnimationsOn) { if (!timer.Enabled) timer.Start(); } else { timer.Stop(); Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      // Insetting by 2 px and shrinking by 5 keeps the 2.4 px pen inside the control.
      Rectangle b = new Rectangle(2, 2, Width - 5, Height - 5);
      using (Pen track = new Pen(Color.FromArgb(203,213,225), 2.4f)) g.DrawEllipse(track, b);
      using (Pen arc = new Pen(Ui.Accent, 2.4f)) { arc.StartCap = LineCap.Round; arc.EndCap = LineCap.Round; g.DrawArc(arc, b, angle, 110); }
    }
    /// <summary>
    /// Disposing the timer with the control stops further ticks from invalidating it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
  }

  public sealed class CountdownRing : Control {
    public double Fraction; public string Caption = "";
    public CountdownRing() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      DoubleBuffered = true; Size = new Size(46,46); BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle b = new Rectangle(3, 3, Width - 8, Height - 8);
      using (Pen track = new Pen(Ui.Line, 3.2f)) g.DrawEllipse(track, b);
      // Fraction is clamped to 0..1 and swept clockwise from the top (-90). For example, 0.25
      // gives a 90 degree arc.
      using (Pen arc = new Pen(Ui.Accent, 3.2f)) { arc.StartCap = LineCap.Round; arc.EndCap = LineCap.Round; g.DrawArc(arc, b, -90, (float)(360 * Math.Max(0, Math.Min(1, Fraction)))); }
      using (Font f = new Font("Segoe UI", 7.5f, FontStyle.Bold))
        TextRenderer.DrawText(g, Caption, f, b, Ui.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }

  public sealed class StatusPill : Control {
    public string Caption = ""; public Color Tone = Ui.Muted;
    public StatusPill() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      DoubleBuffered = true; Size = new Size(120,22); BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      using (Font f = new Font("Segoe UI", 8f, FontStyle.Bold)) {
        Size msz = TextRenderer.MeasureText(Caption, f);
        // The width is recomputed at each paint as the caption width plus 30 px. It is capped at
        // the parent's width, or 300 px when there is no parent.
        Width = Math.Min(Parent == null ? 300 : Parent.Width, msz.Width + 30);
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath p = Ui.Rounded(r, Height / 2))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(22, Tone)))
        using (Pen rim = new Pen(Color.FromArgb(70, Tone))) { g.FillPath(fill, p); g.DrawPath(rim, p); }
        using (SolidBrush dot = new SolidBrush(Tone)) g.FillEllipse(dot, 9, Height / 2 - 3, 6, 6);
        // The text is vertically centred: with Height 22 and text 15 px high, y is 3.
        TextRenderer.DrawText(g, Caption, f, new Point(20, (Height - msz.Height) / 2), Tone);
      }
    }
  }

  public sealed class UiButton : Button {
    public bool Primary;
    public UiButton() {
      FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 1; Height = 32; AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(12,0,12,0);
      Font = new Font("Segoe UI", 8.75f, FontStyle.Bold); Cursor = Cursors.Hand; UseVisualStyleBackColor = false;
      // Primary is still false here, so setting Primary later requires another ApplyTone call.
      ApplyTone();
    }
    public void ApplyTone() {
      // The disabled look takes precedence over Primary.
      if (!Enabled) {
        BackColor = Ui.Canvas; ForeColor = Color.FromArgb(148,163,184);
        FlatAppearance.BorderColor = Ui.Line; Cursor = Cursors.Default;
      } else if (Primary) {
        BackColor = Ui.Accent; ForeColor = Color.White; FlatAppearance.BorderColor = Ui.AccentDark; Cursor = Cursors.Hand;
      } else {
        BackColor = Ui.Surface; ForeColor = Ui.Ink; FlatAppearance.BorderColor = Ui.Line; Cursor = Cursors.Hand;
      }
      // The hover color is set whatever Enabled is.
      FlatAppearance.MouseOverBackColor = Primary ? Ui.AccentDark : Color.FromArgb(248,250,252);
    }
    /// <summary>
    /// Colors are updated before the base raises EnabledChanged, so handlers see the new tone.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { ApplyTone(); base.OnEnabledChanged(e); }
  }
}
