/*
 * Gives a borderless window its resize edges, drag area and maximize limits, a frosted-glass
 * backdrop, and a timed startup overlay. WindowHit maps a client point to a resize edge, corner,
 * caption drag zone or plain client area. NativeWin fills a MINMAXINFO so that a maximized window
 * stays inside the nearest monitor's work area. GlassBackdrop copies the screen behind a client
 * rectangle and returns a downscaled, box-blurred bitmap. SplashOverlay fills its parent, plays an
 * embedded sound, and zooms and fades a cached picture over a time line sized to that sound. A
 * click jumps it to the fade-out, and at the end it removes and disposes itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Media;
using System.IO;

namespace RalsaVik {
    // ---- 无边框窗口交互 ------------------------------

    internal static class WindowHit {
        /// <summary>
        /// These are the hit-test codes the system understands; a window procedure that returns one
        /// makes the system resize or move the window as if it had a real frame.
        /// </summary>
        public const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12,
            HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// B is the width of the invisible resize border in client pixels, so points within 6 px of
        /// an edge count as that edge.
        /// </summary>
        private const int B = 6;
        /// <summary>
        /// The corner tests come before the single-edge tests, so a point inside both bands resizes
        /// diagonally. For example, on an 800×600 client the point (795, 2) has R true (795 &gt;=
        /// 793) and T true, so it yields HTTOPRIGHT. The drag area is checked only after every
        /// border band, so the edges stay resizable even where the drag area overlaps them.
        /// </summary>
        public static int HitTest(Form f, Point client, Rectangle dragArea) {
            int w = f.ClientSize.Width, h = f.ClientSize.Height;
            bool L = client.X <= B, R = client.X >= w - B - 1, T = client.Y <= B, Bt = client.Y >= h - B - 1;
            if (T && L) return HTTOPLEFT; if (T && R) return HTTOPRIGHT;
            if (Bt && L) return HTBOTTOMLEFT; if (Bt && R) return HTBOTTOMRIGHT;
            if (T) return HTTOP; if (Bt) return HTBOTTOM;
            if (L) return HTLEFT; if (R) return HTRIGHT;
            if (dragArea.Contains(client)) return HTCAPTION;
            return HTCLIENT;
        }
    }

    // ---- 多显示器工作区（避免最大化盖住任务栏）------------

    internal static class NativeWin {
        public const int MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] public struct MINMAXINFO {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct MONITORINFO {
            public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags;
        }

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// lParam must point to a MINMAXINFO, for example the one that comes with WM_GETMINMAXINFO,
        /// and the struct is read, edited and written back in place. It returns false, leaving the
        /// struct untouched, if the monitor or its info cannot be found or marshalling throws.
        /// </summary>
        public static bool ConstrainToWorkArea(IntPtr hwnd, IntPtr lParam, Size minTrack) {
            try {
                IntPtr mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (mon == IntPtr.Zero) return false;
                MONITORINFO mi = new MONITORINFO();
                // GetMonitorInfo requires cbSize to be set to the struct's size before the call,
                // or the call fails.
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (!GetMonitorInfo(mon, ref mi)) return false;
                MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                RECT work = mi.rcWork, monitor = mi.rcMonitor;
                // ptMaxPosition is relative to the monitor's origin, not the virtual screen, hence
                // the subtraction. With a 40 px taskbar at the top, work.top is 40 and monitor.top
                // is 0, so the maximized window starts at y = 40 and its height is work.bottom −
                // 40.
                info.ptMaxPosition.x = work.left - monitor.left;
                info.ptMaxPosition.y = work.top - monitor.top;
                info.ptMaxSize.x = work.right - work.left;
                info.ptMaxSize.y = work.bottom - work.top;
                // The minimum track size goes in the same struct, so one handler covers both the
                // maximize limits and the smallest size the user can drag to.
                info.ptMinTrackSize.x = minTrack.Width;
                info.ptMinTrackSize.y = minTrack.Height;
                Marshal.StructureToPtr(info, lParam, false);
                return true;
            } catch { return false; }
        }
    }

    // ---- 毛玻璃采样 ----------------------------------

    internal static class GlassBackdrop {
        /// <summary>
        /// Returns null when there is no handle, when either side is under 8 px, or when anything
        /// throws, so callers must handle a missing backdrop. The bitmap it returns belongs to the
        /// caller, and it is downscale times smaller than clientRect.
        /// </summary>
        public static Bitmap Capture(Control owner, Rectangle clientRect, int downscale, int passes) {
            try {
                if (owner == null || !owner.IsHandleCreated) return null;
                int w = clientRect.Width, h = clientRect.Height;
                if (w < 8 || h < 8) return null;
                // CopyFromScreen takes screen coordinates, so the client origin is converted
                // first.
                Point sp = owner.PointToScreen(new Point(clientRect.X, clientRect.Y));
                using (Bitmap snap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                    using (Graphics g = Graphics.FromImage(snap))
                        g.CopyFromScreen(sp.X, sp.Y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
                    return Blur(snap, downscale, passes);
                }
            } catch { return null; }
        }

        /// <summary>
        /// Downscaling first makes each radius-3 box pass cover factor times more of the original
        /// image and cuts the pixel count. For example, 400×300 with factor 4 is blurred at 100×75.
        /// A factor below 1 is treated as 1, and each side is kept at least 1 px.
        /// </summary>
        private static Bitmap Blur(Bitmap src, int factor, int passes) {
            if (factor < 1) factor = 1;
            int sw = Math.Max(1, src.Width / factor), sh = Math.Max(1, src.Height / factor);
            int[] pixels;
            using (Bitmap small = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(small)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // SourceCopy writes the sampled pixels, alpha included, without blending onto
                    // the new bitmap's transparent start.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(src, new Rectangle(0, 0, sw, sh));
                }
                // At 32 bpp rows have no padding, so the stride is sw*4, and one flat Marshal.Copy
                // moves the whole image into an int per pixel in ARGB order.
                System.Drawing.Imaging.BitmapData d = small.LockBits(new Rectangle(0, 0, sw, sh),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                pixels = new int[sw * sh];
                Marshal.Copy(d.Scan0, pixels, 0, pixels.Length);
                small.UnlockBits(d);
            }
            int[] tmp = new int[pixels.Length];
            // Each pass runs horizontally into tmp and then vertically back into pixels, so the
            // result is always in pixels. With passes ≤ 0 the image is only downscaled.
            for (int p = 0; p < passes; p++) { BoxH(pixels, tmp, sw, sh, 3); BoxV(tmp, pixels, sw, sh, 3); }
            Bitmap result = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData rd = result.LockBits(new Rectangle(0, 0, sw, sh),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, rd.Scan0, pixels.Length);
            result.UnlockBits(rd);
            return result;
        }

        /// <summary>
        /// Averages each channel over a window of up to 2·radius+1 pixels in the row. At the edges
        /// the window is clipped and count shrinks, for example to 4 at x = 0 with radius 3, so
        /// edge pixels are not darkened. The &amp; 0xFF after each shift keeps the sign bit of the
        /// alpha byte from leaking into the sums.
        /// </summary>
        private static void BoxH(int[] src, int[] dst, int w, int h, int radius) {
            for (int y = 0; y < h; y++) {
                int row = y * w;
                for (int x = 0; x < w; x++) {
                    int r = 0, gg = 0, bb = 0, aa = 0, count = 0;
                    int x0 = Math.Max(0, x - radius), x1 = Math.Min(w - 1, x + radius);
                    for (int t = x0; t <= x1; t++) { int px = src[row + t]; aa += (px >> 24) & 0xFF; r += (px >> 16) & 0xFF; gg += (px >> 8) & 0xFF; bb += px & 0xFF; count++; }
                    dst[row + x] = ((aa / count) << 24) | ((r / count) << 16) | ((gg / count) << 8) | (bb / count);
                }
            }
        }
        /// <summary>
        /// Same averaging as BoxH but down each column. It reads src and writes a separate dst, so
        /// values from the current pass never feed back into it.
        /// </summary>
        private static void BoxV(int[] src, int[] dst, int w, int h, int radius) {
            for (int x = 0; x < w; x++) {
                for (int y = 0; y < h; y++) {
                    int r = 0, gg = 0, bb = 0, aa = 0, count = 0;
                    int y0 = Math.Max(0, y - radius), y1 = Math.Min(h - 1, y + radius);
                    for (int t = y0; t <= y1; t++) { int px = src[t * w + x]; aa += (px >> 24) & 0xFF; r += (px >> 16) & 0xFF; gg += (px >> 8) & 0xFF; bb += px & 0xFF; count++; }
                    dst[y * w + x] = ((aa / count) << 24) | ((r / count) << 16) | ((gg / count) << 8) | (bb / count);
                }
            }
        }
    }

    // ---- 启动画面覆盖层 -------------------------------

    internal sealed class SplashOverlay : Control {
        private static readonly Color Gold = Color.FromArgb(232, 186, 108);
        private static readonly Color Base = Color.FromArgb(10, 15, 27);
        private static readonly Color Accent = Color.FromArgb(79, 195, 247);
        /// <summary>
        /// The time line is fade-in, hold, then fade-out. The zoom runs separately over the first
        /// 700 ms, overlapping the fade-in and the start of the hold.
        /// </summary>
        private const int FadeInMs = 180, ZoomMs = 520, FadeOutMs = 300;

        private readonly Bitmap _image;
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        private readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        private SoundPlayer _player;
        private bool _done;
        private Bitmap _cache;
        /// <summary>
        /// The default hold is used when the sound is missing or its header gives no duration.
        /// LoadSound clamps the value to 1200–6000 ms.
        /// </summary>
        private int _holdMs = 2600; // 与内置音频实际时长同步（见 LoadSound）
        /// <summary>
        /// _skipOffset is added to the stopwatch reading, so a skip can move the time line forward
        /// without changing the timer.
        /// </summary>
        private long _skipOffset;

        public SplashOverlay() {
            // Opaque plus AllPaintingInWmPaint stops the background erase; OnPaint always covers
            // the whole control, so nothing flickers through between frames.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Base;
            Dock = DockStyle.Fill;
            Cursor = SkipDisabled ? Cursors.Default : Cursors.Hand;
            _image = LoadImage();
            LoadSound();
        }

        private static Bitmap LoadImage() {
            try {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("splash.jpg")) {
                    if (s == null) return null;
                    // The stream stays open because a Bitmap made from a stream needs that stream
                    // for as long as it lives.
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    ms.Position = 0;
                    return new Bitmap(ms);
                }
            } catch { return null; }
        }

        private void LoadSound() {
            try {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("startup.wav")) {
                    if (s == null) return;
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    byte[] wav = ms.ToArray();
                    // 解析 WAV 头取得实际时长，停留时间随音频实际播完。
                    int sr = 0; int pos = 12;
                    while (pos + 8 < wav.Length) {
                        int size = System.BitConverter.ToInt32(wav, pos + 4);
                        string tag = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                        if (tag == "fmt " && pos + 16 < wav.Length) { sr = System.BitConverter.ToInt32(wav, pos + 16); }
                        else if (tag == "data") { if (sr > 0 && size > 0) _holdMs = (int)(1000L * size / sr) - 250; break; }
                        if (size <= 0) break;
                        // RIFF pads odd-sized chunks to an even length, so one extra byte is
                        // skipped for those.
                        pos += 8 + size + (size % 2);
                    }
                    if (_holdMs < 1200) _holdMs = 1200; if (_holdMs > 6000) _holdMs = 6000;
                    _player = new SoundPlayer(new System.IO.MemoryStream(wav));
                }
            } catch { _player = null; }
        }

        /// <summary>
        /// With the default hold this is 180 + 2600 + 300 = 3080 ms.
        /// </summary>
        private int TotalMs { get { return FadeInMs + _holdMs + FadeOutMs; } }

        private bool _cacheDirty = true;
        protected override void OnResize(EventArgs e) { base.OnResize(e); _cacheDirty = true; }

        /// <summary>
        /// Sound and stopwatch both start when the handle is created, so the visual time line and
        /// the audio begin together. A 16 ms interval gives about 60 ticks a second.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try { if (_player != null) _player.Play(); } catch { }
            _sw.Start();
            _timer.Interval = 16;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e) {
            long t = Elapsed;
            // During the hold the frame does not change, so repainting is skipped to save CPU.
            if (t < 700 || t >= TotalMs - FadeOutMs) Invalidate();  // 缩放段与淡出段逐帧重绘；停留段不重绘
            if (t >= TotalMs) FinishNow();
        }

        /// <summary>
        /// Restarting the stopwatch with an offset of outStart makes Elapsed jump straight to the
        /// start of the fade-out. The remaining animation and FinishNow then follow from the normal
        /// ticks. If the fade-out has already begun, nothing changes, so repeated clicks do not
        /// restart it.
        /// </summary>
        private void BeginSkip() {
            if (_done) return;
            long outStart = TotalMs - FadeOutMs;
            if (Elapsed < outStart) {
                _sw.Reset();
                _skipOffset = outStart;
                _sw.Start();
                Invalidate();
            }
        }

        private long Elapsed { get { return _sw.ElapsedMilliseconds + _skipOffset; } }

        /// <summary>
        /// _done guards against running twice, since both the timer and a late skip can reach here.
        /// The cache is released here because Dispose(bool) frees only the timer and the image.
        /// </summary>
        private void FinishNow() {
            if (_done) return;
            _done = true;
            try { _timer.Stop(); } catch { }
            try { if (_player != null) { _player.Stop(); _player.Dispose(); _player = null; } } catch { }
            try {
                Control parent = Parent;
                if (parent != null) parent.Controls.Remove(this);
                if (_cache != null) { _cache.Dispose(); _cache = null; }
                Dispose();
            } catch { }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { _timer.Dispose(); if (_image != null) _image.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This returns false, so the hand cursor, the click and mouse-down skip, and the skip hint
        /// text are all active.
        /// </summary>
        private static bool SkipDisabled { get { return false; } }
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (!SkipDisabled) BeginSkip(); }
        /// <summary>
        /// A click raises MouseDown and then Click; the second BeginSkip call finds the fade-out
        /// already started and does nothing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (!SkipDisabled) BeginSkip(); }

        // 静态画面按尺寸预排一次（图像 + 暗化渐变 + 文字），之后每帧只做 1:1 透明 blit，
        // 不再每帧做图像插值与文字排版。
        private void BuildCache() {
            // The cache is rebuilt only after a resize marks it dirty or when it does not exist
            // yet. With a zero size it stays null, and OnPaint then just clears to the base color.
            if (!_cacheDirty && _cache != null) return;
            _cacheDirty = false;
            if (Width <= 0 || Height <= 0) return;
            if (_cache != null) _cache.Dispose();
            _cache = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(_cache)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(Base);
                int w = Width, h = Height;
                if (_image != null) {
                    // Using the larger ratio makes the image cover the whole control, cropping the
                    // overflow equally on both sides rather than leaving empty bars.
                    float scale = Math.Max(w / (float)_image.Width, h / (float)_image.Height);
                    float iw = _image.Width * scale, ih = _image.Height * scale;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(_image, (w - iw) / 2f, (h - ih) / 2f, iw, ih);
                }
                // The bottom 24.5% becomes a solid band, with a 26 px gradient above it blending
                // the image into it. At h = 600, blockY is 453 and barH is 147.
                int blockY = (int)(h * 0.755);
                int barH = h - blockY;
                using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, blockY - 26, w, 26), Color.FromArgb(0, Base), Color.FromArgb(255, Base), 90f))
                    g.FillRectangle(fade, new Rectangle(0, blockY - 26, w, 26));
                using (SolidBrush bar = new SolidBrush(Base)) g.FillRectangle(bar, new Rectangle(0, blockY, w, barH));
                // Font sizes follow the height but have floors. At h = 600 the title is 600/26 ≈
                // 23.1 pt, and at small heights it stays at 14 pt.
                float fzTitle = Math.Max(14f, h / 26f);
                using (Font titleFont = new Font("Microsoft YaHei UI", fzTitle, FontStyle.Bold))
                using (Font enFont = new Font("Segoe UI", Math.Max(8f, h / 56f)))
                using (Font statusFont = new Font("Microsoft YaHei UI", Math.Max(8f, h / 60f)))
                using (Font hintFont = new Font("Microsoft YaHei UI", Math.Max(7f, h / 72f)))
                using (SolidBrush titleBrush = new SolidBrush(Color.White))
                using (SolidBrush enBrush = new SolidBrush(Color.FromArgb(206, 214, 232, 255)))
                using (SolidBrush hintBrush = new SolidBrush(Color.FromArgb(120, 200, 220, 245))) {
                    // cy is the band's vertical center. The title and the line after it are
                    // centred on it, the status text sits just above it and the hint just below
                    // it, both right-aligned with the same margin as the left edge.
                    float left = Math.Max(16f, w * 0.022f), cy = blockY + barH / 2f;
                    SizeF ts = g.MeasureString("薯条搜索", titleFont);
                    float titleY = cy - ts.Height / 2f;
                    g.DrawString("薯条搜索", titleFont, titleBrush, left - 2f, titleY);
                    using (Pen rule = new Pen(Gold, 2.4f)) g.DrawLine(rule, left, titleY + ts.Height - 3f, left + 90f, titleY + ts.Height - 3f);
                    string en = "FRENCH FRIES SEARCH  ·  v2.0.8";
                    SizeF es = g.MeasureString(en, enFont);
                    g.DrawString(en, enFont, enBrush, left + ts.Width + 10f, cy - es.Height / 2f - 1f);
                    string status = "正在启动…";
                    SizeF ss = g.MeasureString(status, statusFont);
                    g.DrawString(status, statusFont, enBrush, w - ss.Width - left, cy - ss.Height - 1f);
                    if (!SkipDisabled) {
                        string hint = "点击跳过";
                        SizeF hs = g.MeasureString(hint, hintFont);
                        g.DrawString(hint, hintFont, hintBrush, w - hs.Width - left, cy + 2f);
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            BuildCache();
            Graphics g = e.Graphics;
            long t = Elapsed;
            if (_cache == null) { g.Clear(Base); return; }
            int w = Width, h = Height;
            // For the first 700 ms the cache is drawn scaled from 1.035 down to 1.0 about the
            // center, for example 1.0175 at 350 ms. Bilinear filtering with high-speed pixel
            // offsets keeps this per-frame scaling cheap. After that, an unscaled blit is used.
            if (t < 700) {
                double p = Math.Min(1.0, t / 700.0);
                float scale = (float)(1.035 - 0.035 * p);
                float sw = w * scale, sh = h * scale;
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                g.DrawImage(_cache, (w - sw) / 2f, (h - sh) / 2f, sw, sh);
            } else {
                g.DrawImageUnscaled(_cache, 0, 0);
            }
            long total = TotalMs;
            double op = 0;
            // The overlay alpha runs from full to 0 over the fade-in and from 0 back to full over
            // the fade-out. At t = 90 ms, op is 0.5 and the alpha is 127.
            if (t < FadeInMs) op = 1.0 - t / (double)FadeInMs;
            else if (t > total - FadeOutMs) op = (t - (total - FadeOutMs)) / (double)FadeOutMs;
            if (op > 1) op = 1;
            // Below about 0.002 the alpha rounds to 0, so the fill is skipped.
            if (op > 0.002) { using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(op * 255), Base))) g.FillRectangle(b, 0, 0, w, h); }
        }
    }
}
