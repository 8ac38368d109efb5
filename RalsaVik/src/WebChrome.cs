/*
 * Runs a second WebView2 as a see-through overlay on the host form. It normally covers only the
 * top strip, and when expanded it covers the whole client area. InitAsync adds the control, loads
 * the given HTML and waits up to 5 s for the page to post "ready". Every other message from the
 * page is split at its first '|' and raised as Command. The Send and Open methods each build a
 * dictionary whose "t" key names the message type, serialize it to JSON and post it to the page,
 * switching to the UI thread first when needed. The host should call OnHostResize whenever its
 * client size changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RalsaVik
{
    // Web 工具栏：第二个 WebView2 透明叠在宿主窗口顶部，页面 postMessage("命令|参数") 回传
    internal sealed class WebChrome
    {
        /// <summary>
        /// Receives (command, argument). For example, "nav|abc" gives ("nav", "abc"), and a message
        /// with no '|' gives its whole text with an empty argument.
        /// </summary>
        public event Action<string, string> Command;

        private Microsoft.Web.WebView2.WinForms.WebView2 _view;
        private Form _host;
        private int _barH, _sideW;
        private bool _expanded;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Returns true only if the page reports ready in time. On failure the control is removed
        /// and _view becomes null, which turns every later Post into a no-op.
        /// </summary>
        public async Task<bool> InitAsync(CoreWebView2Environment env, Form host, string html, int barH, int sideW, string uiDir)
        {
            _host = host;
            _barH = barH;
            _sideW = sideW;
            TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
            try
            {
                _view = new Microsoft.Web.WebView2.WinForms.WebView2();
                _view.DefaultBackgroundColor = Color.Transparent;
                host.Controls.Add(_view);
                // Sized and brought to the front before the core starts, so the overlay takes its
                // strip and sits above controls added earlier.
                OnHostResize();
                _view.BringToFront();
                await _view.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _view.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // The host name is mapped only when the folder exists, which lets the page load
                // local files from uiDir through that host.
                if (Directory.Exists(uiDir))
                    core.SetVirtualHostNameToFolderMapping("ui.shutiao", uiDir, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    string msg = e.TryGetWebMessageAsString() ?? "";
                    // "ready" is not passed on to Command. TrySetResult makes a repeated "ready"
                    // harmless.
                    if (msg == "ready") { ready.TrySetResult(true); return; }
                    int bar = msg.IndexOf('|');
                    string c = bar < 0 ? msg : msg.Substring(0, bar);
                    string arg = bar < 0 ? "" : msg.Substring(bar + 1);
                    // The handler is copied to a local before the null check, so an unsubscribe in
                    // between cannot cause a null call.
                    Action<string, string> h = Command;
                    if (h != null) h(c, arg);
                };
                core.NavigateToString(html);
                if (await Task.WhenAny(ready.Task, Task.Delay(5000)) == ready.Task) return true;
                Log.Write("webchrome: page did not report ready");
            }
            catch (Exception ex) { Log.Write("webchrome init failed: " + ex.Message); }
            // Wrapped in try because _view may still be null if creating the control threw.
            try { host.Controls.Remove(_view); _view.Dispose(); } catch { }
            _view = null;
            return false;
        }

        // 工具栏高 barH；侧栏 / 设置浮层打开时铺满整个客户区
        public void OnHostResize()
        {
            if (_view == null || _host == null) return;
            Size cs = _host.ClientSize;
            // For example, a 1200×800 client area with barH 40 gives 1200×40, or 1200×800 while
            // expanded.
            _view.SetBounds(0, 0, cs.Width, _expanded ? cs.Height : _barH);
        }

        public void SetExpanded(bool on)
        {
            _expanded = on;
            OnHostResize();
        }

        public void SendState(bool back, bool fwd, string url, string version, bool autoUpdate, bool sideOpen, int tab,
            bool proxyEnabled, string proxyServer, string proxyMode, int proxyPreset, string coreStatus, bool coreInstalled)
        {
            // The page reads these keys by name. sideW and barH are sent from the values given to
            // InitAsync on every state message.
            Post(new Dictionary<string, object> {
                { "t", "state" }, { "back", back }, { "fwd", fwd }, { "url", url }, { "version", version },
                { "autoUpdate", autoUpdate }, { "sideOpen", sideOpen }, { "tab", tab }, { "sideW", _sideW }, { "barH", _barH },
                { "proxyEnabled", proxyEnabled }, { "proxyServer", proxyServer }, { "proxyMode", proxyMode },
                { "proxyPreset", proxyPreset }, { "coreStatus", coreStatus }, { "coreInstalled", coreInstalled } });
        }

        public void SendSettings(int zoom, string downloadDir, bool askDownload, bool autoStart, string closeAction, bool hwAccel)
        {
            Post(new Dictionary<string, object> {
                { "t", "settings" }, { "zoom", zoom }, { "downloadDir", downloadDir }, { "askDownload", askDownload },
                { "autoStart", autoStart }, { "closeAction", closeAction }, { "hwAccel", hwAccel } });
        }

        public void SendList(string kind, string[] titles, string[] subs, string[] paths, string actionLabel, string actionCmd, string emptyText)
        {
            Post(new Dictionary<string, object> {
                { "t", "list" }, { "kind", kind }, { "titles", titles }, { "subs", subs }, { "paths", paths },
                { "action", actionLabel }, { "actionCmd", actionCmd }, { "empty", emptyText } });
        }

        public void SendPresets(string[] tags, string[] subs, int selected)
        {
            Post(new Dictionary<string, object> { { "t", "presets" }, { "tags", tags }, { "subs", subs }, { "selected", selected } });
        }

        public void SendDpr(float dpr)
        {
            Post(new Dictionary<string, object> { { "t", "dpr" }, { "dpr", dpr } });
        }

        // 工作线程也会调用，自行切回 UI 线程
        public void Toast(string text)
        {
            Post(new Dictionary<string, object> { { "t", "toast" }, { "text", text } });
        }

        public void OpenPrivacy() { Post(new Dictionary<string, object> { { "t", "privacy" } }); }

        public void OpenPresets() { Post(new Dictionary<string, object> { { "t", "openPresets" } }); }

        public void OpenSettings() { Post(new Dictionary<string, object> { { "t", "openSettings" } }); }

        private void Post(Dictionary<string, object> msg)
        {
            try
            {
                // Messages are dropped silently when there is no view or the host is disposed.
                // Serializing happens on the calling thread, and only the send is marshalled.
                if (_view == null || _host == null || _host.IsDisposed) return;
                string json = _json.Serialize(msg);
                if (_host.InvokeRequired) { _host.BeginInvoke((MethodInvoker)delegate { Send(json); }); return; }
                Send(json);
            }
            catch (Exception ex) { Log.Write("webchrome post failed: " + ex.Message); }
        }

        private void Send(string json)
        {
            // CoreWebView2 is null until initialization finishes, so a message posted earlier is
            // skipped.
            try { if (_view != null && _view.CoreWebView2 != null) _view.CoreWebView2.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Write("webchrome send failed: " + ex.Message); }
        }
    }
}
