/*
 * Removes the installed app: Main resolves the install folder, vets it with DescribeUnsafe, asks
 * the user unless /S or /silent is given, ends the app's process tree, deletes the desktop and
 * Start-menu shortcuts and the per-user Uninstall registry key, then deletes the folder. The
 * safety gate runs before any prompt or deletion, and a non-null reason from it stops everything.
 * Folder deletion first retries a whole-tree delete, then goes entry by entry, and if the folder
 * still survives, a temporary batch script waits for this process to exit and retries. Steps are
 * logged to a text file in the temp folder, and most failures are swallowed so later steps still
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalteTorUninstall
{
    internal static class UninstallProgram
    {
        // 标记文件与日志
        internal const string MarkerName = ".shutiao-install";
        /// <summary>
        /// Older marker name, accepted by DescribeUnsafe only when MarkerName is absent;
        /// ResolveInstallDir looks only for MarkerName.
        /// </summary>
        internal const string MarkerLegacy = ".薯条搜索.install";

        // 安装目录内允许被删除的条目
        private static readonly string[] AllowedEntries = new string[] {
            "薯条搜索.exe", "薯条搜索.exe.config", "uninstall.exe", "Microsoft.Web.WebView2.", "WebView2Loader.dll",
            "runtimes", "ui", "core", "favicon.ico", "app.ico", "page.html", "UserData",
            ".shutiao-install", ".薯条搜索.install", "app.log", "version.txt"
        };

        /// <summary>
        /// Order matters: DPI awareness first, then the safety gate before any prompt, so a blocked
        /// folder never reaches the confirm dialog; the blocked message is shown even in silent
        /// mode.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // 必须在任何窗口创建前声明 DPI 感知，否则缩放后的窗口文字会变糊。
            Dpi.Enable();

            // /S、/silent：静默卸载（跳过所有交互与确认）
            bool silent = false;
            // Any argument equal to /S or /silent, ignoring case, turns on silent mode; all other
            // arguments are ignored.
            for (int si = 0; si < args.Length; si++)
            {
                if (string.Equals(args[si], "/S", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(args[si], "/silent", System.StringComparison.OrdinalIgnoreCase)) { silent = true; }
            }

            // 在弹出确认框之前先检查目标目录的安全性，避免用户点「是」后才报错
            string targetDir = ResolveInstallDir();
            // A null reason means the folder may be deleted; any string is shown to the user as
            // the cause.
            string blockedReason = DescribeUnsafe(targetDir);
            UninstLog("gate dir=" + targetDir + " blocked=" + (blockedReason == null ? "null" : blockedReason));
            if (blockedReason != null)
            {
                MessageBox.Show(
                    "已阻止卸载：安装目录不是本程序专用目录，删除它会破坏其他文件。\r\n\r\n安装目录：" + targetDir + "\r\n原因：" + blockedReason + "\r\n\r\n请手动删除该目录下的程序文件：\r\n" + "薯条搜索.exe、uninstall.exe、Microsoft.Web.WebView2.*.dll、runtimes 文件夹、favicon.ico、UserData 文件夹",
                    string.Format("卸载 {0}", "薯条搜索"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns before shortcuts, registry or files are touched, so a blocked run leaves
                // the install as it was.
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!silent)
            {
                DialogResult confirm = MessageBox.Show(
                    string.Format("确定要卸载 {0} 吗？\r\n\r\n安装目录、桌面与开始菜单的快捷方式都会被删除。", "薯条搜索") + "\r\n（已保存的书签等本地数据也会一并删除）" + "\r\n\r\n将删除这个目录及其内容：\r\n" + targetDir,
                    string.Format("卸载 {0}", "薯条搜索"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Choosing No or closing the dialog ends here with nothing removed.
                if (confirm != DialogResult.Yes) { return; }
            }

            // 卸载前关闭与本程序内核绑定、仍可能占用文件的 WebView2 进程，否则目录删不掉
            KillWebView2Children();

            // TryDelete removes only a .lnk under a known shortcut root, so this desktop path
            // passes its checks.
            TryDelete(System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "薯条搜索.lnk"));
            TryDeleteDir(System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "薯条搜索"));
            // The false argument makes a missing key a no-op; any other failure is swallowed so
            // the folder deletion still runs.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + "薯条搜索", false); } catch { }
            UninstLog("shortcuts+registry cleaned");

            // blockedReason is always null on this path, so DeleteDirectory's preBlocked guard
            // never trips here.
            bool directoryRemoved = DeleteDirectory(targetDir, blockedReason);
            UninstLog("removed=" + directoryRemoved);
            if (!directoryRemoved)
            {
                // 个别文件仍被占用（如 WebView2 的缓存），安排一个本机临时清理脚本：
                // 先结束残留 WebView2 进程，再删除整个目录。
                UninstLog("launch fallback");
                // The script is only launched if the folder still holds nothing but the app's own
                // entries.
                LaunchFallbackCleanup(targetDir);
            }

            if (!silent)
            {
                // When the folder is still present, the message adds a note that the remaining
                // files are cleaned up in the background.
                string finishText = directoryRemoved
                    ? "卸载完成，程序文件已删除。"
                    : "卸载完成，程序文件已删除。\r\n\r\n部分文件正被占用，系统会在后台稍后自动清理。";
                MessageBox.Show(finishText, string.Format("卸载 {0}", "薯条搜索"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // 结束本程序及 WebView2 子进程（按可执行文件名匹配）
        private static void KillWebView2Children()
        {
            // The app is matched by image name and ended with its process tree (/t), so only the
            // WebView2 processes it started go with it; other apps' WebView2 processes are left.
            string[] names = new string[] { "薯条搜索.exe" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "taskkill.exe";
                    psi.Arguments = "/f /t /im \"" + names[i] + "\"";
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    Process p = Process.Start(psi);
                    // Waits up to 8 seconds for taskkill; a timeout is not treated as failure and
                    // the loop simply moves on.
                    try { p.WaitForExit(8000); }
                    finally { if (p != null) { p.Dispose(); } }
                }
                catch { }
            }
            // The 800 ms pause gives the ended processes time to release file handles before the
            // deletions begin.
            System.Threading.Thread.Sleep(800);
        }

        // 卸载诊断日志：写到临时目录
        private static void UninstLog(string msg)
        {
            try
            {
                // Appends one timestamped line (time of day only, no date) as UTF-8 without BOM to
                // st_uninstall.log in the temp folder; write errors are dropped so logging never
                // stops the uninstall.
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "st_uninstall.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Compares a bare file or folder name, not a path, against AllowedEntries ignoring case;
        /// e.g. "microsoft.web.webview2.core.dll" matches the prefix entry, while "core2" fails
        /// because "core" must match exactly.
        /// </summary>
        private static bool IsOwnEntry(string name)
        {
            for (int i = 0; i < AllowedEntries.Length; i++)
            {
                // An entry ending in "." is a prefix, so "Microsoft.Web.WebView2." covers every file
                // that starts with it. Any other entry must be the whole name, so a user's "core2"
                // or "UserData-old" is not taken for the app's own.
                string a = AllowedEntries[i];
                if (a.EndsWith(".") ? name.StartsWith(a, System.StringComparison.OrdinalIgnoreCase)
                    : string.Equals(name, a, System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // 解析安装目录：优先使用 uninstall.exe 所在且带标记文件的目录，其次回退到注册表 InstallLocation
        private static string ResolveInstallDir()
        {
            try
            {
                // Location is the uninstaller's own path, so exeDir is the folder it runs from.
                string exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // When the marker sits beside the uninstaller, that folder is used without reading
                // the registry.
                if (!string.IsNullOrEmpty(exeDir) && System.IO.File.Exists(System.IO.Path.Combine(exeDir, MarkerName)))
                {
                    return exeDir.TrimEnd('\\');
                }
                using (RegistryKey uk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + "薯条搜索"))
                {
                    if (uk != null)
                    {
                        object iv = uk.GetValue("InstallLocation");
                        if (iv != null)
                        {
                            string location = Convert.ToString(iv);
                            // The registry path is used only if it still exists on disk.
                            if (!string.IsNullOrEmpty(location) && System.IO.Directory.Exists(location)) { return location.TrimEnd('\\'); }
                        }
                    }
                }
                // Otherwise falls back to the uninstaller's folder even without a marker, leaving
                // DescribeUnsafe to decide whether it may be deleted; any exception here,
                // including a null exeDir, yields an empty string, which DescribeUnsafe rejects.
                return exeDir.TrimEnd('\\');
            }
            catch { }
            return string.Empty;
        }

        // 判定目录是否为本程序专用目录：返回原因字符串，null 表示可以删除
        private static string DescribeUnsafe(string dir)
        {
            // Checks run in order and the first failing one's reason is returned: path validity,
            // drive root, known system and user folders, children of personal folders, marker
            // consistency, required executables, and finally every entry being the app's own.
            if (string.IsNullOrEmpty(dir)) { return "无法确定安装目录"; }
            string full;
            // GetFullPath resolves relative parts, and trailing backslashes are trimmed so
            // "C:\App\" and "C:\App" compare equal.
            try { full = System.IO.Path.GetFullPath(dir).TrimEnd('\\'); }
            catch { return "路径无效"; }
            // For "D:\" both full and root trim to "D:", so a drive root is caught here.
            string root = System.IO.Path.GetPathRoot(full).TrimEnd('\\');
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) { return "这是磁盘根目录"; }
            string[] protect = new string[] {
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.System),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "OneDrive")
            };
            foreach (string protectedPath in protect)
            {
                // GetFolderPath returns an empty string for folders that don't exist on this
                // machine; those are skipped.
                if (string.IsNullOrEmpty(protectedPath)) { continue; }
                string protectedFull;
                try { protectedFull = System.IO.Path.GetFullPath(protectedPath).TrimEnd('\\'); }
                catch { continue; }
                // Only an exact match blocks here; a folder below Program Files, for example,
                // passes this loop.
                if (string.Equals(full, protectedFull, StringComparison.OrdinalIgnoreCase))
                {
                    return "这是系统或个人目录：" + protectedFull;
                }
            }
            // 目标是个人目录（桌面/文档/下载等）的直接子目录，或其父目录与个人目录同名：拒绝删除
            string[] scanRoots = new string[] {
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "OneDrive")
            };
            foreach (string sr in scanRoots)
            {
                if (string.IsNullOrEmpty(sr)) { continue; }
                string srFull;
                try { srFull = System.IO.Path.GetFullPath(sr).TrimEnd('\\'); }
                catch { continue; }
                try
                {
                    // Direct-child test: "C:\Users\me\Downloads\App" has the Downloads root as its
                    // parent and is rejected, while "C:\Users\me\Downloads\Tools\App" passes.
                    string parent = System.IO.Path.GetDirectoryName(full);
                    if (string.IsNullOrEmpty(parent)) { continue; }
                    if (string.Equals(parent.TrimEnd('\\'), srFull, StringComparison.OrdinalIgnoreCase))
                    {
                        return "目标位于个人目录内，可能是你存放个人文件的位置：" + srFull;
                    }
                    // 父目录与个人目录同名（如其他位置的 Downloads 文件夹）
                    string rootName = System.IO.Path.GetFileName(srFull);
                    // Name test: "E:\Downloads\App" is rejected because its parent has the
                    // Downloads root's name. The UserProfile root's name is the account folder
                    // name, so a parent with that name is also rejected. A parent that is a drive
                    // root has no grandparent and skips this test.
                    string grandParent = System.IO.Path.GetDirectoryName(parent);
                    if (!string.IsNullOrEmpty(grandParent) && !string.IsNullOrEmpty(rootName)
                        && string.Equals(System.IO.Path.GetFileName(
                            parent.TrimEnd('\\')), rootName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return "目标位于个人目录同级路径内：" + srFull;
                    }
                }
                catch { }
            }
            // The current marker name is preferred; the legacy name is tried only when it is
            // missing.
            string marker = System.IO.Path.Combine(full, MarkerName);
            if (!System.IO.File.Exists(marker))
            {
                marker = System.IO.Path.Combine(full, MarkerLegacy);
            }
            if (!System.IO.File.Exists(marker))
            {
                // Without any marker, the folder passes only if it holds the main executable and
                // nothing but allowed entries; the install-id, registry and uninstall.exe checks
                // are then skipped.
                bool looksLikeOwnDir = System.IO.File.Exists(System.IO.Path.Combine(full, "薯条搜索.exe"));
                if (!looksLikeOwnDir || !OnlyOwnEntries(full))
                {
                    return "缺少安装标记文件 .shutiao-install，且目录内不是完整的程序目录，拒绝删除";
                }
                return null; // 没有标记但目录结构完全符合本程序，允许清理
            }
            // Missing keys or an unreadable marker give null, and each null skips its own check,
            // so a marker with neither key goes straight to the executable checks.
            string markerInstallId = ReadKeyValue(marker, "installId");
            string markerDir = ReadKeyValue(marker, "installDir");
            string regDirNow = ReadRegistryValue("InstallLocation");
            string regIdNow = ReadRegistryValue("InstallId");
            if (!string.IsNullOrEmpty(markerDir))
            {
                string markerDirFull;
                try { markerDirFull = System.IO.Path.GetFullPath(markerDir).TrimEnd('\\'); }
                catch { markerDirFull = markerDir.TrimEnd('\\'); }
                // A recorded installDir must name this exact folder, compared after normalising
                // both sides.
                if (!string.Equals(markerDirFull, full, StringComparison.OrdinalIgnoreCase))
                {
                    return "标记文件记录的安装路径与当前目录不一致（可能被移动或复制）：" + markerDirFull;
                }
            }
            if (!string.IsNullOrEmpty(markerInstallId)) // 有标识就与注册表交叉校验
            {
                // With an id in the marker, the registry must hold the same id; the registry's
                // InstallLocation is compared only when present.
                if (string.IsNullOrEmpty(regIdNow)) { return "注册表缺少安装标识，无法验证目录所有权"; }
                if (!string.Equals(markerInstallId, regIdNow, StringComparison.OrdinalIgnoreCase)) { return "安装标识与注册表不一致，拒绝删除"; }
                if (!string.IsNullOrEmpty(regDirNow))
                {
                    string regDirFull;
                    try { regDirFull = System.IO.Path.GetFullPath(regDirNow).TrimEnd('\\'); }
                    catch { regDirFull = regDirNow.TrimEnd('\\'); }
                    if (!string.Equals(regDirFull, full, StringComparison.OrdinalIgnoreCase))
                    {
                        return "注册表记录的安装路径与当前目录不一致：" + regDirFull;
                    }
                }
            }
            // Even with a consistent marker, both executables must be present, so a folder missing
            // either one is blocked.
            if (!System.IO.File.Exists(System.IO.Path.Combine(full, "薯条搜索.exe")))
            {
                return "目录内没有 薯条搜索.exe";
            }
            if (!System.IO.File.Exists(System.IO.Path.Combine(full, "uninstall.exe")))
            {
                return "目录内没有 uninstall.exe";
            }
            // 最后一层：目录内任何条目都必须明确属于本程序（WebView2 SDK 随安装包打包的子目录 runtimes 为合法条目）

            try
            {
                // Lists immediate children only; the contents of subfolders such as runtimes or
                // UserData are not inspected.
                string[] entries = System.IO.Directory.GetFileSystemEntries(full);
                StringBuilder foreign = new StringBuilder();
                int foreignCount = 0;
                for (int i = 0; i < entries.Length; i++)
                {
                    string n = System.IO.Path.GetFileName(entries[i]);
                    if (!IsOwnEntry(n))
                    {
                        foreignCount++;
                        // Names are collected only until the text reaches 120 characters, so the
                        // message shows a sample while foreignCount still counts them all.
                        if (foreign.Length < 120) { foreign.Append(n).Append(' '); }
                    }
                }
                if (foreignCount > 0)
                {
                    return "目录内还有 " + foreignCount + " 个与本程序无关的条目，删除会误伤其他文件：" + foreign.ToString().Trim();
                }
            }
            catch (System.Exception ex) { return "无法检查目录内容：" + ex.Message; }
            return null;
        }

        /// <summary>
        /// Parses key=value lines: the first '=' splits each line, both sides are trimmed, and the
        /// first line whose key matches ignoring case wins. Lines without '=' or starting with it
        /// are skipped, and any read error returns null.
        /// </summary>
        private static string ReadKeyValue(string path, string key)
        {
            try
            {
                string[] lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                foreach (string line in lines)
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0)
                    {
                        string k = line.Substring(0, idx).Trim();
                        if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(idx + 1).Trim();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads one value from the per-user Uninstall key; a missing key or value, or any error,
        /// gives null, and non-string values go through Convert.ToString.
        /// </summary>
        private static string ReadRegistryValue(string name)
        {
            try
            {
                using (RegistryKey uk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + "薯条搜索"))
                {
                    if (uk == null) { return null; }
                    object v = uk.GetValue(name);
                    return v == null ? null : Convert.ToString(v);
                }
            }
            catch { return null; }
        }

        // 删除安装目录：先整体重试删除；失败后逐级清除只读属性并删除各项
        private static bool DeleteDirectory(string dir, string preBlocked)
        {
            // A non-null reason refuses deletion outright, so this method never removes a folder
            // the gate rejected.
            if (preBlocked != null) { return false; }
            // Up to six recursive deletes with a 500 ms pause after each failure, about three
            // seconds in all; a folder that is already gone counts as success.
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    if (!System.IO.Directory.Exists(dir)) { return true; }
                    System.IO.Directory.Delete(dir, true);
                    if (!System.IO.Directory.Exists(dir)) { return true; }
                }
                catch { }
                System.Threading.Thread.Sleep(500);
            }
            // 尝试：手动清除只读属性后再删除
            UninstLog("whole-dir delete failed, stepwise");
            try
            {
                // Stepwise pass: resets attributes such as read-only before deleting each
                // top-level file, then removes each subtree, ignoring failures on individual
                // items.
                string[] files = System.IO.Directory.GetFiles(dir);
                int i;
                for (i = 0; i < files.Length; i++)
                {
                    try { System.IO.File.SetAttributes(files[i], System.IO.FileAttributes.Normal); System.IO.File.Delete(files[i]); }
                    catch { }
                }
                string[] subs = System.IO.Directory.GetDirectories(dir);
                for (i = 0; i < subs.Length; i++)
                {
                    try { DeleteTreeBestEffort(subs[i]); }
                    catch { }
                }
                if (!System.IO.Directory.Exists(dir)) { return true; }
                // 空壳目录直接移除
                if (System.IO.Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    // Non-recursive delete, which succeeds here because the folder was just seen
                    // to be empty.
                    System.IO.Directory.Delete(dir, false);
                    UninstLog("dir removed after stepwise");
                    return !System.IO.Directory.Exists(dir);
                }
                // Leftovers mean something is still held open; the count is logged and the result
                // stays false, so Main launches the fallback script.
                UninstLog("leftover entries: " + System.IO.Directory.GetFileSystemEntries(dir).Length);
            }
            catch (System.Exception ex) { UninstLog("stepwise failed: " + ex.Message); }
            return !System.IO.Directory.Exists(dir);
        }

        /// <summary>
        /// Depth-first: files, then each subfolder recursively, then the now-empty folder itself; a
        /// locked file leaves its folder and every ancestor in place without stopping the deletion
        /// of sibling items.
        /// </summary>
        private static void DeleteTreeBestEffort(string dir)
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(dir);
                int i;
                for (i = 0; i < files.Length; i++)
                {
                    try { System.IO.File.SetAttributes(files[i], System.IO.FileAttributes.Normal); System.IO.File.Delete(files[i]); }
                    catch { }
                }
                string[] subs = System.IO.Directory.GetDirectories(dir);
                for (i = 0; i < subs.Length; i++)
                {
                    DeleteTreeBestEffort(subs[i]);
                }
                System.IO.Directory.Delete(dir, false);
            }
            catch { }
        }

        /// <summary>
        /// True only for an existing folder whose every top-level name passes IsOwnEntry, so an
        /// empty folder returns true; a missing folder or a listing error returns false.
        /// </summary>
        private static bool OnlyOwnEntries(string dir)
        {
            try
            {
                if (!System.IO.Directory.Exists(dir)) { return false; }
                foreach (string entry in System.IO.Directory.GetFileSystemEntries(dir))
                {
                    string name = System.IO.Path.GetFileName(entry);
                    if (!IsOwnEntry(name)) { return false; }
                }
                return true;
            }
            catch { return false; }
        }

        // 生成「等待 -> taskkill -> rmdir」的一次性删除脚本。只在目录里只剩本程序条目时使用，
        // 脚本最后用 %~f0 删除自身。
        private static void LaunchFallbackCleanup(string dir)
        {
            // Returns without doing anything if any foreign entry is present, since the script
            // removes the whole tree with rmdir /s.
            if (!OnlyOwnEntries(dir)) { return; }
            try
            {
                // 目标目录用环境变量 %D% 传入（set "D=路径"，% 转义为 %%），.bat 内部按值引用 %D%。
                string tempBat = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "st_uninstall_" + Guid.NewGuid().ToString("N") + ".bat");
                StringBuilder bat = new StringBuilder();
                bat.AppendLine("@echo off");
                bat.AppendLine("setlocal");
                // Doubling % keeps cmd from treating a path such as "C:\100%App" as a variable
                // reference when the set line runs.
                bat.AppendLine("set \"D=" + dir.TrimEnd('\\').Replace("%", "%%") + "\"");
                // 先让当前进程与可能的 WebView2 退出，再重试删除；脚本自删（使用完整路径 %~f0）
                bat.AppendLine(":run");
                // ping with -n 4 gives a delay of about 3 seconds, repeated while this uninstaller
                // still runs (its finish dialog may stay open), so it has exited first.
                bat.AppendLine("ping -n 4 127.0.0.1 >nul");
                // The uninstaller's own PID is written into the script so it can poll until this
                // process has exited.
                string pid = Process.GetCurrentProcess().Id.ToString();
                // find succeeds while the PID is still listed, and && jumps back to :run; once the
                // process is gone the script moves on.
                bat.AppendLine("tasklist /nh /fi \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul && goto run");
                bat.AppendLine("taskkill /f /t /im 薯条搜索.exe >nul 2>&1");
                // Up to 30 rmdir attempts, each failure followed by about a one-second ping pause;
                // once the folder is gone the remaining iterations do nothing.
                bat.AppendLine("for /l %%i in (1,1,30) do (");
                bat.AppendLine("  if exist \"%D%\" (");
                bat.AppendLine("    rmdir /s /q \"%D%\" >nul 2>&1");
                bat.AppendLine("    if exist \"%D%\" (ping -n 2 127.0.0.1 >nul)");
                bat.AppendLine("  )");
                bat.AppendLine(")");
                bat.AppendLine(":done");
                bat.AppendLine("del /f /q \"%~f0\" >nul 2>&1");
                System.IO.File.WriteAllText(tempBat, bat.ToString(), System.Text.Encoding.Default);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // cmd /c runs the script and exits; the process is not waited on, so it keeps
                // running after the uninstaller ends.
                psi.Arguments = "/c \"" + tempBat + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Deletes one shortcut file only when the path is not a folder, ends in .lnk, exists, and
        /// lies under a desktop or Start-menu Programs root; every other case, and any error, does
        /// nothing.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) { return; }
                // 只允许删除 .lnk 快捷方式：绝不能删整个目录
                if (System.IO.Directory.Exists(path)) { return; }
                if (!string.Equals(System.IO.Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase)) { return; }
                if (!System.IO.File.Exists(path)) { return; }
                string full = System.IO.Path.GetFullPath(path);
                if (!IsUnderKnownShortcutRoot(full)) { return; }
                System.IO.File.Delete(full);
            }
            catch { }
        }

        /// <summary>
        /// Recursively deletes a folder only when its parent is exactly the user's Start-menu
        /// Programs folder and its name is the fixed name Main passes; a nested or differently
        /// named folder is left alone.
        /// </summary>
        private static void TryDeleteDir(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) { return; }
                if (!System.IO.Directory.Exists(path)) { return; }
                string full = System.IO.Path.GetFullPath(path);
                // 只允许删除「开始菜单\薯条搜索」这种专用快捷方式文件夹（固定仅此一个目录）
                string norm = full.TrimEnd('\\');
                string programs = System.IO.Path.GetFullPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs)).TrimEnd('\\');
                string parent = System.IO.Path.GetDirectoryName(norm);
                if (string.IsNullOrEmpty(parent)) { return; }
                if (!string.Equals(parent.TrimEnd('\\'), programs, StringComparison.OrdinalIgnoreCase)) { return; }
                if (!string.Equals(System.IO.Path.GetFileName(norm), "薯条搜索", StringComparison.OrdinalIgnoreCase)) { return; }
                System.IO.Directory.Delete(norm, true);
            }
            catch { }
        }

        /// <summary>
        /// Appending "\" to each root makes the prefix test match whole folder names, so a path
        /// inside "Desktop2" does not count as under "Desktop", while any depth below a root
        /// qualifies.
        /// </summary>
        private static bool IsUnderKnownShortcutRoot(string fullPath)
        {
            try
            {
                string[] roots = new string[] {
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs),
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms)
                };
                for (int i = 0; i < roots.Length; i++)
                {
                    if (string.IsNullOrEmpty(roots[i])) { continue; }
                    string r = System.IO.Path.GetFullPath(roots[i]).TrimEnd('\\') + "\\";
                    if (fullPath.StartsWith(r, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            catch { }
            return false;
        }
    }
}
