/*
 * Coordinates two windows, a fixed playback panel and a word display that can follow the mouse,
 * and also detects when the cursor enters a bottom-left screen corner. Apply pushes a new state
 * and word into both windows and places them the first time. It then updates visibility, the
 * cursor position and the word-change flash. Mouse samples from MouseFollowService arrive on the
 * follow window's dispatcher and drive both following and corner detection. Corner geometry is
 * cached per monitor and dropped through _cornerMonitor on DPI or display changes, while version
 * counters let queued layout work and running flashes see they are stale and stop.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WELVORO.Windows.Models;
using WELVORO.Windows.UI;

namespace WELVORO.Windows.Native;

internal sealed class FloatingWindowHost : IDisposable
{
    private readonly FixedWindow _fixed;
    private readonly FollowWindow _follow = new();
    private readonly MouseFollowService _mouse;
    private readonly Action<string> _error;
    private readonly CornerEntryGate _cornerEntry = new();
    private readonly CornerTrace? _cornerTrace;
    private LocalState _state;
    private bool _placed;
    private bool _disposed;
    private bool _temporarilyHidden;
    private bool _cornerEnabled;
    /// <summary>
    /// Monitor whose trigger area is cached in _cornerBounds; 0 makes BottomLeftArea recompute on
    /// the next cursor sample.
    /// </summary>
    private nint _cornerMonitor;
    private Win32.Rect _cornerBounds;
    private Win32.Rect _cornerScreenBounds;
    private int _cornerExitBuffer;
    /// <summary>
    /// True only while BottomLeftCornerEntered handlers run, so the visibility trace can attribute
    /// a hide or show to the corner.
    /// </summary>
    private bool _cornerTriggerActive;
    /// <summary>
    /// Incremented to cancel: a FlashAsync loop started with an older value stops at its next
    /// check.
    /// </summary>
    private int _flashVersion;
    /// <summary>
    /// Same scheme for the deferred reposition after the fixed window expands or collapses; a newer
    /// toggle makes older callbacks do nothing.
    /// </summary>
    private int _layoutVersion;
    private bool? _canNavigate;
    private bool? _canLookup;
    private WordDisplay _word = WordDisplay.NotConnected;

    public event Action? BottomLeftCornerEntered;
    public event Action<WindowPlacement, bool, double, double>? PlacementChanged;

    public FloatingWindowHost(LocalState state, PlaybackActions actions, Action<string> error)
    {
        _state = state;
        _error = error;
        _cornerTrace = CornerTrace.StartIfRequested();
        _fixed = new FixedWindow(actions);
        _follow.OpacityEmphasisBegan += CancelFollowFlash;
        // Samples are delivered on the follow window's dispatcher, so OnMousePosition runs there.
        _mouse = new MouseFollowService(_follow.Dispatcher, OnMousePosition, error, true, _cornerTrace);
        // While the panel is collapsed, the stored expanded size from state is reported instead of
        // the current size, so listeners keep receiving expanded dimensions.
        _fixed.PlacementChanged += () =>
        {
            _fixed.RefreshSizeLimits();
            PlacementChanged?.Invoke(
                _fixed.CapturePosition(),
                true,
                _fixed.IsExpanded ? _fixed.ActualWidth : _state.ExpandedWidth,
                _fixed.IsExpanded ? _fixed.ActualHeight : _state.ExpandedHeight);
        };
        // The follow window reports false and a zero size.
        _follow.PlacementChanged += () => PlacementChanged?.Invoke(_follow.CapturePosition(), false, 0, 0);
        _follow.SizeChanged += (_, _) => MoveToCursor();
        // Repositioning is deferred to Loaded priority, after pending layout work on that
        // dispatcher.
        _follow.DpiChanged += (_, _) =>
            _follow.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(MoveToCursor));
        _follow.DisplayConfigurationChanged += () =>
            _follow.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(MoveToCursor));
        _fixed.DpiChanged += (_, _) =>
            _fixed.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(_fixed.RefreshSizeLimits));
        // Display or DPI changes can move monitor bounds, so the cached corner geometry is
        // dropped.
        _follow.DisplayConfigurationChanged += () => _cornerMonitor = 0;
        _fixed.DpiChanged += (_, _) => _cornerMonitor = 0;
    }

    /// <summary>
    /// Skipped entirely once placed if every input equals what was last applied.
    /// </summary>
    public void Apply(LocalState state, WordDisplay word, bool canNavigate, bool canLookup = false)
    {
        if (_placed && _state == state && _word == word &&
            _canNavigate == canNavigate && _canLookup == canLookup)
            return;

        var wordChanged = _word != word;
        // The follow window repaints only on first placement, a new state or a new word; the
        // navigation and lookup flags affect only the fixed window.
        var repaint = !_placed || _state != state || wordChanged;
        _state = state;
        // Turning corner detection on or off resets the gate and cache; when turning on, the
        // current cursor is observed once so the gate has a starting position before any mouse
        // event.
        if (_cornerEnabled != state.Settings.HideAllOnBottomLeftCorner)
        {
            _cornerEnabled = state.Settings.HideAllOnBottomLeftCorner;
            _cornerMonitor = 0;
            _cornerEntry.Reset();
            _cornerTrace?.Write("reset", new { enabled = _cornerEnabled });
            if (_cornerEnabled && Win32.GetCursorPos(out var cursor))
            {
                var area = BottomLeftArea(cursor);
                // Clamps to the screen bounds that BottomLeftArea computed just above, so that
                // call must come first.
                var constrained = Win32.ConstrainToMonitor(cursor, _cornerScreenBounds);
                _cornerEntry.Observe(constrained, area, _cornerExitBuffer);
                _cornerTrace?.Sample(constrained, cursor, _cornerScreenBounds, _cornerMonitor, area,
                    _cornerExitBuffer, false, false, _cornerEntry, false, _temporarilyHidden);
            }
        }

        _word = word;
        _canNavigate = canNavigate;
        _canLookup = canLookup;
        if (repaint) _follow.Apply(state, word);
        var wasExpanded = _fixed.IsExpanded;
        // Captured before _fixed.Apply can change the window's size.
        var previousBounds = _placed ? Win32.Bounds(_fixed.Handle) : default;
        _fixed.Apply(state, word, canNavigate, canLookup);
        if (_placed && wasExpanded != _fixed.IsExpanded)
        {
            // Keeps the right edge in place after layout: previous right edge 1800 and new width
            // 400 move the window to x 1400, keeping the previous top.
            var version = ++_layoutVersion;
            _fixed.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (_disposed || version != _layoutVersion) return;
                try
                {
                    var bounds = Win32.Bounds(_fixed.Handle);
                    _fixed.MoveWithinWorkArea(previousBounds.Right - (bounds.Right - bounds.Left), previousBounds.Top);
                    PlacementChanged?.Invoke(
                        _fixed.CapturePosition(),
                        true,
                        _fixed.IsExpanded ? _fixed.ActualWidth : _state.ExpandedWidth,
                        _fixed.IsExpanded ? _fixed.ActualHeight : _state.ExpandedHeight);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    _error("浮窗展开位置暂时无法更新，已保留保存的位置。");
                }
            }));
        }

        _fixed.RefreshSizeLimits();
        // First Apply only: both handles must exist before RestorePlacement reads window bounds.
        if (!_placed)
        {
            new WindowInteropHelper(_fixed).EnsureHandle();
            new WindowInteropHelper(_follow).EnsureHandle();
            RestorePlacement();
            _placed = true;
        }

        UpdateVisibility();
        MoveToCursor();
        // No flash while hidden, while the follow window is disabled or with flashing off; any
        // running flash is stopped and brightness reset.
        if (_temporarilyHidden || !state.Settings.FlashOnWordChange || !state.FloatingWindowEnabled)
        {
            CancelFollowFlash();
            return;
        }

        // A flash starts only when the word itself changed.
        if (wordChanged) BeginFollowFlash(state.Settings.FlashCount);
    }

    /// <summary>
    /// Hides or restores both windows without touching settings; repeating the current value does
    /// nothing.
    /// </summary>
    public void SetTemporarilyHidden(bool hidden)
    {
        if (_temporarilyHidden == hidden) return;
        _cornerTrace?.Write("visibility", new
        {
            from = _temporarilyHidden,
            to = hidden,
            source = _cornerTriggerActive ? "corner" : "other"
        });
        _temporarilyHidden = hidden;
        if (hidden) CancelFollowFlash();
        UpdateVisibility();
        // On reappearing, the follow window jumps to the current cursor instead of its last
        // position.
        if (!hidden) MoveToCursor();
    }

    private void UpdateVisibility()
    {
        // While temporarily hidden, the mouse hook stays on only if corner detection needs it.
        if (_temporarilyHidden)
        {
            _follow.Hide();
            _fixed.Hide();
            _mouse.SetEnabled(_cornerEnabled);
            return;
        }

        if (_state.FloatingWindowEnabled) _follow.Show();
        else _follow.Hide();

        // Shown when playback controls are enabled or while the panel is expanded.
        if (_state.Settings.PlaybackControlsVisible || _fixed.IsExpanded) _fixed.Show();
        else _fixed.Hide();

        _mouse.SetEnabled(_cornerEnabled || _state.FloatingWindowEnabled && _state.Settings.FollowCursor);
    }

    /// <summary>
    /// Without a saved position, the fixed window goes 40 px in from the right and top of the work
    /// area. The saved follow position is used only when not following the cursor.
    /// </summary>
    public void RestorePlacement()
    {
        _fixed.RestoreSize(_state);
        var fixedPoint = _state.FixedWindow;
        if (fixedPoint is null)
        {
            var area = Win32.WorkArea(default);
            var bounds = Win32.Bounds(_fixed.Handle);
            fixedPoint = new WindowPlacement(area.Right - (bounds.Right - bounds.Left) - 40, area.Top + 40);
        }
        _fixed.MoveWithinWorkArea(fixedPoint.X, fixedPoint.Y);
        if (_state.FollowWindow is { } followPoint && !_state.Settings.FollowCursor)
            _follow.MoveWithinWorkArea(followPoint.X, followPoint.Y);
    }

    /// <summary>
    /// Reads the cursor directly, for moments with no mouse event such as a resize.
    /// </summary>
    private void MoveToCursor()
    {
        if (!_disposed && !_temporarilyHidden && _state.FloatingWindowEnabled &&
            _state.Settings.FollowCursor && Win32.GetCursorPos(out var cursor))
            MoveFollow(cursor);
    }

    /// <summary>
    /// Recomputes area, exit buffer and screen bounds only when the cursor is on another monitor or
    /// the cache was cleared.
    /// </summary>
    private Win32.Rect BottomLeftArea(Win32.Point cursor)
    {
        var monitor = Win32.MonitorFromPoint(cursor, 2);
        if (_cornerMonitor != monitor || _cornerMonitor == 0)
        {
            _cornerBounds = Win32.BottomLeftTriggerArea(cursor, out _cornerExitBuffer, out _cornerScreenBounds);
            _cornerMonitor = monitor;
            _cornerTrace?.Write("geometry", new
            {
                monitor = monitor.ToInt64(),
                screen = _cornerScreenBounds,
                area = _cornerBounds,
                exitBuffer = _cornerExitBuffer
            });
        }
        return _cornerBounds;
    }

    /// <summary>
    /// Every sample moves the follow window; the corner check follows only when detection is
    /// enabled.
    /// </summary>
    private void OnMousePosition(Win32.Point cursor)
    {
        MoveFollow(cursor);
        if (!_cornerEnabled || _disposed) return;
        var area = BottomLeftArea(cursor);
        var constrained = Win32.ConstrainToMonitor(cursor, _cornerScreenBounds);
        // Gate state before this sample, kept for the trace.
        var wasInitialized = _cornerEntry.IsInitialized;
        var wasArmed = _cornerEntry.IsArmed;
        var entered = _cornerEntry.Observe(constrained, area, _cornerExitBuffer);
        _cornerTrace?.Sample(constrained, cursor, _cornerScreenBounds, _cornerMonitor, area,
            _cornerExitBuffer, wasInitialized, wasArmed, _cornerEntry, entered, _temporarilyHidden);
        if (!entered) return;
        _cornerTriggerActive = true;
        // The flag is cleared in finally even if a handler throws.
        try
        {
            BottomLeftCornerEntered?.Invoke();
        }
        finally
        {
            _cornerTriggerActive = false;
        }
    }

    /// <summary>
    /// Offsets are scaled by DPI: offset 16 at scale 1.5 puts the window 24 px from the cursor. A
    /// zero handle means the window does not exist yet.
    /// </summary>
    private void MoveFollow(Win32.Point cursor)
    {
        if (_disposed || _temporarilyHidden || !_state.FloatingWindowEnabled ||
            !_state.Settings.FollowCursor || _follow.Handle == 0)
            return;
        var scale = _follow.DpiScale;
        _follow.MoveWithinWorkArea(
            cursor.X + (int)Math.Round(_state.Settings.WindowOffsetX * scale),
            cursor.Y + (int)Math.Round(_state.Settings.WindowOffsetY * scale),
            cursor);
    }

    /// <summary>
    /// Each cycle dims to 0.55 for 80 ms, then restores for 80 ms, so a count of 3 lasts about 480
    /// ms; the checks end it once the version changes or on dispose.
    /// </summary>
    private async Task FlashAsync(int version, int count)
    {
        for (var i = 0; i < count && version == _flashVersion && !_disposed && !_temporarilyHidden; i++)
        {
            _follow.SetFlashMultiplier(.55);
            await Task.Delay(80);
            if (version != _flashVersion || _disposed) return;
            _follow.SetFlashMultiplier(1);
            await Task.Delay(80);
        }
    }

    private void BeginFollowFlash(int count)
    {
        CancelFollowFlash();
        // No flash while the window has opacity emphasis; OpacityEmphasisBegan also cancels a
        // running one.
        if (_follow.IsOpacityEmphasized) return;
        _ = FlashAsync(_flashVersion, count);
    }

    private void CancelFollowFlash()
    {
        _flashVersion++;
        _follow.SetFlashMultiplier(1);
    }

    /// <summary>
    /// Bumping _flashVersion stops any flash; the hook is released before the windows close.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _flashVersion++;
        _mouse.Dispose();
        _cornerTrace?.Dispose();
        _follow.Close();
        _fixed.Close();
    }
}
