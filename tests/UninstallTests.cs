/*
 * Tests the uninstaller, both as a process run with /S and through its DescribeUnsafe check, which
 * is called by reflection. LayOut builds each case: a folder under the user's home that holds the
 * uninstaller, the browser executable, UserData and an install marker, with a matching entry in
 * HKCU. Each test decides from what remains afterwards whether the folder and the registry entry
 * were removed or refused.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // The uninstaller as users run it (mono <folder>/uninstall.exe), removing or refusing a folder; HOME in a
    // temp folder (test.sh).
    public class UninstallTests
    {
        /// <summary>
        /// The test and the uninstaller must use the same key, since the uninstaller checks
        /// InstallId against it and removes it.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\薯条搜索";

        static string Uninstaller { get { return Path.Combine(Helpers.Build("GalteTorUninstall"), "uninstall.exe"); } }

        // A folder laid out as the installer leaves it, registered in HKCU.
        static string LayOut(string id)
        {
            // Each id gets its own folder, so layouts from different tests and calls never
            // overlap.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "apps-" + id, "薯条搜索");
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            Helpers.CopyFile(Uninstaller, Path.Combine(dir, "uninstall.exe"));
            Helpers.CopyFile(Path.Combine(Helpers.Build("RalsaVik"), "薯条搜索.exe"), Path.Combine(dir, "薯条搜索.exe"));
            // The marker holds installId and installDir lines, with CRLF endings.
            File.WriteAllText(Path.Combine(dir, ".shutiao-install"), "installId=" + id + "\r\ninstallDir=" + dir + "\r\n");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("InstallId", id);
                k.SetValue("InstallLocation", dir);
                // Flush writes the values out so the uninstaller, running as a separate process,
                // can read them.
                k.Flush();
            }
            return dir;
        }

        static string Gate(string dir)
        {
            // DescribeUnsafe returns null when the folder may be removed and a reason otherwise.
            Type t = Type.GetType("GalteTorUninstall.UninstallProgram, uninstall", true);
            return (string)Helpers.Call(t, "DescribeUnsafe", dir);
        }

        [Fact]
        public void SilentUninstallRemovesFolderAndRegistryEntry()
        {
            string dir = LayOut(Guid.NewGuid().ToString());
            using (var p = Helpers.Start(Path.Combine(dir, "uninstall.exe"), "/S", dir))
                Assert.True(p.WaitForExit(60000));
            Assert.False(Directory.Exists(dir));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(k);
        }

        [Fact]
        public void RefusedFolderIsLeftWholeAndTheReasonLogged()
        {
            string dir = LayOut(Guid.NewGuid().ToString());
            // A file the install did not create makes the folder unsafe to delete.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
            string tmp = Helpers.TempDir();
            string log = Path.Combine(tmp, "st_uninstall.log");
            using (var p = Helpers.Start(Path.Combine(dir, "uninstall.exe"), "/S", dir, tmp))
            {
                // The refusal reason, which counts the one foreign entry, must appear in the
                // uninstaller's log in tmp within 30 seconds.
                bool blocked = Helpers.WaitFor(() => Helpers.ReadShared(log).Contains("blocked=目录内还有 1 个"), 30000);
                // The process is killed once the wait ends, so it cannot outlive the test.
                try { p.Kill(); } catch { }
                Assert.True(blocked, Helpers.ReadShared(log));
            }
            Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "薯条搜索.exe")));
        }

        [Fact]
        public void GateRefusesFoldersThatAreNotThisInstall()
        {
            string dir = LayOut(Guid.NewGuid().ToString());
            // A layout exactly as LayOut leaves it passes, and the check returns null.
            Assert.Null(Gate(dir));

            // Both the path and the id are wrong here, but the path reason comes back, so the path
            // is checked before the id.
            File.WriteAllText(Path.Combine(dir, ".shutiao-install"), "installId=x\r\ninstallDir=/elsewhere/薯条搜索\r\n");
            Assert.StartsWith("标记文件记录的安装路径与当前目录不一致", Gate(dir));

            File.WriteAllText(Path.Combine(dir, ".shutiao-install"), "installId=other\r\ninstallDir=" + dir + "\r\n");
            Assert.Equal("安装标识与注册表不一致，拒绝删除", Gate(dir));

            // A fresh layout keeps the earlier marker edits from deciding the next checks.
            dir = LayOut(Guid.NewGuid().ToString());
            File.Delete(Path.Combine(dir, "薯条搜索.exe"));
            Assert.Equal("目录内没有 薯条搜索.exe", Gate(dir));

            dir = LayOut(Guid.NewGuid().ToString());
            // A folder named UserData-old still counts as unrelated, and the reason gives the
            // count and its name.
            Directory.CreateDirectory(Path.Combine(dir, "UserData-old"));
            Assert.Equal("目录内还有 1 个与本程序无关的条目，删除会误伤其他文件：UserData-old", Gate(dir));

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The user's home folder is refused outright as a system or personal folder.
            Assert.StartsWith("这是系统或个人目录", Gate(home));
            // None of the Gate calls deleted anything, so the last layout still exists.
            Assert.True(Directory.Exists(dir));
        }
    }
}
