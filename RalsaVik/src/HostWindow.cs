/*
 * Borderless browser window that hosts one WebView2. The constructor loads config.ini, history and
 * downloads from UserData, builds a native title bar and a hidden sidebar, and shows a connecting
 * label. OnLoaded checks the OS, the loader DLL and the runtime, may start a local proxy core,
 * creates the environment with proxy and GPU switches, navigates home and, once the splash is
 * gone, tries to bring up a WebView2 toolbar overlay. When the overlay is active it replaces the
 * native bar and sidebar: its commands arrive in OnChromeCommand, and PushChromeState sends state
 * back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalsaVik
{
    // 壳层：先把 WebView2 + Loader 拉起来显示网页，稳定后再挂侧边栏
    internal sealed class HostWindow : Form
    {
        /// <summary>
        /// Static readonly fields are computed once, when the type is first used. That happens
        /// after Main has already called Dpi.Enable and Dpi.Probe.
        /// </summary>
        private static readonly int SideW = Dpi.Px(252);
        private static readonly int ChromeBarH = Dpi.Px(46);
        /// <summary>
        /// InitWebChrome compares this with _privacyV: a saved value below it opens the privacy
        /// dialog. The acceptprivacy command stores this value.
        /// </summary>
        private const int PrivacyVersion = 4;       // 隐私声明版本，提高后下次启动重新弹出

        // ---------- Web 化横向工具栏 ----------
        private const string ChromeRes = "chrome.html";                 // 工具栏 HTML（内嵌资源）
        private Microsoft.Web.WebView2.WinForms.WebView2 _view;
        private Label _status;
        private SideBar _side;
        private Panel _navPane;
        private Panel _histPane;
        private Panel _downPane;
        private Control _tabNav, _tabHist, _tabDown;
        private Control _btnBack, _btnFwd, _btnHome, _btnReload, _btnUpdate, _btnAuto;
        private bool _darkUI;                            // 暗色（毛玻璃 + 珊瑚釉面）
        private Label _secTitle;                         // 侧边栏标题行
        private Action<bool>[] _tabSet;                  // 选项卡定义
        // ---------- Web 工具栏（WebView2 叠加方案，后处理模糊） ----------
        private WebChrome _wc;                           // 工具栏 WebView2（就绪前 null）
        /// <summary>
        /// Becomes true only after WebChrome.InitAsync succeeds. While it is false, ShowSide and
        /// HideSide drive the native sidebar, and PushChromeState and the list pushes return
        /// without doing anything.
        /// </summary>
        private bool _wcActive;
        /// <summary>
        /// _sideOpen and _sheetOpen together decide whether the overlay is expanded. _dlBusy and
        /// _proxyBusy block a second core download or a second proxy start while one is still
        /// running on a worker thread.
        /// </summary>
        private bool _sideOpen, _sheetOpen, _dlBusy, _proxyBusy;

        /// <summary>
        /// Visible sidebar tab: 0 is navigation, 1 history, 2 downloads. PushChromeState uses it to
        /// choose which list to send to the overlay.
        /// </summary>
        private int _curTab = 0;
        private ListBox _histList, _downList;
        private Label _downTip;
        /// <summary>
        /// Both lists are kept oldest first and new entries are appended. The native list boxes
        /// show them in reverse order.
        /// </summary>
        private readonly System.Collections.Generic.List<BrowseEntry> _history = new System.Collections.Generic.List<BrowseEntry>();
        private readonly System.Collections.Generic.List<DownloadEntry> _downloads = new System.Collections.Generic.List<DownloadEntry>();
        private string _histFile, _downFile, _cfgFile, _baseDir;
        private bool _autoUpdate = true;
        private bool _proxyEnabled = false;
        private string _proxyServer = "";
        /// <summary>
        /// LoadConfig copies this value as written. OnLoaded starts a core only for "auto" or
        /// "preset"; any other value leaves _proxyEnabled and _proxyServer exactly as read from the
        /// file.
        /// </summary>
        private string _proxyMode = "direct";   // direct / preset / auto / "" 跟随旧版，由旧字段推断
        private int _proxyPreset = -1;          // 预设节点索引
        private int _privacyV = 0;              // 已同意的隐私声明版本，0=未同意
        private int _zoom = 100;                // 网页缩放百分比
        private string _downloadDir = "";       // 自定义下载文件夹，空=系统默认
        private bool _askDownload = true;       // 每次下载询问保存位置
        private string _closeAction = "exit";   // exit / tray
        private bool _hwAccel = true;            // 硬件加速（WebView2 GPU 合成）
        /// <summary>
        /// Set before every close that must really end the process: the tray menu exit, the update
        /// install, a restart, Fail and a declined privacy notice. It stops OnClosing from turning
        /// that close into hide-to-tray.
        /// </summary>
        private bool _reallyExit = false;
        private NotifyIcon _tray;
        /// <summary>
        /// Guards CheckUpdate against a second run while a check or download is already in
        /// progress.
        /// </summary>
        private bool _updating;

        // ---------- 开屏 ----------
        private readonly bool _showSplash;
        private SplashOverlay _splash;

        // ---------- 原生工具栏（overlay 就绪前 / 失败时使用） ----------
        private Panel _chromeBar;
        private MacDots _dots;
        private RoundIcon _icoBack, _icoFwd, _icoReload, _icoHome, _icoMenu;
        private AddressBar _addr;
        /// <summary>
        /// True when Acrylic.Apply succeeded in OnHandleCreated. The native bar then paints a
        /// fixed, mostly opaque white instead of Glass.BarBg.
        /// </summary>
        private bool _glassOK;

        public HostWindow(bool showSplash)
        {
            _showSplash = showSplash;
            Text = "薯条搜索";
            AutoScaleMode = AutoScaleMode.None;      // 自己管缩放（WebView2 + DPI）
            FormBorderStyle = FormBorderStyle.None;   // 无边框，自绘工具栏
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Start size is 84% by 88% of the primary work area, raised to at least 880 by 580 but
            // never beyond the work area. For example, a 1024-wide area gives 860, which is raised
            // to 880.
            int w = (int)(wa.Width * 0.84), h = (int)(wa.Height * 0.88);
            if (w < 880) w = Math.Min(880, wa.Width);
            if (h < 580) h = Math.Min(580, wa.Height);
            ClientSize = new Size(w, h);
            // The minimum size never exceeds the computed start size, so the minimum stays valid
            // on very small screens.
            MinimumSize = new Size(Math.Min(760, w), Math.Min(520, h));
            BackColor = Color.FromArgb(8, 40, 61);          // 深蓝底版（毛玻璃透出）
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            Font = new Font("Segoe UI", 9f);

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _baseDir = HostProgram.BaseDir();
            string userDir = Path.Combine(_baseDir, "UserData");
            // If UserData cannot be created, the history, download and config files are placed in
            // the temp folder instead.
            try { if (!Directory.Exists(userDir)) Directory.CreateDirectory(userDir); }
            catch { userDir = Path.GetTempPath(); }
            _histFile = Path.Combine(userDir, "history.tsv");
            _downFile = Path.Combine(userDir, "downloads.tsv");
            _cfgFile = Path.Combine(userDir, "config.ini");
            // Config is loaded before ApplyProxyToWebRequests, so the saved proxy already applies
            // to update checks. History and downloads are then read from their TSV files.
            LoadConfig();
            ApplyProxyToWebRequests();
            _history.AddRange(RecordStore.LoadBrowse(_histFile));
            _downloads.AddRange(RecordStore.LoadDownloads(_downFile));

            BuildChrome();

            // This label covers the page area until OnLoaded removes it, which happens as soon as
            // the WebView2 core is ready. OnNavDone creates a new one if a navigation fails.
            _status = new Label();
            _status.TextAlign = ContentAlignment.MiddleCenter;
            _status.Font = new Font("Segoe UI", 11f);
            _status.ForeColor = Glass.TextSoft;
            _status.BackColor = Glass.TintBottom;
            _status.Text = string.Format(
                "正在连接 {0} ……", "https://shutiao.example");
            _status.SetBounds(0, ChromeBarH, ClientSize.Width,
                ClientSize.Height - ChromeBarH);
            _status.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_status);

            BuildSide();              // 侧边栏始终存在，点菜单按钮切换显示

            // Main sets _showSplash to false for /nosplash. If the splash constructor throws,
            // _splash stays null, and OnLoaded then does not wait for it.
            if (_showSplash)
            {
                // 开屏动画（淡出由自身驱动，FormClosing 统一 Dispose）
                try
                {
                    _splash = new SplashOverlay();
                    Controls.Add(_splash);
                    _splash.BringToFront();
                }
                catch (Exception ex)
                { Log.Write("SPLASH BUILD FAILED (ignored): " + ex.Message); }
            }

            Load += OnLoaded;
            FormClosing += OnClosing;
            // On every resize the native bar is laid out again and the overlay WebView2 is told to
            // follow the new client size.
            Resize += delegate { LayoutChrome(); if (_wc != null) _wc.OnHostResize(); };

            // 壳层调试：/noweb 禁用 WebView2（用于验证侧边栏 GDI+ 绘制是否正常）
            var cmdline = Environment.GetCommandLineArgs();
            // /nochrome and /noweb both count here. Without either switch, the native bar and
            // sidebar stay hidden and disabled until InitWebChrome either activates the overlay or
            // calls RestoreNativeChrome.
            bool noweb = Array.IndexOf(cmdline, "/nochrome") >= 0 || Array.IndexOf(cmdline, "/noweb") >= 0;
            if (!noweb && _chromeBar != null)
            {
                // 原生工具栏先隐藏：只有 WebView2 overlay 准备成功后才显示，避免双工具栏卡死
                _chromeBar.Visible = false;
                if (_side != null) { _side.Visible = false; _side.Enabled = false; }
                Log.Write("native chrome hidden until overlay is ready");
            }
        }

        // ---------------- 标题栏（macOS 风格红黄绿按钮）----------------
        // 绘制由 MacDots（真实 Win32 HTTRANSPARENT 子控件）负责；
        // 按钮与拖动/双击最大化的行为放在下面的 WM_NCHITTEST 钩子里。

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 首次显示后再排版标题栏（拿到真实 Width）
            try { BeginInvoke((MethodInvoker)delegate { LayoutChrome(); }); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // 尝试为窗口启用系统 Acrylic 毛玻璃；失败则退回纯色标题栏
            try
            {
                // Acrylic is applied once the native handle exists. Its result only chooses the
                // colour the bar paints.
                _glassOK = Acrylic.Apply(Handle);
                Log.Write("acrylic=" + _glassOK);
            }
            catch { _glassOK = false; }
        }

        /// <summary>
        /// Builds the native title bar that is used when the web toolbar is not available. It is a
        /// painted panel holding the window-control dots, four navigation icons, a menu icon and
        /// the address bar, all placed by LayoutChrome.
        /// </summary>
        private void BuildChrome()
        {
            // 无边框窗口：应用板块通栏设于顶部（拖动/双击均由下面的
            // WM_NCHITTEST 钩子处理），工具/菜单按钮紧贴其右侧（HTCLIENT）。
            _chromeBar = new Panel();
            _chromeBar.SetBounds(0, 0, ClientSize.Width, ChromeBarH);
            _chromeBar.BackColor = Glass.BarBg;                // 标题栏玻璃底
            _chromeBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _chromeBar.Paint += delegate(object s, PaintEventArgs e)
            {
                // 标题栏绘制：半透明底 + 底边分割线
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // With acrylic active the bar uses a fixed white with alpha 196 instead of the
                // theme colour.
                Color barBg = _glassOK
                    ? Color.FromArgb(196, 250, 251, 255)
                    : Glass.BarBg;
                using (var bg = new SolidBrush(barBg))
                    g.FillRectangle(bg, _chromeBar.ClientRectangle);
                // The divider is drawn on the last pixel row of the bar.
                using (var pen = new Pen(Glass.Line, 1f))
                    g.DrawLine(pen, 0, ChromeBarH - 1, _chromeBar.Width, ChromeBarH - 1);
            };
            Controls.Add(_chromeBar);

            // macOS 风格窗口按钮（MacDots 是 HTTRANSPARENT，点击由 WM_NCHITTEST 转交）
            _dots = new MacDots();
            // The dots are centred vertically: top = (bar height minus dot height) / 2.
            _dots.SetBounds(Dpi.Px(12), (ChromeBarH - Dpi.Px(28)) / 2, Dpi.Px(68), Dpi.Px(28));
            _dots.BackColor = Glass.BarBg;
            _dots.OnClose = delegate { Close(); };
            _dots.OnMinimize = delegate { WindowState = FormWindowState.Minimized; };
            _dots.OnMaximize = delegate { ToggleMaximize(); };
            _chromeBar.Controls.Add(_dots);

            // 工具按钮（玻璃圆浮钮绘制与事件均由 WebView2 工具栏负责，原生实例隐藏）
            _icoBack = MakeIcon("◀", "后退");
            _icoBack.Click += delegate { GoBack(); };
            _icoFwd = MakeIcon("▶", "前进");
            _icoFwd.Click += delegate { GoForward(); };
            _icoReload = MakeIcon("⟳", "刷新");
            _icoReload.Click += delegate { GoReload(); };
            _icoHome = MakeIcon("⌂", "主页");
            _icoHome.Click += delegate { Nav("https://shutiao.example", "home"); };
            _icoMenu = MakeIcon("☰", "菜单");
            // The menu icon toggles the native sidebar based on whether it is currently visible.
            _icoMenu.Click += delegate { if (_side != null && _side.Visible) HideSide(); else ShowSide(); };

            _chromeBar.Controls.Add(_icoBack);
            _chromeBar.Controls.Add(_icoFwd);
            _chromeBar.Controls.Add(_icoReload);
            _chromeBar.Controls.Add(_icoHome);
            _chromeBar.Controls.Add(_icoMenu);

            _addr = new AddressBar();
            _addr.BackColor = Glass.BarBg;
            _addr.SetUrl("https://shutiao.example");
            _addr.OnGo = delegate(string text) { NavigateFromAddress(text); };
            _chromeBar.Controls.Add(_addr);

            LayoutChrome();
        }

        /// <summary>
        /// Each icon gets its own ToolTip instance. A tooltip failure is ignored, so the icon is
        /// still returned.
        /// </summary>
        private RoundIcon MakeIcon(string glyph, string tip)
        {
            var c = new RoundIcon();
            c.Glyph = glyph;
            c.BackColor = Glass.BarBg;
            c.Size = new Size(Dpi.Px(30), Dpi.Px(30));
            try { new ToolTip().SetToolTip(c, tip); } catch { }
            return c;
        }

        /// <summary>
        /// Lays out the bar from left to right. Icons start after a 12 margin, the 68-wide dots and
        /// a 12 gap, and step 32 apart; a 44 gap follows before the address bar. The address bar
        /// stretches to 8 short of the right-aligned menu icon, but is never narrower than 120. All
        /// values pass through Dpi.Px.
        /// </summary>
        private void LayoutChrome()
        {
            // Called from Resize, OnShown and OnLoaded. It returns early only while BuildChrome
            // has not run yet.
            if (_chromeBar == null) return;
            int by = (ChromeBarH - Dpi.Px(30)) / 2;
            // 应用板块右侧紧接：后退 ◀ 前进 ▶ 刷新 ⟳ 主页 ⌂
            int x = Dpi.Px(12) + Dpi.Px(68) + Dpi.Px(12);
            _icoBack.Location   = new Point(x, by);
            x += Dpi.Px(32);
            _icoFwd.Location    = new Point(x, by);
            x += Dpi.Px(32);
            _icoReload.Location = new Point(x, by);
            x += Dpi.Px(32);
            _icoHome.Location   = new Point(x, by);
            x += Dpi.Px(44);
            // 菜单按钮贴顶右侧
            int menuX = _chromeBar.Width - Dpi.Px(12) - Dpi.Px(30);
            _icoMenu.Location = new Point(menuX, by);
            // 地址栏占据中间
            int addrW = Math.Max(Dpi.Px(120), menuX - Dpi.Px(8) - x);
            _addr.SetBounds(x, by, addrW, Dpi.Px(30));
        }

        private void ToggleMaximize()
        {
            if (WindowState == FormWindowState.Maximized)
                WindowState = FormWindowState.Normal;
            else
                WindowState = FormWindowState.Maximized;
        }

        private void NavigateFromAddress(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string t = text.Trim();
            if (!t.Contains("://"))
            {
                if (t.Contains(".") && !t.Contains(" "))
                    t = "https://" + t;
                else
                    t = "https://www.bing.com/search?q=" + Uri.EscapeDataString(t);
            }
            Nav(t, "address");
        }

        // 无边框窗口钩子：拖动/双击、边缘拉伸、工作区约束
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x0084, WM_NCLBUTTONDBLCLK = 0x00A3, WM_GETMINMAXINFO = 0x0024;
            if (m.Msg == WM_NCHITTEST)
            {
                // Default hit testing runs first. WindowHit.HitTest then replaces its result,
                // using the point converted to client coordinates and the bar rectangle. If
                // anything throws, the default result stays.
                base.WndProc(ref m);
                try
                {
                    // LParam packs screen x in the low 16 bits and y in the high 16 bits. The
                    // short casts keep negative coordinates on monitors placed left of or above
                    // the primary one.
                    var sp = new Point((short)(m.LParam.ToInt64() & 0xFFFF),
                                       (short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
                    var cp = PointToClient(sp);
                    var barRect = new Rectangle(0, 0, ClientSize.Width, ChromeBarH);
                    m.Result = (IntPtr)WindowHit.HitTest(this, cp, barRect);
                }
                catch { }
            }
            else if (m.Msg == WM_GETMINMAXINFO)
            {
                base.WndProc(ref m);
                // After default handling, NativeWin.ConstrainToWorkArea may rewrite the MINMAXINFO
                // structure. A true result sets Result to zero, which marks the message as
                // handled.
                try { if (NativeWin.ConstrainToWorkArea(Handle, m.LParam, MinimumSize)) m.Result = IntPtr.Zero; }
                catch { }
            }
            else if (m.Msg == WM_NCLBUTTONDBLCLK) { ToggleMaximize(); }
            else base.WndProc(ref m);
        }

        // ---------------- 侧边栏（工具盒） ----------------
        // 自绘（GDI+）：彻底不依赖系统 MSAA 绘制。侧边栏标签已绑在
        // 各自容器 Panel 上（ShowTab 里 Visible 切显示），不用 TabControl。

        private void BuildSide()
        {
            // This is the only assignment of _darkUI, so only the dark branches here and in the
            // factory methods run. Pal.Dark is set before any control reads Pal colours.
            _darkUI = true;
            Pal.Dark = _darkUI;
            _side = new SideBar();
            _side.SetDark(_darkUI);
            _side.SetBounds(0, ChromeBarH, SideW, ClientSize.Height - ChromeBarH);
            _side.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            _side.Visible = false;                           // 初始隐藏，点菜单按钮弹出
            Controls.Add(_side);

            // -------- 头部：标题 --------
            var lblName = new Label();
            lblName.BackColor = Color.Transparent;
            if (_darkUI)
            {
                lblName.SetBounds(Dpi.Px(20), Dpi.Px(16), SideW - Dpi.Px(60), Dpi.Px(28));
                lblName.Text = "薯条搜索";
                lblName.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
                lblName.ForeColor = BADark.Text;
            }
            else
            {
                lblName.SetBounds(18, 8, 160, 20);
                lblName.Text = "FRENCH FRIES";
                lblName.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                lblName.ForeColor = BA.Text;
            }
            _side.Controls.Add(lblName);

            var lblDesc = new Label();
            lblDesc.BackColor = Color.Transparent;
            if (_darkUI)
            {
                lblDesc.SetBounds(Dpi.Px(20), Dpi.Px(43), SideW - Dpi.Px(60), Dpi.Px(18));
                lblDesc.Text = "SHUTIAO  SEARCH" + "  ·  v2.0.8";
                lblDesc.Font = new Font("Segoe UI", 7f, FontStyle.Bold);
                lblDesc.ForeColor = BADark.Accent;
            }
            else
            {
                lblDesc.SetBounds(18, 27, 170, 18);
                lblDesc.Text = string.Format(
                    "{0} · v{1}", "薯条搜索", "2.0.8");
                lblDesc.Font = new Font("Segoe UI", 7.5f);
                lblDesc.ForeColor = BA.TextSoft;
            }
            _side.Controls.Add(lblDesc);

            // 侧边栏分区标题（暗色专属）
            if (_darkUI)
            {
                _secTitle = new Label();
                _secTitle.SetBounds(Dpi.Px(20), Dpi.Px(76), SideW - Dpi.Px(40), Dpi.Px(30));
                _secTitle.Text = "导航";
                _secTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
                _secTitle.ForeColor = BADark.Text;
                _secTitle.BackColor = Color.Transparent;
                _secTitle.TextAlign = ContentAlignment.MiddleLeft;
                _side.Controls.Add(_secTitle);
            }

            var lblClose = new Label();
            lblClose.SetBounds(SideW - Dpi.Px(32), Dpi.Px(10), Dpi.Px(22), Dpi.Px(22));
            lblClose.Text = "✕";
            lblClose.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblClose.ForeColor = _darkUI ? BADark.TextSoft : BA.TextSoft;
            lblClose.BackColor = Color.Transparent;
            lblClose.TextAlign = ContentAlignment.MiddleCenter;
            lblClose.Cursor = Cursors.Hand;
            lblClose.Click += delegate { HideSide(); };
            _side.Controls.Add(lblClose);

            // 侧边栏选项卡（暗色由源码取色，不依赖运行时 palette.css）

            _tabNav = Tab("导航", 18, "\uE80F", 0);
            _tabNav.Click += delegate { ShowTab(0); };
            _tabHist = Tab("记录", 90, "\uE81C", 1);
            _tabHist.Click += delegate { ShowTab(1); };
            _tabDown = Tab("下载", 162, "\uE896", 2);
            _tabDown.Click += delegate { ShowTab(2); };
            // _tabSet[n] sets the active look of tab n. ShowTab calls each entry with n == i, so
            // exactly one tab looks active.
            _tabSet = new Action<bool>[] {
                delegate(bool a) { SetTabActive(_tabNav, a); },
                delegate(bool a) { SetTabActive(_tabHist, a); },
                delegate(bool a) { SetTabActive(_tabDown, a); } };
            _side.Controls.Add(_tabNav);
            _side.Controls.Add(_tabHist);
            _side.Controls.Add(_tabDown);

            // -------- 导航面板 --------
            _navPane = Pane();
            // Each button gets idx for the dark layout, which uses 38 rows, and lightY for the
            // light layout.
            _btnHome = Wide("\uE80F", "⌂   返回主页面", "返回主页面",
                0, 0);
            _btnHome.Click += delegate { Nav("https://shutiao.example", "home"); };
            _btnBack = Wide("\uE72B", "←   返回上一页", "返回上一页",
                1, 42);
            _btnBack.Click += delegate { GoBack(); };
            _btnFwd = Wide("\uE72A", "→   前进",
                "前进", 2, 84);
            _btnFwd.Click += delegate { GoForward(); };
            _btnReload = Wide("\uE72C", "↻   刷新",
                "刷新", 3, 126);
            _btnReload.Click += delegate { GoReload(); };
            _btnUpdate = Wide("\uE895", "⟳   检查更新",
                "检查更新", 4, 176);
            _btnUpdate.Click += delegate { CheckUpdate(true); };
            // The auto-update entry's text also shows its state. ToggleAuto rewrites it.
            _btnAuto = Wide("", AutoText(), AutoPlain(), 5,
                218);
            if (!_darkUI) _btnAuto.Font = new Font("Segoe UI", 8.5f);
            _btnAuto.Click += ToggleAuto;
            _navPane.Controls.Add(_btnHome);
            _navPane.Controls.Add(_btnBack);
            _navPane.Controls.Add(_btnFwd);
            _navPane.Controls.Add(_btnReload);
            _navPane.Controls.Add(_btnUpdate);
            _navPane.Controls.Add(_btnAuto);
            _side.Controls.Add(_navPane);

            // -------- 记录面板 --------
            _histPane = Pane();
            var hHint = Hint("浏览记录（双击打开）", 4);
            var hClear = Chip("清空");
            // Clearing empties the in-memory list, rewrites the history file with no entries and
            // refreshes the list box.
            hClear.Click += delegate {
                _history.Clear();
                RecordStore.SaveBrowse(_histFile, _history);
                RefreshHist(); };
            _histList = List(26);
            _histList.DoubleClick += delegate { OpenHist(); };
            _histPane.Controls.Add(hHint);
            _histPane.Controls.Add(hClear);
            _histPane.Controls.Add(_histList);
            _side.Controls.Add(_histPane);

            // -------- 下载面板 --------
            _downPane = Pane();
            var dHint = Hint("下载记录（双击定位文件）", 4);
            var dOpen = Chip("打开");
            dOpen.Text = "目录";
            dOpen.Click += delegate { OpenDownDir(); };
            _downTip = new Label();
            // Shows the progress text of the update download in CheckUpdate.
            _downTip.SetBounds(4, 24, SideW - 40, 16);
            _downTip.Font = new Font("Segoe UI", 7.5f);
            _downTip.ForeColor = BA.TextSoft;
            _downTip.BackColor = Color.Transparent;
            _downTip.AutoEllipsis = true;
            // The list starts at 44 instead of 26, leaving room for both the hint row and
            // _downTip.
            _downList = List(44);
            _downList.DoubleClick += delegate { OpenDown(); };
            _downPane.Controls.Add(dHint);
            _downPane.Controls.Add(dOpen);
            _downPane.Controls.Add(_downTip);
            _downPane.Controls.Add(_downList);
            _side.Controls.Add(_downPane);

            // 侧边栏页脚（暗色）
            if (_darkUI) BuildSideFooter();

            // Runs after all three panes exist, because it sets their visibility. _wcActive is
            // still false here, so nothing is sent to the overlay.
            ShowTab(0);
        }

        /// <summary>
        /// Footer controls are anchored to the bottom and placed by subtracting from the sidebar's
        /// current height, so they stay pinned while the window is resized.
        /// </summary>
        private void BuildSideFooter()
        {
            var rule = new Panel();
            rule.BackColor = BADark.Line;
            rule.SetBounds(Dpi.Px(20), 0, SideW - Dpi.Px(44), Dpi.Px(1));
            rule.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            rule.Top = _side.ClientSize.Height - Dpi.Px(92);
            _side.Controls.Add(rule);

            var slogan = new Label();
            slogan.SetBounds(Dpi.Px(20), 0, SideW - Dpi.Px(40), Dpi.Px(20));
            slogan.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            slogan.Top = _side.ClientSize.Height - Dpi.Px(76);
            slogan.Text = "每一次搜索，都值得记录。";
            slogan.Font = new Font("Segoe UI", 9f);
            slogan.ForeColor = BADark.Text;
            slogan.BackColor = Color.Transparent;
            _side.Controls.Add(slogan);

            var mono = new Label();
            mono.SetBounds(Dpi.Px(20), 0, SideW - Dpi.Px(40), Dpi.Px(18));
            mono.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            mono.Top = _side.ClientSize.Height - Dpi.Px(54);
            mono.Text = "S  H  U  T  I  A  O";
            mono.Font = new Font("Consolas", 8f);
            mono.ForeColor = BADark.TextSoft;
            mono.BackColor = Color.Transparent;
            _side.Controls.Add(mono);
        }

        // 设置选项卡按钮的激活态（暗色 NavItem / 亮色 BaButton）
        private void SetTabActive(Control c, bool on)
        {
            // Dark tabs are NavItem and light tabs BaButton. Any other kind of control is left
            // unchanged.
            var ni = c as NavItem;
            if (ni != null) { ni.Active = on; return; }
            var btn = c as BaButton;
            if (btn != null) { btn.Active = on; btn.CyanAccent = true; btn.Invalidate(); }
        }

        private string AutoText()
        {
            // Two spellings of the same label: AutoText is used in light mode and AutoPlain in
            // dark mode. A filled circle means enabled.
            return (_autoUpdate ? "◉" : "○") + "   自动检查更新";
        }
        private string AutoPlain()
        {
            return (_autoUpdate ? "●    " : "○    ") + "自动检查更新";
        }

        // -------- 控件工厂 --------

        // 侧边栏选项卡（亮=BA 方角按钮；暗=导航壳条目）
        private Control Tab(string text, int x, string mdl2, int idx)
        {
            if (_darkUI)
            {
                NavItem ni = new NavItem();
                // Dark tabs stack at 108, 156 and 204 (before scaling) for idx 0 to 2. The x
                // argument is used only by the light branch.
                ni.SetBounds(0, Dpi.Px(108 + idx * 48), SideW, Dpi.Px(44));
                ni.Text = text; ni.Glyph = mdl2; ni.IsSection = true;
                ni.Font = new Font("Segoe UI", 10.5f);
                return ni;
            }
            var b = new BaButton();
            b.SetBounds(x, 62, 68, 30);
            b.Text = text; b.Font = new Font("Segoe UI", 9f);
            return b;
        }

        // 侧边栏玻璃磨砂标签（v2.0.9）：白雾玻璃条 + 青蓝活动竖条 + 胶囊蓝底活动态
        private Control Wide(string mdl2, string light, string plain, int idx, int lightY)
        {
            if (_darkUI)
            {
                NavItem ni = new NavItem();
                ni.SetBounds(Dpi.Px(12), Dpi.Px(idx * 38), SideW - Dpi.Px(24), Dpi.Px(36));
                ni.Text = plain; ni.Glyph = mdl2;
                ni.IsSection = false;
                ni.ShowBar = false;                       // 条纹已由底部细分隔线替代
                ni.Font = new Font("Segoe UI", 9.5f);
                return ni;
            }
            var b = new BaButton();
            b.SetBounds(4, lightY, SideW - 32, 36);
            b.Text = light;
            return b;
        }

        // 面板区域（居中玻璃卡片全局铺开，高度随窗口铺满）
        private Panel Pane()
        {
            Panel p = new Panel();
            if (_darkUI)
            {
                // The pane starts at 256 and reaches down to 100 above the bottom, leaving room
                // for the footer, with a minimum height of 200. Example, if Dpi.Px returns its
                // input, with client height 598 and a 46 bar: 598 - 46 - 256 - 100 = 196, raised
                // to 200.
                int paneH = Math.Max(Dpi.Px(200),
                    ClientSize.Height - ChromeBarH - Dpi.Px(256) - Dpi.Px(100));
                p.SetBounds(0, Dpi.Px(256), SideW, paneH);
                p.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            }
            else
            {
                p.SetBounds(Dpi.Px(12), Dpi.Px(100), SideW - Dpi.Px(24), Dpi.Px(420));
            }
            p.BackColor = Color.Transparent;
            p.Visible = false;
            return p;
        }

        // 面板内的小标题行
        private Label Hint(string text, int x)
        {
            var l = new Label();
            l.SetBounds(_darkUI ? Dpi.Px(20) : x, Dpi.Px(4), SideW - Dpi.Px(100), Dpi.Px(18));
            l.Text = text;
            l.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            l.ForeColor = Pal.Text;
            l.BackColor = Color.Transparent;
            return l;
        }

        // 标题行右侧的操作按钮
        private Label Chip(string text)
        {
            Label l = new Label();
            l.SetBounds(SideW - Dpi.Px(_darkUI ? 98 : 82), Dpi.Px(_darkUI ? 1 : 3), Dpi.Px(58),
                        Dpi.Px(_darkUI ? 22 : 19));
            l.Text = text;
            l.Font = new Font("Segoe UI", 7.5f);
            l.ForeColor = _darkUI ? BADark.OnAccent : BA.Accent;
            l.BackColor = _darkUI ? BADark.Accent : BA.Card;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Cursor = Cursors.Hand;
            return l;
        }

        private ListBox List(int y)
        {
            ListBox lb = new ListBox();
            if (_darkUI)
            {
                // The list fills the pane below its y offset, keeping 28 spare, with a minimum of
                // 140. Same example with y = 26: 196 - 26 - 28 = 142.
                int listH = Math.Max(Dpi.Px(140),
                    ClientSize.Height - ChromeBarH - Dpi.Px(256) - Dpi.Px(100) - y - Dpi.Px(28));
                lb.SetBounds(Dpi.Px(16), y + Dpi.Px(4), SideW - Dpi.Px(44), listH);
                lb.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            }
            else
            {
                lb.SetBounds(Dpi.Px(2), y, SideW - Dpi.Px(34), Dpi.Px(340));
            }
            lb.BorderStyle = BorderStyle.None;
            lb.BackColor = Pal.Card;   // 左栏长列表底色
            lb.ForeColor = Pal.Text;
            lb.Font = new Font("Segoe UI", 8f);
            // With IntegralHeight off, the anchored list can take any height instead of snapping
            // to whole rows.
            lb.IntegralHeight = false;
            return lb;
        }

        // ---------------- 页 / 操作 ----------------

        private void ShowTab(int i)
        {
            // Switches pane visibility, tab look and section title, rebuilds the list for tab 1 or
            // 2 from memory, and mirrors the change to an active overlay. An index outside 0 to 2
            // hides all three panes and takes the last title.
            _curTab = i;
            _navPane.Visible = (i == 0);
            _histPane.Visible = (i == 1);
            _downPane.Visible = (i == 2);
            if (_tabSet != null)
                for (int n = 0; n < _tabSet.Length; n++) _tabSet[n](n == i);
            if (_secTitle != null)
                _secTitle.Text = (i == 1) ? "记录" : (i == 0) ? "导航" : "下载";
            if (i == 1) RefreshHist();
            if (i == 2) RefreshDown();
            if (_wcActive) PushChromeState();
        }

        // ---------------- 工具栏（WebView2 叠加方案） ----------------

        private void ShowSide()
        {
            // When the overlay is active, the native sidebar stays hidden; only the expanded state
            // and the pushed chrome state change.
            _sideOpen = true;
            if (_wcActive) { SyncOverlay(true); PushChromeState(); return; }
            if (_side == null) return;
            // 在侧栏显示前抓一帧当前 WebView 画面（采样模糊）作为玻璃背景。
            // 必须在 Visible=true 之前抓：此刻 WebView 还是干净画面，没有侧栏自己被盖进去。
            CaptureSideGlass();
            _side.Visible = true;
            _side.BringToFront();
        }

        // 抓取侧栏覆盖区域的当前 WebView 画面 → 模糊取色 → 贴到侧栏上。
        private void CaptureSideGlass()
        {
            try
            {
                // Returns when the sidebar is already visible, because the capture would then
                // contain the sidebar itself. It also returns in dark mode, which BuildSide sets.
                if (_side == null || _side.Visible) return;
                if (_darkUI) return;   // 暗色侧栏是纯色卡，不需要抓屏
                _side.SetBackdrop(GlassBackdrop.Capture(this, _side.Bounds, 6, 3));
            }
            catch { /* 抓取失败不影响显示，侧栏仍用纯玻璃底色 */ }
        }

        private void HideSide()
        {
            _sideOpen = false;
            if (_wcActive) { SyncOverlay(false); PushChromeState(); return; }
            if (_side == null) return;
            _side.Visible = false;
        }

        private async void OnLoaded(object sender, EventArgs e)
        {
            // async void event handler. Exceptions after setup starts are caught by the outer try.
            // Each early return goes through Fail, which closes the window.
            var cmd = Environment.GetCommandLineArgs();

            // 壳层调试：/noweb 跳过 WebView2
            if (Array.IndexOf(cmd, "/noweb") >= 0)
            {
                // /noweb skips all WebView2 setup so the sidebar drawing can be checked alone;
                // /side also opens the sidebar.
                if (Array.IndexOf(cmd, "/side") >= 0) ShowSide();
                LayoutChrome();
                Log.Write("noweb: side="
                    + (_side != null && _side.Visible));
                return;
            }

            // Captured here so the catch block below can name the process bitness in the
            // architecture message.
            bool is64 = Environment.Is64BitProcess;

            string loader = NativeLoader.Find(_baseDir);
            Log.Write("base=" + _baseDir + " proc=" + (is64 ? "x64" : "x86")
                + " os=" + OsInfo.Display);
            Log.Write("home=https://shutiao.example"
                + " loader=" + (loader ?? "(none)"));

            // WebView2 需 Windows 10 及以上；Win7/8/8.1 提示升级
            if (OsInfo.Major < 10)
            {
                Fail(string.Format(
                    "当前系统为 Windows {0}，无法运行本程序。\r\n\r\n" +
                    "本程序使用 Microsoft Edge WebView2 显示网页，该组件要求 Windows 10 或更高版本。\r\n" +
                    "（Windows 7 / 8 / 8.1 不受支持）\r\n\r\n" +
                    "您仍可使用浏览器访问：\r\nhttps://shutiao.example", OsInfo.Display));
                return;
            }

            if (loader == null)
            {
                Fail("缺少 WebView2Loader.dll，程序无法启动。\r\n请重新运行安装程序修复。");
                return;
            }

            // Returns a version string or null. Only whether it is present is checked.
            string rt = RuntimeLocator.Find();
            Log.Write("runtime=" + (rt ?? "(none)"));
            if (string.IsNullOrEmpty(rt))
            {
                Fail("未检测到 Microsoft Edge WebView2，本程序需要它才能显示网页。\r\n\r\n" +
                     "请重新运行安装程序安装 WebView2，或从微软官网下载安装：\r\n" +
                     "https://go.microsoft.com/fwlink/?linkid=2124703");
                return;
            }

            try
            {
                // The loader is registered before any WebView2 environment is created, so the
                // native library comes from the path Find returned.
                NativeLoader.Register(loader);

                string userData = Path.Combine(_baseDir, "UserData");
                // If UserData cannot be created, the browser profile goes into a folder under the
                // temp path.
                try { Directory.CreateDirectory(userData); }
                catch { userData = Path.Combine(Path.GetTempPath(), "GalteTorSearchUserData"); }

                // 预设代理：下次启动生效（面板只写配置，不当场换网络栈）
                if (_proxyMode == "auto")
                {
                    // StartAuto runs on a worker thread so the window keeps responding. An empty
                    // string means success; anything else is the error text.
                    string aerr = await Task.Run(() =>
                    {
                        string err;
                        return ProxyCore.StartAuto(_baseDir, out err) ? "" : err;
                    });
                    if (aerr.Length == 0)
                    {
                        // On success, both the browser and WebRequest traffic go to the core's
                        // local HTTP port. On failure, proxying is off for this run only: the mode
                        // stays "auto", so the next start tries again.
                        _proxyServer = "http://127.0.0.1:" + ProxyCore.Port;
                        _proxyEnabled = true;
                        Log.Write("auto proxy on, node=" + ProxyCore.AutoNode + " -> " + _proxyServer);
                    }
                    else
                    {
                        _proxyEnabled = false;
                        Log.Write("auto proxy failed: " + aerr);
                    }
                }

                // Unlike auto mode, a preset is started synchronously on the UI thread. A null
                // preset leaves the proxy fields as they were loaded.
                if (_proxyMode == "preset" && _proxyPreset >= 0)
                {
                    PresetNode pn = Presets.Get(_proxyPreset);
                    if (pn != null)
                    {
                        string cerr;
                        if (ProxyCore.Start(_baseDir, pn.Outbound, pn.Tag, out cerr))
                        {
                            _proxyServer = "http://127.0.0.1:" + ProxyCore.Port;
                            _proxyEnabled = true;
                            Log.Write("preset started: " + pn.Tag + " -> " + _proxyServer);
                        }
                        else
                        {
                            _proxyEnabled = false;
                            Log.Write("preset failed: " + cerr);
                        }
                    }
                }
                ApplyProxyToWebRequests();   // 更新检查 / 下载器跟随本次启动的代理
                // 下次启动生效（本机内核 / 自定义 / 直连 / 旧版保存的手动代理）
                string loaderArgs = "";
                // Arguments add up. Proxy on plus hardware acceleration off gives
                // "--proxy-server=… --disable-gpu". With neither, opts stays null and the runtime
                // defaults apply.
                if (_proxyEnabled && !string.IsNullOrEmpty(_proxyServer))
                    loaderArgs = "--proxy-server=" + _proxyServer;

                // 关硬件加速：WebView2 退回软件光栅（--disable-gpu），让毛玻璃 CSS 自己生效。
                // 标题栏毛玻璃似乎不够毛，现在不用硬件加速后，就能和侧边栏一样的毛玻璃效果。
                if (!_hwAccel)
                    loaderArgs = (loaderArgs.Length > 0 ? loaderArgs + " " : "") + "--disable-gpu";
                CoreWebView2EnvironmentOptions opts = null;
                if (loaderArgs.Length > 0)
                {
                    opts = new CoreWebView2EnvironmentOptions();
                    opts.AdditionalBrowserArguments = loaderArgs;
                }
                // A null browser folder means the installed runtime is used; userData holds the
                // profile. The proxy and GPU switches are fixed at this point, which is why
                // changing them needs a restart.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
                Log.Write("env=" + env.BrowserVersionString
                    + " args=" + (loaderArgs.Length == 0 ? "(none)" : loaderArgs));

                _view = new Microsoft.Web.WebView2.WinForms.WebView2();
                _view.DefaultBackgroundColor = Glass.TintTop;
                _view.SetBounds(0, ChromeBarH, ClientSize.Width, ClientSize.Height - ChromeBarH);
                _view.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                        | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(_view);
                // CreateControl forces the handle to exist, so EnsureCoreWebView2Async can attach
                // the controller to this window.
                _view.CreateControl();
                await _view.EnsureCoreWebView2Async(env);
                Log.Write("core ready");

                var s = _view.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = true;
                s.IsStatusBarEnabled = false;
                s.AreDevToolsEnabled = false;
                try { s.IsZoomControlEnabled = true; } catch { }

                // Handlers are attached before the first Navigate below, so the completion of the
                // home page already updates navigation state and history.
                _view.CoreWebView2.DocumentTitleChanged += OnTitle;
                _view.CoreWebView2.NavigationCompleted += OnNavDone;
                _view.CoreWebView2.HistoryChanged += delegate { UpdateNav(); PushChromeState(); };
                _view.CoreWebView2.NewWindowRequested += OnNewWindow;
                _view.CoreWebView2.DownloadStarting += OnDownloadStarting;

                // The connecting label is removed as soon as the core is ready, before the page
                // finishes loading.
                if (_status != null) { Controls.Remove(_status); _status.Dispose(); _status = null; }

                // 网页缩放
                try
                {
                    // LoadConfig and setzoom keep _zoom within 50 to 300, so the factor stays
                    // between 0.5 and 3.0.
                    _view.ZoomFactor = _zoom / 100.0;
                    Log.Write("zoom=" + _zoom + "% factor=" + _view.ZoomFactor);
                }
                catch { }
                // 默认下载文件夹（关闭“每次询问”时生效）
                try
                {
                    // The default folder is set only when the user is not asked each time and the
                    // folder exists. OnDownloadStarting also redirects each download in that mode.
                    if (!_askDownload && _downloadDir.Length > 0 && Directory.Exists(_downloadDir))
                        _view.CoreWebView2.Profile.DefaultDownloadFolderPath = _downloadDir;
                }
                catch (Exception dex) { Log.Write("download dir failed: " + dex.Message); }

                LayoutChrome();
                if (_side != null) _side.BringToFront();   // WebView2 窗口在顶层，先盖住侧边栏

                _view.CoreWebView2.Navigate("https://shutiao.example");

                // 等开屏淡出收尾
                if (_splash != null)
                {
                    // Polls every 80 ms until the splash has disposed itself. Only then is the
                    // overlay toolbar built.
                    while (!_splash.IsDisposed)
                        await Task.Delay(80);
                    Log.Write("splash gone, building chrome");
                }

                // 玻璃图层（层叠上下文 + acrylic 降级），再叠玻璃 UI
                await InitWebChrome(env);

                if (Array.IndexOf(Environment.GetCommandLineArgs(), "/side") >= 0)
                {
                    ShowSide();   // /side 参数：启动即弹出侧边栏（测试用）
                    Log.Write("side: opened by /side switch (webchrome=" + _wcActive + ")");
                }

                if (_autoUpdate)
                {
                    await Task.Delay(2500);          // 等页面先就绪
                    CheckUpdate(false);              // 静默检查
                }
            }
            catch (Exception ex)
            {
                // The exception type chooses the message: missing DLL, wrong architecture, missing
                // managed file, or a type name containing WebView2RuntimeNotFound. Anything else
                // shows the raw exception message.
                Log.Write("INIT: " + ex);
                if (ex is DllNotFoundException)
                    Fail("缺少 WebView2Loader.dll，程序无法启动。\r\n请重新运行安装程序修复。");
                else if (ex is BadImageFormatException)
                    Fail(string.Format("WebView2 组件架构不匹配（当前系统为 {0} 位）。\r\n" +
                        "请重新运行安装程序，它会自动安装匹配系统的组件。", is64 ? "64" : "32"));
                else if (ex is FileNotFoundException || ex is FileLoadException)
                    Fail(string.Format("缺少程序组件 {0}。\r\n请重新运行安装程序修复。", ex.Message));
                else
                    Fail(ex.GetType().Name.IndexOf("WebView2RuntimeNotFound", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "未检测到 Microsoft Edge WebView2，本程序需要它才能显示网页。\r\n\r\n" +
                          "请重新运行安装程序安装 WebView2，或从微软官网下载安装：\r\n" +
                          "https://go.microsoft.com/fwlink/?linkid=2124703"
                        : string.Format("窗口初始化失败：\r\n{0}", ex.Message));
            }
        }

        /// <summary>
        /// Navigates the main view and closes the sidebar. Before the view exists, _view is null;
        /// the exception that follows is only logged.
        /// </summary>
        private void Nav(string url, string tag)
        {
            try
            {
                _view.CoreWebView2.Navigate(url);
                Log.Write("nav:" + tag);
                HideSide();
            }
            catch (Exception ex) { Log.Write("nav fail: " + ex.Message); }
        }

        private void GoBack()
        {
            try
            {
                // With no back history, Back loads the home page instead of doing nothing.
                if (_view.CoreWebView2.CanGoBack) _view.CoreWebView2.GoBack();
                else Nav("https://shutiao.example", "home");
            }
            catch { }
        }

        private void GoForward()
        {
            try { if (_view.CoreWebView2.CanGoForward) _view.CoreWebView2.GoForward(); }
            catch { }
        }

        private void GoReload()
        {
            try { _view.CoreWebView2.Reload(); }
            catch { }
        }

        private void UpdateNav()
        {
            try
            {
                // Only the forward button follows the history state. Back stays usable because it
                // falls back to the home page.
                if (_btnFwd != null) _btnFwd.Enabled = _view.CoreWebView2.CanGoForward;
            }
            catch { }
            SyncAddress();
        }

        private void SyncAddress()
        {
            try
            {
                if (_view == null || _view.CoreWebView2 == null) return;
                // Copies the current source into the native address bar and sets the forward
                // icon's enabled look.
                if (_addr != null) _addr.SetUrl(_view.CoreWebView2.Source);
                if (_icoFwd != null) { _icoFwd.EnabledState = _view.CoreWebView2.CanGoForward; _icoFwd.Invalidate(); }
            }
            catch { }
        }

        private void OnTitle(object sender, object e)
        {
            try
            {
                string t = _view.CoreWebView2.DocumentTitle;
                // An empty title keeps the previous window caption.
                if (!string.IsNullOrEmpty(t)) Text = t + "  ·  薯条搜索";
            }
            catch { }
        }

        // target=_blank / window.open 不再弹窗，改为页内导航（内置浏览器）
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                // A request with no URL, or for about:blank, sets Handled back to false, leaving
                // WebView2's default handling for it.
                e.Handled = true;
                if (!string.IsNullOrEmpty(e.Uri) && !e.Uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                    _view.CoreWebView2.Navigate(e.Uri);
                else
                    e.Handled = false;
            }
            catch { }
        }

        private void OnNavDone(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                UpdateNav();
                SyncAddress();
                PushChromeState();
                // On failure, a full-page error label is placed above the view, created only if
                // none exists, and no history entry is added.
                if (!e.IsSuccess)
                {
                    Log.Write("nav fail: " + e.WebErrorStatus);
                    if (_status == null)
                    {
                        _status = new Label();
                        _status.SetBounds(0, ChromeBarH, ClientSize.Width,
                            ClientSize.Height - ChromeBarH);
                        _status.TextAlign = ContentAlignment.MiddleCenter;
                        _status.Font = new Font("Segoe UI", 10.5f);
                        _status.ForeColor = BA.Danger;
                        _status.BackColor = BA.Html;
                        _status.Text = string.Format(
                            "网页加载失败：{0}\r\n\r\n"
                            + "请检查网络连接后点击“刷新”重试。\r\n"
                            + "本程序需联网使用。", e.WebErrorStatus);
                        Controls.Add(_status);
                        _status.BringToFront();
                    }
                    return;
                }
                // A successful navigation removes any error or connecting label.
                if (_status != null)
                {
                    Controls.Remove(_status); _status.Dispose(); _status = null;
                }

                string src = _view.CoreWebView2.Source;
                if (string.IsNullOrEmpty(src) || src.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                // Only consecutive duplicates are skipped: reloading the same URL adds nothing,
                // but visiting A, B, A adds three entries.
                if (_history.Count > 0 && _history[_history.Count - 1].Url == src) return;
                var be = new BrowseEntry();
                be.Url = src;
                be.Title = string.IsNullOrEmpty(_view.CoreWebView2.DocumentTitle) ? src : _view.CoreWebView2.DocumentTitle;
                // The timestamp holds month, day, hour and minute only; entries carry no year.
                be.Time = DateTime.Now.ToString("MM-dd HH:mm");
                _history.Add(be);
                RecordStore.SaveBrowse(_histFile, _history);
            }
            catch { }
        }

        private void RefreshHist()
        {
            try
            {
                _histList.BeginUpdate();
                _histList.Items.Clear();
                // Newest first, at most 200 rows, titles clipped to 24 characters. Row i therefore
                // maps to _history[Count - 1 - i], which OpenHist relies on.
                for (int i = _history.Count - 1; i >= 0 && _histList.Items.Count < 200; i--)
                {
                    _histList.Items.Add(_history[i].Time + "  " + Clip(_history[i].Title, 24));
                }
                _histList.EndUpdate();
            }
            catch { }
        }

        private void RefreshDown()
        {
            try
            {
                _downList.BeginUpdate();
                _downList.Items.Clear();
                // Same reverse order as the history list, capped at 100 rows.
                for (int i = _downloads.Count - 1; i >= 0 && _downList.Items.Count < 100; i--)
                {
                    _downList.Items.Add(_downloads[i].Time + "  " + _downloads[i].Display);
                }
                _downList.EndUpdate();
            }
            catch { }
        }

        private void OpenHist()
        {
            try
            {
                int i = _histList.SelectedIndex;
                if (i < 0) return;
                // Undoes the display order: with 10 entries, row 0 is index 9.
                int index = _history.Count - 1 - i;
                if (index >= 0 && index < _history.Count) Nav(_history[index].Url, "history");
            }
            catch { }
        }

        private void OpenDown()
        {
            try
            {
                int i = _downList.SelectedIndex;
                if (i < 0) return;
                int index = _downloads.Count - 1 - i;
                if (index < 0 || index >= _downloads.Count) return;
                var de = _downloads[index];
                // Only successful downloads whose file still exists are shown in Explorer, with
                // the file selected.
                if (de.Success && File.Exists(de.SavePath))
                    Process.Start("explorer.exe", "/select,\"" + de.SavePath + "\"");
            }
            catch { }
        }

        private void OpenDownDir()
        {
            try
            {
                string dir = EffectiveDownloadDir();
                if (Directory.Exists(dir))
                    Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }

        private static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // For example, a 30-character title with n = 24 gives its first 24 characters followed
            // by an ellipsis.
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // Name and URL are read when the download starts. In silent mode the result path
                // is moved into the chosen folder, and Handled stops WebView2 from showing its
                // download dialog.
                string name = Path.GetFileName(e.ResultFilePath);
                string url = e.DownloadOperation.Uri;
                // 关闭“每次询问位置”则重定向到设定文件夹（提前写 ResultFilePath 即 WebView2 的静默下载做法）
                if (!_askDownload)
                {
                    try
                    {
                        string dir = EffectiveDownloadDir();
                        Directory.CreateDirectory(dir);
                        e.ResultFilePath = Path.Combine(dir, name);
                        e.Handled = true;
                    }
                    catch (Exception ex) { Log.Write("download redirect failed: " + ex.Message); }
                }
                string path = e.ResultFilePath;
                // The handler keeps path and name in its closure and rereads them from the
                // operation on each change. It records one entry on Completed or Interrupted;
                // other state changes record nothing.
                e.DownloadOperation.StateChanged += delegate
                {
                    try
                    {
                        // 询问位置时用户可能在保存对话框里改了文件夹或文件名
                        path = e.DownloadOperation.ResultFilePath;
                        name = Path.GetFileName(path);
                        if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                            AddDown(name, url, path, true, null);
                        else if (e.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                            AddDown(name, url, path, false, "中断");
                    }
                    catch { }
                };
            }
            catch { }
        }

        private void AddDown(string name, string url, string path, bool ok, string note)
        {
            var de = new DownloadEntry();
            de.FileName = name;
            de.Url = url;
            de.SavePath = path;
            de.Time = DateTime.Now.ToString("MM-dd HH:mm");
            de.Success = ok;
            de.Note = note;
            // The size is read from disk only for successful downloads. Failures keep 0 bytes,
            // which displays as "0 B".
            try { if (ok && File.Exists(path)) de.Bytes = new FileInfo(path).Length; }
            catch { }
            _downloads.Add(de);
            // Each new entry rewrites the whole downloads file.
            RecordStore.SaveDownloads(_downFile, _downloads);
            RefreshDown();
        }

        private void ToggleAuto(object sender, EventArgs e)
        {
            _autoUpdate = !_autoUpdate;
            // Dark mode uses the AutoPlain spelling, the same one Wide used when the button was
            // created.
            _btnAuto.Text = _darkUI ? AutoPlain() : AutoText();
            SaveConfig();
        }

        // 检查更新：从更新站读取最新版本号，版本更高则下载安装包
        private async void CheckUpdate(bool ask)
        {
            // A call made while another is running returns at once. ask = true is a user request
            // that shows message boxes; false is the silent startup check, which only speaks up
            // when a newer version exists.
            if (_updating) return;
            _updating = true;
            string orig = _btnUpdate.Text;
            if (ask) _btnUpdate.Text = _darkUI ? "检查中…" : "⟳   检查中…";
            try
            {
                // The version fetch runs on a worker thread. Null or empty means it failed.
                string remote = await Task.Run(() => UpdateChecker.FetchLatestVersion());
                if (string.IsNullOrEmpty(remote))
                {
                    if (ask) MessageBox.Show(this, "检查更新失败，请检查网络后重试。",
                        "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Continues only when the remote version compares greater than 2.0.8.
                if (UpdateChecker.CompareVersion(remote, "2.0.8") <= 0)
                {
                    if (ask) MessageBox.Show(this, string.Format(
                        "当前已是最新版本。\r\n\r\n当前版本：v{0}\r\n网站最新版本：v{1}",
                        "2.0.8", remote), "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var dr = MessageBox.Show(this, string.Format(
                    "发现新版本！\r\n\r\n当前版本：v{0}\r\n最新版本：v{1}\r\n\r\n是否立即下载更新包？（8 线程并行下载）",
                    "2.0.8", remote), "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr != DialogResult.Yes) return;

                // Opens the native download pane, because progress is written into its tip label.
                ShowSide();
                ShowTab(2);   // 去下载面板
                if (_downTip != null) _downTip.Text = string.Format("开始下载（{0} 线程）…", 256);

                // 默认下载到“下载”文件夹
                string dlDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                string url = UpdateChecker.SetupUrlFor(remote);
                Log.Write("update url: " + url);
                // The callback writes the status text and percentage into the tip. The value 256
                // passed here is the same count the tip reports.
                var de = await MultiDownloader.DownloadAsync(url, dlDir, 256,
                    delegate(string t, int p) { if (_downTip != null) _downTip.Text = t + "  " + p + "%"; });
                // On failure, one retry uses the fixed setup URL with a tick count in the query,
                // which makes each retry URL different. The retry replaces the result only if it
                // succeeds, so a double failure reports the first attempt's note.
                if (!de.Success)
                {
                    Log.Write("update retry with timestamp: " + de.Note);
                    if (_downTip != null) _downTip.Text = "重试下载…";
                    string retry = "https://shutiao.example/downloads/Shutiao-Search-Setup.exe?t=" + DateTime.UtcNow.Ticks;
                    var de2 = await MultiDownloader.DownloadAsync(retry, dlDir, 256,
                        delegate(string t, int p) { if (_downTip != null) _downTip.Text = t + "  " + p + "%"; });
                    if (de2.Success) de = de2;
                }
                // Update downloads go into the same list and file as browser downloads.
                _downloads.Add(de);
                RecordStore.SaveDownloads(_downFile, _downloads);
                RefreshDown();
                if (_downTip != null) _downTip.Text = de.Success ? "下载完成" : "下载失败";
                if (de.Success)
                {
                    // 静默启动安装器 → 关宿主；安装器覆盖文件后会启动新版本
                    try
                    {
                        Log.Write("update: launching silent installer " + de.SavePath);
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = de.SavePath,
                            Arguments = "/silent",
                            UseShellExecute = true
                        });
                        // _reallyExit makes OnClosing skip the tray path, so the host really
                        // closes while the installer runs.
                        _reallyExit = true;
                        Log.Write("update: closing host for silent install");
                        Close();
                    }
                    catch (Exception exLaunch)
                    {
                        Log.Write("update: silent launch failed: " + exLaunch.Message);
                        MessageBox.Show(this, string.Format(
                            "更新包已下载到：\r\n\r\n{0}\r\n\r\n是否立即运行安装程序？", de.SavePath),
                            "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show(this, string.Format(
                        "更新包下载失败：\r\n{0}", de.Note),
                        "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Write("update: " + ex);
            }
            finally
            {
                // The finally block clears the guard and restores the button text on every path,
                // including the early returns.
                _updating = false;
                if (_btnUpdate != null) _btnUpdate.Text = orig;
            }
        }

        // 系统默认下载文件夹「下载」（仅回退用）
        private static string SystemDownloadDir()
        {
            try
            {
                string down = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                // Falls back from the profile's Downloads folder, if it exists, to the desktop,
                // then to the temp folder.
                if (Directory.Exists(down)) return down;
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(desk)) return desk;
            }
            catch { }
            return Path.GetTempPath();
        }

        private string EffectiveDownloadDir()
        {
            // The custom folder wins only while it still exists; otherwise the system fallback is
            // used.
            if (!string.IsNullOrEmpty(_downloadDir) && Directory.Exists(_downloadDir))
                return _downloadDir;
            return SystemDownloadDir();
        }

        // 把当前「下载文件夹 + 是否询问」写进 WebView2 设置
        //   询问=1 → 用 WebView2 默认文件夹；
        //   询问=0 → 静默下载到指定文件夹。
        private void ApplyDownloadDir()
        {
            try
            {
                if (_view == null || _view.CoreWebView2 == null) return;
                bool silent = !_askDownload && _downloadDir.Length > 0 && Directory.Exists(_downloadDir);
                // silent uses the same test OnLoaded applies at start, so a setting change here
                // behaves the same as one loaded at startup.
                _view.CoreWebView2.Profile.DefaultDownloadFolderPath = silent ? _downloadDir : null;
                Log.Write("download dir: ask=" + _askDownload + " dir=" + (silent ? _downloadDir : "(system)"));
            }
            catch (Exception ex) { Log.Write("apply download dir failed: " + ex.Message); }
        }

        // 弹系统文件夹选择器改默认下载文件夹；选完立刻设 + 写记录
        private void ChooseDownloadDir()
        {
            try
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择默认下载文件夹";
                    // The dialog opens at the effective folder. On OK the choice is saved, applied
                    // to WebView2, pushed to the overlay and confirmed with a toast.
                    dlg.SelectedPath = EffectiveDownloadDir();
                    if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
                    {
                        _downloadDir = dlg.SelectedPath;
                        SaveConfig();
                        ApplyDownloadDir();
                        PushChromeState();
                        if (_wc != null) _wc.Toast("下载文件夹已设为：" + dlg.SelectedPath);
                    }
                }
            }
            catch (Exception ex) { Log.Write("choose download dir failed: " + ex.Message); }
        }

        // 清除 WebView2 配置文件中的全部浏览数据
        private async void ClearBrowsingData()
        {
            try
            {
                // async void, so every failure is caught here and reported as a toast instead of
                // being thrown.
                if (_view == null || _view.CoreWebView2 == null)
                {
                    if (_wc != null) _wc.Toast("页面还没准备好，请稍后再试");
                    return;
                }
                if (_wc != null) _wc.Toast("正在清除缓存与网站数据…");
                await _view.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.AllProfile);
                Log.Write("browsing data cleared");
                if (_wc != null) _wc.Toast("缓存与网站数据已清除");
            }
            catch (Exception ex)
            {
                Log.Write("clear browsing data failed: " + ex.Message);
                if (_wc != null) _wc.Toast("清除失败：" + ex.Message);
            }
        }

        // 读取开机启动状态（注册表 HKCU\...\Run\ShutiaoSearch 存在即开启）
        private static bool GetAutoStart()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    if (rk == null) return false;
                    // Enabled means the value exists; its content is not checked.
                    return rk.GetValue("ShutiaoSearch") != null;
                }
            }
            catch { return false; }
        }

        // 开机启动切换（写/删注册表 Run 项）。无需管理员权限（HKCU）
        private static bool SetAutoStart(bool on)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (rk == null) return false;
                    // The path is quoted so a folder containing spaces stays one command.
                    // DeleteValue with false does not throw when the value is already missing.
                    if (on)
                        rk.SetValue("ShutiaoSearch", "\"" + Application.ExecutablePath + "\"");
                    else
                        rk.DeleteValue("ShutiaoSearch", false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("autostart failed: " + ex.Message);
                return false;
            }
        }

        // ---------------- 托盘 ----------------
        private void ShowTray()
        {
            // The tray icon is created once; later calls keep the existing one.
            if (_tray != null) return;
            try
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add("显示主窗口", null, delegate { RestoreFromTray(); });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("退出 薯条搜索", null, delegate { _reallyExit = true; Close(); });
                Icon ico = Icon;
                // Uses the executable's associated icon when the form has none.
                if (ico == null) ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                _tray = new NotifyIcon();
                _tray.Icon = ico;
                _tray.Text = "薯条搜索";
                _tray.ContextMenuStrip = menu;
                _tray.DoubleClick += delegate { RestoreFromTray(); };
                _tray.Visible = true;
                Log.Write("tray icon shown");
            }
            catch (Exception ex)
            {
                Log.Write("tray create failed: " + ex.Message);
                // On failure _tray stays null, which OnClosing takes as the signal to close
                // normally instead of hiding.
                _tray = null;
            }
        }

        private void RestoreFromTray()
        {
            try
            {
                // Show undoes the Hide from OnClosing. A minimized window is restored before it is
                // activated.
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
            }
            catch { }
        }

        private void DisposeTray()
        {
            if (_tray == null) return;
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            _tray = null;
        }

        // 立即重启：用当前 exe 拉起新进程，然后退出。
        private void RestartApp()
        {
            try
            {
                // Config is saved before the new process starts, so it reads the current settings.
                SaveConfig();
                _reallyExit = true;
                Process.Start(Application.ExecutablePath);
                Close();
            }
            catch (Exception ex) { Log.Write("restart failed: " + ex.Message); }
        }

        private void LoadConfig()
        {
            try
            {
                if (!File.Exists(_cfgFile)) return;
                foreach (string line in File.ReadAllLines(_cfgFile))
                {
                    // Each line is matched by its key prefix, ignoring case. Every Substring
                    // offset equals the length of its prefix, for example 12 for "auto_update=".
                    // Unknown keys are ignored, and a later duplicate overrides an earlier one.
                    // Zoom outside 50 to 300 keeps 100, close_action accepts only "tray", and
                    // hw_accel is on unless its value is exactly "0".
                    if (line.StartsWith("auto_update=", StringComparison.OrdinalIgnoreCase))
                        _autoUpdate = line.Substring(12).Trim() == "1";
                    else if (line.StartsWith("proxy_enabled=", StringComparison.OrdinalIgnoreCase))
                        _proxyEnabled = line.Substring(14).Trim() == "1";
                    else if (line.StartsWith("proxy_server=", StringComparison.OrdinalIgnoreCase))
                        _proxyServer = line.Substring(13).Trim();
                    else if (line.StartsWith("proxy_mode=", StringComparison.OrdinalIgnoreCase))
                        _proxyMode = line.Substring(11).Trim();
                    else if (line.StartsWith("proxy_preset=", StringComparison.OrdinalIgnoreCase))
                    { int n; if (int.TryParse(line.Substring(13).Trim(), out n)) _proxyPreset = n; }
                    else if (line.StartsWith("privacy_v=", StringComparison.OrdinalIgnoreCase))
                    { int n; if (int.TryParse(line.Substring(10).Trim(), out n)) _privacyV = n; }
                    else if (line.StartsWith("zoom=", StringComparison.OrdinalIgnoreCase))
                    { int n; if (int.TryParse(line.Substring(5).Trim(), out n) && n >= 50 && n <= 300) _zoom = n; }
                    else if (line.StartsWith("download_dir=", StringComparison.OrdinalIgnoreCase))
                        _downloadDir = line.Substring(13).Trim();
                    else if (line.StartsWith("ask_download=", StringComparison.OrdinalIgnoreCase))
                        _askDownload = line.Substring(13).Trim() == "1";
                    else if (line.StartsWith("close_action=", StringComparison.OrdinalIgnoreCase))
                    { string v = line.Substring(13).Trim(); if (v == "tray") _closeAction = "tray"; }
                    else if (line.StartsWith("hw_accel=", StringComparison.OrdinalIgnoreCase))
                        _hwAccel = line.Substring(9).Trim() != "0";
                }
            }
            catch { }
        }

        private void ApplyProxyToWebRequests()
        {
            try
            {
                if (_proxyEnabled && !string.IsNullOrEmpty(_proxyServer))
                {
                    string u = _proxyServer;
                    if (u.IndexOf("://", StringComparison.Ordinal) < 0) u = "http://" + u;
                    WebRequest.DefaultWebProxy = new WebProxy(u, true); // true = bypass local
                    Log.Write("proxy: " + u);
                }
                else
                {
                    // A null DefaultWebProxy sends WebRequest traffic directly, without any proxy.
                    WebRequest.DefaultWebProxy = null; // 不用代理
                }
            }
            catch (Exception ex) { Log.Write("proxy apply failed: " + ex.Message); }
        }

        // 设置代理；返回错误提示（空串=成功）。下次启动生效。
        private string SetProxy(bool enabled, string server)
        {
            server = (server ?? "").Trim();
            if (enabled)
            {
                if (server.Length == 0) return "请填写代理地址";
                string u = server.IndexOf("://", StringComparison.Ordinal) < 0 ? "http://" + server : server;
                Uri ub;
                if (!Uri.TryCreate(u, UriKind.Absolute, out ub)) return "代理地址格式不正确";
                if (string.IsNullOrEmpty(ub.Host)) return "代理地址缺少主机名";
            }
            _proxyEnabled = enabled;
            _proxyServer = server;
            SaveConfig();
            ApplyProxyToWebRequests();
            Log.Write("proxy set: enabled=" + enabled + " server=" + server);
            return "";
        }

        private void SaveConfig()
        {
            try
            {
                // Writes every key that LoadConfig reads, one per line, as UTF-8 without BOM. The
                // whole file is replaced each time, and write errors are ignored.
                string text = "auto_update=" + (_autoUpdate ? "1" : "0") + "\r\n"
                            + "proxy_enabled=" + (_proxyEnabled ? "1" : "0") + "\r\n"
                            + "proxy_server=" + _proxyServer + "\r\n"
                            + "proxy_mode=" + _proxyMode + "\r\n"
                            + "proxy_preset=" + _proxyPreset + "\r\n"
                            + "privacy_v=" + _privacyV + "\r\n"
                            + "zoom=" + _zoom + "\r\n"
                            + "download_dir=" + _downloadDir + "\r\n"
                            + "ask_download=" + (_askDownload ? "1" : "0") + "\r\n"
                            + "close_action=" + _closeAction + "\r\n"
                            + "hw_accel=" + (_hwAccel ? "1" : "0");
                File.WriteAllText(_cfgFile, text, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Hides to the tray only for a close started by the user, with the tray action set and
        /// _reallyExit false. If the tray icon cannot be created, the close goes ahead normally.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // 关闭动作：最小化到托盘 vs 直接退出
            if (!_reallyExit && _closeAction == "tray" && e.CloseReason == CloseReason.UserClosing)
            {
                Log.Write("close -> tray");
                ShowTray();
                if (_tray != null)
                {
                    e.Cancel = true;
                    Hide();
                    return;
                }
            }
            // Each save step is wrapped on its own so one failure does not skip the rest. The
            // proxy core is stopped on every real close.
            try { SaveConfig(); } catch { }
            DisposeTray();
            // 停掉本机内核
            try { ProxyCore.Stop(); } catch { }
            try { RecordStore.SaveBrowse(_histFile, _history); } catch { }
            try { RecordStore.SaveDownloads(_downFile, _downloads); } catch { }
        }

        // chrome.html（Web 工具栏 UI）从嵌入资源读取 UTF-8
        private static string LoadChromeHtml()
        {
            try
            {
                var asm = typeof(HostWindow).Assembly;
                // The resource name must match ChromeRes exactly. A missing resource returns null,
                // which makes InitWebChrome restore the native UI.
                using (var st = asm.GetManifestResourceStream(ChromeRes))
                {
                    if (st == null) { Log.Write("chrome.html resource missing"); return null; }
                    using (var sr = new StreamReader(st, Encoding.UTF8)) return sr.ReadToEnd();
                }
            }
            catch (Exception ex) { Log.Write("chrome.html read failed: " + ex.Message); return null; }
        }

        // 启动 Web 工具栏 + 玻璃图层
        private async Task InitWebChrome(CoreWebView2Environment env)
        {
            var cmdArgs = Environment.GetCommandLineArgs();
            // Returns without calling RestoreNativeChrome. The constructor does not hide the
            // native bar when /nochrome is given, so it stays as built.
            if (Array.IndexOf(cmdArgs, "/nochrome") >= 0) { Log.Write("webchrome disabled by /nochrome"); return; }

            string html = LoadChromeHtml();
            if (string.IsNullOrEmpty(html)) { Log.Write("webchrome skipped: chrome.html missing"); RestoreNativeChrome(); return; }

            var wc = new WebChrome();
            string uiDir = Path.Combine(_baseDir, "ui");
            // InitAsync gets the shared environment, this form, the HTML, the bar height, the
            // sidebar width and the ui folder. A false result falls back to the native UI.
            bool ok = await wc.InitAsync(env, this, html, ChromeBarH, SideW, uiDir);
            if (!ok) { Log.Write("webchrome fell back to native chrome"); RestoreNativeChrome(); return; }

            // overlay 就绪后再接管，并隐藏原生工具栏，避免两套工具栏叠加
            wc.Command += OnChromeCommand;
            // _wc and _wcActive are set before the first push, because PushChromeState and
            // SendPresetList return early while _wcActive is false.
            _wc = wc;
            _wcActive = true;
            if (_chromeBar != null) _chromeBar.Visible = false;
            if (_side != null) { _side.Visible = false; _side.Enabled = false; }
            Log.Write("webchrome active");
            PushChromeState();
            SendPresetList();
            if (_wc != null) _wc.SendDpr(Dpi.Scale);

            // 启动后自动弹出对应对话框（隐私声明最优先）
            if (_privacyV < PrivacyVersion)
            {
                // The privacy notice comes first. The /presets and /sheet switches are honoured
                // only when the notice has already been accepted at this version.
                Log.Write("privacy dialog: v" + _privacyV + " -> v" + PrivacyVersion);
                _wc.OpenPrivacy();
            }
            else if (Array.IndexOf(Environment.GetCommandLineArgs(), "/presets") >= 0)
                _wc.OpenPresets();
            else if (Array.IndexOf(Environment.GetCommandLineArgs(), "/sheet") >= 0)
                _wc.OpenSettings();
        }

        // 强制恢复原生工具栏交互（覆盖层未就绪/失败）
        private void RestoreNativeChrome()
        {
            // The sidebar is enabled again but stays hidden until the menu icon shows it.
            if (_chromeBar != null) _chromeBar.Visible = true;
            if (_side != null) _side.Enabled = true;
            Log.Write("native chrome restored");
        }

        // Web 工具栏命令回调（toolbar.js → postMessage）
        private void OnChromeCommand(string c, string arg)
        {
            try
            {
                // Cases that return skip the final PushChromeState. Cases that break, and unknown
                // commands, reach it.
                switch (c)
                {
                    case "drag": DragWindow(); return;
                    case "close": Close(); return;
                    case "min": WindowState = FormWindowState.Minimized; return;
                    case "max": ToggleMaximize(); return;
                    case "back": GoBack(); break;
                    case "fwd": GoForward(); break;
                    case "reload": GoReload(); break;
                    case "home": Nav("https://shutiao.example", "home"); break;
                    case "nav": NavigateFromAddress(arg); break;
                    case "update": CheckUpdate(true); break;
                    case "auto": ToggleAuto(null, EventArgs.Empty); break;
                    // "1" opens the sidebar, "0" closes it, and anything else toggles it based on
                    // _sideOpen.
                    case "side":
                        if (arg == "1") ShowSide();
                        else if (arg == "0") HideSide();
                        else if (_sideOpen) HideSide(); else ShowSide();
                        return;
                    case "closeside": HideSide(); return;
                    case "tab":
                        // An index that cannot be parsed is ignored.
                        int ti; if (int.TryParse(arg, out ti)) ShowTab(ti); return;
                    case "open":
                        if (string.IsNullOrEmpty(arg)) break;
                        // Arguments starting with "http" are treated as URLs; anything else is
                        // shown in Explorer if that file exists.
                        if (arg.StartsWith("http")) Nav(arg, "chrome");
                        else if (File.Exists(arg)) { try { Process.Start("explorer.exe", "/select,\"" + arg + "\""); } catch { } }
                        break;
                    case "opendir": OpenDownDir(); break;
                    // The sheet state only affects how far the overlay is expanded.
                    case "sheet": _sheetOpen = (arg == "1"); SyncOverlay(true); return;
                    case "setproxy":
                    {
                        // The argument format is "enabled|server", for example "1|proxyhost:8080".
                        // With no '|', bar is -1, so en is "0", sv is "", and the proxy is turned
                        // off.
                        int bar = arg.IndexOf('|');
                        string en = (bar > 0) ? arg.Substring(0, bar) : "0";
                        string sv = (bar >= 0) ? arg.Substring(bar + 1) : "";
                        string err = SetProxy(en == "1", sv);
                        if (_wc != null) _wc.Toast(err.Length == 0 ? "代理设置已保存，重启后生效" : err);
                        PushChromeState();
                        return;
                    }
                    case "dlcore":
                    {
                        if (_dlBusy) break;
                        _dlBusy = true;
                        if (_wc != null) _wc.Toast("开始下载 sing-box…");
                        // The core download runs on a worker thread. The busy flag is reset and
                        // the result shown through Invoke on the UI thread; if the form is gone,
                        // Invoke throws and the error is ignored.
                        System.Threading.Tasks.Task.Run(delegate
                        {
                            string err = CoreInstaller.Install(_baseDir, delegate(string txt, int pct)
                            {
                                if (_wc != null) _wc.Toast(txt);
                            });
                            try { this.Invoke((MethodInvoker)delegate {
                                _dlBusy = false;
                                if (_wc != null) _wc.Toast(err.Length == 0 ? "内核安装完成，重启应用即可启用" : "安装失败：" + err);
                                PushChromeState(); }); } catch { }
                        });
                        return;
                    }
                    case "useauto":
                    {
                        if (_proxyBusy) break;
                        _proxyBusy = true;
                        if (_wc != null) _wc.Toast("正在启动内核并测速…");
                        // Any running core is stopped before the auto start. On success the
                        // settings are saved and WebRequest switches at once, while the browser
                        // keeps the proxy it was created with until restart.
                        System.Threading.Tasks.Task.Run(delegate
                        {
                            ProxyCore.Stop();
                            string aerr;
                            bool ok = ProxyCore.StartAuto(_baseDir, out aerr);
                            try { this.Invoke((MethodInvoker)delegate
                            {
                                _proxyBusy = false;
                                if (ok)
                                {
                                    _proxyMode = "auto"; _proxyPreset = -1;
                                    _proxyEnabled = true;
                                    _proxyServer = "http://127.0.0.1:" + ProxyCore.Port;
                                    SaveConfig(); ApplyProxyToWebRequests();
                                    string node = ProxyCore.AutoNode.Length > 0
                                        ? ProxyCore.AutoNode : "测速中";
                                    if (_wc != null) _wc.Toast("已启用自动选优（" + node + "），重启应用后生效");
                                }
                                else if (_wc != null)
                                    _wc.Toast("启动失败：" + aerr);
                                PushChromeState();
                            }); } catch { }
                        });
                        return;
                    }
                    case "usepreset":
                    {
                        int pidx;
                        if (!int.TryParse(arg, out pidx)) break;
                        PresetNode pn = Presets.Get(pidx);
                        if (pn == null || _proxyBusy) break;
                        _proxyBusy = true;
                        if (_wc != null) _wc.Toast("正在启动内核…");
                        System.Threading.Tasks.Task.Run(delegate
                        {
                            ProxyCore.Stop();
                            string cerr;
                            bool ok = ProxyCore.Start(_baseDir, pn.Outbound, pn.Tag, out cerr);
                            try { this.Invoke((MethodInvoker)delegate
                            {
                                _proxyBusy = false;
                                // The preset index is stored even when the start fails; only a
                                // success switches the mode to "preset".
                                _proxyPreset = pidx;
                                if (ok)
                                {
                                    _proxyMode = "preset";
                                    _proxyEnabled = true;
                                    _proxyServer = "http://127.0.0.1:" + ProxyCore.Port;
                                    SaveConfig(); ApplyProxyToWebRequests();
                                    Log.Write("preset selected: " + pn.Tag);
                                    if (_wc != null) _wc.Toast("已选「" + pn.Tag + "」，重启应用后生效");
                                }
                                else if (_wc != null)
                                    _wc.Toast("启动失败：" + cerr);
                                PushChromeState();
                            }); } catch { }
                        });
                        return;
                    }
                    case "direct":
                        // direct updates and saves the settings at once. It stops the core in the
                        // background unless another proxy operation is running.
                        _proxyMode = "direct"; _proxyPreset = -1;
                        _proxyEnabled = false; _proxyServer = "";
                        SaveConfig(); ApplyProxyToWebRequests();
                        if (_wc != null) _wc.Toast("已关闭代理，重启应用后生效");
                        if (!_proxyBusy)
                        {
                            _proxyBusy = true;
                            System.Threading.Tasks.Task.Run(delegate
                            {
                                ProxyCore.Stop();
                                try { this.Invoke((MethodInvoker)delegate { _proxyBusy = false; PushChromeState(); }); } catch { }
                            });
                        }
                        PushChromeState();
                        return;
                    case "autoupdate":
                        ToggleAuto(null, EventArgs.Empty);
                        PushChromeState();
                        return;
                    case "setzoom":
                    {
                        // An invalid or out-of-range value is ignored without a message. A valid
                        // one is saved and applied to the current page at once.
                        int z; if (!int.TryParse(arg, out z) || z < 50 || z > 300) return;
                        _zoom = z; SaveConfig();
                        try { if (_view != null) _view.ZoomFactor = z / 100.0; } catch { }
                        return;
                    }
                    case "setdlask":
                        _askDownload = (arg == "1"); SaveConfig(); ApplyDownloadDir(); PushChromeState();
                        return;
                    case "setdldir":
                        ChooseDownloadDir();
                        return;
                    case "resetdldir":
                        _downloadDir = ""; SaveConfig(); ApplyDownloadDir(); PushChromeState();
                        if (_wc != null) _wc.Toast("已恢复为系统下载文件夹");
                        return;
                    case "clearcache":
                        ClearBrowsingData();
                        return;
                    case "setautostart":
                    {
                        bool on = (arg == "1");
                        bool ok = SetAutoStart(on);
                        if (_wc != null) _wc.Toast(ok ? (on ? "已设为开机启动" : "已取消开机启动") : "设置失败，请重试");
                        PushChromeState();
                        return;
                    }
                    case "setclose":
                        if (arg == "tray" || arg == "exit")
                        {
                            _closeAction = arg; SaveConfig();
                            if (arg == "exit") DisposeTray();   // 改回“直接退出”立刻撤销托盘图标，别让它残留
                        }
                        return;
                    // Saved only. It takes effect the next time the environment is created, that
                    // is, after a restart.
                    case "sethwaccel": _hwAccel = (arg != "0"); SaveConfig(); return;
                    case "restartapp": RestartApp(); return;
                    case "acceptprivacy":
                        // Storing PrivacyVersion keeps the dialog closed at later starts until the
                        // constant is raised.
                        _privacyV = PrivacyVersion; SaveConfig();
                        Log.Write("privacy accepted v" + _privacyV);
                        _sheetOpen = false;
                        SyncOverlay(true);
                        return;
                    case "exitapp":
                        Log.Write("privacy declined, exiting");
                        _reallyExit = true;
                        // Close is queued with BeginInvoke, so it runs after this command handler
                        // has returned.
                        BeginInvoke((MethodInvoker)delegate { Close(); });
                        return;
                    case "clearhist":
                        _history.Clear();
                        RecordStore.SaveBrowse(_histFile, _history);
                        RefreshHist();
                        if (_wc != null) _wc.Toast("浏览记录已清空");
                        PushChromeState();
                        return;
                    case "cleardown":
                        _downloads.Clear();
                        RecordStore.SaveDownloads(_downFile, _downloads);
                        RefreshDown();
                        if (_wc != null) _wc.Toast("下载记录已清空");
                        PushChromeState();
                        return;
                    case "opendown":
                        OpenDownDir();
                        return;
                    case "openinst":
                        try { Process.Start("explorer.exe", "\"" + _baseDir + "\""); } catch { }
                        return;
                    // Does what clearhist does, without the toast, and reaches the shared state
                    // push through break.
                    case "clear":
                        _history.Clear();
                        RecordStore.SaveBrowse(_histFile, _history);
                        RefreshHist();
                        break;
                }
                PushChromeState();   // 让页按钮/状态立即反映
            }
            catch (Exception ex) { Log.Write("chrome cmd '" + c + "' failed: " + ex.Message); }
        }

        private void DragWindow()
        {
            try
            {
                // Releasing mouse capture and then sending a caption button-down makes Windows run
                // its own move loop, as if the title bar were being dragged.
                NativeWin.ReleaseCapture();
                NativeWin.SendMessage(Handle, 0x00A1, (IntPtr)WindowHit.HTCAPTION, IntPtr.Zero); // WM_NCLBUTTONDOWN
            }
            catch { }
        }

        // 侧边栏/浮层弹出时展开工具栏 WebView2，收起时恢复
        private void SyncOverlay(bool unused)
        {
            if (_wc == null || !_wcActive) return;
            // The overlay stays expanded while either the sidebar or a sheet is open.
            _wc.SetExpanded(_sideOpen || _sheetOpen);
        }

        // 预设节点列表（名字 + 类型/服务器）下发给弹窗渲染
        private void SendPresetList()
        {
            if (_wc == null || !_wcActive) return;
            int n = Presets.Count;
            string[] tags = new string[n]; string[] subs = new string[n];
            for (int i = 0; i < n; i++)
            {
                PresetNode pn = Presets.All[i];
                tags[i] = pn.Tag;
                // Each subtitle reads "kind · server:port". The current preset index is sent too,
                // so the list can mark it.
                subs[i] = pn.Kind + " · " + pn.Server + ":" + pn.Port;
            }
            _wc.SendPresets(tags, subs, _proxyPreset);
        }

        private void PushChromeState()
        {
            if (_wc == null || !_wcActive) return;
            bool back = false, fwd = false;
            // Falls back to the home address until the view has a source other than empty or
            // about:blank.
            string url = "https://shutiao.example";
            try
            {
                if (_view != null && _view.CoreWebView2 != null)
                {
                    back = _view.CoreWebView2.CanGoBack;
                    fwd = _view.CoreWebView2.CanGoForward;
                    string s = _view.CoreWebView2.Source;
                    if (!string.IsNullOrEmpty(s) && s != "about:blank") url = s;
                }
            }
            catch { }
            // The proxy status text is filled only while the core runs: the local port, plus " ·
            // node" when AutoNode is not empty.
            _wc.SendState(back, fwd, url, "2.0.8",
                _autoUpdate, _sideOpen, _curTab,
                _proxyEnabled, _proxyServer, _proxyMode, _proxyPreset,
                ProxyCore.Running ? ("本地内核 127.0.0.1:" + ProxyCore.Port + (ProxyCore.AutoNode.Length > 0 ? " · " + ProxyCore.AutoNode : "")) : "",
                CoreInstaller.Detect(_baseDir));
            // Without a custom folder, the effective folder is shown. GetAutoStart reads the
            // registry on every push.
            _wc.SendSettings(_zoom, _downloadDir.Length > 0 ? _downloadDir : EffectiveDownloadDir(), _askDownload, GetAutoStart(), _closeAction, _hwAccel);
            // Only the list for the current tab is sent.
            if (_curTab == 1) PushHistoryList();
            else if (_curTab == 2) PushDownloadList();
        }

        private void PushHistoryList()
        {
            if (_wc == null || !_wcActive) return;
            int n = _history.Count;
            string[] t = new string[n], s1 = new string[n], s2 = new string[n];
            // Sends the whole history oldest first, unlike the capped, reversed native list. The
            // action button appears only when there is something to clear, and it sends the clear
            // command.
            for (int i = 0; i < n; i++)
            {
                BrowseEntry be = _history[i];
                t[i] = be.Title;
                s1[i] = be.Time + "  ·  " + be.Url;
                s2[i] = be.Url;
            }
            _wc.SendList("hist", t, s1, s2, n > 0 ? "清空" : null, "clear", "还没有浏览记录");
        }

        private void PushDownloadList()
        {
            if (_wc == null || !_wcActive) return;
            int n = _downloads.Count;
            string[] t = new string[n], s1 = new string[n], s2 = new string[n];
            for (int i = 0; i < n; i++)
            {
                DownloadEntry de = _downloads[i];
                t[i] = de.FileName;
                // Each subtitle combines the time, the human-readable size and the save path. The
                // button sends opendir to open the folder.
                s1[i] = de.Time + "  ·  " + DownloadEntry.Human(de.Bytes) + "  ·  " + de.SavePath;
                s2[i] = de.SavePath;
            }
            _wc.SendList("down", t, s1, s2, n > 0 ? "目录" : null, "opendir", "还没有下载记录");
        }

        private void Fail(string msg)
        {
            try
            {
                // Adds the log path when logging has one, shows the error, then closes for real,
                // bypassing hide-to-tray.
                string lp = Log.FilePath;
                if (!string.IsNullOrEmpty(lp))
                    msg = msg + "\r\n\r\n" + string.Format("日志文件：{0}", lp);
            }
            catch { }
            MessageBox.Show(this, msg, "薯条搜索 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _reallyExit = true;
            Close();
        }
    }
}
