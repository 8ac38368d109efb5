/*
 * Tests the proxy side of the browser: copying a core executable into a base directory, switching
 * proxy modes through the shared Browser window's chrome commands, and checking config.ini, the
 * core's generated config.json and the ProxyCore state. ProxyCore is used through static members,
 * so a core left running would be seen by every later test, and each test that starts one stops it
 * in a finally block. One test sends a request to the core over a raw TCP socket, and the last two
 * cover the failure paths of auto selection and core installation.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using RalsaVik;
using Xunit;

namespace Tests
{
    // The proxy settings, with the sing-box stand-in where CoreInstaller puts the real core.
    public class ProxyTests
    {
        /// <summary>
        /// Path of the core executable produced by Helpers.Build from the stubs project.
        /// </summary>
        static string SingBox { get { return Path.Combine(Helpers.Build("stubs/sing-box"), "sing-box.exe"); } }

        static void PutCore(string baseDir)
        {
            // The core folder is created first so the copy has an existing target directory.
            Directory.CreateDirectory(Path.Combine(baseDir, "core"));
            Helpers.CopyFile(SingBox, Path.Combine(baseDir, "core", "sing-box.exe"));
        }

        [Fact]
        public void UsePresetStartsTheCoreAndDirectStopsIt()
        {
            var b = Browser.Open();
            // The window's own base directory is used rather than a temp folder, so the usepreset
            // command finds the core where the window looks for it.
            string baseDir = HostProgram.BaseDir();
            PutCore(baseDir);
            try
            {
                b.Command("usepreset", "1");
                // The command completes asynchronously, so config.ini is polled for up to 20
                // seconds, and its text becomes the failure message.
                Assert.True(Helpers.WaitFor(() => b.File("config.ini").Contains("proxy_mode=preset"), 20000), b.File("config.ini"));
                Assert.True(ProxyCore.Running);
                // Preset mode must write proxy_enabled followed directly by a proxy_server line
                // that points at the core's local port, with CRLF line endings.
                Assert.Contains("proxy_enabled=1\r\nproxy_server=http://127.0.0.1:" + ProxyCore.Port + "\r\n", b.File("config.ini"));
                // Preset 1's outbound must be the only entry in the outbounds array of the core's
                // config.json.
                Assert.Contains("\"outbounds\":[" + Presets.Get(1).Outbound + "]", File.ReadAllText(Path.Combine(baseDir, "core", "config.json")));

                b.Command("direct");
                Assert.True(Helpers.WaitFor(() => !ProxyCore.Running, 10000));
                Assert.Contains("proxy_mode=direct", b.File("config.ini"));
            }
            finally { ProxyCore.Stop(); Directory.Delete(Path.Combine(baseDir, "core"), true); }
        }

        [Fact]
        public void CoreWithADirectOutboundServesALocalPage()
        {
            // A temp folder keeps this core apart from the window's base directory.
            string baseDir = Helpers.TempDir();
            PutCore(baseDir);
            string seen = null;
            // The origin records the Connection header it receives, so the test can see how the
            // core rewrote the request.
            using (var site = new Site(ctx => { seen = ctx.Request.Headers["Connection"]; Site.Send(ctx, "through the core"); }))
            {
                string err;
                // Start returns false and puts a message in err on failure, and that message
                // becomes the assertion text.
                Assert.True(ProxyCore.Start(baseDir, "{\"type\":\"direct\",\"tag\":\"direct\"}", "direct", out err), err);
                try
                {
                    // as a client configured with the proxy asks for a page (Mono bypasses it for loopback)
                    using (var tcp = new TcpClient("127.0.0.1", ProxyCore.Port))
                    {
                        var s = tcp.GetStream();
                        // An absolute URL in the request line is what a client sends to an HTTP
                        // proxy, and Proxy-Connection: keep-alive is the header the core is
                        // expected to rewrite.
                        byte[] ask = Encoding.ASCII.GetBytes("GET " + site.Url + "page HTTP/1.1\r\nHost: 127.0.0.1\r\nProxy-Connection: keep-alive\r\n\r\n");
                        s.Write(ask, 0, ask.Length);
                        // ReadToEnd returns only once the connection closes, so this read depends
                        // on the response ending the connection.
                        string answer = new StreamReader(s).ReadToEnd();
                        Assert.StartsWith("HTTP/1.1 200", answer);
                        Assert.EndsWith("through the core", answer);
                    }
                    Assert.Equal("close", seen);                  // the core's rewrite of the request
                }
                finally { ProxyCore.Stop(); }
            }
        }

        [Fact]
        public void UseAutoFailsWhileNoPresetAnswers()
        {
            var b = Browser.Open();
            b.Command("useauto");
            // _proxyBusy stays true while auto selection probes the presets; the test waits up to
            // 30 seconds for it to clear.
            Assert.True(Helpers.WaitFor(() => !(bool)b.Field("_proxyBusy"), 30000));
            Assert.DoesNotContain("proxy_mode=auto", b.File("config.ini"));
            Assert.False(ProxyCore.Running);
            string err;
            // Calling StartAuto directly must fail in the same way and name the failure in err.
            Assert.False(ProxyCore.StartAuto(Helpers.TempDir(), out err));
            Assert.Equal("所有预设节点都无法连接", err);
        }

        [Fact]
        public void DownloadCoreEndsWithTheDownloadersErrorAndNoCore()
        {
            string baseDir = Helpers.TempDir();
            // A null second argument is passed, and the returned string is expected to hold the
            // downloader's error text.
            string err = CoreInstaller.Install(baseDir, null);
            Assert.NotEqual("", err);
            // After a failed install, Detect must not report a core.
            Assert.False(CoreInstaller.Detect(baseDir));
        }
    }
}
