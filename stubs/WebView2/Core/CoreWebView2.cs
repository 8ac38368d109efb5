// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which can't run here.
// Not a browser: it fetches a page with HttpWebRequest, reads its <title>, keeps a back/forward
// list and raises the events the host listens to. No script runs and nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, CannotConnect, Timeout }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { AllProfile = 0x1FFF }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public const string Version = "1.0.0.0";

        public string BrowserExecutableFolder { get; private set; }
        public string UserDataFolder { get; private set; }
        public CoreWebView2EnvironmentOptions Options { get; private set; }
        public string BrowserVersionString { get { return Version + " (WebView2 stand-in)"; } }

        /// <summary>
        /// Returns at once without starting a browser process or checking the folders, unlike
        /// WebView2, which launches its runtime and fails when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            CoreWebView2Environment env = new CoreWebView2Environment();
            env.BrowserExecutableFolder = browserExecutableFolder;
            env.UserDataFolder = userDataFolder;
            env.Options = options;
            return Task.FromResult(env);
        }

        // The proxy named by --proxy-server= in the browser arguments, or null.
        internal string ProxyServer
        {
            get
            {
                string args = Options == null ? null : Options.AdditionalBrowserArguments;
                if (string.IsNullOrEmpty(args)) return null;
                foreach (string a in args.Split(' '))
                    if (a.StartsWith("--proxy-server=", StringComparison.Ordinal)) return a.Substring(15);
                return null;
            }
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Profile
    {
        private string _downloadFolder;

        // Default: the user's Downloads folder; null resets it.
        public string DefaultDownloadFolderPath
        {
            get
            {
                return _downloadFolder ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            set { _downloadFolder = value; }
        }

        // The stand-in keeps no browsing data, so there is nothing to clear.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
        {
            return Task.FromResult(true);
        }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = ok;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public int StatusCode { get; internal set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() { return _message; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public string ResultFilePath { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void SetState(CoreWebView2DownloadState state)
        {
            State = state;
            EventHandler<object> h = StateChanged;
            if (h != null) h(this, null);
        }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly CoreWebView2Environment _env;
        private readonly SynchronizationContext _ui;
        private readonly List<string> _entries = new List<string>();
        private readonly Dictionary<string, string> _hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _index = -1;

        internal CoreWebView2(CoreWebView2Environment env)
        {
            _env = env;
            _ui = SynchronizationContext.Current;
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
            Source = "about:blank";
            DocumentTitle = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public bool CanGoBack { get { return _index > 0; } }
        public bool CanGoForward { get { return _index >= 0 && _index < _entries.Count - 1; } }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// Never raised in this stub. WebView2 raises it when a page asks to open a new window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        /// <summary>
        /// Never raised in this stub, since no page script runs. In WebView2 it fires when page
        /// script calls chrome.webview.postMessage.
        /// </summary>
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri) { Load(uri, true); }

        public void GoBack() { if (CanGoBack) { _index--; Load(_entries[_index], false); } }

        public void GoForward() { if (CanGoForward) { _index++; Load(_entries[_index], false); } }

        public void Reload() { if (_index >= 0) Load(_entries[_index], false); }

        public void NavigateToString(string html)
        {
            Post(delegate { Show("about:blank", html, false, null); });
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored here. WebView2 uses it to decide whether other origins may
            // load resources from the mapped host.
            _hostFolders[hostName] = folderPath;
        }

        // No script runs in the stand-in.
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>
        /// Discards the message, while WebView2 delivers it to the page's chrome.webview message
        /// listeners. PostWebMessageAsString below does the same.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public void PostWebMessageAsString(string webMessageAsString) { }

        private void Load(string uri, bool push)
        {
            Worker(delegate { Fetch(uri, push); });
        }

        private void Fetch(string uri, bool push)
        {
            try
            {
                Uri u = new Uri(uri);
                string folder;
                if (_hostFolders.TryGetValue(u.Host, out folder))
                {
                    string html = File.ReadAllText(Path.Combine(folder, u.AbsolutePath.TrimStart('/')));
                    Post(delegate { Show(uri, html, push, null); });
                    return;
                }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                req.Timeout = 30000;
                req.UserAgent = "Mozilla/5.0 (WebView2 stand-in)";
                if (_env.ProxyServer != null)
                {
                    string p = _env.ProxyServer;
                    req.Proxy = new WebProxy(p.Contains("://") ? p : "http://" + p);
                }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    // An HTTP error status still brings a page back.
                    resp = wex.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                string disposition = resp.Headers["Content-Disposition"];
                if (disposition != null && disposition.IndexOf("attachment", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Post(delegate { StartDownload(uri, resp, disposition); });
                    return;
                }
                string body;
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                int status = (int)resp.StatusCode;
                Post(delegate
                {
                    EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> h = WebResourceResponseReceived;
                    if (h != null) h(this, new CoreWebView2WebResourceResponseReceivedEventArgs { Uri = uri, StatusCode = status });
                    Show(uri, body, push, null);
                });
            }
            catch (Exception ex)
            {
                CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown;
                WebException wex = ex as WebException;
                if (wex != null && wex.Status == WebExceptionStatus.NameResolutionFailure) status = CoreWebView2WebErrorStatus.HostNameNotResolved;
                else if (wex != null && wex.Status == WebExceptionStatus.ConnectFailure) status = CoreWebView2WebErrorStatus.CannotConnect;
                else if (wex != null && wex.Status == WebExceptionStatus.Timeout) status = CoreWebView2WebErrorStatus.Timeout;
                Post(delegate { Show(uri, "", push, status); });
            }
        }

        // Commits a finished navigation: Source, title, back/forward list, then the events.
        private void Show(string uri, string html, bool push, CoreWebView2WebErrorStatus? error)
        {
            Source = uri;
            DocumentTitle = TitleOf(html);
            EventHandler<object> title = DocumentTitleChanged;
            if (title != null) title(this, null);
            if (push)
            {
                if (_index < _entries.Count - 1) _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
                _entries.Add(uri);
                _index = _entries.Count - 1;
            }
            if (uri != "about:blank")
            {
                EventHandler<object> hist = HistoryChanged;
                if (hist != null) hist(this, null);
            }
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done = NavigationCompleted;
            if (done != null) done(this, new CoreWebView2NavigationCompletedEventArgs(error == null, error ?? CoreWebView2WebErrorStatus.Unknown));
        }

        private void StartDownload(string uri, HttpWebResponse resp, string disposition)
        {
            CoreWebView2DownloadOperation op = new CoreWebView2DownloadOperation { Uri = uri, State = CoreWebView2DownloadState.InProgress };
            CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = op };
            e.ResultFilePath = Path.Combine(Profile.DefaultDownloadFolderPath, FileNameOf(uri, disposition));
            EventHandler<CoreWebView2DownloadStartingEventArgs> h = DownloadStarting;
            // Handled is never read here, so no download UI appears either way. In WebView2,
            // leaving it false shows the browser's default download UI.
            if (h != null) h(this, e);
            if (e.Cancel) { resp.Close(); return; }
            string path = op.ResultFilePath = e.ResultFilePath;
            Worker(delegate
            {
                CoreWebView2DownloadState end = CoreWebView2DownloadState.Completed;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (resp)
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = File.Create(path)) src.CopyTo(dst);
                }
                catch { end = CoreWebView2DownloadState.Interrupted; }
                Post(delegate { op.SetState(end); });
            });
        }

        internal static string FileNameOf(string uri, string disposition)
        {
            Match m = Regex.Match(disposition ?? "", "filename\\*?=(?:UTF-8'')?\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            string name = m.Success ? Uri.UnescapeDataString(m.Groups[1].Value.Trim()) : Path.GetFileName(new Uri(uri).AbsolutePath);
            name = Path.GetFileName(name);
            return string.IsNullOrEmpty(name) ? "download" : name;
        }

        private static string TitleOf(string html)
        {
            Match m = Regex.Match(html ?? "", "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
        }

        private static void Worker(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Post(SendOrPostCallback work)
        {
            if (_ui != null) _ui.Post(work, null);
            else work(null);
        }
    }
}
