/*
 * Watches global mouse movement for a circling gesture. When one is recognized, it shows a card
 * near the pointer that offers to collect the current text selection or to start a region
 * screenshot. An input thread owns the mouse hook and throttles moves into a single latest-sample
 * slot, a gesture thread feeds that slot to the recognizer, and the UI dispatcher shows the card
 * and the capture windows. Version counters for resets and sensitivity changes let stale samples
 * and stale results be dropped without locks, while _active and a cooldown after Release stop a
 * second gesture firing mid-use. ScreenCaptureSession freezes one monitor into a bitmap, masks the
 * others and hands the image to an editor for copying or saving.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Updater;
using Forms = System.Windows.Forms;
using Imaging = System.Drawing.Imaging;
using Point = WELVORO.Windows.QuickCapture.CaptureNative.Point;
using static WELVORO.Windows.QuickCapture.CaptureNative;

namespace WELVORO.Windows.QuickCapture;

internal sealed class QuickCaptureService : IDisposable
{
    private readonly Dispatcher _ui;
    private readonly Action<string, DateTimeOffset> _collect;
    private readonly Action _settings, _recognize;
    private readonly Action<string> _error;
    private readonly ClipboardTextCapture _reader;
    /// <summary>
    /// Completes with the gesture thread's dispatcher once its loop is about to run; Dispatch and
    /// StopDispatcher await it, so work requested before the thread starts is not lost.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes with the hook thread's dispatcher, or with _ui itself when no hook thread is
    /// created; callers compare against _ui to tell the two cases apart.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _inputReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holding the delegate in a field keeps it from being collected while the installed native
    /// hook still calls it.
    /// </summary>
    private readonly HookProc _callback;
    private readonly Func<HookProc, nint> _installHook;
    private readonly Func<nint, bool> _removeHook;
    private nint _hook;
    private nint _monitor;
    /// <summary>
    /// After construction it is replaced and used only on the gesture thread, by Dispatch from
    /// Apply and by Sample.
    /// </summary>
    private GestureRecognizer _gesture = new("high", false);
    private volatile Dispatcher? _samplesDispatcher;
    /// <summary>
    /// Single-slot mailbox: the hook thread overwrites it with each accepted move and Sample reads
    /// the newest one, so a slow recognizer skips points rather than queueing them.
    /// </summary>
    private MouseSample? _latest;
    private Rectangle _screen;
    private const double SampleInterval = 1.0 / 75;
    /// <summary>
    /// All times are Stopwatch seconds from Now. _cooldown is the earliest time a move may be
    /// sampled again, and _monitorRefreshed is when the cached bounds and scale were last read.
    /// </summary>
    private double _nextSample, _scale = 1, _cooldown, _monitorRefreshed;
    /// <summary>
    /// Set to 1 while a Sample call is posted and not yet started, so a burst of moves posts only
    /// one call.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Bumped for every non-move mouse message; a sample carrying a newer value makes Sample reset
    /// the recognizer, so a click or wheel breaks any partial gesture.
    /// </summary>
    private int _resetVersion;
    private int _sampleResetVersion;
    private int _settingsVersion;
    private volatile bool _disposed;
    /// <summary>
    /// True from recognition until Release; while set, moves are ignored and button presses are
    /// only passed to the card's outside-click check.
    /// </summary>
    private volatile bool _active;
    private QuickCaptureCard? _card;
    private ScreenCaptureSession? _capture;
    private volatile string _sensitivity;
    public QuickCaptureService(Dispatcher ui, Action<string, DateTimeOffset> collect, Action settings,
        Action recognize, Action<string> error, ClipboardTextCapture? reader = null, bool listenToMouse = true,
        string sensitivity = "high", Func<HookProc, nint>? installHook = null, Func<nint, bool>? removeHook = null)
    {
        (_ui, _collect, _settings, _recognize, _error) = (ui, collect, settings, recognize, error);
        _reader = reader ?? new ClipboardTextCapture(null);
        _callback = OnMouse;
        _sensitivity = sensitivity;
        _gesture = new(sensitivity, false);
        _installHook = installHook ?? (callback => SetWindowsHookEx(14, callback, GetModuleHandle(null), 0));
        _removeHook = removeHook ?? UnhookWindowsHookEx;
#pragma warning disable CA1416
        // Creates and prepares the card once the UI is idle, unless disposal has already begun.
        _ui.BeginInvoke(DispatcherPriority.ContextIdle, () => { if (!_disposed) EnsureCard().Prepare(); });
#pragma warning restore CA1416
        // Gesture thread: publishes its dispatcher, then pumps messages until StopDispatcher shuts
        // it down.
        var thread = new Thread(() =>
        {
            _samplesDispatcher = Dispatcher.CurrentDispatcher;
            _ready.SetResult(_samplesDispatcher);
            Dispatcher.Run();
        }) { IsBackground = true, Name = "PrileTor gesture recognition" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // With no listening and no injected installer, no hook thread exists; _inputReady is
        // completed with _ui so awaiting code still proceeds, and QueueMouse can be called
        // directly.
        if (!listenToMouse && installHook is null) { _inputReady.SetResult(ui); return; }
        // The hook is installed on this thread, whose message loop delivers its callbacks, and
        // removed after the loop exits at shutdown.
        var input = new Thread(() =>
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            UpdateInputHook();
            _inputReady.SetResult(dispatcher);
            Dispatcher.Run();
            if (_hook != nint.Zero) _removeHook(_hook);
        })
        { IsBackground = true, Name = "PrileTor gesture input" };
        input.SetApartmentState(ApartmentState.STA);
        input.Start();
    }
    public void Apply(string sensitivity)
    {
        // An unchanged value bumps no version, so in-flight samples and a pending card stay valid.
        if (_sensitivity == sensitivity) return;
        _sensitivity = sensitivity;
        Interlocked.Increment(ref _settingsVersion);
        // Clears the pending sample; a Sample already posted then finds null and returns.
        Volatile.Write(ref _latest, null);
        _ = UpdateInputAsync();
        // Zeroing _monitor forces Sample to re-read screen bounds and scale for the next point.
        _ = Dispatch(() => { _gesture = new(_sensitivity, false); _monitor = 0; });
    }
    private void UpdateInputHook()
    {
        // Resets the throttle so the first move after a change is accepted at once.
        _nextSample = 0;
        if (_disposed || _sensitivity == "off")
        {
            if (_hook != 0)
            {
                // On a failed removal the handle is kept, so a later call retries; the error is
                // raised on the UI thread.
                if (_removeHook(_hook)) _hook = 0;
                else _ui.BeginInvoke(() => _error("划圈计算已停止，但鼠标监听未能解除，请退出并重开客户端。"));
            }
            return;
        }
        // Already installed: installing twice is avoided.
        if (_hook != 0) return;
        _hook = _installHook(_callback);
        if (_hook == 0) _ui.BeginInvoke(() => _error("快捷收集鼠标监听无法启用。"));
    }
    private async Task UpdateInputAsync()
    {
        var input = await _inputReady.Task;
        // No hook thread exists, so only the throttle is reset.
        if (ReferenceEquals(input, _ui)) { _nextSample = 0; return; }
        // Cancellation or invalid-operation errors from a closing dispatcher are swallowed only
        // once disposal has begun.
        try { if (!input.HasShutdownStarted) await input.InvokeAsync(UpdateInputHook); }
        catch (OperationCanceledException) when (_disposed) { }
        catch (InvalidOperationException) when (_disposed) { }
    }
    private async Task Dispatch(Action action)
    {
        var dispatcher = await _ready.Task;
        if (!dispatcher.HasShutdownStarted) await dispatcher.InvokeAsync(action);
    }
    private nint OnMouse(int code, nint message, nint data)
    {
        // Negative codes and injected (synthesized) events skip processing, but every call is
        // still passed on to the next hook.
        if (code >= 0 && !_disposed && _sensitivity != "off")
        {
            var info = Marshal.PtrToStructure<MouseData>(data);
            const uint injected = 1;
            if ((info.Flags & injected) == 0) QueueMouse(message.ToInt32(), info.Point, Now);
        }
        return CallNextHookEx(_hook, code, message, data);
    }
    internal void QueueMouse(int kind, Point point, double time)
    {
        if (_disposed || _sensitivity == "off") return;
        var settingsVersion = Volatile.Read(ref _settingsVersion);
        if (kind is not WM_MOUSEMOVE)
        {
            Interlocked.Increment(ref _resetVersion);
            if (_active && kind is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN)
            {
                _ui.BeginInvoke(DispatcherPriority.Input, () => _card?.DismissIfOutside(point));
            }
            return;
        }
        if (_active || _sensitivity == "off" || time < _cooldown || time < _nextSample) return;
        var dispatcher = _samplesDispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        // If the previous slot is at least one interval old, the next slot starts from now,
        // otherwise it advances one interval. With interval 0.0133 and _nextSample 10.000, a move
        // at 10.005 gives 10.0133, while a move at 10.050 gives 10.0633. After a reset to 0, the
        // first move always gives time + interval.
        _nextSample = time - _nextSample >= SampleInterval ? time + SampleInterval : _nextSample + SampleInterval;
        Volatile.Write(ref _latest, new(point, time, Volatile.Read(ref _resetVersion), settingsVersion));
        // Only the 0→1 transition posts Sample; Sample clears the flag first, so a move arriving
        // during it posts again.
        if (Interlocked.Exchange(ref _queued, 1) == 0)
            dispatcher.BeginInvoke(DispatcherPriority.Normal, Sample);
    }
    /// <summary>
    /// Round-trips the hook dispatcher and then the gesture dispatcher, so hook work and any Sample
    /// queued before this call have run.
    /// </summary>
    internal async Task FlushSamples()
    {
        var input = await _inputReady.Task;
        if (!ReferenceEquals(input, _ui) && !input.HasShutdownStarted) await input.InvokeAsync(() => { });
        await Dispatch(() => { });
    }
    private void Sample()
    {
        Interlocked.Exchange(ref _queued, 0);
        // Disabled, busy, or ButtonsDown true: any partial gesture is discarded.
        if (_disposed || _active || _sensitivity == "off" || ButtonsDown) { _gesture.Reset(); return; }
        var sample = Volatile.Read(ref _latest);
        // Samples stamped before the latest Apply are dropped.
        if (sample is null || sample.SettingsVersion != Volatile.Read(ref _settingsVersion)) return;
        if (_sampleResetVersion != sample.ResetVersion)
        {
            _gesture.Reset();
            _sampleResetVersion = sample.ResetVersion;
        }
        var point = sample.Point;
        var monitor = MonitorFromPoint(point, 2);
        // Bounds and scale are cached and re-read when the monitor changes or after more than a
        // second; a monitor change also resets the gesture.
        if (monitor != _monitor || sample.Time - _monitorRefreshed > 1)
        {
            if (monitor != _monitor) _gesture.Reset();
            _monitor = monitor;
            _screen = Forms.Screen.FromPoint(new(point.X, point.Y)).Bounds;
            _scale = Scale(point);
            _monitorRefreshed = sample.Time;
        }
        // Points are fed monitor-relative and divided by the scale; only a true result goes on to
        // read RecognizedBounds.
        if (!_gesture.Consume(new((point.X - _screen.X) / _scale, (point.Y - _screen.Y) / _scale), sample.Time)) return;
        if (_sensitivity == "off" || sample.SettingsVersion != Volatile.Read(ref _settingsVersion)) return;
        var gesture = _gesture.RecognizedBounds!.Value;
        // Converts back to screen pixels: with the screen at X 1920, scale 1.5 and gesture X 100,
        // the left edge is 1920 + 150 = 2070.
        var bounds = new Rect(
            _screen.X + gesture.X * _scale, _screen.Y + gesture.Y * _scale,
            gesture.Width * _scale, gesture.Height * _scale);
        // Set before the selection read, so moves arriving meanwhile are not sampled.
        _active = true;
        var capturedAt = DateTimeOffset.Now;
#pragma warning disable CA1416
        // The read is started here and awaited by ShowCard on the UI thread.
        var selection = _reader.Read();
        _ui.BeginInvoke(DispatcherPriority.Normal,
            () => ShowCard(point, bounds, capturedAt, selection, sample.SettingsVersion));
#pragma warning restore CA1416
    }
    /// <summary>
    /// The finally releases the busy state whenever no card ends up visible and no capture is
    /// running, for example after a settings change or disposal during the read.
    /// </summary>
    private async void ShowCard(Point point, Rect bounds, DateTimeOffset capturedAt, Task<TextSelection> pendingSelection, int settingsVersion)
    {
        try
        {
            var selection = await pendingSelection;
            if (_disposed || _sensitivity == "off" || settingsVersion != Volatile.Read(ref _settingsVersion)) return;
            var card = EnsureCard();
            // The first action collects the text, if any, with the gesture's timestamp; the second
            // starts a screenshot around the gesture bounds.
            card.SetSelection(selection, () => { if (selection.Text is { } text) _collect(text, capturedAt); },
                () => StartScreenshot(point, bounds));
#pragma warning disable CA1416
            card.Open(point);
#pragma warning restore CA1416
        }
        finally { if (_card?.IsVisible is not true && _capture is null) Release(); }
    }
    private QuickCaptureCard EnsureCard()
    {
        if (_card is not null) return _card;
        // The card is created once and reused; dismissing it releases the service and starts the
        // cooldown.
        _card = new(new(null), () => { }, () => { }, _settings);
        _card.Dismissed += Release;
        return _card;
    }
    private void StartScreenshot(Point point, Rect bounds)
    {
        // Marks the service busy again, so gestures stay suppressed until the capture closes.
        _active = true;
        // Runs at ApplicationIdle, after higher-priority pending UI work.
        _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (_disposed) return;
            try
            {
                _capture = new(point, bounds, _recognize);
                // Closing the capture clears the field and releases the service.
                _capture.Closed += () => { _capture = null; Release(); };
                _capture.Start();
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or ExternalException
                or InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException
                or NotSupportedException or System.Windows.Markup.XamlParseException)
            {
                // For the listed failures any partial session is disposed and the service is
                // released before the error is reported; other exception types propagate.
                try { _capture?.Dispose(); }
                finally
                {
                    _capture = null;
                    Release();
                }
                _error("截图未能启动，已退出截图模式，请重试。");
            }
        });
    }
    /// <summary>
    /// Every release starts a 0.8 s cooldown.
    /// </summary>
    private void Release() { _cooldown = Now + .8; _active = false; }
    /// <summary>
    /// Monotonic seconds; all sample times, throttles and cooldowns use this clock.
    /// </summary>
    private static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    public void Dispose()
    {
        // Set first, so hook callbacks, queued samples and pending cards stop at their checks.
        _disposed = true;
        _card?.Dispose();
        _card = null;
        _capture?.Dispose();
        _ = StopDispatcher(_ready.Task);
        _ = StopDispatcher(_inputReady.Task);
    }
    private async Task StopDispatcher(Task<Dispatcher> ready)
    {
        var dispatcher = await ready;
        // The UI dispatcher is never shut down here, even when it stands in for the hook thread.
        if (!ReferenceEquals(dispatcher, _ui) && !dispatcher.HasShutdownStarted) dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
    }
    /// <summary>
    /// Snapshot passed from the hook thread; the versions let Sample detect stale data.
    /// </summary>
    private sealed record MouseSample(Point Point, double Time, int ResetVersion, int SettingsVersion);
}
internal sealed class ScreenCaptureSession : IDisposable
{
    private readonly Point _point;
    private readonly Rect _initial;
    private readonly Action _recognize;
    private readonly List<Window> _windows = [];
    private Editor.ScreenCut? _editor;
    private bool _closed;
    public event Action? Closed;
    public ScreenCaptureSession(Point point, Rect bounds, Action recognize)
    {
        (_point, _initial, _recognize) = (point, bounds, recognize);
    }
    public void Start()
    {
        // Only the monitor under the gesture point is captured.
        var screen = Forms.Screen.FromPoint(new(_point.X, _point.Y));
        var bounds = screen.Bounds;
        BitmapSource bitmap;
        // Visible windows are hidden so they are left out of the copy, and the finally reshows
        // them even if the copy fails.
        var presentationWindows = System.Windows.Application.Current.Windows.Cast<Window>()
            .Where(window => window.IsVisible).ToArray();
        try
        {
            foreach (var window in presentationWindows) window.Hide();
            // Waits for the compositor to present the hidden state before the screen is copied.
            DwmFlush();
            using var raw = new Bitmap(bounds.Width, bounds.Height, Imaging.PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(raw))
                graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            var data = raw.LockBits(new(System.Drawing.Point.Empty, bounds.Size), Imaging.ImageLockMode.ReadOnly,
                Imaging.PixelFormat.Format32bppRgb);
            try
            {
                // The pixels are copied into a WPF bitmap while the bits are locked; Freeze makes
                // it immutable, and the checked product throws instead of wrapping on overflow.
                bitmap = BitmapSource.Create(bounds.Width, bounds.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, data.Scan0,
                    checked(data.Stride * bounds.Height), data.Stride);
                bitmap.Freeze();
            }
            finally
            {
                raw.UnlockBits(data);
            }
        }
        finally
        {
            foreach (var window in presentationWindows)
            {
                // Each window is reshown without activation, and its own ShowActivated value is
                // restored afterwards.
                var activates = window.ShowActivated;
                try
                {
                    window.ShowActivated = false;
                    window.Show();
                }
                finally { window.ShowActivated = activates; }
            }
        }
        var scale = Scale(_point);
        var width = bounds.Width / scale; var height = bounds.Height / scale;
        // Selection is the gesture grown by 24 DIPs, between 24 and the screen size. At scale
        // 1.25, a 200×100 gesture at (400,300) on a screen at the origin gives 184×104 at
        // (308,228), clamped to stay on screen.
        var selectedWidth = Math.Min(width, Math.Max(24, _initial.Width / scale + 24));
        var selectedHeight = Math.Min(height, Math.Max(24, _initial.Height / scale + 24));
        var selected = new Rect(
            Math.Clamp((_initial.X - bounds.X) / scale - 12, 0, width - selectedWidth),
            Math.Clamp((_initial.Y - bounds.Y) / scale - 12, 0, height - selectedHeight),
            selectedWidth, selectedHeight);
        _editor = new(bitmap, selected, scale, scale)
        {
            SaveRequested = image => Output(image, false),
            CopyRequested = image => Output(image, true),
            MembershipRequested = _recognize
        };
        // Every other monitor gets a topmost, non-activating black mask at alpha 175.
        foreach (var item in Forms.Screen.AllScreens)
        {
            if (item.DeviceName == screen.DeviceName) continue;
            var mask = new Window
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(175, 0, 0, 0)),
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Topmost = true, WindowStartupLocation = WindowStartupLocation.Manual,
                AllowsTransparency = true, ShowActivated = false, Title = "如影随形背单词截图遮罩"
            };
            AddWindow(mask, item.Bounds);
        }
        AddWindow(_editor, bounds);
        _editor.Activate();
        // Any display change ends the session.
        SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
    }
    private void AddWindow(Window window, Rectangle bounds)
    {
        _windows.Add(window);
        window.PreviewKeyDown += OnKey;
        window.Closed += OnWindowClosed;
        // Placement is applied both before and after the window is shown.
        Place(window, bounds, true);
        if (window is Editor.ScreenCut editor) editor.Open();
        else window.Show();
        Place(window, bounds, true);
    }
    /// <summary>
    /// Returns true only when the image was copied or written.
    /// </summary>
    private bool Output(BitmapSource bitmap, bool copy)
    {
        if (copy)
        {
            System.Windows.Clipboard.SetImage(bitmap);
            return true;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "PNG 图像|*.png", DefaultExt = ".png", AddExtension = true,
            FileName = $"PrileTor截图-{DateTime.Now:yyyyMMdd-HHmmss}.png",
            InitialDirectory = AppPaths.StateDirectory
        };
        if (dialog.ShowDialog(_editor) != true) return false;
        var path = Path.GetFullPath(dialog.FileName);
        // The trailing separator stops a sibling folder whose name merely starts with the state
        // folder's name from passing the prefix test.
        var root = Path.GetFullPath(AppPaths.StateDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // A path outside the state folder or without .png shows a notice and returns false,
        // leaving the editor open.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
        {
            WELVORO.Windows.UI.AppDialog.Show("请将 PNG 截图保存在此程序旁的 State 文件夹内。编辑内容仍保留。",
                "如影随形背单词", _editor, "知道了", null);
            return false;
        }
        // Checked by PackageSafety.AssertUnlinked before the file is created or overwritten.
        PackageSafety.AssertUnlinked(path);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        encoder.Save(file);
        return true;
    }
    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape in any session window ends the whole session.
        if (e.Key != System.Windows.Input.Key.Escape) return;
        Dispose();
        e.Handled = true;
    }
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            window.PreviewKeyDown -= OnKey;
            window.Closed -= OnWindowClosed;
            _windows.Remove(window);
            // Forgetting the editor here stops Dispose from closing it again.
            if (ReferenceEquals(window, _editor)) _editor = null;
        }
        // Closing any one window ends the session.
        Dispose();
    }
    /// <summary>
    /// Marshals to the editor's dispatcher; if the editor is already gone, nothing is done.
    /// </summary>
    private void OnDisplaysChanged(object? sender, EventArgs e) => _editor?.Dispatcher.BeginInvoke(Dispose);
    public void Dispose()
    {
        // Makes Dispose run once; handlers are detached before each window closes, so closing does
        // not re-enter through OnWindowClosed.
        if (_closed) return;
        _closed = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
        foreach (var window in _windows)
        {
            window.PreviewKeyDown -= OnKey;
            window.Closed -= OnWindowClosed;
            if (!ReferenceEquals(window, _editor)) window.Close();
        }
        _editor?.Close(); _editor?.Dispose(); _windows.Clear(); _editor = null;
        // Closed is raised once and then cleared.
        Closed?.Invoke(); Closed = null;
    }
}
