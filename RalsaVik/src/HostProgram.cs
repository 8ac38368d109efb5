/*
 * Entry point for the process. It turns on DPI awareness, starts file logging and sends unhandled
 * exceptions from both the AppDomain and the UI thread into that log. It then either runs the
 * headless page check when /verify is given, or builds and runs the main browser window. Building
 * the window is wrapped on its own, so a failure there shows a message pointing at app.log and
 * does not end in an unhandled crash. BaseDir returns the executable's folder, which the log and
 * the window use to place their files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RalsaVik
{
    internal static class HostProgram
    {
        static UnhandledExceptionEventHandler _onDomain;
        static ThreadExceptionEventHandler _onThread;

        [STAThread]
        static void Main(string[] args)
        {
            Dpi.Enable();
            Dpi.Probe();

            Log.Init();
            _onDomain = delegate(object s, UnhandledExceptionEventArgs e)
            {
                Log.Write("UNHANDLED (domain): " + e.ExceptionObject);
            };
            AppDomain.CurrentDomain.UnhandledException += _onDomain;
            _onThread = delegate(object s, ThreadExceptionEventArgs e)
            {
                Log.Write("UNHANDLED (thread): " + e.Exception);
            };
            Application.ThreadException += _onThread;
            // With CatchException, an exception on the UI thread raises
            // Application.ThreadException, which the handler above logs, and the message loop
            // keeps running. This mode must be set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Log.Write("--- start pid=" + Process.GetCurrentProcess().Id + " ---");

            // Headless self-test: /verify [reportPath]
            for (int ai = 0; ai < args.Length; ai++)
            {
                if (!string.Equals(args[ai], "/verify", StringComparison.OrdinalIgnoreCase)) continue;
                // The argument after /verify becomes the report path unless it starts with '/'. So
                // "/verify /nosplash" still writes to the default file in the temp folder.
                string report = (ai + 1 < args.Length && !args[ai + 1].StartsWith("/"))
                    ? args[ai + 1]
                    : Path.Combine(Path.GetTempPath(), "galtetor-verify.txt");
                try { PageVerifier.Run(report); }
                catch (Exception ex) { Log.Write("VERIFY FAILED: " + ex); }
                // Returning here means /verify never opens the main window. The verifier runs its
                // own message loop inside PageVerifier.Run.
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string[] cargs = Environment.GetCommandLineArgs();
                HostWindow f;
                bool nosplash = false;
                // Environment.GetCommandLineArgs also holds the executable path at index 0. The
                // match ignores case, and /nosplash counts in any position.
                for (int i = 0; i < cargs.Length; i++)
                {
                    if (string.Equals(cargs[i], "/nosplash", StringComparison.OrdinalIgnoreCase)) nosplash = true;
                }
                try { f = new HostWindow(!nosplash); }
                catch (Exception ex)
                {
                    Log.Write("WINDOW BUILD FAILED: " + ex);
                    MessageBox.Show("薯条搜索 启动失败：\r\n\r\n" + ex.Message
                        + "\r\n\r\n详细信息已写入程序目录下的 app.log。", "薯条搜索 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Application.Run(f);
                Log.Write("--- clean exit ---");
            }
            catch (Exception ex)
            {
                Log.Write("FATAL: " + ex);
                MessageBox.Show(ex.ToString(), "薯条搜索 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Folder of the running assembly. Log.Init, HostWindow and PageVerifier build their file
        /// paths from it.
        /// </summary>
        public static string BaseDir()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
