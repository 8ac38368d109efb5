using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace GalteTorSetup
{
    /// <summary>
    /// 安装流程：向导第 4 页与 /silent 共用，每一步写入日志。
    /// </summary>
    internal static class Installer
    {
        public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Lang.AppName;

        /// <summary>
        /// 默认安装目录：%LocalAppData%\Programs\薯条搜索
        /// </summary>
        public static string DefaultDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Lang.AppName);
        }

        /// <summary>
        /// 注册表里已登记的安装目录（覆盖安装 / 更新用），没有时返回默认目录。
        /// </summary>
        public static string RegisteredDir()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    string dir = k == null ? null : Convert.ToString(k.GetValue("InstallLocation"));
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return dir;
                    }
                }
            }
            catch
            {
            }
            return DefaultDir();
        }

        /// <summary>
        /// 安装到 dir；成功返回 true。失败原因写入日志。
        /// </summary>
        public static bool Run(string dir, Action<string> log)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                log(string.Format(Lang.LogStart, Lang.AppName, Lang.ProductVersion));
                log(string.Format(Lang.LogEnvPath, "", Environment.OSVersion.VersionString,
                    Environment.Is64BitProcess ? "x64" : "x86"));
                dir = Path.GetFullPath(dir).TrimEnd('\\');
                Directory.CreateDirectory(dir);

                // 1) 解包程序文件（覆盖）
                log(Lang.LogPayload);
                List<string> files = new List<string>();
                using (Stream s = Resource(SetupProgram.ResPayload))
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry.Name.Length == 0)
                        {
                            continue;
                        }
                        string target = Path.Combine(dir, entry.FullName.Replace('\\', '/'));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        files.Add(entry.FullName.Replace('\\', '/'));
                        log(string.Format(Lang.LogFile, entry.FullName, entry.Length));
                    }
                }
                log(string.Format(Lang.LogPayloadDone, files.Count));

                // 2) 卸载程序与图标
                foreach (string res in new string[] { "uninstall.exe", SetupProgram.ResIcon })
                {
                    using (Stream s = Resource(res))
                    using (FileStream fs = File.Create(Path.Combine(dir, res)))
                    {
                        s.CopyTo(fs);
                        log(string.Format(Lang.LogFile, res, fs.Length));
                    }
                }

                // 3) 安装标记（卸载程序据此确认目录归属）
                string installId = Guid.NewGuid().ToString();
                File.WriteAllText(Path.Combine(dir, ".shutiao-install"),
                    "installId=" + installId + "\r\ninstallDir=" + dir + "\r\n", new UTF8Encoding(false));

                // 4) 桌面与开始菜单快捷方式
                log(Lang.LogShortcut);
                string exe = Path.Combine(dir, Lang.AppName + ".exe");
                string[] links = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Lang.AppName + ".lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Lang.AppName, Lang.AppName + ".lnk")
                };
                bool linked = true;
                foreach (string link in links)
                {
                    log(string.Format(Lang.LogShortcutFile, link));
                    try
                    {
                        CreateShortcut(link, exe, dir);
                    }
                    catch (Exception ex)
                    {
                        linked = false;
                        log("✖ " + ex.Message);
                    }
                }
                if (linked)
                {
                    log(Lang.LogShortcutDone);
                }

                // 5) 卸载信息
                log(Lang.LogRegistry);
                log(string.Format(Lang.LogRegistryKey, "HKCU\\" + UninstallKey));
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    string uninstaller = Path.Combine(dir, "uninstall.exe");
                    k.SetValue("DisplayName", Lang.AppName);
                    k.SetValue("DisplayVersion", Lang.ProductVersion);
                    k.SetValue("Publisher", Lang.CompanyName);
                    k.SetValue("DisplayIcon", Path.Combine(dir, SetupProgram.ResIcon));
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("InstallId", installId);
                    k.SetValue("UninstallString", "\"" + uninstaller + "\"");
                    k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /S");
                    k.Flush();
                }
                log(Lang.LogRegistryDone);

                // 6) 校验
                log(Lang.LogVerify);
                files.Add("uninstall.exe");
                string missing = Verify(dir, files);
                if (missing != null)
                {
                    log(string.Format(Lang.LogVerifyFail, missing));
                    return false;
                }
                int components = files.FindAll(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).Count;
                log(string.Format(Lang.LogVerifyOk, files.Count - components, components));
                log(string.Format(Lang.LogDone, sw.Elapsed.TotalSeconds));
                log(string.Format(Lang.LogSummary, Lang.ProductVersion, dir));
                return true;
            }
            catch (Exception ex)
            {
                log(string.Format(Lang.LogFail, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 返回缺少的文件（空格分隔），全部存在时返回 null。
        /// </summary>
        internal static string Verify(string dir, List<string> files)
        {
            StringBuilder missing = new StringBuilder();
            foreach (string f in files)
            {
                if (!File.Exists(Path.Combine(dir, f)))
                {
                    missing.Append(f).Append(' ');
                }
            }
            return missing.Length == 0 ? null : missing.ToString().Trim();
        }

        private static Stream Resource(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null)
            {
                throw new FileNotFoundException("resource missing: " + name);
            }
            return s;
        }

        /// <summary>
        /// 通过 Windows Shell（WScript.Shell）创建 .lnk；没有 Shell 时抛出异常。
        /// </summary>
        private static void CreateShortcut(string link, string target, string workDir)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                throw new InvalidOperationException("Windows Shell (WScript.Shell) unavailable");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            object shell = Activator.CreateInstance(shellType);
            object lnk = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { workDir });
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }

        /// <summary>
        /// WebView2 环境：已装则直接返回 true；否则下载微软引导器，以 /silent /install 安装后再检测。
        /// </summary>
        public static bool EnsureWebView2(Action<string> log, Action<long, long> progress, out string error)
        {
            error = "";
            string found = RuntimeLocator.Find();
            if (!string.IsNullOrEmpty(found))
            {
                log(string.Format(Lang.LogRuntimeFound, found));
                return true;
            }
            log(Lang.LogRuntimeAuto);
            bool net = SelfTest.HasInternet();
            log(string.Format(Lang.LogNet, net ? "OK" : "✖"));
            if (!net)
            {
                error = Lang.StNoNet;
                return false;
            }
            string file = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                log(Lang.LogDownloadStart);
                log(string.Format(Lang.LogDownloadUrl, SetupProgram.WebView2BootstrapperUrl));
                Stopwatch sw = Stopwatch.StartNew();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(SetupProgram.WebView2BootstrapperUrl);
                req.Timeout = 30000;
                req.UserAgent = "Mozilla/5.0";
                long done = 0;
                using (WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(file))
                {
                    long total = resp.ContentLength;
                    byte[] buf = new byte[65536];
                    int n, last = -1;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        int pct = total > 0 ? (int)(done * 100 / total) : 0;
                        if (pct != last && pct % 10 == 0)
                        {
                            log(string.Format(Lang.LogDownloadPct, pct, done, total));
                        }
                        last = pct;
                        progress(done, total);
                    }
                }
                log(string.Format(Lang.LogDownloadOk, done, sw.Elapsed.TotalSeconds));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                log(string.Format(Lang.LogDownloadFail, ex.Message));
                return false;
            }
            try
            {
                log(Lang.LogInstallStart);
                using (Process p = Process.Start(new ProcessStartInfo(file, "/silent /install") { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    log(string.Format(Lang.LogInstallExit, p.ExitCode));
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            found = RuntimeLocator.Find();
            if (string.IsNullOrEmpty(found))
            {
                log(Lang.LogInstallFail);
                if (error.Length == 0)
                {
                    error = Lang.LogInstallFail;
                }
                return false;
            }
            log(string.Format(Lang.LogInstallOk, found));
            return true;
        }

        /// <summary>
        /// /silent：浏览器更新时调用。安装到已登记目录，然后启动新版本，不显示窗口。
        /// </summary>
        public static int Silent()
        {
            StringBuilder sb = new StringBuilder();
            Action<string> log = delegate(string line) { sb.AppendLine(line); };
            string dir = RegisteredDir();
            string err;
            bool ok = EnsureWebView2(log, delegate(long done, long total) { }, out err) && Run(dir, log);
            try
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "galtetor-setup.log"), sb.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
            if (!ok)
            {
                return 1;
            }
            Launch(dir);
            return 0;
        }

        public static void Launch(string dir)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(dir, Lang.AppName + ".exe")) { WorkingDirectory = dir, UseShellExecute = false });
            }
            catch
            {
            }
        }
    }
}
