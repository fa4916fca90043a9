/*
 * Reports true once each time the pointer enters a rectangle, then waits until the pointer has
 * left a larger surrounding rectangle before it can report again. Each Observe call does one of
 * three things: it reinitializes when the area or buffer differs from the last call, it re-arms
 * once the pointer is outside the exit rectangle, or it fires and disarms when an armed pointer
 * lies inside the entry area.
 */
using WELVORO.Windows.Native;

namespace WELVORO.Windows.Native;

/// <summary>
/// 角落入口状态机。初始化时，如果指针位于出口缓冲区之外，本机就处于武装状态。
/// 在武装状态下，指针进入入口区域会触发一次，并解除武装。
/// 指针完全越过出口缓冲区边界后，本机会重新武装。
/// 入口区域或缓冲区大小一旦变化，状态就会重新初始化。
/// 调用 Reset() 后，下一次 Observe() 会重新初始化状态。
/// </summary>
internal sealed class CornerEntryGate
{
    private bool _initialized;
    private bool _armed;
    private Win32.Rect _entryArea;
    private Win32.Rect _exitArea;
    private int _exitBuffer;

    internal bool IsInitialized => _initialized;
    internal bool IsArmed => _armed;
    internal Win32.Rect ExitArea => _exitArea;

    internal void Reset()
    {
        _initialized = false;
        _armed = false;
    }

    internal bool Observe(Win32.Point point, Win32.Rect area, int exitBuffer)
    {
        if (!_initialized || !SameBounds(_entryArea, area) || _exitBuffer != exitBuffer)
        {
            _initialized = true;
            _entryArea = area;
            _exitBuffer = exitBuffer;
            // Each side moves outward by exitBuffer; for example, area (0,0,10,10) with buffer 5
            // gives an exit rectangle of (-5,-5,15,15).
            _exitArea = new Win32.Rect
            {
                Left = area.Left - exitBuffer,
                Top = area.Top - exitBuffer,
                Right = area.Right + exitBuffer,
                Bottom = area.Bottom + exitBuffer
            };
            // Reinitializing never fires, and a pointer already inside the exit rectangle starts
            // disarmed, so it must leave before it can trigger.
            _armed = !Contains(_exitArea, point);
            return false;
        }

        if (!_armed)
        {
            if (!Contains(_exitArea, point))
            {
                _armed = true;
            }

            return false;
        }

        // An armed pointer between the entry area and the exit boundary stays armed without
        // firing.
        if (!Contains(_entryArea, point))
        {
            return false;
        }

        _armed = false;
        return true;
    }

    private static bool SameBounds(Win32.Rect a, Win32.Rect b)
    {
        return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
    }

    /// <summary>
    /// Left and top edges are inclusive and right and bottom edges exclusive, so a point with X
    /// equal to Right counts as outside.
    /// </summary>
    private static bool Contains(Win32.Rect area, Win32.Point point)
    {
        return point.X >= area.Left
            && point.X < area.Right
            && point.Y >= area.Top
            && point.Y < area.Bottom;
    }
}
