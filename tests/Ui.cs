/*
 * Runs one HostWindow on a background STA thread with its own message loop and gives tests helpers
 * that reach into it: reading private fields, running code on its thread through Invoke, issuing
 * chrome commands and reading files in UserData.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RalsaVik;
using Xunit;

namespace Tests
{
    // The browser's window in this process, on its own UI thread, as HostProgram.Main runs it. One
    // window serves every test: Mono's WinForms synchronization context serves the first UI thread only.
    internal sealed class Browser
    {
        public readonly HostWindow Window;
        public static string UserData { get { return Path.Combine(HostProgram.BaseDir(), "UserData"); } }
        private static Browser _one;

        public static Browser Open()
        {
            // Created on the first call, after which every call returns the same window.
            if (_one == null) _one = new Browser();
            // Each call waits up to 20 seconds for WebView2 to finish initializing.
            Assert.True(Helpers.WaitFor(() => _one.CoreReady, 20000));
            return _one;
        }

        private Browser()
        {
            // UserData is deleted once, when the window is created, so tests start without earlier
            // config or history.
            if (Directory.Exists(UserData)) Directory.Delete(UserData, true);
            Log.Init();
            HostWindow w = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread th = new Thread(delegate()
            {
                // The window is created on the new thread so it belongs to that thread's message
                // loop.
                w = new HostWindow(false);
                w.Shown += delegate { shown.Set(); };
                Application.Run(w);
            });
            // WinForms and WebView2 need an STA thread, and marking it as background keeps the
            // loop from holding the test process open.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            // The constructor blocks until the window has been shown, and only then stores it.
            Assert.True(shown.WaitOne(30000), "window did not show");
            Window = w;
        }

        public bool CoreReady
        {
            // CoreWebView2 stays null until WebView2 initialization completes.
            get { var v = (Microsoft.Web.WebView2.WinForms.WebView2)Field("_view"); return v != null && v.CoreWebView2 != null; }
        }

        public string Source { get { return (string)Do(() => ((Microsoft.Web.WebView2.WinForms.WebView2)Field("_view")).CoreWebView2.Source); } }

        public object Field(string name) { return Helpers.Field(Window, name); }

        public object Do(Func<object> f) { return Window.Invoke(f); }

        /// <summary>
        /// OnChromeCommand runs on the UI thread, as a call from the browser's own UI would.
        /// </summary>
        public void Command(string c, string arg = "") { Do(() => Helpers.Call(Window, "OnChromeCommand", c, arg)); }

        /// <summary>
        /// ReadShared lets the test read the file while the browser may still have it open.
        /// </summary>
        public string File(string name) { return Helpers.ReadShared(Path.Combine(UserData, name)); }
    }
}
