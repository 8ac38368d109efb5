/*
 * Opts the process into per-monitor DPI awareness and keeps a logical-to-physical pixel factor for
 * sizing UI. Enable tries three Windows APIs from newest to oldest and stops at the first that
 * succeeds; Probe reads the screen's horizontal DPI into the shared static Scale, which Px
 * applies.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// 卸载程序的 DPI 感知：声明 Per-Monitor V2，避免系统级位图放大而变糊。
internal static class Dpi
{
    // Per-Monitor V2：DPI_AWARENESS_CONTEXT 是句柄类型，取值 (IntPtr)-4。
    // 不支持时回退到 SHCore.SetProcessDpiAwareness(PROCESS_PER_MONITOR_DPI_AWARE=2)，
    // 再回退到系统级感知。已创建的窗口不受影响 —— 必须最先调用。
    private static readonly IntPtr PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("shcore.dll")]
    private static extern int SetProcessDpiAwareness(int value);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    // 逻辑像素到物理像素的换算比例
    public static float Scale = 1f;

    /// <summary>
    /// At Scale 1.5, Px(10) gives 15, while Px(5) gives 7.5 and Px(3) gives 4.5, which Math.Round's
    /// round-to-even default turns into 8 and 4.
    /// </summary>
    public static int Px(int logical)
    {
        return (int)Math.Round(logical * Scale);
    }

    public static void Enable()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2))
            {
                return;
            }
        }
        catch { }
        try
        {
            // This API returns an HRESULT, so only 0 counts as success; a missing DLL throws and
            // is swallowed.
            if (SetProcessDpiAwareness(2) == 0)
            {
                // PROCESS_PER_MONITOR_DPI_AWARE(2)
                return;
            }
        }
        catch { }
        try
        {
            SetProcessDPIAware();
        }
        catch { }
    }

    // 用系统 DPI 设备能力（LOGPIXELSX=88）计算缩放率。
    public static void Probe()
    {
        try
        {
            IntPtr dc = GetDC(IntPtr.Zero);
            if (dc != IntPtr.Zero)
            {
                int dpi = GetDeviceCaps(dc, 88);
                ReleaseDC(IntPtr.Zero, dc);
                // A non-positive DPI leaves Scale as it was; 120 DPI gives 1.25.
                if (dpi > 0) { Scale = dpi / 96f; }
            }
        }
        catch { Scale = 1f; }
    }
}
