/*
 * Checks what commands sent through the Browser helper do to HostWindow: which lines end up in
 * config.ini, in history.tsv and downloads.tsv, and in the current user's Run key. Each test first
 * calls Browser.Open. Private fields are read by reflection, and private methods such as SetProxy
 * and RestoreFromTray are called on the UI thread through b.Do and Helpers.Call. Many asserts
 * match exact CRLF-terminated lines, so the order of keys and the line endings in config.ini
 * matter.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using RalsaVik;
using Xunit;

namespace Tests
{
    // Settings, privacy notice and tray: the commands chrome.html posts, as WebChrome hands them to HostWindow.
    public class ChromeCommandTests
    {
        [Fact]
        public void SettingsCommandsSaveToConfig()
        {
            var b = Browser.Open();
            b.Command("setzoom", "120");
            // 49 and 301 lie outside the accepted range and must be ignored, so after all three
            // commands the config still holds zoom=120.
            b.Command("setzoom", "49");
            b.Command("setzoom", "301");
            Assert.Contains("zoom=120\r\n", b.File("config.ini"));
            // 120 percent gives a ZoomFactor of 1.2, compared to three decimal places.
            Assert.Equal(1.2, (double)b.Do(() => ((Microsoft.Web.WebView2.WinForms.WebView2)b.Field("_view")).ZoomFactor), 3);

            // The download folder is pointed at a fresh temp folder before the settings change.
            // resetdldir must then write an empty download_dir line.
            Helpers.SetField(b.Window, "_downloadDir", Helpers.TempDir());
            b.Command("setdlask", "0");
            Assert.Contains("ask_download=0\r\n", b.File("config.ini"));
            b.Command("resetdldir");
            Assert.Contains("download_dir=\r\n", b.File("config.ini"));
            b.Command("setdlask", "1");
            Assert.Contains("ask_download=1\r\n", b.File("config.ini"));

            b.Command("acceptprivacy");
            // privacy_v=4 is the exact line the test expects acceptprivacy to write.
            Assert.Contains("privacy_v=4\r\n", b.File("config.ini"));
        }

        [Fact]
        public void SetProxyRefusesBadServersAndSavesAGoodOne()
        {
            var b = Browser.Open();
            // SetProxy returns its error text instead of throwing: a blank server gives the
            // missing-address message, and a file URI gives the missing-host message.
            Assert.Equal("请填写代理地址", b.Do(() => Helpers.Call(b.Window, "SetProxy", true, " ")));
            Assert.Equal("代理地址缺少主机名", b.Do(() => Helpers.Call(b.Window, "SetProxy", true, "file:///tmp")));
            // The same bad server sent as a command must leave config.ini without it.
            b.Command("setproxy", "1|file:///tmp");
            Assert.DoesNotContain("proxy_server=file", b.File("config.ini"));

            b.Command("setproxy", "1|127.0.0.1:3128");
            // A valid host:port enables the proxy and is saved. The direct command then turns the
            // proxy off, empties the server and sets the mode, and these three lines must appear
            // in this order.
            Assert.Contains("proxy_enabled=1\r\nproxy_server=127.0.0.1:3128\r\n", b.File("config.ini"));
            b.Command("direct");
            Assert.Contains("proxy_enabled=0\r\nproxy_server=\r\nproxy_mode=direct\r\n", b.File("config.ini"));
        }

        [Fact]
        public void CloseToTrayHidesTheWindowInsteadOfEnding()
        {
            var b = Browser.Open();
            b.Command("setclose", "tray");
            Assert.Contains("close_action=tray", b.File("config.ini"));
            // With close_action=tray, Close on the UI thread must only hide the window: it stays
            // undisposed and the _tray field gets set.
            b.Do(() => { b.Window.Close(); return null; });
            Assert.False((bool)b.Do(() => b.Window.Visible));
            Assert.False(b.Window.IsDisposed);
            Assert.NotNull(b.Field("_tray"));

            b.Do(() => Helpers.Call(b.Window, "RestoreFromTray"));
            // After RestoreFromTray shows the window again, switching the close action to exit
            // must clear _tray.
            b.Command("setclose", "exit");
            Assert.True((bool)b.Do(() => b.Window.Visible));
            Assert.Null(b.Field("_tray"));
        }

        [Fact]
        public void ClearCommandsEmptyTheirLists()
        {
            var b = Browser.Open();
            // Entries are added straight to the in-memory lists and saved with RecordStore, so
            // both files are non-empty before the clear commands run. Each clear command must then
            // leave its file as an empty string.
            b.Do(() =>
            {
                var h = (List<BrowseEntry>)b.Field("_history");
                h.Add(new BrowseEntry { Url = "http://x/", Title = "x", Time = "t" });
                RecordStore.SaveBrowse(Path.Combine(Browser.UserData, "history.tsv"), h);
                var d = (List<DownloadEntry>)b.Field("_downloads");
                d.Add(new DownloadEntry { FileName = "f", Url = "u", SavePath = "p", Time = "t" });
                RecordStore.SaveDownloads(Path.Combine(Browser.UserData, "downloads.tsv"), d);
                return null;
            });
            Assert.NotEqual("", b.File("history.tsv"));
            Assert.NotEqual("", b.File("downloads.tsv"));
            b.Command("clearhist");
            b.Command("cleardown");
            Assert.Equal("", b.File("history.tsv"));
            Assert.Equal("", b.File("downloads.tsv"));
        }

        [Fact]
        public void AutoStartWritesAndRemovesTheRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Creating the key up front makes sure that OpenSubKey below does not return null.
            using (Registry.CurrentUser.CreateSubKey(run)) { }        // present on every Windows host
            var b = Browser.Open();
            b.Command("setautostart", "1");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.EndsWith("\"", (string)k.GetValue("ShutiaoSearch"));
            b.Command("setautostart", "0");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(k.GetValue("ShutiaoSearch"));
        }
    }
}
