/*
 * Puts the process into the highest DPI awareness mode the system accepts, and measures the screen
 * DPI so that layout numbers written for 96 DPI can be turned into pixels. Probe stores the ratio
 * in the shared Scale field, and Px multiplies by it. Until Probe succeeds, Scale stays 1 and Px
 * returns its input unchanged.
 */
using System;
using System.Runtime.InteropServices;

// 高 DPI 支持：让程序的窗口按系统缩放（如 150%）原生渲染 / 显示。
static class Dpi
{
    // DPI 感知模式句柄：-4 = DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
    // （Win10 1703+ 支持；表单窗口、字体、图标均按真实 DPI 渲染）
    static readonly IntPtr PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    // 设置感知模式：优先 V2，失败回退 Per-Monitor（Win 8.1），再回退 System（Vista+）
    public static void Enable()
    {
        // Each step has its own try because on older Windows the DLL or export is absent and the
        // call throws rather than returning false. A success returns at once, so later fallbacks
        // never run.
        try { if (SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2)) return; } catch { }
        try { if (SetProcessDpiAwareness(2) == 0) return; } catch { } // 0=成功 2=Per-Monitor
        try { SetProcessDPIAware(); } catch { }
    }

    // 按系统真实 DPI 计算缩放比（如 1.5）；做界面微调时参考
    public static float Scale = 1f;
    public static void Probe()
    {
        try
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            if (hdc != IntPtr.Zero)
            {
                int dpi = GetDeviceCaps(hdc, 88); // LOGPIXELSX
                ReleaseDC(IntPtr.Zero, hdc);
                // Example: 144 DPI gives 144 / 96 = 1.5. A zero or negative reading leaves Scale
                // at its previous value.
                if (dpi > 0) Scale = dpi / 96f;
            }
        }
        catch { Scale = 1f; }
    }

    // 逻辑坐标（基于 96 DPI）→ 真实像素
    public static int Px(int logical)
    {
        // Example: with Scale 1.5, Px(10) gives 15, while Px(7) gives 10.5, which Math.Round
        // rounds to even, so 10.
        return (int)Math.Round(logical * Dpi.Scale);
    }

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]
    static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")]
    static extern int GetDeviceCaps(IntPtr hdc, int index);
}
