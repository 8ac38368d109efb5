/*
 * Runs the headless /verify check. A hidden, minimized form hosts one WebView2 with a throwaway
 * profile folder, loads the home page, and waits for navigation plus a settle delay. It then runs
 * a script that summarizes the DOM as JSON and writes the findings and problems to a text report.
 * Run stores the report path before starting the message loop, and Finish writes to that path, so
 * Run must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalsaVik
{
    // Headless page-load verifier: creates one WebView2, loads the site, probes the DOM, writes a report,
    // exits with no UI.
    internal static class PageVerifier
    {
        static string _reportPath;

        public static void Run(string reportPath)
        {
            _reportPath = reportPath;
            // Application.Run blocks here. ProbeForm's Shown handler starts the check, and its
            // finally block ends the loop with ExitThread.
            Application.Run(new ProbeForm { ShowInTaskbar = false, WindowState = FormWindowState.Minimized });
        }

        internal static void Finish(StringBuilder sb, List<string> problems)
        {
            sb.AppendLine();
            // The report ends with a verdict: zero problems prints OK; otherwise it prints the
            // count and lists each problem indented with "!".
            if (problems.Count == 0) sb.AppendLine("RESULT: PAGE RENDERS OK");
            else
            {
                sb.AppendLine("RESULT: " + problems.Count + " PROBLEM(S)");
                for (int i = 0; i < problems.Count; i++) sb.AppendLine("  ! " + problems[i]);
            }
            // A failed write goes only to the log; the verifier still exits normally.
            try { File.WriteAllText(_reportPath, sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { Log.Write("report write failed: " + ex.Message); }
        }

        static string Describe(string json)
        {
            if (string.IsNullOrEmpty(json)) return "(empty)";
            // Probe text in the report is capped at 600 characters, with a trailing "..." when
            // cut.
            return json.Length <= 600 ? json : json.Substring(0, 600) + "...";
        }

        // Minimal JSON string extractor (enough to read our probe's own output).
        static string JsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return string.Empty;
            // ExecuteScriptAsync returns the probe's JSON text encoded once more as a JSON string,
            // so escaped quotes and backslashes are undone first. Then the first occurrence of
            // "key": is taken.
            json = json.Replace("\\\"", "\"").Replace("\\\\", "\\");
            string pat = "\"" + key + "\":";
            int at = json.IndexOf(pat, StringComparison.Ordinal);
            if (at < 0) return string.Empty;
            int i = at + pat.Length;
            if (i >= json.Length) return string.Empty;
            if (json[i] == '\"')
            {
                i++;
                StringBuilder sb = new StringBuilder();
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char n = json[i + 1];
                        if (n == 'n') sb.Append('\n');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 't') sb.Append('\t');
                        else if (n == 'u' && i + 5 < json.Length)
                        {
                            try { sb.Append((char)Convert.ToInt32(json.Substring(i + 2, 4), 16)); } catch { }
                            i += 4;
                        }
                        else sb.Append(n);
                        i += 2;
                    }
                    else if (c == '\"') break;
                    else { sb.Append(c); i++; }
                }
                return sb.ToString();
            }
            // An unquoted value such as a number runs to the next comma or closing brace;
            // "elements":312, gives "312".
            int end = json.IndexOfAny(new[] { ',', '}' }, i);
            if (end < 0) end = json.Length;
            return json.Substring(i, end - i).Trim();
        }

        // Creates the controller on the owning (STA) thread.
        sealed class ProbeForm : Form
        {
            readonly StringBuilder _sb = new StringBuilder();
            readonly List<string> _problems = new List<string>();
            /// <summary>
            /// A new folder with a GUID name in the temp path keeps the probe's profile separate
            /// from UserData. The finally block deletes it.
            /// </summary>
            readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "GalteTorVerify_" + Guid.NewGuid().ToString("N"));

            public ProbeForm()
            {
                WebView2 view = new WebView2();
                view.Dock = DockStyle.Fill;
                Controls.Add(view);
                // Starting on Shown means the form already has its handle on the STA thread when
                // the WebView2 controller is created.
                Shown += delegate { VerifyAsync(view); };
            }

            async void VerifyAsync(WebView2 view)
            {
                string baseDir = HostProgram.BaseDir();
                string loader = NativeLoader.Find(baseDir);
                _sb.AppendLine("== 薯条搜索 host /verify ==");
                _sb.AppendLine("time        : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                _sb.AppendLine("baseDir     : " + baseDir);
                _sb.AppendLine("process     : " + (Environment.Is64BitProcess ? "x64" : "x86"));
                _sb.AppendLine("home url    : https://search.example");
                _sb.AppendLine("loader dll  : " + (loader != null ? loader : "MISSING"));
                try
                {
                    // Without the loader DLL nothing is loaded, and the missing file is reported
                    // as the only problem.
                    if (loader == null)
                    {
                        _problems.Add("WebView2Loader.dll missing");
                    }
                    else
                    {
                        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, _dataFolder);
                        _sb.AppendLine("runtime     : " + env.BrowserVersionString);
                        await view.EnsureCoreWebView2Async(env);
                        int requests = 0;
                        TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
                        // Counted from the event callback and read only after the settle delay, so
                        // it covers requests made after the load as well.
                        view.CoreWebView2.WebResourceResponseReceived += delegate(object s, CoreWebView2WebResourceResponseReceivedEventArgs e) { requests++; };
                        view.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                        {
                            _sb.AppendLine("nav done    : IsSuccess=" + e.IsSuccess + " error=" + e.WebErrorStatus);
                            if (!e.IsSuccess) _problems.Add("navigation failed: " + e.WebErrorStatus);
                            // TrySetResult ignores later NavigationCompleted events without
                            // throwing, though each one still adds a report line and may add a
                            // problem.
                            loaded.TrySetResult(e.IsSuccess);
                        };
                        view.CoreWebView2.Navigate("https://search.example");
                        // Waits at most 45 seconds. The delay task is not cancelled, so
                        // loaded.Task.IsCompleted is what tells a finished load from a timeout.
                        await Task.WhenAny(loaded.Task, Task.Delay(45000));
                        if (!loaded.Task.IsCompleted)
                        {
                            _problems.Add("page did not finish loading within 45s");
                            _sb.AppendLine("nav done    : TIMEOUT");
                        }
                        else
                        {
                            // The extra 9 seconds give scripts on the page time to build the DOM
                            // before it is probed.
                            await Task.Delay(9000);
                            _sb.AppendLine("http reqs   : " + requests);
                            // Returns a JSON object string, or "ERR:" plus a message. In the error
                            // case the lookups below return empty, so the title is reported empty
                            // and the element count is 0. found and localStorageKeys appear only
                            // in the dumped probe text.
                            string script = "(function(){try{return JSON.stringify({"
                                + "title:document.title,"
                                + "chars:document.documentElement?document.documentElement.outerHTML.length:0,"
                                + "bodyText:(document.body?document.body.innerText:'').slice(0,700),"
                                + "elements:document.getElementsByTagName('*').length,"
                                + "found:document.documentElement.outerHTML.indexOf('薯条搜索')>=0,"
                                + "localStorageKeys:(function(){var a=[];try{for(var i=0;i<localStorage.length;i++){a.push(localStorage.key(i));}}catch(e){}return a;})()"
                                + "});}catch(e){return 'ERR:'+e.message;}})()";
                            string res = await view.CoreWebView2.ExecuteScriptAsync(script);
                            _sb.AppendLine("dom probe   : " + Describe(res));
                            string title = JsonValue(res, "title");
                            if (string.IsNullOrEmpty(title)) _problems.Add("document.title is empty");
                            else if (title.IndexOf("薯条搜索", StringComparison.Ordinal) < 0) _problems.Add("title does not contain 薯条搜索");
                            int elements = 0;
                            int.TryParse(JsonValue(res, "elements"), out elements);
                            // Fewer than 20 elements of any tag counts as an empty page.
                            if (elements < 20) _problems.Add("page looks empty (only " + elements + " elements)");
                            string bodyText = JsonValue(res, "bodyText");
                            _sb.AppendLine("body text   : " + (bodyText.Length > 400 ? bodyText.Substring(0, 400) + "..." : bodyText));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _problems.Add("exception: " + ex.Message);
                    _sb.AppendLine("exception   : " + ex.ToString());
                }
                finally
                {
                    Finish(_sb, _problems);
                    // The view is disposed first so its browser processes let go of the folder;
                    // a leftover is ignored.
                    try { view.Dispose(); Directory.Delete(_dataFolder, true); } catch { }
                    Close();
                    // Ends the message loop started in Run, so control returns to Main, which then
                    // returns.
                    System.Windows.Forms.Application.ExitThread();
                }
            }
        }
    }
}
