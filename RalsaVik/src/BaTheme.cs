/*
 * Draws owner-painted WinForms controls in two colour schemes: the fixed dark values in BADark and
 * the values read from BA. Pal chooses between the schemes through its static Dark flag. SideBar
 * switches its own painting with SetDark, while NavItem always paints from BADark. BaButton takes
 * its backdrop colour from an enclosing SideBar, or otherwise from its nearest opaque ancestor.
 * Every control turns on opaque, double-buffered user painting, so each OnPaint fills its whole
 * surface before drawing shapes built by UiKit.Round.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalsaVik
{
    internal static class BADark
    {
        public static readonly Color BgTop = Color.FromArgb(8, 37, 62);
        public static readonly Color BgBottom = Color.FromArgb(6, 29, 47);
        public static readonly Color Sheen = Color.FromArgb(28, 120, 168);
        public static readonly Color Accent = Color.FromArgb(85, 206, 244);
        public static readonly Color AccentDim = Color.FromArgb(52, 130, 158);
        public static readonly Color OnAccent = Color.FromArgb(8, 35, 56);
        public static readonly Color Text = Color.FromArgb(231, 244, 252);
        public static readonly Color TextSoft = Color.FromArgb(130, 156, 178);
        public static readonly Color TextFaint = Color.FromArgb(74, 96, 118);
        public static readonly Color Card = Color.FromArgb(10, 36, 56);
        public static readonly Color Line = Color.FromArgb(18, 48, 72);
        public static readonly Color Gold = Color.FromArgb(232, 186, 108);
        public static readonly Color Hover = Color.FromArgb(18, 50, 76);
    }

    internal static class Pal
    {
        /// <summary>
        /// Read on every property access, so a change affects the next read only; nothing here
        /// repaints when it flips.
        /// </summary>
        public static bool Dark;
        public static Color Text { get { return Dark ? BADark.Text : BA.Text; } }
        public static Color TextSoft { get { return Dark ? BADark.TextSoft : BA.TextSoft; } }
        public static Color Card { get { return Dark ? BADark.Card : BA.Card; } }
        public static Color Accent { get { return Dark ? BADark.Accent : BA.Accent; } }
    }

    /// <summary>
    /// Navigation entry that paints a filled shape when active, a softer one on hover, then an
    /// optional glyph and its text. IsSection narrows the left inset from 12 to 10 before scaling
    /// and enlarges the glyph font. Together with ShowBar, it adds a left strip when the entry is
    /// active.
    /// </summary>
    internal sealed class NavItem : Control
    {
        private bool _active;
        private bool _hover;
        public bool IsSection;

        public bool Active
        {
            get { return _active; }
            // Repaints only on a real change.
            set { if (_active != value) { _active = value; Invalidate(); } }
        }

        /// <summary>
        /// Drawn in the Segoe MDL2 Assets font; when empty, no glyph is drawn and the text starts
        /// at a fixed offset.
        /// </summary>
        public string Glyph = string.Empty;
        public bool ShowBar = true;

        public NavItem()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10F);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The Opaque style skips the background erase, so the whole control is filled first;
            // Max(1, ...) keeps the rectangle valid at zero size.
            using (SolidBrush b = new SolidBrush(BADark.BgBottom))
                g.FillRectangle(b, new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)));

            // A disabled item never shows as active or hovered, even when Active is set.
            bool on = _active && Enabled;
            int pad = Dpi.Px(IsSection ? 10 : 12);
            // Inset by pad on the left, Px(6) on the right and Px(2) at the top and bottom.
            var r = new Rectangle(pad, Dpi.Px(2), Math.Max(1, Width - pad - Dpi.Px(6)), Math.Max(1, Height - Dpi.Px(4)));
            if (on)
            {
                using (GraphicsPath p = UiKit.Round(r, Dpi.Px(8)))
                using (SolidBrush sel = new SolidBrush(BADark.Accent))
                    g.FillPath(sel, p);
                // The strip sits at x 0, outside the inset shape, and spans the full height.
                if (IsSection && ShowBar)
                    using (SolidBrush bar = new SolidBrush(BADark.Accent))
                        g.FillRectangle(bar, 0, 0, Dpi.Px(3), Height);
            }
            else if (_hover && Enabled)
            {
                using (GraphicsPath p = UiKit.Round(r, Dpi.Px(8)))
                using (SolidBrush h = new SolidBrush(BADark.Hover))
                    g.FillPath(h, p);
            }

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Disabled wins over active; active text and glyph both take OnAccent, while idle
            // glyphs use Accent and idle text uses Text.
            Color th = !Enabled ? BADark.TextFaint : on ? BADark.OnAccent : BADark.Text;
            Color gc = !Enabled ? BADark.TextFaint : on ? BADark.OnAccent : BADark.Accent;
            // Text start when there is no glyph: at unit scale with pad 12 this is 12 + 14 + 26 =
            // 52.
            int x = r.Left + Dpi.Px(14) + Dpi.Px(26);
            if (!string.IsNullOrEmpty(Glyph))
            {
                using (Font gf = new Font("Segoe MDL2 Assets", IsSection ? 11.5F : 10.5F))
                {
                    SizeF gs = g.MeasureString(Glyph, gf);
                    float gy = (Height - gs.Height) / 2F + 1F;
                    using (SolidBrush gb = new SolidBrush(gc))
                        g.DrawString(Glyph, gf, gb, r.Left + Dpi.Px(14), gy);
                    // With a glyph, the text starts Px(12) after its measured width: at unit
                    // scale, pad 12 and a 16-wide glyph give 12 + 14 + 16 + 12 = 54.
                    x = r.Left + Dpi.Px(14) + (int)gs.Width + Dpi.Px(12);
                }
            }
            // Leaves Px(8) on the right; EndEllipsis truncates longer text and NoPrefix keeps
            // ampersands literal.
            var tr = new Rectangle(x, 0, Math.Max(1, Width - x - Dpi.Px(8)), Height);
            TextRenderer.DrawText(g, Text, Font, tr, th,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Panel that paints a dark layered background, or in the light scheme a stretched backdrop
    /// bitmap under a translucent card with accent and gold lines.
    /// </summary>
    internal sealed class SideBar : Panel
    {
        private Bitmap _backdrop;
        private bool _dark;
        public SideBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void SetDark(bool dark)
        {
            // Skips redundant switches; BackColor follows the scheme as well.
            if (_dark == dark) return;
            _dark = dark;
            BackColor = dark ? BADark.BgBottom : BA.SideBottom;
            Invalidate();
        }
        /// <summary>
        /// Takes ownership of bmp and disposes the previous bitmap, unless the same instance is
        /// passed again, which would destroy the one now in use. Null clears the backdrop and falls
        /// back to a solid fill.
        /// </summary>
        public void SetBackdrop(Bitmap bmp)
        {
            Bitmap old = _backdrop;
            _backdrop = bmp;
            if (old != null && !ReferenceEquals(old, bmp)) { try { old.Dispose(); } catch { } }
            Invalidate();
        }
        protected override void Dispose(bool disposing)
        {
            // Releases the backdrop only on explicit disposal, not on the finalizer path.
            if (disposing) SetBackdrop(null);
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            if (_dark)
            {
                PaintDark(g, w, h);
                return;
            }
            if (_backdrop != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(_backdrop, new Rectangle(0, 0, w, h));
            }
            else
            {
                using (SolidBrush b = new SolidBrush(BA.SideBottom))
                    g.FillRectangle(b, new Rectangle(0, 0, w, h));
            }
            // One pixel smaller than the panel, so the right and bottom outline strokes stay
            // inside the client area.
            Rectangle card = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (GraphicsPath path = UiKit.Round(card, 16))
            {
                // Vertical gradient with both ends mostly opaque (alpha 214 to 198), so the
                // backdrop shows only faintly through the card.
                using (LinearGradientBrush g2 = new LinearGradientBrush(
                    new Rectangle(0, 0, card.Width, Math.Max(1, card.Height)),
                    Color.FromArgb(214, 250, 251, 255), Color.FromArgb(198, 236, 241, 248), 90F))
                    g.FillPath(g2, path);
                using (Pen b = new Pen(Color.FromArgb(170, 255, 255, 255)))
                    g.DrawPath(b, path);
                using (Pen line = new Pen(Color.FromArgb(38, 120, 140, 180)))
                    g.DrawPath(line, path);
            }
            // Divider at a fixed, unscaled y of 54; Max(17, ...) keeps it at least one pixel long
            // on narrow panels.
            using (Pen accent = new Pen(Color.FromArgb(70, BA.Accent), 1.4F))
                g.DrawLine(accent, 16, 54, Math.Max(17, Width - 18), 54);
            using (Pen gold = new Pen(Color.FromArgb(120, BA.Gold), 2F))
                g.DrawLine(gold, 0, Height - 2, Width, Height - 2);
        }

        /// <summary>
        /// Layers a solid fill, a faint top gradient and a sheen glow, then a gold top line, a
        /// right edge line and a gold bottom line. Either gradient layer is skipped if creating or
        /// filling it throws.
        /// </summary>
        private void PaintDark(Graphics g, int w, int h)
        {
            using (SolidBrush b = new SolidBrush(BADark.BgBottom))
                g.FillRectangle(b, new Rectangle(0, 0, w, h));
            try
            {
                // Covers the top half only, fading from alpha 20 to 0.
                Rectangle topR = new Rectangle(0, 0, w, Math.Max(1, h / 2));
                using (LinearGradientBrush tb = new LinearGradientBrush(topR,
                    Color.FromArgb(20, BADark.BgTop), Color.FromArgb(0, BADark.BgBottom), 90F))
                    g.FillRectangle(tb, topR);
            }
            catch { }
            try
            {
                using (GraphicsPath gp = new GraphicsPath())
                {
                    // Ellipse three times the panel width, centred on x 0 and on the bottom edge.
                    // For w 200 and h 600: d 600 and bounds (-300, 300, 600, 600), so the centre
                    // is at (0, 600).
                    int d = w * 3;
                    gp.AddEllipse(-d / 2, h - h / 2, d, h);
                    using (PathGradientBrush pb = new PathGradientBrush(gp))
                    {
                        // Fades from alpha 26 at the centre to 0 at the ellipse edge, so only the
                        // lower-left area brightens.
                        pb.CenterColor = Color.FromArgb(26, BADark.Sheen);
                        pb.SurroundColors = new[] { Color.FromArgb(0, BADark.Sheen) };
                        g.FillPath(pb, gp);
                    }
                }
            }
            catch { }
            using (Pen topLine = new Pen(Color.FromArgb(90, BADark.Gold)))
                g.DrawLine(topLine, 0, 0, w, 0);
            using (Pen edge = new Pen(BADark.Line))
                g.DrawLine(edge, w - 1, 0, w - 1, h);
            using (Pen gold = new Pen(Color.FromArgb(150, BADark.Gold), 2F))
                g.DrawLine(gold, 0, h - 2, w, h - 2);
        }
    }

    /// <summary>
    /// Flat button that fills with the colour found by BaseColor, then a lighter or accent-tinted
    /// shape, an outline when Active, and centred text. Active and CyanAccent are plain fields, so
    /// changing them does not repaint by itself.
    /// </summary>
    internal sealed class BaButton : Button
    {
        public bool Active;
        public bool CyanAccent;

        public BaButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = BA.Card;
            ForeColor = BA.Text;
            Font = new Font("Segoe UI", 9F);
            Cursor = Cursors.Hand;
            TabStop = false;
            UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Looks for an enclosing SideBar. If one is found, converts this button's origin into its
        /// coordinates and passes the button's vertical centre and the SideBar height to
        /// BA.SideColorAt.
        /// </summary>
        private Color BaseColor()
        {
            try
            {
                Control c = Parent;
                while (c != null && !(c is SideBar)) c = c.Parent;
                if (c is SideBar)
                {
                    Point p = c.PointToClient(PointToScreen(Point.Empty));
                    // Example: a 30-high button whose top sits at y 100 in the SideBar samples y
                    // 115.
                    return BA.SideColorAt(p.Y + Height / 2, c.Height);
                }
            }
            catch { }
            // Fallback when no SideBar is found or the lookup throws: the nearest ancestor whose
            // BackColor alpha is 255, skipping translucent ones, else BA.SideTop.
            for (Control c = Parent; c != null; c = c.Parent)
            {
                Color bg = c.BackColor;
                if (bg.A == 255) return bg;
            }
            return BA.SideTop;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color bg = BaseColor();
            using (SolidBrush bgb = new SolidBrush(bg))
                g.FillRectangle(bgb, new Rectangle(0, 0, Width, Height));
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            bool hot = false;
            // Hover comes from the live cursor position at paint time; a failed lookup counts as
            // not hovered. The enter and leave overrides trigger the repaints that pick it up.
            try { hot = ClientRectangle.Contains(PointToClient(Cursor.Position)); } catch { }
            // Active mixes the backdrop toward BA.Accent by 0.26 and then toward white by 0.06;
            // otherwise BA.Lighten raises it by 0.18 when hovered or 0.08 at rest.
            Color fill = Active ? BA.Lerp(BA.Lerp(bg, BA.Accent, 0.26), Color.White, 0.06)
                                : BA.Lighten(bg, hot ? 0.18 : 0.08);
            using (GraphicsPath path = UiKit.Round(r, 9))
            using (SolidBrush fillBrush = new SolidBrush(fill))
            {
                g.FillPath(fillBrush, path);
                // The outline is gold unless CyanAccent selects BA.Accent.
                if (Active)
                    using (Pen pen = new Pen(CyanAccent ? BA.Accent : BA.Gold, 1.8F))
                        g.DrawPath(pen, path);
            }
            // Inactive buttons on a bright fill (luminance above 150) switch to BA.AccentDark
            // text, and a disabled state overrides both by mixing BA.TextSoft toward the fill by
            // 0.3.
            int lum = BA.Luminance(fill);
            Color fore = Active ? BA.Text : (lum > 150 ? BA.AccentDark : BA.Text);
            if (!Enabled) fore = BA.Lerp(BA.TextSoft, fill, 0.3);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    }

    /// <summary>
    /// A 36 by 36 control showing three white bars on an accent fill. Its window Region is clipped
    /// to a UiKit.Round path whose radius is half its width, so drawing and clicks outside that
    /// path are cut off.
    /// </summary>
    internal sealed class FloatingToggle : Control
    {
        public FloatingToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(36, 36);
            Cursor = Cursors.Hand;
            BackColor = BA.Html;
            ApplyRoundRegion();
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); ApplyRoundRegion(); }
        /// <summary>
        /// Rebuilt on each size change. The previous region is disposed only after the new one is
        /// assigned, and any error leaves the old region in place.
        /// </summary>
        private void ApplyRoundRegion()
        {
            try
            {
                Rectangle r = new Rectangle(0, 0, Width, Height);
                using (GraphicsPath path = UiKit.Round(r, Math.Max(1, Width / 2)))
                {
                    Region old = Region;
                    Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            }
            catch { }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush baseB = new SolidBrush(BackColor))
                g.FillRectangle(baseB, new Rectangle(0, 0, Width, Height));
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            // One pixel smaller than the region, so the shape's edge is drawn inside it.
            using (GraphicsPath path = UiKit.Round(r, Math.Max(1, r.Width / 2)))
            using (SolidBrush fill = new SolidBrush(BA.Accent))
                g.FillPath(fill, path);
            // Fixed, unscaled coordinates: at the default width of 36 the bars run from x 10 to 25
            // at y 12, 18 and 24.
            using (Pen p = new Pen(Color.White, 2.2F))
            {
                g.DrawLine(p, 10, 12, Width - 11, 12);
                g.DrawLine(p, 10, 18, Width - 11, 18);
                g.DrawLine(p, 10, 24, Width - 11, 24);
            }
        }
    }
}
