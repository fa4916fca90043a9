using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace WELVORO.Windows.QuickCapture;

internal static class CaptureNative
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseData
    {
        public Point Point;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nint Extra;
    }

    /// <summary>Mouse messages the low-level hook passes to QuickCaptureService.</summary>
    internal const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;

    internal delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] internal static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumChildProc callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, System.Text.StringBuilder name, int maximum);
    private delegate bool EnumChildProc(nint window, nint parameter);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] internal static extern nint MonitorFromPoint(Point point, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int kind, out uint x, out uint y);
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint SetWindowsHookEx(int kind, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] internal static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandle(string name);
    [DllImport("dwmapi.dll")] internal static extern int DwmFlush();
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Collects embedded browser render panes under the source window, stopping after 256 visited
    /// children or 16 matches.
    /// </summary>
    internal static IReadOnlyList<nint> BrowserTextWindows(nint source)
    {
        var result = new List<nint>();
        int visited = 0;
        EnumChildWindows(source, (window, _) =>
        {
            var name = new System.Text.StringBuilder(64);
            GetClassName(window, name, name.Capacity);
            if (name.ToString() == "Chrome_RenderWidgetHostHWND")
                result.Add(window);
            // Returning false ends enumeration, which bounds the walk on deep window trees.
            return ++visited < 256 && result.Count < 16;
        }, 0);
        return result;
    }

    /// <summary>
    /// Virtual keys 1, 2, 4, 5 and 6 are the mouse buttons; the high bit means held down now.
    /// </summary>
    internal static bool ButtonsDown => new[] { 1, 2, 4, 5, 6 }.Any(key => (GetAsyncKeyState(key) & 0x8000) != 0);

    /// <summary>
    /// Returns the monitor scale relative to 96 DPI, so 144 DPI gives 1.5; any failure falls back
    /// to 1.
    /// </summary>
    internal static double Scale(Point point)
    {
        return GetDpiForMonitor(MonitorFromPoint(point, 2), 0, out var x, out _) is 0 ? x / 96.0 : 1;
    }

    /// <summary>
    /// Places the window topmost (after = -1) at the given screen rectangle in physical pixels.
    /// </summary>
    internal static void Place(Window window, Rectangle screen, bool fullScreen)
    {
        // NoActivatePosition keeps activation off; the extra NoSize keeps the current size unless
        // full screen.
        var flags = Native.Win32.NoSize | Native.Win32.NoActivatePosition;
        if (fullScreen)
            flags = Native.Win32.NoActivatePosition;
        _ = SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), -1, screen.X, screen.Y, screen.Width, screen.Height, flags);
    }
}
