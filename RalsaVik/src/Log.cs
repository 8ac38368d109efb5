/*
 * Appends timestamped lines to app.log next to the executable, falling back to a file in the temp
 * folder when that one cannot be written.
 */
using System;
using System.IO;
using System.Text;

namespace RalsaVik
{
    internal static class Log
    {
        static string _path;
        public static string FilePath { get { return _path; } }

        public static void Init()
        {
            try { _path = Path.Combine(HostProgram.BaseDir(), "app.log"); File.AppendAllText(_path, string.Empty); }
            catch
            {
                try { _path = Path.Combine(Path.GetTempPath(), "GalteTorSearch.log"); } catch { _path = null; }
            }
        }

        public static void Write(string text)
        {
            // Before Init, or when no path could be set, Write does nothing; failed appends are
            // dropped silently.
            if (_path == null) return;
            try { File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }
    }
}
