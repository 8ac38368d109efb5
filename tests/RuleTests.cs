/*
 * Tests the lower-level routines the browser's jobs use: the tab-separated record store for
 * downloads and history, version comparison, the multi-part downloader against a local HTTP site,
 * and ProxyCore's refusal to start without a core. The downloader tests share BlobSite, which
 * serves a fixed byte pattern whole or in byte ranges and counts the ranged requests it answers.
 * Each test works in its own temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RalsaVik;
using Xunit;

namespace Tests
{
    // The rules the browser's jobs rest on: records, versions, the downloader, the core's start.
    public class RuleTests
    {
        [Fact]
        public void RecordStoreEscapesSeparatorsAndSkipsBadLines()
        {
            string file = Path.Combine(Helpers.TempDir(), "downloads.tsv");
            // A file that does not exist yet loads as an empty list.
            Assert.Empty(RecordStore.LoadDownloads(file));
            // The fields include a tab and a CRLF because records are stored as tab-separated
            // lines.
            var list = new List<DownloadEntry> {
                new DownloadEntry { FileName = "a\tb.zip", Url = "http://x/a", SavePath = "/d/a\r\nb.zip", Time = "01-02 03:04", Bytes = 42, Success = true },
                new DownloadEntry { FileName = "c", Url = "u", SavePath = "p", Time = "t", Success = false, Note = "中断" } };
            RecordStore.SaveDownloads(file, list);
            // Two malformed lines are added: one with only two fields, and one whose byte count is
            // NaN; loading must skip both and keep the two good records.
            File.AppendAllText(file, "only\ttwo\r\nx\tu\tp\tt\tNaN\t1\t\r\n");
            var back = RecordStore.LoadDownloads(file);
            Assert.Equal(2, back.Count);
            // Each tab inside a field comes back as one space.
            Assert.Equal("a b.zip", back[0].FileName);
            // CR and LF each become one space, so "\r\n" turns into two spaces.
            Assert.Equal("/d/a  b.zip", back[0].SavePath);
            Assert.Equal(42, back[0].Bytes);
            Assert.True(back[0].Success);
            // A Note that was never set must load as null, not as an empty string.
            Assert.Null(back[0].Note);
            Assert.False(back[1].Success);
            Assert.Equal("中断", back[1].Note);

            string hist = Path.Combine(Helpers.TempDir(), "history.tsv");
            RecordStore.SaveBrowse(hist, new List<BrowseEntry> { new BrowseEntry { Url = "http://x", Title = "T\t1", Time = "t" } });
            Assert.Equal("T 1", RecordStore.LoadBrowse(hist).Single().Title);
        }

        [Fact]
        public void CompareVersionComparesNumbersPartByPart()
        {
            // Parts are compared as numbers: 10 > 9 in the third part, whereas a plain string
            // comparison would put "2.0.10" before "2.0.9".
            Assert.True(UpdateChecker.CompareVersion("2.0.10", "2.0.9") > 0);
            // The second part decides this case: 0 < 1, and the shorter version is still the
            // greater one.
            Assert.True(UpdateChecker.CompareVersion("2.0.8", "2.1") < 0);
            // Missing parts count as zero, so "2.0" equals "2.0.0".
            Assert.Equal(0, UpdateChecker.CompareVersion("2.0", "2.0.0"));
        }

        /// <summary>
        /// 3 MiB + 123 bytes, so the length does not divide evenly into 8 parts. The pattern i*7 %
        /// 251 repeats every 251 bytes (i = 251 gives 1757 % 251 = 0), so a range written at the
        /// wrong offset shows up as wrong bytes.
        /// </summary>
        static readonly byte[] Blob = Enumerable.Range(0, 3 * 1024 * 1024 + 123).Select(i => (byte)(i * 7 % 251)).ToArray();

        // Serves Blob at /setup.exe, in ranges when ranges is true; counts the ranged requests.
        static Site BlobSite(bool ranges, int[] rangedHits)
        {
            return new Site(ctx =>
            {
                // Every other path gets a 404, which the failure test relies on.
                if (ctx.Request.Url.AbsolutePath != "/setup.exe") { ctx.Response.StatusCode = 404; return; }
                // Ranges are advertised only in ranged mode, so the downloader has to fall back
                // when they are missing.
                if (ranges) ctx.Response.AddHeader("Accept-Ranges", "bytes");
                string range = ctx.Request.Headers["Range"];
                long from = 0, to = Blob.Length - 1;
                if (ranges && range != null)
                {
                    Interlocked.Increment(ref rangedHits[0]);
                    // Substring(6) removes the "bytes=" prefix, and the rest is read in the closed
                    // form from-to.
                    string[] r = range.Substring(6).Split('-');
                    from = long.Parse(r[0]); to = long.Parse(r[1]);
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + Blob.Length);
                }
                // Content-Length is set for HEAD requests as well, so a HEAD reports the full size
                // without sending a body.
                ctx.Response.ContentLength64 = to - from + 1;
                if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(Blob, (int)from, (int)(to - from + 1));
            });
        }

        [Fact]
        public void MultiDownloaderSplitsIntoRangesAndFallsBackToOneStream()
        {
            // Each case runs once with range support and once without it.
            foreach (bool ranges in new[] { true, false })
            {
                int[] hits = new int[1];
                string dir = Helpers.TempDir();
                using (var site = BlobSite(ranges, hits))
                {
                    // Asks for 8 parts.
                    DownloadEntry de = MultiDownloader.DownloadAsync(site.Url + "setup.exe", dir, 8, null).Result;
                    Assert.True(de.Success, de.Note);
                    Assert.Equal(Path.Combine(dir, "setup.exe"), de.SavePath);
                    Assert.Equal(Blob.Length, de.Bytes);
                    Assert.Equal(Blob, File.ReadAllBytes(de.SavePath));
                    // With ranges there must be exactly one ranged request per part, and without
                    // them none.
                    Assert.Equal(ranges ? 8 : 0, hits[0]);
                }
            }
        }

        [Fact]
        public void MultiDownloaderReportsAFailureInItsNoteAndKeepsAnEarlierFile()
        {
            string dir = Helpers.TempDir();
            string kept = Path.Combine(dir, "missing.exe");
            // An earlier file with the same name as the target must survive the failed download.
            File.WriteAllText(kept, "earlier download");
            using (var site = BlobSite(true, new int[1]))
            {
                DownloadEntry de = MultiDownloader.DownloadAsync(site.Url + "missing.exe", dir, 8, null).Result;
                Assert.False(de.Success);
                Assert.Contains("404", de.Note);
                // The folder may hold only the earlier file afterwards, so a failed download must
                // leave no partial or temporary file.
                Assert.Equal(new[] { kept }, Directory.GetFiles(dir));
                Assert.Equal("earlier download", File.ReadAllText(kept));
            }
        }

        [Fact]
        public void ProxyCoreRefusesWithoutACore()
        {
            string err;
            // A fresh temp folder has no core, so Start must refuse and name the missing
            // executable.
            Assert.False(ProxyCore.Start(Helpers.TempDir(), Presets.Get(0).Outbound, "t", out err));
            Assert.Contains("sing-box.exe", err);
            Assert.False(ProxyCore.Running);
        }
    }
}
