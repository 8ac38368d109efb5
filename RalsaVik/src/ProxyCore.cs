using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalsaVik
{
    // 预设节点（sing-box 出站）
    internal sealed class PresetNode
    {
        public string Tag, Kind, Server;
        public int Port;

        public string Outbound
        {
            get
            {
                // Builds one sing-box outbound object by concatenation, so Kind http with Port
                // 8080 produces {"type":"http",...,"server_port":8080}. This fragment is what
                // Start places inside the outbounds array.
                return "{\"type\":\"" + Kind + "\",\"tag\":\"" + Tag + "\",\"server\":\"" + Server
                    + "\",\"server_port\":" + Port + "}";
            }
        }
    }

    internal static class Presets
    {
        public static readonly PresetNode[] All = new[]
        {
            new PresetNode { Tag = "香港 01", Kind = "http", Server = "hk1.shutiao.example", Port = 8080 },
            new PresetNode { Tag = "日本 01", Kind = "http", Server = "jp1.shutiao.example", Port = 8080 },
            new PresetNode { Tag = "新加坡 01", Kind = "http", Server = "sg1.shutiao.example", Port = 8080 }
        };

        public static int Count { get { return All.Length; } }

        /// <summary>
        /// An out-of-range index gives null instead of throwing, so with three presets both -1 and
        /// 3 return null.
        /// </summary>
        public static PresetNode Get(int i)
        {
            return i >= 0 && i < All.Length ? All[i] : null;
        }
    }

    // 本机 sing-box 内核：http 入站 127.0.0.1:Port → 指定出站
    internal static class ProxyCore
    {
        /// <summary>
        /// Start writes this port into the inbound config and also probes it to tell when the core
        /// is up.
        /// </summary>
        public const int Port = 20809;
        private static Process _proc;
        /// <summary>
        /// Holds the tag of the node StartAuto picked. It stays empty after a plain Start.
        /// </summary>
        private static string _autoNode = "";
        private static readonly object _lock = new object();

        public static string AutoNode { get { return _autoNode; } }

        public static bool Running
        {
            // Any exception from HasExited counts as not running, so this property never throws.
            get { try { return _proc != null && !_proc.HasExited; } catch { return false; } }
        }

        public static bool Start(string baseDir, string outbound, string tag, out string err)
        {
            lock (_lock)
            {
                err = "";
                // The old process is stopped first so it frees the port. Otherwise the readiness
                // probe below could reach the old process and report success for the new one.
                Stop();
                // Cleared so a manual Start reports no auto node. StartAuto fills it back in only
                // after Start succeeds.
                _autoNode = "";
                string coreDir = Path.Combine(baseDir, "core");
                string exe = Path.Combine(coreDir, "sing-box.exe");
                if (!File.Exists(exe)) { err = "未安装内核（core\\sing-box.exe），请先下载内核"; return false; }
                try
                {
                    string config = "{\"log\":{\"level\":\"warn\"},\"inbounds\":[{\"type\":\"http\",\"tag\":\"in\","
                        + "\"listen\":\"127.0.0.1\",\"listen_port\":" + Port + "}],\"outbounds\":[" + outbound + "]}";
                    // UTF8Encoding(false) writes the config without a byte-order mark.
                    File.WriteAllText(Path.Combine(coreDir, "config.json"), config, new UTF8Encoding(false));
                    // The relative "config.json" resolves against WorkingDirectory, which is set
                    // to coreDir on the next line.
                    ProcessStartInfo psi = new ProcessStartInfo(exe, "run -c config.json");
                    psi.WorkingDirectory = coreDir;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    _proc = Process.Start(psi);
                    Stopwatch sw = Stopwatch.StartNew();
                    // Each pass checks for an early exit, tries a connect for up to 300 ms, then
                    // sleeps 150 ms. Elapsed time is only checked at the top, so the last pass can
                    // run a little past 8 s.
                    while (sw.ElapsedMilliseconds < 8000)
                    {
                        // The exit code is read before _proc is cleared. A core that quits at
                        // once, for example on a config error, fails fast here instead of waiting
                        // out the timeout.
                        if (_proc.HasExited) { err = "内核已退出（退出码 " + _proc.ExitCode + "）"; _proc = null; return false; }
                        if (Reachable("127.0.0.1", Port, 300) >= 0) { Log.Write("core up: " + tag + " pid=" + _proc.Id); return true; }
                        Thread.Sleep(150);
                    }
                    err = "内核未在规定时间内响应";
                }
                catch (Exception ex) { err = "内核启动失败：" + ex.Message; }
                // Reached on timeout or exception. It kills a process that started but never
                // answered. Calling Stop inside the lock works because Monitor locks are reentrant
                // on the same thread.
                Stop();
                return false;
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                try { if (_proc != null && !_proc.HasExited) { _proc.Kill(); _proc.WaitForExit(3000); } }
                catch (Exception ex) { Log.Write("core stop: " + ex.Message); }
                _proc = null;
            }
        }

        // 对每个预设节点测 TCP 连接耗时，启动最快的一个
        public static bool StartAuto(string baseDir, out string err)
        {
            PresetNode best = null;
            long bestMs = long.MaxValue;
            // Probes run one after another with a 3 s timeout each, so three silent presets cost
            // about 9 s. The strict < keeps the earlier preset on a tie: answers of 120 ms, 80 ms
            // and none pick the second preset.
            foreach (PresetNode pn in Presets.All)
            {
                long ms = Reachable(pn.Server, pn.Port, 3000);
                Log.Write("auto probe " + pn.Tag + ": " + (ms >= 0 ? ms + "ms" : "no answer"));
                if (ms >= 0 && ms < bestMs) { best = pn; bestMs = ms; }
            }
            if (best == null) { err = "所有预设节点都无法连接"; return false; }
            if (!Start(baseDir, best.Outbound, best.Tag, out err)) return false;
            // Set only after Start returns, because Start clears _autoNode.
            _autoNode = best.Tag;
            return true;
        }

        // 连接耗时（毫秒），连不上返回 -1
        private static long Reachable(string host, int port, int timeoutMs)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs) || !tcp.Connected) return -1;
                    tcp.EndConnect(ar);
                    return sw.ElapsedMilliseconds;
                }
            }
            catch { return -1; }
        }
    }

    // 下载 sing-box 内核（Windows 发行包），解出 sing-box.exe 到 core 目录
    internal static class CoreInstaller
    {
        private const string Version = "1.10.7";

        public static bool Detect(string baseDir)
        {
            return File.Exists(Path.Combine(baseDir, "core", "sing-box.exe"));
        }

        public static string Install(string baseDir, Action<string, int> progress)
        {
            // A 64-bit process gets the amd64 asset, and any other process gets the 386 asset.
            string arch = Environment.Is64BitProcess ? "amd64" : "386";
            string url = "https://github.com/SagerNet/sing-box/releases/download/v" + Version
                + "/sing-box-" + Version + "-windows-" + arch + ".zip";
            // Each call uses its own temporary folder, which MultiDownloader creates. The finally
            // block deletes the folder and the downloaded zip with it, ignoring any failure.
            string tmp = Path.Combine(Path.GetTempPath(), "shutiao-core-" + Guid.NewGuid().ToString("N"));
            try
            {
                Log.Write("core download: " + url);
                // .Result blocks the caller until the download task finishes. A failed download is
                // reported through de.Note instead of an exception.
                DownloadEntry de = MultiDownloader.DownloadAsync(url, tmp, 8, progress).Result;
                if (!de.Success) return de.Note;
                string coreDir = Path.Combine(baseDir, "core");
                Directory.CreateDirectory(coreDir);
                using (ZipArchive zip = ZipFile.OpenRead(de.SavePath))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // The entry is matched by file name only, ignoring case and its folder
                        // inside the archive. The first match is extracted over any existing exe,
                        // and "" signals success.
                        if (!string.Equals(e.Name, "sing-box.exe", StringComparison.OrdinalIgnoreCase)) continue;
                        e.ExtractToFile(Path.Combine(coreDir, "sing-box.exe"), true);
                        return "";
                    }
                }
                return "压缩包内没有 sing-box.exe";
            }
            catch (Exception ex) { return ex.Message; }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
    }
}
