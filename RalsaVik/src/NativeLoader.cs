/*
 * Locates WebView2Loader.dll for the current process bitness and loads it ahead of the WebView2
 * wrapper. Find checks a fixed list of folders under the base directory and returns the first file
 * that exists, or null. Register adds that file's folder to the DLL search path and then loads the
 * file by its full path, so a later load by name resolves to the same file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RalsaVik
{
    internal static class NativeLoader
    {
        const string FileName = "WebView2Loader.dll";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string path);

        public static string[] Candidates(string baseDir)
        {
            string arch = Environment.Is64BitProcess ? "x64" : "x86";
            return new[]
            {
                Path.Combine(baseDir, "runtimes", "win-" + arch, "native", FileName),
                Path.Combine(baseDir, "runtimes", "win-" + arch, "native", "Microsoft.Web.WebView2.Core.dll"),
                Path.Combine(baseDir, FileName),
                Path.Combine(baseDir, arch, FileName),
                Path.Combine(baseDir, "WebView2", FileName)
            };
        }

        public static string Find(string baseDir)
        {
            string[] candidates = CandidateFiles(baseDir);
            // The first match wins, so the copy under runtimes\win-<arch>\native takes priority
            // over one next to the executable.
            for (int i = 0; i < candidates.Length; i++) if (File.Exists(candidates[i])) return candidates[i];
            return null;
        }

        public static string[] CandidateFiles(string baseDir)
        {
            string arch = Environment.Is64BitProcess ? "x64" : "x86";
            return new[]
            {
                Path.Combine(new[] { baseDir, "runtimes", "win-" + arch, "native", FileName }),
                Path.Combine(baseDir, FileName),
                Path.Combine(baseDir, arch, FileName),
                Path.Combine(baseDir, "WebView2", FileName)
            };
        }

        public static void Register(string fullPath)
        {
            // Failures of either step are swallowed. If the loader still cannot be loaded, this
            // surfaces later as DllNotFoundException, which OnLoaded turns into a message.
            try { SetDllDirectory(Path.GetDirectoryName(fullPath)); } catch { }
            Preload(fullPath);
        }

        static bool Preload(string fullPath)
        {
            try { return LoadLibraryW(fullPath) != IntPtr.Zero; }
            catch { return false; }
        }
    }
}
