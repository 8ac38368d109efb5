/*
 * Three tests launch a fresh copy of the Release build under mono with command-line arguments and
 * judge it only by the files it leaves behind, app.log or a report. Two others drive a Browser
 * opened in this process: they point it at a Site page server on loopback and poll the history and
 * download files it writes. Process runs get 60 or 90 s and in-process polls 20 s, after which the
 * asserts show what was missing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // Start, /verify and /noweb as the exe runs; navigation, history and downloads through HostWindow in
    // this process.
    public class BrowserTests
    {
        /// <summary>
        /// Each run gets its own copy of the build in a new temp folder, so settings and logs from
        /// one test cannot reach another. The copied app.log is deleted so that a wait only matches
        /// lines written by this run.
        /// </summary>
        static string CopyBrowser()
        {
            string dir = Helpers.TempDir();
            Helpers.CopyTree(Helpers.Build("RalsaVik"), dir);
            File.Delete(Path.Combine(dir, "app.log"));
            return dir;
        }

        // Runs a copy of the browser with args until its app.log holds line (60 s at most); returns the log.
        static string RunUntilLogged(string args, string line)
        {
            string dir = CopyBrowser();
            string log = Path.Combine(dir, "app.log");
            using (var p = Helpers.Start(Path.Combine(dir, "薯条搜索.exe"), args, dir))
            {
                // The WaitFor result is not checked: on timeout the log is still returned, and the
                // caller's Assert.Contains then fails with the whole log text.
                Helpers.WaitFor(() => Helpers.ReadShared(log).Contains(line), 60000);
                // Kill sits in a try because the process may already have exited, and Kill on an
                // exited process throws.
                try { p.Kill(); } catch { }
                return Helpers.ReadShared(log);
            }
        }

        [Fact]
        public void StartFallsBackToTheNativeToolbar()
        {
            string text = RunUntilLogged("", "native chrome restored");
            Assert.Contains("native chrome restored", text);
            Assert.Contains("--- start pid=", text);
            Assert.Contains("core ready", text);
        }

        [Fact]
        public void VerifyWritesItsReportNamingTheFailedNavigation()
        {
            string dir = CopyBrowser();
            // Unlike the logged runs, /verify must end by itself within 90 s. report.txt is a
            // relative name, so it lands in dir, the working directory.
            using (var p = Helpers.Start(Path.Combine(dir, "薯条搜索.exe"), "/verify report.txt", dir))
                Assert.True(p.WaitForExit(90000));
            string report = File.ReadAllText(Path.Combine(dir, "report.txt"));
            Assert.Contains("RESULT:", report);
            // The report has to name a navigation that failed with HostNameNotResolved, so this
            // run is expected to reach a host name that does not resolve.
            Assert.Contains("navigation failed: HostNameNotResolved", report);
        }

        [Fact]
        public void NoWebDrawsTheShellWithTheSidebar()
        {
            Assert.Contains("noweb: side=True", RunUntilLogged("/noweb /side", "noweb: side=True"));
        }

        [Fact]
        public void AddressBackForwardHomeAndHistory()
        {
            var b = Browser.Open();
            using (var site = Site.Pages())
            {
                // The first page is opened by calling the private NavigateFromAddress on the UI
                // thread, and the second by the nav command, so both ways in are exercised. The
                // failure message appends the history file and the current source.
                b.Do(() => Helpers.Call(b.Window, "NavigateFromAddress", site.Url + "one"));
                Assert.True(Helpers.WaitFor(() => b.File("history.tsv").Contains("Page one"), 20000), b.File("history.tsv") + "|" + b.Source);
                b.Command("nav", site.Url + "two");
                Assert.True(Helpers.WaitFor(() => b.File("history.tsv").Contains("Page two"), 20000));
                // The window title is the page title, two spaces, a middle dot, two spaces and the
                // application name.
                Assert.Equal("Page two  ·  薯条搜索", b.Do(() => b.Window.Text));

                b.Command("back");
                Assert.True(Helpers.WaitFor(() => b.Source == site.Url + "one", 20000));
                b.Command("fwd");
                Assert.True(Helpers.WaitFor(() => b.Source == site.Url + "two", 20000));

                b.Command("tab", "1");
                var list = (ListBox)b.Field("_histList");
                // After tab 1, item 0 of _histList must hold the latest page visited, Page two.
                Assert.Contains("Page two", (string)b.Do(() => list.Items[0]));

                b.Command("home");
                Assert.True(Helpers.WaitFor(() => b.Field("_status") != null, 20000));
                Assert.Contains("网页加载失败：HostNameNotResolved", (string)b.Do(() => ((Label)b.Field("_status")).Text));
                Assert.Equal("https://shutiao.example", b.Source);
            }
        }

        [Fact]
        public void DownloadWithAskOffLandsInTheChosenFolderAndTheList()
        {
            string folder = Helpers.TempDir();
            var b = Browser.Open();
            // The download folder is set through reflection, and asking is turned off so that the
            // file is saved there without any prompt.
            Helpers.SetField(b.Window, "_downloadDir", folder);
            b.Command("setdlask", "0");
            using (var site = Site.Pages())
            {
                b.Command("nav", site.Url + "file-report");
                Assert.True(Helpers.WaitFor(() => b.File("downloads.tsv").Contains("file-report.bin"), 20000));
                // Site.Pages serves names starting with file- as attachments whose body is the
                // normal page, so the saved file must contain the page's title tag.
                Assert.Contains("<title>Page file-report</title>", File.ReadAllText(Path.Combine(folder, "file-report.bin")));
                // The downloads.tsv entry must begin a field with the full saved path followed by
                // a tab.
                Assert.Contains(Path.Combine(folder, "file-report.bin") + "\t", b.File("downloads.tsv"));
            }
        }
    }
}
