/*
 * Wraps user32 and shcore calls for cursor position, monitor geometry, window placement and
 * extended window styles. Checked calls turn a failed return into a Win32Exception built from the
 * last error. Monitor lookups pass flag 2, which selects the nearest monitor, so a point off every
 * screen still resolves. BottomLeftTriggerArea builds a square zone in a monitor's bottom-left
 * corner, scaled by the display scale and returned with a matching exit buffer. SetPassiveStyles
 * makes a window non-activating and optionally click-through.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace WELVORO.Windows.Native;
internal static class Win32
{
    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
    /// <summary>
    /// Size must hold the struct's byte size before GetMonitorInfo is called, which ReadMonitor
    /// sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }
    internal const int GwlExStyle = -20; internal const long NoActivate = 0x08000000, ToolWindow = 0x00000080, Transparent = 0x00000020; internal const uint NoSize = 0x0001, NoZOrder = 0x0004, NoActivatePosition = 0x0010;
    /// <summary>Win32 hit-test codes and the window messages PassiveWindow handles.</summary>
    internal const int HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
    /// <summary>
    /// MaNoActivate is the reply to WmMouseActivate that lets a click go through without activating
    /// the window.
    /// </summary>
    internal const int WmDisplayChange = 0x007E, WmMouseActivate = 0x0021, MaNoActivate = 3, WmEnterSizeMove = 0x0231, WmExitSizeMove = 0x0232, WmCaptureChanged = 0x0215, WmSysCommand = 0x0112;
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] internal static extern bool GetPhysicalCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey); [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowRect(nint window, out Rect rect); [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] internal static extern nint MonitorFromPoint(Point point, uint flags);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)] private static extern nint GetWindowLongPtr(nint window, int index); [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint window);
    /// <summary>
    /// Scale comes back as a percentage such as 100, 125 or 150.
    /// </summary>
    [DllImport("shcore.dll")] private static extern int GetScaleFactorForMonitor(nint monitor, out int scale);
    internal static Rect WorkArea(Point point) => ReadMonitor(point).Work;
    internal static Rect BottomLeftTriggerArea(Point point, out int exitBuffer, out Rect monitorBounds) { var info = ReadMonitor(point); monitorBounds = info.Monitor; GetScaleFactorForMonitor(MonitorFromPoint(point, 2), out var scale); exitBuffer = CornerExitBuffer(scale); return BottomLeftTriggerArea(info, scale); }
    /// <summary>
    /// Right and Bottom are exclusive edges, so the clamp stops one pixel short. On a monitor
    /// spanning 0 to 1920, X = 2000 becomes 1919.
    /// </summary>
    internal static Point ConstrainToMonitor(Point point, Rect monitorBounds) => new() { X = Math.Clamp(point.X, monitorBounds.Left, monitorBounds.Right - 1), Y = Math.Clamp(point.Y, monitorBounds.Top, monitorBounds.Bottom - 1) };
    /// <summary>
    /// Gives 12 pixels at 100% scale, and any scale below 100 counts as 100. At 150% the result is
    /// ceil(18.0) = 18.
    /// </summary>
    internal static int CornerExitBuffer(int scalePercent) => (int)Math.Ceiling(12 * Math.Max(100, scalePercent) / 100d);
    /// <summary>
    /// The side length is 48 pixels times the scale, raised to the height of any bottom taskbar and
    /// capped at the monitor's shorter side. For a 1920x1080 monitor at 125% with a work area
    /// ending at 1040, requested is 60 and the taskbar is 40, so the zone is Left 0 to 60 and Top
    /// 1020 to 1080.
    /// </summary>
    internal static Rect BottomLeftTriggerArea(MonitorInfo info, int scalePercent)
    { var requested = (int)Math.Ceiling(48 * Math.Max(100, scalePercent) / 100d); var extent = Math.Max(requested, Math.Max(0, info.Monitor.Bottom - info.Work.Bottom)); extent = Math.Min(extent, Math.Min(info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top)); return new() { Left = info.Monitor.Left, Right = info.Monitor.Left + extent, Top = info.Monitor.Bottom - extent, Bottom = info.Monitor.Bottom }; }
    private static MonitorInfo ReadMonitor(Point point) { var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() }; return GetMonitorInfo(MonitorFromPoint(point, 2), ref info) ? info : throw new Win32Exception(); }
    internal static Rect Bounds(nint window) => GetWindowRect(window, out var rect) ? rect : throw new Win32Exception();
    /// <summary>
    /// NoSize makes SetWindowPos ignore the zero width and height, and the other flags keep the
    /// z-order and leave activation alone.
    /// </summary>
    internal static void Move(nint window, int x, int y) { if (!SetWindowPos(window, 0, x, y, 0, 0, NoSize | NoZOrder | NoActivatePosition)) throw new Win32Exception(); }
    internal static void ResizeAndMove(nint window, int x, int y, int width, int height) { if (!SetWindowPos(window, 0, x, y, width, height, NoZOrder | NoActivatePosition)) throw new Win32Exception(); }
    /// <summary>
    /// NoActivate and ToolWindow are always added, while Transparent is set or cleared to toggle
    /// click-through. SetWindowLongPtr returns the previous style, which can legitimately be 0. The
    /// last error is therefore reset first, and only a zero return together with a nonzero error
    /// counts as failure.
    /// </summary>
    internal static void SetPassiveStyles(nint window, bool clickThrough) { var style = (long)GetWindowLongPtr(window, GwlExStyle) | NoActivate | ToolWindow; style = clickThrough ? style | Transparent : style & ~Transparent; Marshal.SetLastPInvokeError(0); if (SetWindowLongPtr(window, GwlExStyle, new IntPtr(style)) == 0 && Marshal.GetLastPInvokeError() != 0) throw new Win32Exception(); }
    /// <summary>
    /// Virtual key 0x01 is the left mouse button, and the high bit 0x8000 of the result means it is
    /// down right now.
    /// </summary>
    internal static bool IsLeftButtonDown() => (GetAsyncKeyState(0x01) & 0x8000) != 0;
}
