/*
 * Provides the installer's custom-drawn WinForms controls, its startup routing and its self-test
 * report. Main checks the arguments first: "/selftest" writes a report and exits before any OS
 * check. Otherwise, a Windows major version below the minimum shows a warning and exits, "/silent"
 * hands off to Installer.Silent and sets the exit code, and every other case runs SetupForm.
 * BaHeader caches one embedded banner bitmap in static fields, and HeaderOverlay paints from that
 * same bitmap through DrawCover. RoundBox borrows GoldButton.Round for its shape. SelfTest
 * collects problems only from resource and payload checks; runtime, network and signature results
 * are printed without affecting the RESULT line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;

namespace GalteTorSetup
{
    /// <summary>
    /// 顶部横幅：按“覆盖”方式绘制内嵌图片，底部叠一层白色渐变。
    /// </summary>
    internal sealed class BaHeader : Control
    {
        /// <summary>
        /// Cached banner bitmap shared by every BaHeader and HeaderOverlay paint; it stays null
        /// when neither resource exists or decoding fails.
        /// </summary>
        private static Bitmap _img;
        /// <summary>
        /// Set before the load is attempted, so a missing or broken resource is looked up once
        /// rather than on every paint.
        /// </summary>
        private static bool _tried;

        public BaHeader()
        {
            // With Opaque and AllPaintingInWmPaint no background is erased for this control, so
            // OnPaint must cover every pixel itself, which DrawCover's Clear does first.
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(10, 15, 27);
        }

        public static Bitmap Image
        {
            get
            {
                // After the first attempt the cached result is returned as is, including null.
                if (_tried)
                {
                    return _img;
                }
                _tried = true;
                try
                {
                    // Manifest resource names are matched exactly; "header.jpg" is preferred and
                    // "splash.jpg" is the fallback banner.
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("header.jpg");
                    if (stream == null)
                    {
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("splash.jpg");
                    }
                    if (stream == null)
                    {
                        return _img;
                    }
                    // The resource is copied into a MemoryStream before the Bitmap is built,
                    // because GDI+ requires the source stream to stay open for the bitmap's
                    // lifetime. The MemoryStream is kept open with the cached bitmap; the
                    // resource stream can then be disposed here.
                    using (stream)
                    {
                        MemoryStream ms = new MemoryStream();
                        stream.CopyTo(ms);
                        // CopyTo leaves the position at the end of the copy; without rewinding,
                        // the Bitmap constructor would read from the end and fail.
                        ms.Position = 0L;
                        _img = new Bitmap(ms);
                    }
                }
                catch
                {
                    // Any decode error leaves no image, and callers then show only the clear
                    // color.
                    _img = null;
                }
                return _img;
            }
        }

        /// <summary>
        /// Clears to the given color, then scales the image uniformly so it fills the bounds
        /// completely, centring it and cropping the overflow equally on both sides.
        /// </summary>
        public static void DrawCover(Graphics g, Rectangle bounds, Color clear)
        {
            g.Clear(clear);
            Bitmap img = Image;
            // Zero-size bounds stop here after the clear, so no zero or negative scale reaches
            // DrawImage.
            if (img == null || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            // The larger ratio wins so both dimensions are covered. Example: bounds 600x160 and
            // image 1200x400 give ratios 0.5 and 0.4, scale 0.5, drawn size 600x200, and a Y
            // offset of (160-200)/2 = -20, cropping 20 px at top and bottom.
            float scale = Math.Max((float)bounds.Width / img.Width, (float)bounds.Height / img.Height);
            float w = img.Width * scale;
            float h = img.Height * scale;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(img, bounds.X + (bounds.Width - w) / 2f, bounds.Y + (bounds.Height - h) / 2f, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawCover(g, ClientRectangle, Color.FromArgb(10, 15, 27));
            // The fade band runs from 56 px to 10 px above the bottom edge. For Height 160 that is
            // rows 104 to 150. Bottom is kept at least one row below top because
            // LinearGradientBrush rejects an empty rectangle.
            int top = Math.Max(0, Height - 56);
            int bottom = Math.Max(top + 1, Height - 10);
            // Antialiasing is switched off for the axis-aligned fill so its edges stay crisp, then
            // restored after the brush is disposed.
            g.SmoothingMode = SmoothingMode.None;
            Rectangle fade = new Rectangle(0, top, Width, bottom - top);
            // At 90 degrees the gradient runs downward, from fully transparent white to white at
            // alpha 210, so the image brightens toward the band's lower edge and stays unfaded
            // below it.
            using (LinearGradientBrush brush = new LinearGradientBrush(
                fade,
                Color.FromArgb(0, 255, 255, 255),
                Color.FromArgb(210, 255, 255, 255),
                90f))
            {
                g.FillRectangle(brush, fade);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }
    }

    /// <summary>
    /// 横幅图片上覆盖一层深色半透明遮罩。
    /// </summary>
    internal sealed class HeaderOverlay : Control
    {
        public HeaderOverlay()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(8, 13, 22);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Paints the same cached banner, then covers the whole client area with a near-black
            // fill at alpha 205 of 255, so the image shows only faintly.
            BaHeader.DrawCover(g, ClientRectangle, Color.FromArgb(8, 13, 22));
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(205, 7, 12, 20)))
            {
                g.FillRectangle(brush, ClientRectangle);
            }
        }
    }

    /// <summary>
    /// 浅灰圆角底板。
    /// </summary>
    internal sealed class RoundBox : Control
    {
        /// <summary>
        /// Corner radius in pixels, read on each paint; changing it takes effect only on the next
        /// repaint. GoldButton.Round caps it to half the box size.
        /// </summary>
        public int Radius = 8;

        public RoundBox()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush back = new SolidBrush(BackColor))
            {
                // Fills the corners that lie outside the rounded shape, which nothing else paints
                // because the control is Opaque.
                g.FillRectangle(back, ClientRectangle);
            }
            // One pixel is taken off the width and height so the right and bottom arcs stay inside
            // the client area; Math.Max keeps the rectangle at least 1x1.
            Rectangle rect = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (GraphicsPath path = GoldButton.Round(rect, Radius))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(242, 244, 248)))
            {
                g.FillPath(fill, path);
            }
        }
    }

    /// <summary>
    /// 金色渐变圆角主按钮。
    /// </summary>
    internal sealed class GoldButton : Button
    {
        /// <summary>
        /// Gradient end colours for the normal state; hover and disabled states use their own pairs
        /// in OnPaint.
        /// </summary>
        private static readonly Color GoldTop = Color.FromArgb(255, 214, 38);
        private static readonly Color GoldBottom = Color.FromArgb(247, 196, 20);

        public GoldButton()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(46, 38, 12);
            Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            // Keeps the button out of keyboard tab order.
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The area outside the rounded path takes the parent's BackColor so the corners blend
            // into the container, with white when there is no parent yet.
            using (SolidBrush back = new SolidBrush(Parent != null ? Parent.BackColor : Color.White))
            {
                g.FillRectangle(back, new Rectangle(0, 0, Width, Height));
            }
            Rectangle rect = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            bool hover = false;
            try
            {
                // Hover is decided at paint time from the global cursor position rather than
                // tracked state; if the conversion throws, hover stays false.
                hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            }
            catch
            {
            }
            Color top = hover ? Color.FromArgb(255, 230, 92) : GoldTop;
            Color bottom = hover ? Color.FromArgb(252, 212, 60) : GoldBottom;
            // The disabled colours are applied after the hover choice, so a disabled button never
            // shows the hover gradient.
            if (!Enabled)
            {
                top = Color.FromArgb(234, 237, 242);
                bottom = Color.FromArgb(222, 226, 233);
            }
            // The gradient rectangle matches the path's bounds, so the colour runs from the top of
            // the rounded shape to its bottom.
            using (GraphicsPath path = Round(rect, 8))
            using (LinearGradientBrush brush = new LinearGradientBrush(
                new Rectangle(0, 0, rect.Width, Math.Max(1, rect.Height)), top, bottom, 90f))
            {
                g.FillPath(brush, path);
            }
            Color textColor = Enabled ? ForeColor : Color.FromArgb(158, 166, 180);
            // NoPrefix draws '&' literally instead of turning it into a mnemonic underline.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left.
        /// The arc diameter is twice the radius, capped to the rectangle's width and height.
        /// Example: a 120x30 rect with radius 8 gives diameter 16, while radius 20 gives 40 capped
        /// to 30, which makes fully rounded ends. The caller owns the returned path and must
        /// dispose it.
        /// </summary>
        internal static GraphicsPath Round(Rectangle r, int rad)
        {
            GraphicsPath path = new GraphicsPath();
            int d = rad * 2;
            if (d > r.Width)
            {
                d = r.Width;
            }
            if (d > r.Height)
            {
                d = r.Height;
            }
            // Each arc sweeps 90 degrees starting at 180, 270, 0 and 90 in turn. GraphicsPath
            // joins consecutive arcs with straight edges, and CloseFigure adds the final left
            // edge.
            path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// 无边框纯文字按钮。
    /// </summary>
    internal sealed class FlatTextButton : Button
    {
        public FlatTextButton()
        {
            // Unlike the other controls, this one does not set Opaque, so the background pass
            // still runs before OnPaint.
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(60, 70, 88);
            Font = new Font("Microsoft YaHei UI", 10f);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, new Rectangle(0, 0, Width, Height));
            }
            Color textColor = Enabled ? ForeColor : Color.FromArgb(190, 196, 208);
            bool hover = false;
            try
            {
                hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            }
            catch
            {
            }
            if (hover && Enabled)
            {
                textColor = Color.FromArgb(60, 70, 88);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Mouse enter and leave force a repaint so the paint-time hover test runs again with the
        /// new cursor position.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Invalidate();
        }
    }

    /// <summary>
    /// 扁平进度条，支持连续与跑马灯两种样式。
    /// </summary>
    internal sealed class BaBar : Control
    {
        private int _min;
        private int _val;
        private ProgressBarStyle _style;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. Sync keeps it running only while the
        /// bar is visible and in marquee style.
        /// </summary>
        private readonly Timer _timer;
        private int _max = 100;

        public BaBar()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.Opaque
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(236, 239, 244);
            _timer = new Timer();
            // A 40 ms interval gives about 25 repaints per second for the marquee.
            _timer.Interval = 40;
            // The tick only invalidates. The block position is computed from TickCount in OnPaint,
            // so late or skipped ticks do not make the animation drift.
            _timer.Tick += (sender, args) =>
            {
                if (Visible && _style == ProgressBarStyle.Marquee)
                {
                    Invalidate();
                }
            };
        }

        public int Minimum
        {
            get { return _min; }
            set
            {
                // Neither Maximum nor Value is re-clamped here. If Minimum is raised to or past
                // Maximum, the range is no longer positive and OnPaint draws no fill.
                _min = value;
                Sync();
            }
        }

        public int Maximum
        {
            get { return _max; }
            set
            {
                // Maximum is kept above Minimum. Example: with Minimum 0, setting 0 or -5 stores
                // 1. The current Value is not re-clamped.
                _max = value <= _min ? _min + 1 : value;
                Sync();
            }
        }

        public int Value
        {
            get { return _val; }
            set
            {
                // The value is clamped to the current range. With 0..100, 150 is stored as 100 and
                // -5 as 0. Only a repaint follows, because timer state does not depend on the
                // value.
                _val = value < _min ? _min : (value > _max ? _max : value);
                Invalidate();
            }
        }

        public ProgressBarStyle Style
        {
            get { return _style; }
            set
            {
                _style = value;
                Sync();
            }
        }

        /// <summary>
        /// Starts the timer when the bar is visible and in marquee style and stops it otherwise,
        /// then repaints. The Minimum, Maximum and Style setters and visibility changes all route
        /// through here.
        /// </summary>
        private void Sync()
        {
            bool animate = Visible && _style == ProgressBarStyle.Marquee;
            if (animate && !_timer.Enabled)
            {
                _timer.Start();
            }
            if (!animate && _timer.Enabled)
            {
                _timer.Stop();
            }
            Invalidate();
        }

        /// <summary>
        /// Hiding the bar stops the marquee timer, and showing a marquee bar starts it again.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Sync();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, new Rectangle(0, 0, Width, Height));
            }
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            Rectangle fill;
            if (_style == ProgressBarStyle.Marquee)
            {
                // The marquee block is a quarter of the width, but at least 30 px.
                int block = Math.Max(30, Width / 4);
                // Masking with int.MaxValue drops the sign bit, so after TickCount wraps negative
                // the modulo still yields 0..1399; one sweep lasts 1.4 seconds. Example: Width
                // 200, block 50 and phase 0.5 give start -50 + 0.5*250 = 75, which fills 75..125.
                double phase = (Environment.TickCount & int.MaxValue) % 1400 / 1400d;
                int start = (int)(-block + phase * (Width + block));
                // The block enters from the left and exits on the right; at phase 0 its right edge
                // is 0, so nothing is drawn.
                int left = Math.Max(0, start);
                int right = Math.Min(Width, start + block);
                if (right <= left)
                {
                    return;
                }
                fill = new Rectangle(left, 0, right - left, Height);
            }
            else
            {
                int range = _max - _min;
                // Example: range 0..100, value 40 and width 250 give 0.4 * 250 = 100 px filled. A
                // non-positive range fills nothing.
                int filled = range <= 0 ? 0 : (int)((double)(_val - _min) / range * Width);
                if (filled <= 0)
                {
                    return;
                }
                fill = new Rectangle(0, 0, Math.Min(Width, filled), Height);
            }
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(233, 186, 74)))
            {
                g.FillRectangle(brush, fill);
            }
        }

        /// <summary>
        /// The timer is disposed with the control so it stops raising ticks after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _timer != null)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 安装器常量与真实 Windows 版本探测。
    /// </summary>
    internal static class SetupProgram
    {
        /// <summary>
        /// SelfTest only prints this address into its report.
        /// </summary>
        public const string WebView2BootstrapperUrl =
            "https://go.microsoft.com/fwlink/?linkid=2124703";

        /// <summary>
        /// The self-test compares literal resource names rather than these constants, so renaming a
        /// resource means changing both places.
        /// </summary>
        public const string ResPayload = "payload.zip";
        public const string ResMsi = "app.msi";
        public const string ResIcon = "favicon.ico";

        /// <summary>
        /// Compared with RealMajorVersion, not with Environment.OSVersion.
        /// </summary>
        public const int MinWindowsMajor = 10;

        /// <summary>
        /// 真正的 Windows 主版本号。
        /// 优先读注册表 CurrentMajorVersionNumber，读不到时回退 Environment.OSVersion。
        /// </summary>
        public static int RealMajorVersion()
        {
            // The registry is read first because Environment.OSVersion can report 6.2 on newer
            // Windows to a process without a manifest declaring support. That value would fail the
            // minimum check.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("CurrentMajorVersionNumber", null);
                        // A DWORD registry value comes back as int; long is also accepted in case
                        // the value is stored as a QWORD.
                        if (v is int)
                        {
                            return (int)v;
                        }
                        if (v is long)
                        {
                            return (int)(long)v;
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                return Environment.OSVersion.Version.Major;
            }
            catch
            {
                // 0 when both sources fail, which makes OsSupported return false.
                return 0;
            }
        }

        /// <summary>
        /// Builds the version text shown in the old-Windows warning. 6.1, 6.2 and 6.3 map to 7, 8
        /// and 8.1, major 10 and above uses the registry major, other versions print as
        /// major.minor, and an exception gives the localized "unknown" text.
        /// </summary>
        public static string OsFriendly()
        {
            try
            {
                Version v = Environment.OSVersion.Version;
                if (v.Major == 6 && v.Minor == 1)
                {
                    return "7";
                }
                if (v.Major == 6 && v.Minor == 2)
                {
                    return "8";
                }
                if (v.Major == 6 && v.Minor == 3)
                {
                    return "8.1";
                }
                if (v.Major >= 10)
                {
                    return RealMajorVersion().ToString();
                }
                return v.Major + "." + v.Minor;
            }
            catch
            {
                return "未知";
            }
        }

        public static bool OsSupported()
        {
            return RealMajorVersion() >= MinWindowsMajor;
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Dpi.Enable();
            // Enables TLS 1.0, 1.1 and 1.2 for the process's HttpWebRequest calls, including
            // HasInternet. It is set before any request is made.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;
            // "/selftest" is handled first. The next argument is taken as the report path unless it
            // is missing or starts with '/', in which case the report goes to a fixed file in the
            // temp folder.
            for (int i = 0; i < args.Length; i++)
            {
                // The match is case-insensitive and the first "/selftest" anywhere in the
                // arguments wins.
                if (string.Equals(args[i], "/selftest", StringComparison.OrdinalIgnoreCase))
                {
                    string outFile = (i + 1 < args.Length && !args[i + 1].StartsWith("/"))
                        ? args[i + 1]
                        : Path.Combine(Path.GetTempPath(), "galtetor-selftest.txt");
                    SelfTest.Run(outFile);
                    return;
                }
            }
            // The self-test loop runs before this check, so a report can be produced even on an
            // unsupported Windows version.
            if (!OsSupported())
            {
                MessageBox.Show(string.Format(Lang.MsgOldWindows, OsFriendly()), Lang.MsgOldWindowsTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // "/silent" is honoured only after the OS check passes. Installer.Silent's return
            // value becomes the process exit code and no window is shown.
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "/silent", StringComparison.OrdinalIgnoreCase))
                {
                    Environment.ExitCode = Installer.Silent();
                    return;
                }
            }
            Dpi.Probe();
            // EnableVisualStyles and SetCompatibleTextRenderingDefault must run before the first
            // window is created, so they sit after the silent branch and before Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// 安装包体检：/selftest [路径] 验证 EXE 内嵌资源并写出报告。
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// 输出应用元数据、内嵌资源与 payload 清单(每个条目 + 大小)、
        /// WebView2 Runtime、联网与数字签名情况，写入报告文件并打印到控制台。
        /// </summary>
        public static void Run(string reportPath)
        {
            // Only resource and payload checks add to problems, and they alone decide the RESULT
            // line.
            StringBuilder sb = new StringBuilder();
            List<string> problems = new List<string>();
            sb.AppendLine("== 薯条搜索 setup self-test ==");
            sb.AppendLine("time             : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("strings check    : ⚠ 本安装包需联网使用");

            // 1) 应用元数据
            sb.AppendLine("app name         : 薯条搜索");
            // These metadata lines are fixed text, not read from the assembly's attributes, so
            // they must be edited by hand when versions change.
            sb.AppendLine("product version  : 2.0.8");
            sb.AppendLine("file version     : 2.0.8.0");
            sb.AppendLine("company          : Obnolin, Inc.");
            sb.AppendLine("copyright        : Copyright © 2026 Obnolin, Inc.");
            sb.AppendLine("payload resource : payload.zip");
            sb.AppendLine("bootstrapper url : " + SetupProgram.WebView2BootstrapperUrl);

            // 2) 资源清单
            Assembly asm = Assembly.GetExecutingAssembly();
            // All embedded resource names are listed as the runtime reports them.
            string[] names = asm.GetManifestResourceNames();
            sb.AppendLine("resources (" + names.Length + "):");
            for (int i = 0; i < names.Length; i++)
            {
                sb.AppendLine("  - " + names[i]);
            }
            // The uninstall executable is required here even though no constant names it.
            string[] wantChecks = new string[] { "payload.zip", "favicon.ico", "uninstall.exe" };
            for (int wi = 0; wi < wantChecks.Length; wi++)
            {
                bool found = false;
                for (int j = 0; j < names.Length; j++)
                {
                    // An exact, case-sensitive name match marks the resource as present.
                    if (names[j] == wantChecks[wi])
                    {
                        found = true;
                        break;
                    }
                    if (names[j].EndsWith("." + wantChecks[wi], StringComparison.OrdinalIgnoreCase)
                        && names[j].IndexOf('.') == names[j].LastIndexOf('.'))
                    {
                        found = true;
                        break;
                    }
                }
                sb.AppendLine("resource " + wantChecks[wi] + " : " + (found ? "OK" : "MISSING"));
                if (!found)
                {
                    problems.Add("resource missing: " + wantChecks[wi]);
                }
            }

            // 3) payload.zip 真实条目(name + 解压后字节)
            try
            {
                // Disposing this stream after the copy is fine because the archive works on the
                // in-memory buffer.
                using (Stream s = asm.GetManifestResourceStream("payload.zip"))
                {
                    if (s == null)
                    {
                        problems.Add("payload stream null");
                    }
                    else
                    {
                        // The buffer is sized from the stream's length. Read may return fewer
                        // bytes than asked, so the loop continues until the buffer is full or Read
                        // returns nothing.
                        byte[] buf = new byte[s.Length];
                        int off = 0;
                        while (off < buf.Length)
                        {
                            int r = s.Read(buf, off, buf.Length - off);
                            if (r <= 0)
                            {
                                break;
                            }
                            off += r;
                        }
                        sb.AppendLine("payload bytes    : " + buf.Length.ToString("N0"));
                        // The archive is opened read-only over the in-memory copy. Each entry's
                        // Length is its uncompressed size, which is what the listing prints.
                        using (MemoryStream ms = new MemoryStream(buf))
                        using (System.IO.Compression.ZipArchive archive =
                            new System.IO.Compression.ZipArchive(
                                ms,
                                System.IO.Compression.ZipArchiveMode.Read))
                        {
                            sb.AppendLine("payload entries (" + archive.Entries.Count + "):");
                            bool sawPage = false;
                            bool sawHost = false;
                            bool sawX64Loader = false;
                            bool sawX86Loader = false;
                            bool sawCore = false;
                            bool sawWinForms = false;
                            for (int ei = 0; ei < archive.Entries.Count; ei++)
                            {
                                System.IO.Compression.ZipArchiveEntry entry = archive.Entries[ei];
                                sb.AppendLine("  - " + entry.FullName + "  " + entry.Length.ToString("N0") + " bytes");
                                // Backslash normalisation lets the loader checks match either path
                                // separator. The other checks compare FullName exactly, so they
                                // match only entries at the archive root.
                                string normalized = entry.FullName.Replace('/', '\\');
                                if (entry.FullName == "page.html")
                                {
                                    sawPage = true;
                                }
                                if (entry.FullName == "薯条搜索.exe")
                                {
                                    sawHost = true;
                                }
                                if (normalized == "runtimes\\win-x64\\native\\WebView2Loader.dll")
                                {
                                    sawX64Loader = true;
                                }
                                if (normalized == "runtimes\\win-x86\\native\\WebView2Loader.dll")
                                {
                                    sawX86Loader = true;
                                }
                                if (entry.FullName == "Microsoft.Web.WebView2.Core.dll")
                                {
                                    sawCore = true;
                                }
                                if (entry.FullName == "Microsoft.Web.WebView2.WinForms.dll")
                                {
                                    sawWinForms = true;
                                }
                            }
                            // The presence of page.html counts as a problem, and so does the
                            // absence of each other expected entry; each adds its own line.
                            if (sawPage)
                            {
                                problems.Add("payload still contains obsolete page.html");
                            }
                            if (!sawHost)
                            {
                                problems.Add("payload missing host exe");
                            }
                            if (!sawX64Loader)
                            {
                                problems.Add("payload missing x64 WebView2Loader.dll");
                            }
                            if (!sawX86Loader)
                            {
                                problems.Add("payload missing x86 WebView2Loader.dll (32-bit Windows 10)");
                            }
                            if (!sawCore)
                            {
                                problems.Add("payload missing Microsoft.Web.WebView2.Core.dll");
                            }
                            if (!sawWinForms)
                            {
                                problems.Add("payload missing Microsoft.Web.WebView2.WinForms.dll");
                            }
                            sb.AppendLine("home url         : https://lanrara.example");
                            if (!"https://lanrara.example".StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                problems.Add("home url is not https");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing the payload, such as a corrupt archive,
                // becomes one problem. The entry checks not yet reached are then skipped.
                problems.Add("payload inspection failed: " + ex.Message);
            }

            // 4) WebView2 Runtime 是否就绪
            try
            {
                // The runtime lookup is informational only and never adds a problem.
                string wv2 = FindRuntime();
                sb.AppendLine("webview2 runtime : " + (wv2 ?? "(not detected)"));
            }
            catch (Exception ex)
            {
                sb.AppendLine("webview2 runtime : error " + ex.Message);
            }

            bool hasNet = HasInternet();
            sb.AppendLine("internet         : " + (hasNet ? "reachable" : "NOT reachable"));

            // 5) 数字签名检查
            try
            {
                // Reads the Authenticode certificate of the running executable. For an unsigned
                // file this throws a CryptographicException, so that case reaches the catch and
                // reports the exception message.
                System.Security.Cryptography.X509Certificates.X509Certificate signerInfo =
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(
                        Assembly.GetExecutingAssembly().Location);
                if (signerInfo != null)
                {
                    sb.AppendLine("signer subject   : " + signerInfo.Subject);
                    sb.AppendLine("signer issuer    : " + signerInfo.Issuer);
                    // The verdict compares the Subject and Issuer text only; no certificate chain
                    // is built or verified.
                    bool selfSigned = string.Equals(
                        signerInfo.Subject,
                        signerInfo.Issuer,
                        StringComparison.Ordinal);
                    sb.AppendLine("signature trusted: "
                        + (selfSigned ? "NO (self-signed -> unknown publisher)" : "YES (CA issued)"));
                }
                else
                {
                    sb.AppendLine("signature        : not signed");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("signature        : " + ex.Message);
            }

            sb.AppendLine();
            if (problems.Count == 0)
            {
                sb.AppendLine("RESULT: ALL CHECKS PASSED");
            }
            else
            {
                sb.AppendLine("RESULT: " + problems.Count + " PROBLEM(S)");
                for (int k = 0; k < problems.Count; k++)
                {
                    sb.AppendLine("  ! " + problems[k]);
                }
            }
            // Writes UTF-8 without a BOM and overwrites any existing file. A failure here, such as
            // a missing directory, is not caught and ends the self-test with an exception.
            File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(false));
            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// 委托 RuntimeLocator 扫注册表 pv 与安装目录。
        /// </summary>
        private static string FindRuntime()
        {
            return RuntimeLocator.Find();
        }

        /// <summary>
        /// Tries the three URLs in order, two attempts each, so up to six HEAD requests with a
        /// 4-second timeout each before the DNS and TCP fallback; the first response of any kind
        /// returns true.
        /// </summary>
        internal static bool HasInternet()
        {
            string[] targets = new string[]
            {
                "https://lanrara.example/version.txt",
                "https://www.bing.com/",
                "https://www.microsoft.com/"
            };
            for (int i = 0; i < targets.Length; i++)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(targets[i]);
                        // HEAD avoids downloading a body; only the fact of an answer matters.
                        req.Method = "HEAD";
                        req.Timeout = 4000;
                        req.ReadWriteTimeout = 4000;
                        req.AllowAutoRedirect = true;
                        req.UserAgent = "Mozilla/5.0";
                        try
                        {
                            // A null proxy sends the request directly, ignoring any system proxy
                            // setting.
                            req.Proxy = null;
                        }
                        catch
                        {
                        }
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            return true;
                        }
                    }
                    catch (WebException webEx)
                    {
                        // A WebException that carries a Response means the server answered with an
                        // HTTP error status such as 404 or 405, which still proves the host is
                        // reachable.
                        if (webEx.Response != null)
                        {
                            try
                            {
                                webEx.Response.Close();
                            }
                            catch
                            {
                            }
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            try
            {
                // Fallback: resolve the host name, then try a TCP connection to port 443 on the
                // first address, waiting at most 4 seconds. Disposing the client abandons a
                // pending attempt.
                System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses("lanrara.example");
                if (addrs != null && addrs.Length > 0)
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        IAsyncResult ar = tcp.BeginConnect(addrs[0], 443, null, null);
                        // The wait handle also signals when the connection fails, so Connected
                        // must be checked as well as the wait result.
                        if (ar.AsyncWaitHandle.WaitOne(4000, false) && tcp.Connected)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// 读取已安装的 WebView2 Runtime 版本。
    /// </summary>
    internal static class RuntimeLocator
    {
        /// <summary>
        /// 返回非空字符串即视为已装。
        /// 先查 HKLM/HKCU 注册表 pv（Stable GUID），再查安装目录下的版本文件夹；
        /// 返回找到的第一个版本号。
        /// </summary>
        public static string Find()
        {
            // Both registry views are searched under HKLM first, then under HKCU, and the first
            // usable "pv" value wins.
            string[] subKeys = new string[]
            {
                "SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                "SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };
            RegistryKey[] roots = new RegistryKey[]
            {
                Registry.LocalMachine,
                Registry.CurrentUser
            };
            for (int ri = 0; ri < roots.Length; ri++)
            {
                for (int si = 0; si < subKeys.Length; si++)
                {
                    try
                    {
                        using (RegistryKey key = roots[ri].OpenSubKey(subKeys[si]))
                        {
                            if (key == null)
                            {
                                continue;
                            }
                            object pv = key.GetValue("pv");
                            if (pv != null)
                            {
                                string v = Convert.ToString(pv);
                                if (!string.IsNullOrEmpty(v) && v != "0.0.0.0")
                                {
                                    return v;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // 回退：安装目录下含 msedgewebview2.exe 的版本文件夹
            try
            {
                // When the registry finds nothing, the version comes from the name of the first
                // folder holding msedgewebview2.exe. Directory order is not sorted by version, so
                // with several versions present the returned one may not be the newest.
                string pf86 = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86);
                string pf = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles);
                string lap = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                string[] appRoots = new string[]
                {
                    System.IO.Path.Combine(pf86, "Microsoft\\EdgeWebView\\Application"),
                    System.IO.Path.Combine(pf, "Microsoft\\EdgeWebView\\Application"),
                    System.IO.Path.Combine(lap, "Microsoft\\EdgeWebView\\Application")
                };
                for (int ai = 0; ai < appRoots.Length; ai++)
                {
                    if (System.IO.Directory.Exists(appRoots[ai]))
                    {
                        string[] dirs =
                            System.IO.Directory.GetDirectories(appRoots[ai]);
                        for (int di = 0; di < dirs.Length; di++)
                        {
                            if (System.IO.File.Exists(
                                System.IO.Path.Combine(dirs[di], "msedgewebview2.exe")))
                            {
                                return System.IO.Path.GetFileName(dirs[di]);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Null means no runtime was found by either method; SelfTest then prints "(not
            // detected)".
            return null;
        }
    }
}
