/*
 * Shared test plumbing: it finds the repository and its Release builds, makes temp folders, copies
 * trees, starts executables under mono, polls with timeouts, reads files that another process
 * still holds open, and reaches private members by reflection. Site is a throwaway HTTP page
 * server on a free loopback port. The assembly attribute turns off xUnit's parallel runs, so tests
 * that launch processes, bind ports or write the registry run one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Helpers
    {
        public static string Repo
        {
            get
            {
                // The search walks up from the test assembly's folder to the first folder holding
                // Program.sln. If none is found, d becomes null past the root and Path.Combine
                // throws ArgumentNullException.
                string d = Path.GetDirectoryName(typeof(Helpers).Assembly.Location);
                while (!File.Exists(Path.Combine(d, "Program.sln"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        /// <summary>
        /// For example, Build("RalsaVik") gives &lt;repo&gt;/RalsaVik/bin/Release/net48.
        /// </summary>
        public static string Build(string part) { return Path.Combine(Repo, part, "bin", "Release", "net48"); }

        public static string TempDir()
        {
            // The name is t- followed by the first 8 hex digits of a new GUID, such as t-3f2a9c1b.
            string d = Path.Combine(Path.GetTempPath(), "t-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CopyTree(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut after from plus one separator, so from must not end in
                // a separator. For example, from /a/b and file /a/b/x/y.dll give x/y.dll under to.
                string dst = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                CopyFile(f, dst);
            }
        }

        // Not File.Copy: here Mono's native CopyFile under it was seen to hang at full CPU.
        public static void CopyFile(string from, string to)
        {
            File.WriteAllBytes(to, File.ReadAllBytes(from));
        }

        // Starts "mono exe args" in dir; the caller waits or kills.
        public static Process Start(string exe, string args, string dir, string tmp = null, string home = null)
        {
            // The exe path is quoted, but args are appended exactly as given, so the caller must
            // quote any argument that contains spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            if (tmp != null) psi.EnvironmentVariables["TMPDIR"] = tmp;
            if (home != null) psi.EnvironmentVariables["HOME"] = home;
            Process p = Process.Start(psi);
            // Stdout is redirected and drained asynchronously into an empty handler, so the child
            // cannot block on a full pipe. Stderr is not redirected.
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
            return p;
        }

        public static bool WaitFor(Func<bool> cond, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                // A condition that throws counts as not met. It is checked every 100 ms, so 20000
                // ms gives about 200 checks before false is returned.
                try { if (cond()) return true; } catch { }
                Thread.Sleep(100);
            }
            return false;
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            // Sharing ReadWrite and Delete lets the file be read while the browser still has it
            // open for writing. A missing file reads as an empty string.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8)) return sr.ReadToEnd();
        }

        public static object Call(object target, string method, params object[] args)
        {
            // target may be a Type, which calls a static method. The first method with that name
            // and argument count is taken, so overloads with the same count are not told apart by
            // type.
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static object Field(object target, string name)
        {
            // Only instance fields declared on the runtime type itself are found, not private ones
            // of base classes. An unknown name makes GetField return null, and GetValue then
            // throws NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static int FreePort()
        {
            // Binding port 0 has the system pick a free loopback port, which is read and then
            // released for the caller to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    // A page server on 127.0.0.1 for the tests; handle(ctx) writes each answer.
    internal sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;

        public Site(Action<HttpListenerContext> handle)
        {
            // The URL ends in a slash, as HttpListener prefixes require.
            Url = "http://127.0.0.1:" + Helpers.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop ends when GetContext throws after Dispose stops the listener. Each
            // request runs on its own background thread. If the handler throws, the response is
            // aborted, so the client sees a dropped connection instead of a reply.
            new Thread(delegate()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    new Thread(delegate()
                    {
                        try { handle(ctx); ctx.Response.Close(); } catch { try { ctx.Response.Abort(); } catch { } }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static Site Pages()
        {
            return new Site(ctx =>
            {
                // For example, /file-report gives the name file-report, an attachment named
                // file-report.bin, and a page titled Page file-report.
                string name = ctx.Request.Url.AbsolutePath.Trim('/');
                if (name.StartsWith("file-"))
                    ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + ".bin\"");
                Send(ctx, "<html><head><title>Page " + name + "</title></head><body>" + name + "</body></html>");
            });
        }

        public static void Send(HttpListenerContext ctx, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            // The length is set before writing, so the response is sent with a Content-Length
            // header instead of in chunks.
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Errors from Stop and Close are ignored, so disposing a Site twice does not throw.
        /// </summary>
        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
