/*
 * Tests the installer in three ways: as a process (/selftest and /silent), through its wizard
 * form, and through its Installer.Run and Verify methods. The wizard's private fields are reached
 * by reflection, and the Installer type is loaded from the built setup assembly by name. The
 * silent test follows the whole lifecycle: install, the browser started by the installer, the
 * uninstall entry in Mono's file-based registry under a temp home, and the installed uninstaller
 * removing everything. The install-routine tests check that reinstalling keeps UserData and renews
 * the install id, and that Verify lists missing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // The installer as users run it (/selftest, the wizard, /silent), and the rules of its install routine.
    public class SetupTests
    {
        /// <summary>
        /// Path of the setup executable produced by Helpers.Build.
        /// </summary>
        static string Setup { get { return Path.Combine(Helpers.Build("GalteTorSetup"), "薯条搜索2.0.8.exe"); } }
        /// <summary>
        /// throwOnError is true, so a renamed type or assembly makes the test fail at once instead
        /// of returning null.
        /// </summary>
        static Type Installer { get { return Type.GetType("GalteTorSetup.Installer, 薯条搜索2.0.8", true); } }

        static bool Install(string dir, List<string> log)
        {
            // Run takes the install folder and a callback for each log line; collecting the lines
            // lets a failing assertion print the whole log.
            return (bool)Helpers.Call(Installer, "Run", dir, (Action<string>)log.Add);
        }

        [Fact]
        public void SelfTestPassesItsResourceAndPayloadChecks()
        {
            string dir = Helpers.TempDir();
            using (var p = Helpers.Start(Setup, "/selftest report.txt", dir))
                Assert.True(p.WaitForExit(120000));
            string report = File.ReadAllText(Path.Combine(dir, "report.txt"));
            Assert.Contains("resource payload.zip : OK", report);
            // The report must list the x86 WebView2 loader among the payload entries it checked.
            Assert.Contains("runtimes/win-x86/native/WebView2Loader.dll", report);
            Assert.Contains("RESULT: ALL CHECKS PASSED", report);
        }

        [Fact]
        public void WizardInstallsThroughItsOwnButtons()
        {
            // Mono's WinForms serves one UI thread in a process: the wizard shows on the browser's (see Browser).
            string dir = Path.Combine(Helpers.TempDir(), "薯条搜索");
            // The form is created and shown on the browser's UI thread through Do, and the true
            // argument lets Activator use a non-public constructor.
            Form form = (Form)Browser.Open().Do(() =>
            {
                Form f = (Form)Activator.CreateInstance(Type.GetType("GalteTorSetup.SetupForm, 薯条搜索2.0.8", true), true);
                f.Show();
                return f;
            });
            // Each of these helpers marshals through form.Invoke, because the wizard's controls
            // belong to the UI thread.
            Func<object> page = () => form.Invoke((Func<object>)(() => Helpers.Field(form, "_page")));
            Action next = () => form.Invoke((Action)(() => ((Button)Helpers.Field(form, "_next")).PerformClick()));
            Func<bool> nextEnabled = () => (bool)form.Invoke((Func<bool>)(() => ((Button)Helpers.Field(form, "_next")).Enabled));

            // The first Next click moves from page 0 to page 1.
            next();
            Assert.Equal(1, page());
            Assert.True(Helpers.WaitFor(nextEnabled, 30000));    // WebView2 found
            next();
            Assert.Equal(2, page());
            // The target folder is set before the Next click that starts the install.
            form.Invoke((Action)(() => ((TextBox)Helpers.Field(form, "_dir")).Text = dir));
            next();
            // The install runs in the background, and the wizard reaches page 4 when it finishes,
            // within 60 seconds.
            Assert.True(Helpers.WaitFor(() => (int)page() == 4, 60000));
            // Clearing the run box keeps the final Next click from launching the browser.
            form.Invoke((Action)(() => ((CheckBox)Helpers.Field(form, "_run")).Checked = false));
            next();
            // The last Next click closes and disposes the wizard.
            Assert.True(Helpers.WaitFor(() => form.IsDisposed, 10000));
            Assert.True(File.Exists(Path.Combine(dir, "薯条搜索.exe")));
            // The x64 WebView2 loader must be installed alongside the executable.
            Assert.True(File.Exists(Path.Combine(dir, "runtimes", "win-x64", "native", "WebView2Loader.dll")));
        }

        [Fact]
        public void SilentInstallStartsTheBrowserAndItsUninstallerRemovesItAll()
        {
            string home = Helpers.TempDir();
            // The folder the silent install is expected to choose, under the temp home.
            string dir = Path.Combine(home, ".local", "share", "Programs", "薯条搜索");
            using (var p = Helpers.Start(Setup, "/silent", home, null, home))
                Assert.True(p.WaitForExit(120000));
            string log = Path.Combine(dir, "app.log");
            // The browser started by the installer writes a start line with its pid to app.log;
            // ReadShared lets the test read the log while the browser keeps it open.
            Assert.True(Helpers.WaitFor(() => Helpers.ReadShared(log).Contains("--- start pid="), 30000), "browser not started");
            int pid = int.Parse(Regex.Match(Helpers.ReadShared(log), "start pid=(\\d+)").Groups[1].Value);
            // The browser is killed so the uninstaller can delete its folder, and an error is
            // ignored if it has already exited.
            try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch { }
            Thread.Sleep(500);
            Assert.Contains("installId=", File.ReadAllText(Path.Combine(dir, ".shutiao-install")));
            // Mono keeps HKCU as files under ~/.mono/registry with lower-cased key names, and the
            // uninstall entry there must record the install folder.
            string values = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft",
                "windows", "currentversion", "uninstall", "薯条搜索", "values.xml"));
            Assert.Contains(dir, values);

            using (var p = Helpers.Start(Path.Combine(dir, "uninstall.exe"), "/S", dir, null, home))
                Assert.True(p.WaitForExit(60000));
            Assert.False(Directory.Exists(dir));
            // The uninstaller must remove the registry key's folder as well as the install folder.
            Assert.False(Directory.Exists(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft",
                "windows", "currentversion", "uninstall", "薯条搜索")));
        }

        [Fact]
        public void InstallAgainOverAnEarlierInstallKeepsUserDataAndRenewsTheId()
        {
            string dir = Path.Combine(Helpers.TempDir(), "薯条搜索");
            var log = new List<string>();
            Assert.True(Install(dir, log), string.Join("\n", log));
            // UserData is created between the two installs so the second install finds existing
            // user data.
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            File.WriteAllText(Path.Combine(dir, "UserData", "history.tsv"), "kept");
            string firstMarker = File.ReadAllText(Path.Combine(dir, ".shutiao-install"));
            Assert.True(Install(dir, log), string.Join("\n", log));
            string marker = File.ReadAllText(Path.Combine(dir, ".shutiao-install"));
            // Each Run writes a new install id into the marker.
            Assert.NotEqual(firstMarker, marker);
            // UninstallKey is a public static field read by reflection, and the marker's id must
            // match the InstallId value in the registry.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey((string)Installer.GetField("UninstallKey").GetValue(null)))
                Assert.Contains("installId=" + k.GetValue("InstallId"), marker);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "UserData", "history.tsv")));
            // The verification log line must report 3 program files and 5 components.
            Assert.Contains(log, l => l.StartsWith("✔ 校验通过：程序 3 个、组件 5 个"));
        }

        [Fact]
        public void VerifyNamesWhatIsMissing()
        {
            string dir = Path.Combine(Helpers.TempDir(), "薯条搜索");
            Assert.True(Install(dir, new List<string>()));
            File.Delete(Path.Combine(dir, "uninstall.exe"));
            File.Delete(Path.Combine(dir, "runtimes", "win-x86", "native", "WebView2Loader.dll"));
            var files = new List<string> { "薯条搜索.exe", "uninstall.exe", "runtimes/win-x86/native/WebView2Loader.dll" };
            // Verify returns the missing entries in list order, joined by one space and written
            // with forward slashes, even though the files were deleted through Path.Combine.
            Assert.Equal("uninstall.exe runtimes/win-x86/native/WebView2Loader.dll", Helpers.Call(Installer, "Verify", dir, files));
        }
    }
}
