/*
 * Tracks mouse movement with a system-wide low-level mouse hook installed on its own background
 * STA thread that runs a dispatcher, and forwards positions to a callback on the UI dispatcher.
 * SetEnabled and Dispose only record the wanted state, then ask the hook thread to install or
 * remove the hook to match. Hook events overwrite one packed latest position and schedule at most
 * one delivery at a time, so the UI gets the newest point instead of a backlog. Without mouse
 * listening, the UI dispatcher is used instead and no hook is installed.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace WELVORO.Windows.Native;

internal sealed class MouseFollowService : IDisposable
{
    private delegate nint HookProc(int code, nint message, nint data);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int kind, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string name);

    private readonly Dispatcher _ui;
    private readonly Action<Win32.Point> _move;
    private readonly Action<string> _error;
    /// <summary>
    /// Kept in a field so the delegate given to SetWindowsHookEx stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly HookProc _callback;
    private readonly bool _listenToMouse;
    private readonly CornerTrace? _trace;
    /// <summary>
    /// Completed with the hook thread's dispatcher; continuations run asynchronously, not inline
    /// inside SetResult on the hook thread.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _requested;
    private volatile bool _disposed;
    private nint _hook;
    /// <summary>
    /// Latest cursor point, with X in the high 32 bits and Y in the low 32 bits.
    /// </summary>
    private long _latest;
    /// <summary>
    /// 1 while a DeliverLatest call is queued.
    /// </summary>
    private int _queued;

    public MouseFollowService(
        Dispatcher ui,
        Action<Win32.Point> move,
        Action<string> error,
        bool listenToMouse = true,
        CornerTrace? trace = null)
    {
        _ui = ui;
        _move = move;
        _error = error;
        _callback = OnMouse;
        _listenToMouse = listenToMouse;
        _trace = trace;
        if (!listenToMouse)
        {
            _ready.SetResult(ui);
            return;
        }

        var thread = new Thread(() =>
        {
            // Set before Dispatcher.Run, so work queued by awaiting callers runs once the loop
            // starts.
            _ready.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "WELVORO mouse input" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public void SetEnabled(bool enabled)
    {
        // Each change starts one update, which reads _requested when it runs, so overlapping calls
        // settle on the latest value.
        if (_disposed || _requested == enabled) return;
        _requested = enabled;
        _ = UpdateHookAsync();
    }

    private async Task UpdateHookAsync()
    {
        Dispatcher dispatcher;
        try
        {
            dispatcher = await _ready.Task;
            if (dispatcher.HasShutdownStarted) return;
            await dispatcher.InvokeAsync(() =>
            {
                if (_disposed || !_requested)
                {
                    if (_hook != 0)
                    {
                        UnhookWindowsHookEx(_hook);
                        _hook = 0;
                    }
                    // On dispose the hook thread's dispatcher is shut down, but never the UI
                    // dispatcher.
                    if (_disposed && dispatcher != _ui)
                        dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                    return;
                }
                if (!_listenToMouse || _hook != 0) return;
                // 14 selects the low-level mouse hook; thread 0 makes it global.
                _hook = SetWindowsHookEx(14, _callback, GetModuleHandle(null!), 0);
                if (_hook == 0)
                {
                    var code = Marshal.GetLastWin32Error();
                    // The failure code is reported through the error callback on the UI thread.
                    _ui.BeginInvoke(() => _error($"鼠标跟随无法启用（系统错误码 {code}）。"));
                }
            });
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (InvalidOperationException) when (_disposed)
        {
        }
    }

    /// <summary>
    /// Only move messages are queued, and every message is passed on; the trace reads flags and
    /// time at byte offsets 12 and 16 of the hook data.
    /// </summary>
    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message.ToInt64() == QuickCapture.CaptureNative.WM_MOUSEMOVE && _requested && !_disposed)
        {
            var point = Marshal.PtrToStructure<Win32.Point>(data);
            QueuePosition(point);
            if (_trace is { IsActive: true })
                _trace.Write("hook", new
                {
                    point,
                    flags = Marshal.ReadInt32(data, 12),
                    time = unchecked((uint)Marshal.ReadInt32(data, 16))
                });
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    internal void QueuePosition(Win32.Point point)
    {
        if (!_requested || _disposed || _ui.HasShutdownStarted) return;
        // Y is cast to uint so a negative value cannot overwrite X's bits: X 5 and Y -3 pack to
        // 0x00000005FFFFFFFD and decode back to 5 and -3.
        Interlocked.Exchange(ref _latest, ((long)point.X << 32) | unchecked((uint)point.Y));
        // Only the first point after a delivery queues DeliverLatest; later points just replace
        // _latest.
        if (Interlocked.Exchange(ref _queued, 1) == 0)
            _ui.BeginInvoke(DeliverLatest, DispatcherPriority.Input);
    }

    private void DeliverLatest()
    {
        // Cleared before reading, so a point arriving during _move queues a new delivery.
        Interlocked.Exchange(ref _queued, 0);
        if (!_requested || _disposed) return;
        var value = Interlocked.Read(ref _latest);
        var point = new Win32.Point { X = (int)(value >> 32), Y = unchecked((int)value) };
        try
        {
            _move(point);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _error("暂时无法更新浮窗位置。");
        }
    }
    /// <summary>
    /// Only flags are set here; the hook is removed and the thread shut down asynchronously on the
    /// hook thread.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _requested = false;
        _ = UpdateHookAsync();
    }
}
