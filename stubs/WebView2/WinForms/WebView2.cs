// Stand-in for the Edge WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which can't run
// here. Not a browser: it holds the stand-in CoreWebView2 and paints the page's title and address.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Only stored in this stub; the real control applies the zoom to the page.
    /// </summary>
    public class WebView2 : Control
    {
        private Color _background = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = _background;
            ZoomFactor = 1.0;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; }

        public Color DefaultBackgroundColor
        {
            get { return _background; }
            set { _background = value; BackColor = value; Invalidate(); }
        }

        /// <summary>
        /// Creates the core synchronously and returns a completed task, unlike the real control,
        /// which initializes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                if (!IsHandleCreated) CreateControl();
                CoreWebView2 = new CoreWebView2(environment ?? CoreWebView2Environment.CreateAsync().Result);
                CoreWebView2.DocumentTitleChanged += delegate { Invalidate(); };
                CoreWebView2.NavigationCompleted += delegate { Invalidate(); };
            }
            return Task.FromResult(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null || _background.A == 0) return;
            string text = CoreWebView2.DocumentTitle + "\r\n" + CoreWebView2.Source;
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.FromArgb(60, 70, 88),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}
