/*
 * Keeps browse and download history as tab-separated UTF-8 text, checks the website for a newer
 * version, and downloads files. RecordStore writes each entry through Row, which removes tabs and
 * line breaks from fields, so every entry stays one line with a fixed field count. When reading,
 * ReadRows keeps only lines with exactly that count. MultiDownloader.DownloadAsync runs Download
 * on the thread pool. Download sends a HEAD request first, then picks parallel Range requests or a
 * single stream, checks the final size against the reported length and deletes its partial file on
 * failure. Errors come back in the returned entry's Success and Note instead of as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVik
{
    // 浏览 / 下载记录：UTF-8 文本，一行一条，字段以 Tab 分隔；从不抛异常
    internal static class RecordStore
    {
        /// <summary>
        /// Expects three fields per row, in the order url, title, time. A missing or unreadable
        /// file gives an empty list.
        /// </summary>
        public static List<BrowseEntry> LoadBrowse(string file)
        {
            List<BrowseEntry> list = new List<BrowseEntry>();
            foreach (string[] f in ReadRows(file, 3))
                list.Add(new BrowseEntry { Url = f[0], Title = f[1], Time = f[2] });
            return list;
        }

        /// <summary>
        /// Rewrites the whole file from the list. Null fields are stored as empty text.
        /// </summary>
        public static void SaveBrowse(string file, List<BrowseEntry> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (BrowseEntry e in list) Row(sb, e.Url, e.Title, e.Time);
            Write(file, sb);
        }

        /// <summary>
        /// Expects seven fields per row, in the order FileName, Url, SavePath, Time, Bytes, success
        /// flag, Note.
        /// </summary>
        public static List<DownloadEntry> LoadDownloads(string file)
        {
            List<DownloadEntry> list = new List<DownloadEntry>();
            foreach (string[] f in ReadRows(file, 7))
            {
                long bytes;
                // A row whose byte count does not parse, or whose flag is neither "1" nor "0", is
                // dropped instead of loaded with guessed values.
                if (!long.TryParse(f[4], out bytes) || (f[5] != "1" && f[5] != "0")) continue;   // 坏行跳过
                // An empty Note becomes null again. SaveDownloads writes a null Note as empty
                // text, so null survives a save and reload.
                list.Add(new DownloadEntry { FileName = f[0], Url = f[1], SavePath = f[2], Time = f[3],
                    Bytes = bytes, Success = f[5] == "1", Note = f[6].Length > 0 ? f[6] : null });
            }
            return list;
        }

        public static void SaveDownloads(string file, List<DownloadEntry> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DownloadEntry e in list)
                Row(sb, e.FileName, e.Url, e.SavePath, e.Time, e.Bytes.ToString(), e.Success ? "1" : "0", e.Note);
            Write(file, sb);
        }

        private static List<string[]> ReadRows(string file, int fields)
        {
            List<string[]> rows = new List<string[]>();
            try
            {
                if (!File.Exists(file)) return rows;
                // ReadAllLines reads the whole file before the loop runs, so a read failure leaves
                // rows empty rather than partly filled.
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // Blank lines split into one field and are skipped along with any other line
                    // of the wrong width.
                    if (f.Length == fields) rows.Add(f);
                }
            }
            catch (Exception ex) { Log.Write("record read failed: " + ex.Message); }
            return rows;
        }

        private static void Row(StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                // Tabs, CR and LF become spaces so the separators stay unambiguous. For example, a
                // title "a\tb" is saved as "a b" and still reads back as one field.
                sb.Append((fields[i] ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
            }
            // Lines end in CRLF. ReadAllLines splits on CRLF as well as on a bare LF.
            sb.Append("\r\n");
        }

        private static void Write(string file, StringBuilder sb)
        {
            // Writes without a byte-order mark and replaces the file in one call. A failure is
            // only logged.
            try { File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { Log.Write("record write failed: " + ex.Message); }
        }
    }

    // 检查更新：网站 version.txt 的第一行即最新版本号
    internal static class UpdateChecker
    {
        private const string Site = "https://shutiao.example";

        /// <summary>
        /// Returns the trimmed first line, or null when the response is empty, the first line is
        /// blank, or the request fails in any way.
        /// </summary>
        public static string FetchLatestVersion()
        {
            try
            {
                // The tick count makes every request URL different, so a cached copy of
                // version.txt is not reused.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Site + "/version.txt?t=" + DateTime.UtcNow.Ticks);
                req.Timeout = 10000;
                req.UserAgent = "Mozilla/5.0";
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line = sr.ReadLine();
                    line = line == null ? null : line.Trim();
                    return string.IsNullOrEmpty(line) ? null : line;
                }
            }
            catch (Exception ex) { Log.Write("version check failed: " + ex.Message); return null; }
        }

        // 逐段比较点分版本号，缺的段按 0 计
        public static int CompareVersion(string a, string b)
        {
            string[] pa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] pb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        public static string SetupUrlFor(string version)
        {
            // The version is URL-escaped into the query string, and null becomes an empty value.
            return Site + "/downloads/Shutiao-Search-Setup.exe?v=" + Uri.EscapeDataString(version ?? "");
        }
    }

    // 多线程分段下载（服务器支持 Range 时并行，否则单流）
    internal static class MultiDownloader
    {
        /// <summary>
        /// Also caps the part count: a file is split into at most length / MinPart parts.
        /// </summary>
        private const long MinPart = 256 * 1024;        // 每段至少 256 KB

        public static Task<DownloadEntry> DownloadAsync(string url, string dir, int threads, Action<string, int> progress)
        {
            // Captured on the calling thread, so progress is posted back to that thread (for
            // example the UI). With no context, report calls progress directly on the worker
            // thread.
            SynchronizationContext ui = SynchronizationContext.Current;
            Action<string, int> report = delegate(string t, int p)
            {
                if (progress == null) return;
                if (ui != null) ui.Post(delegate { progress(t, p); }, null);
                else progress(t, p);
            };
            // The task does not fault for download errors, because Download catches them and
            // returns an entry with Success false.
            return Task.Run(() => Download(url, dir, threads, report));
        }

        private static DownloadEntry Download(string url, string dir, int threads, Action<string, int> report)
        {
            DownloadEntry de = new DownloadEntry();
            de.Url = url;
            de.Time = DateTime.Now.ToString("MM-dd HH:mm");
            de.FileName = NameFromUrl(url);
            try
            {
                Directory.CreateDirectory(dir);
                long length = -1;
                bool ranges = false;
                HttpWebRequest head = Request(url);
                head.Method = "HEAD";
                try
                {
                    using (HttpWebResponse r = (HttpWebResponse)head.GetResponse())
                    {
                        length = r.ContentLength;
                        ranges = string.Equals(r.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
                        de.FileName = NameFrom(r, de.FileName);
                    }
                }
                catch (WebException) { }                  // 不支持 HEAD：直接单流下载
                // For example, 8 threads and 1 MB give min(8, 4) = 4 parts. 100 KB gives 0 parts,
                // and an unknown length of -1 gives a negative count. In both of those cases the
                // single-stream path below is taken.
                int parts = (int)Math.Min(Math.Max(1, threads), length / MinPart);
                // Parallel parts require Accept-Ranges: bytes, a known length and at least two
                // parts.
                if (ranges && length > 0 && parts > 1)
                {
                    de.SavePath = Path.Combine(dir, de.FileName);   // SavePath 只在本次开始写文件时设置，失败时只删本次写的
                    Ranged(url, de.SavePath, length, parts, report);
                }
                else length = Single(de, dir, report);
                de.Bytes = new FileInfo(de.SavePath).Length;
                // The check is skipped when the length is unknown (zero or less), because there is
                // nothing to compare against.
                if (length > 0 && de.Bytes != length) throw new IOException("文件不完整：" + de.Bytes + " / " + length);
                de.Success = true;
                report("下载完成", 100);
            }
            catch (Exception ex)
            {
                de.Success = false;
                de.Note = ex.Message;
                try { if (de.SavePath != null && File.Exists(de.SavePath)) File.Delete(de.SavePath); } catch { }
                Log.Write("download failed: " + url + " " + ex.Message);
            }
            return de;
        }

        /// <summary>
        /// The name is taken again from the GET response's Content-Disposition, falling back to the
        /// earlier name. File.Create overwrites any existing file with that name. The percentage
        /// stays 0 when the server gives no length.
        /// </summary>
        private static long Single(DownloadEntry de, string dir, Action<string, int> report)
        {
            using (HttpWebResponse r = (HttpWebResponse)Request(de.Url).GetResponse())
            {
                de.FileName = NameFrom(r, de.FileName);
                de.SavePath = Path.Combine(dir, de.FileName);
                long total = r.ContentLength, done = 0;
                using (Stream src = r.GetResponseStream())
                using (FileStream dst = File.Create(de.SavePath))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        // The multiply happens in long before the divide, so large files do not
                        // overflow. For example, 50 MB done of 200 MB reports 25.
                        report(Status(done, total), total > 0 ? (int)(done * 100 / total) : 0);
                    }
                }
                return total;
            }
        }

        private static void Ranged(string url, string path, long length, int parts, Action<string, int> report)
        {
            // The file is created at its full length first, so every part can write at its own
            // offset into space that already exists.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                fs.SetLength(length);
            long done = 0;
            long size = length / parts;
            Task[] tasks = new Task[parts];
            for (int i = 0; i < parts; i++)
            {
                // For example, length 1,000,000 with 3 parts gives size 333,333 and the ranges
                // 0–333332, 333333–666665 and 666666–999999. The last part takes any remainder.
                long from = i * size, to = (i == parts - 1) ? length - 1 : from + size - 1;
                tasks[i] = Task.Run(delegate
                {
                    HttpWebRequest req = Request(url);
                    req.AddRange(from, to);
                    // Raises the per-host connection limit to at least parts, so the range
                    // requests run concurrently instead of queuing for a free connection.
                    req.ServicePoint.ConnectionLimit = Math.Max(req.ServicePoint.ConnectionLimit, parts);
                    using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                    {
                        // A plain 200 response means the server ignored Range and would send the
                        // whole file into this slice, so it is rejected.
                        if (r.StatusCode != HttpStatusCode.PartialContent) throw new IOException("服务器未按分段返回");
                        using (Stream src = r.GetResponseStream())
                        using (FileStream dst = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            dst.Position = from;
                            byte[] buf = new byte[65536];
                            int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                            {
                                dst.Write(buf, 0, n);
                                // The shared counter is updated atomically because several tasks
                                // add to it at once. report may therefore be called from several
                                // threads.
                                long d = Interlocked.Add(ref done, n);
                                report(Status(d, length), (int)(d * 100 / length));
                            }
                        }
                    }
                });
            }
            try { Task.WaitAll(tasks); }
            catch (AggregateException ae) { throw ae.InnerExceptions[0]; }
        }

        private static HttpWebRequest Request(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Timeout covers getting the response, while ReadWriteTimeout covers each stream read.
            // Both are 30 s.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "Mozilla/5.0";
            return req;
        }

        private static string Status(long done, long total)
        {
            // Shows "?" for the total when the length is unknown.
            return string.Format("已下载 {0} / {1}", DownloadEntry.Human(done), total > 0 ? DownloadEntry.Human(total) : "?");
        }

        private static string NameFrom(HttpWebResponse r, string fallback)
        {
            string cd = r.Headers["Content-Disposition"];
            int at = cd == null ? -1 : cd.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return fallback;
            // Takes the text after "filename=" up to the next ';' and strips spaces and quotes.
            // Path.GetFileName then drops any directory part, so filename="a/b.zip" becomes
            // "b.zip".
            string name = Path.GetFileName(cd.Substring(at + 9).Split(';')[0].Trim().Trim('"'));
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        private static string NameFromUrl(string url)
        {
            try
            {
                // Uses the last path segment, unescaped, so ".../a%20b.zip" gives "a b.zip". A bad
                // URL or a path ending in '/' falls back to download.bin.
                string name = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            return "download.bin";
        }
    }
}
