/*
 * Returns the version string of an installed WebView2 runtime, or null if none is found. It checks
 * the EdgeUpdate client registry keys first and then the runtime install folders on disk.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace RalsaVik
{
    internal static class RuntimeLocator
    {
        public static string Find()
        {
            string[] keys = new[] {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" };
            RegistryKey[] bases = new[] { Registry.LocalMachine, Registry.CurrentUser };
            for (int b = 0; b < bases.Length; b++)
            {
                for (int k = 0; k < keys.Length; k++)
                {
                    try
                    {
                        using (RegistryKey key = bases[b].OpenSubKey(keys[k]))
                        {
                            if (key == null) continue;
                            object pv = key.GetValue("pv");
                            if (pv != null)
                            {
                                string version = Convert.ToString(pv);
                                if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return version;
                            }
                        }
                    }
                    catch { }
                }
            }
            try
            {
                string[] roots = new[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\EdgeWebView\Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\EdgeWebView\Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\EdgeWebView\Application") };
                for (int r = 0; r < roots.Length; r++)
                {
                    if (!Directory.Exists(roots[r])) continue;
                    string[] dirs = Directory.GetDirectories(roots[r]);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        // In the folder fallback, each subfolder name is taken as the version, and
                        // the first one holding msedgewebview2.exe is returned. When several
                        // exist, the order in which GetDirectories lists them decides which one
                        // wins.
                        if (File.Exists(Path.Combine(dirs[i], "msedgewebview2.exe"))) return Path.GetFileName(dirs[i]);
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
