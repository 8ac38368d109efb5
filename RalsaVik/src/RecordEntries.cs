/*
 * Plain records for the browsing history and download entries that HostWindow keeps in memory,
 * saves and displays.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalsaVik
{
    internal sealed class BrowseEntry { public string Url; public string Title; public string Time; }

    internal sealed class DownloadEntry
    {
        public string FileName;
        public string Url;
        public string SavePath;
        public string Time;
        public long Bytes;
        public bool Success;
        public string Note;

        public string Display
        {
            get { return (Success ? "✔ " : "✖ ") + FileName + "  (" + Human(Bytes) + ")" + (Note != null ? "  " + Note : ""); }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024, stopping at GB. For example, 1536000
        /// becomes 1500 and then about 1.46, shown as "1.5 MB". Zero or negative gives "0 B".
        /// </summary>
        public static string Human(long b)
        {
            if (b <= 0) return "0 B";
            string[] u = new[] { "B", "KB", "MB", "GB" };
            double v = b;
            int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0") + " " + u[i];
        }
    }
}
