/*
 * A borderless, transparent, topmost window that does not take focus when clicked and moves or
 * resizes itself through its own pointer handling instead of the system size/move loop. A left
 * press in an edge band, or on a surface wired to DragSurface, records the screen cursor and
 * window bounds and takes mouse capture. Each later move recomputes physical pixels from that
 * snapshot, and release or lost capture ends the gesture and raises PlacementChanged. In parallel,
 * pointer-inside and interacting flags feed a PanelOpacityState whose EffectiveOpacity drives
 * Opacity. Click-through mode disables both paths.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Native;

/// <summary>Passive always-topmost window base. Never takes foreground.</summary>
internal class PassiveWindow : Window
{
    /// <summary>
    /// Means "no edge". It is also passed to BeginManualPlacement to mean a plain move rather than
    /// a resize.
    /// </summary>
    private const int HtNone = 0;
    private const int WmSettingChange = 0x001A;
    /// <summary>
    /// System command values compared after masking wParam with 0xFFF0. OnMessage swallows these so
    /// the system cannot size, move or maximize the window.
    /// </summary>
    private const long ScSize = 0xF000;
    private const long ScMove = 0xF010;
    private const long ScMaximize = 0xF030;

    private bool _clickThrough;
    /// <summary>
    /// Snapshot taken when a gesture starts. Every move is computed from this start state rather
    /// than step by step, so rounding does not accumulate.
    /// </summary>
    private Win32.Point _placementPointer;
    private Win32.Rect _placementBounds;
    private int _placementEdge;
    /// <summary>
    /// Monitor whose work area is cached in _workArea. Zero forces a re-read; DPI, setting and
    /// display changes reset it.
    /// </summary>
    private nint _workAreaMonitor;
    private Win32.Rect _workArea;

    /// <summary>True while a pointer-driven drag or resize is in progress.</summary>
    protected bool IsManualPlacementActive { get; private set; }

    /// <summary>Elements whose area never starts a resize.</summary>
    public List<FrameworkElement> ResizeExclusions { get; } = [];
    private readonly PanelOpacityState _opacityState = new();
    /// <summary>
    /// While an interaction is active, polls the real left-button state every 32 ms so emphasis
    /// ends even when no button-up reaches this window. Only UpdateOpacityState starts or stops it.
    /// </summary>
    private readonly DispatcherTimer _interactionWatch = new()
    {
        Interval = TimeSpan.FromMilliseconds(32),
    };

    /// <summary>Window handle available after source initialization.</summary>
    public nint Handle { get; private set; }
    /// <summary>Adjusts DIP sizing to the window monitor DPI.</summary>
    public double DpiScale { get; private set; } = 1;
    /// <summary>Allows edge/corner resizing outside click-through mode.</summary>
    public bool CanUserResize { get; set; }
    /// <summary>Raised after an explicit drag or resize ends.</summary>
    public event Action? PlacementChanged;
    /// <summary>
    /// Raised only when emphasis turns from off to on, never while it stays on.
    /// </summary>
    public event Action? OpacityEmphasisBegan;
    /// <summary>Fires after monitor metrics change so work areas can be re-resolved.</summary>
    public event Action? DisplayConfigurationChanged;

    /// <summary>Whether pointer hover or an active drag is lifting this panel above its configured opacity.</summary>
    public bool IsOpacityEmphasized => _opacityState.IsEmphasized;

    public PassiveWindow()
    {
        // With no chrome and no resize mode, every drag or resize goes through the manual
        // placement code below.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        _interactionWatch.Tick += (_, _) =>
        {
            if (_opacityState.IsInteracting && !Win32.IsLeftButtonDown())
                EndOpacityInteraction();
        };

        MouseEnter += (_, _) => RefreshPointerEmphasis();
        MouseLeave += (_, _) => RefreshPointerEmphasis();
        MouseMove += (_, _) => RefreshPointerEmphasis();
        // Registered before the resize handler, so emphasis starts on every press, including
        // presses that become a resize.
        PreviewMouseLeftButtonDown += (_, _) => BeginOpacityInteraction();
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            var edge = ManualResizeHit(e.GetPosition(this));
            if (edge == HtNone) return;
            // Marking the press handled keeps child controls from also reacting to a press that
            // started a resize.
            BeginManualPlacement(edge);
            e.Handled = true;
        };
        PreviewMouseMove += (_, e) =>
        {
            if (IsManualPlacementActive)
            {
                // A move with the button already up means the release was missed, so the gesture
                // ends here.
                if (e.LeftButton != MouseButtonState.Pressed) EndManualPlacement();
                else UpdateManualPlacement();
                e.Handled = true;
                return;
            }
            // Shows a resize cursor over edge bands; null falls back to the cursor inherited from
            // content.
            Cursor = ManualResizeHit(e.GetPosition(this)) switch
            {
                Win32.HtLeft or Win32.HtRight => Cursors.SizeWE,
                Win32.HtTop or Win32.HtBottom => Cursors.SizeNS,
                Win32.HtTopLeft or Win32.HtBottomRight => Cursors.SizeNWSE,
                Win32.HtTopRight or Win32.HtBottomLeft => Cursors.SizeNESW,
                _ => null
            };
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (IsManualPlacementActive)
            {
                EndManualPlacement();
                e.Handled = true;
            }
            EndOpacityInteraction();
        };
        LostMouseCapture += (_, _) =>
        {
            // Ends the gesture only when capture has moved to another element, not on transient
            // capture events that leave this window as captor.
            if (IsManualPlacementActive && !ReferenceEquals(Mouse.Captured, this)) EndManualPlacement();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) EndManualPlacement();
        };
        LostMouseCapture += (_, _) =>
        {
            if (Mouse.LeftButton == MouseButtonState.Released) EndOpacityInteraction();
        };
        IsVisibleChanged += (_, _) =>
        {
            // A second visibility handler: it re-reads the pointer when shown and clears hover,
            // interaction and flash state when hidden.
            if (IsVisible) RefreshPointerEmphasis();
            else ResetTransientOpacity();
        };
        LocationChanged += (_, _) => RefreshPointerEmphasis();
        SizeChanged += (_, _) => RefreshPointerEmphasis();
        DpiChanged += (_, e) =>
        {
            DpiScale = e.NewDpi.DpiScaleX;
            _workAreaMonitor = nint.Zero;
        };

        SourceInitialized += (_, _) =>
        {
            Handle = new WindowInteropHelper(this).Handle;
            // Converts window DPI to a scale, floored at 96 so the scale is never below 1; for
            // example, 144 DPI gives 1.5.
            DpiScale = Math.Max(96, Win32.GetDpiForWindow(Handle)) / 96.0;
            // Applied here because SetClickThrough can run before a handle exists and then only
            // records the flag.
            Win32.SetPassiveStyles(Handle, _clickThrough);
            HwndSource.FromHwnd(Handle)?.AddHook(OnMessage);
            RefreshPointerEmphasis();
        };
    }

    public void SetClickThrough(bool value)
    {
        // Repeating the current value does nothing.
        if (_clickThrough == value) return;
        _clickThrough = value;
        if (Handle != nint.Zero) Win32.SetPassiveStyles(Handle, value);
        // Entering click-through forces hover and interaction off; leaving it re-reads the real
        // pointer.
        if (value) UpdateOpacityState(false, false);
        else RefreshPointerEmphasis();
    }

    public void SetTransparencyPercent(int value)
    {
        _opacityState.TransparencyPercent = value;
        RefreshPointerEmphasis();
    }

    public void SetFlashMultiplier(double value)
    {
        // Applies immediately without re-reading the pointer; ResetTransientOpacity restores it to
        // 1 when the window hides.
        _opacityState.FlashMultiplier = value;
        ApplyOpacity();
    }

    /// <summary>Attach explicitly to non-interactive WPF drag surfaces.</summary>
    public void DragSurface(object sender, MouseButtonEventArgs e)
    {
        if (_clickThrough || e.ChangedButton != MouseButton.Left) return;
        DragWindow();
        e.Handled = true;
    }

    protected void DragWindow()
    {
        BeginManualPlacement(HtNone);
    }

    /// <summary>
    /// Returns the edge under a point in window DIPs, or HtNone when resizing is off, click-through
    /// is on, or the point lies over a visible excluded element (tested in that element's own
    /// coordinates).
    /// </summary>
    private int ManualResizeHit(Point point)
    {
        if (_clickThrough || !CanUserResize) return HtNone;
        foreach (var exclusion in ResizeExclusions)
        {
            if (!exclusion.IsVisible) continue;
            var bounds = new Rect(exclusion.RenderSize);
            if (bounds.Contains(TranslatePoint(point, exclusion))) return HtNone;
        }
        return ResizeHit(point.X, point.Y, ActualWidth, ActualHeight);
    }

    /// <summary>
    /// Requires the left button still down and a readable cursor. If mouse capture fails, the
    /// gesture never becomes active.
    /// </summary>
    private void BeginManualPlacement(int edge)
    {
        if (_clickThrough || IsManualPlacementActive || Mouse.LeftButton != MouseButtonState.Pressed
            || !Win32.GetCursorPos(out _placementPointer)) return;
        _placementBounds = Win32.Bounds(Handle);
        _placementEdge = edge;
        if (!CaptureMouse()) return;
        IsManualPlacementActive = true;
        BeginOpacityInteraction();
    }

    /// <summary>
    /// Works in physical pixels. Dragging the left edge of a window spanning 100–400 by -50 gives
    /// width 350 (clamped to Min/MaxWidth × DpiScale), and left = 400 - 350 = 50, so the right edge
    /// stays put. Width and Height are set in DIPs: 350 / 1.5 ≈ 233.3.
    /// </summary>
    private void UpdateManualPlacement()
    {
        if (!Win32.GetCursorPos(out var current)) return;
        var deltaX = current.X - _placementPointer.X;
        var deltaY = current.Y - _placementPointer.Y;
        var original = _placementBounds;
        if (_placementEdge == HtNone)
        {
            Win32.Move(Handle, original.Left + deltaX, original.Top + deltaY);
            return;
        }

        var movesLeft = _placementEdge is Win32.HtLeft or Win32.HtTopLeft or Win32.HtBottomLeft;
        var movesRight = _placementEdge is Win32.HtRight or Win32.HtTopRight or Win32.HtBottomRight;
        var movesTop = _placementEdge is Win32.HtTop or Win32.HtTopLeft or Win32.HtTopRight;
        var movesBottom = _placementEdge is Win32.HtBottom or Win32.HtBottomLeft or Win32.HtBottomRight;
        var physicalWidth = (int)Math.Round(Math.Clamp(
            (original.Right - original.Left) + (movesRight ? deltaX : movesLeft ? -deltaX : 0),
            MinWidth * DpiScale, MaxWidth * DpiScale));
        var physicalHeight = (int)Math.Round(Math.Clamp(
            (original.Bottom - original.Top) + (movesBottom ? deltaY : movesTop ? -deltaY : 0),
            MinHeight * DpiScale, MaxHeight * DpiScale));
        Width = physicalWidth / DpiScale;
        Height = physicalHeight / DpiScale;
        Win32.ResizeAndMove(Handle,
            movesLeft ? original.Right - physicalWidth : original.Left,
            movesTop ? original.Bottom - physicalHeight : original.Top,
            physicalWidth, physicalHeight);
    }

    private void EndManualPlacement()
    {
        // Safe to call repeatedly; only the first call after a gesture releases capture and raises
        // PlacementChanged.
        if (!IsManualPlacementActive) return;
        IsManualPlacementActive = false;
        if (ReferenceEquals(Mouse.Captured, this)) ReleaseMouseCapture();
        EndOpacityInteraction();
        PlacementChanged?.Invoke();
    }

    public WindowPlacement CapturePosition()
    {
        var bounds = Win32.Bounds(Handle);
        return new WindowPlacement(bounds.Left, bounds.Top);
    }

    /// <summary>
    /// Takes physical pixel coordinates and keeps the window inside the work area of the monitor
    /// chosen by the cursor, or by the target point when there is no cursor.
    /// </summary>
    public void MoveWithinWorkArea(int x, int y, Win32.Point? cursor = null)
    {
        if (Handle == nint.Zero) return;
        var bounds = Win32.Bounds(Handle);
        var width = bounds.Right - bounds.Left;
        var height = bounds.Bottom - bounds.Top;
        var anchor = cursor ?? new Win32.Point { X = x, Y = y };
        var monitor = Win32.MonitorFromPoint(anchor, 2);
        if (_workAreaMonitor != monitor || _workAreaMonitor == nint.Zero)
        {
            _workArea = Win32.WorkArea(anchor);
            _workAreaMonitor = monitor;
        }
        var work = _workArea;
        if (cursor is { } point)
        {
            // When the window would overflow the right edge, it flips to the cursor's left with a
            // 16 px gap. With the cursor at 1800, width 300 and the right edge at 1920, x becomes
            // 1484.
            if (x + width > work.Right) x = point.X - width - 16;
            if (y + height > work.Bottom) y = point.Y - height - 16;
        }
        // Math.Max keeps the clamp range valid when the window is wider than the work area; the
        // window is then pinned to the left or top edge.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
        // Moves only when the position actually changes.
        if (x != bounds.Left || y != bounds.Top) Win32.Move(Handle, x, y);
    }

    private nint OnMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message is WmSettingChange or Win32.WmDisplayChange)
        {
            _workAreaMonitor = nint.Zero;
            DisplayConfigurationChanged?.Invoke();
        }
        // Answering mouse activation with MaNoActivate lets clicks work without bringing the
        // window to the foreground.
        if (message == Win32.WmMouseActivate) { handled = true; return Win32.MaNoActivate; }
        // Mirrors a system move/size loop into the same emphasis and PlacementChanged flow as
        // manual placement.
        if (message == Win32.WmEnterSizeMove) BeginOpacityInteraction();
        if (message == Win32.WmExitSizeMove)
        {
            EndOpacityInteraction();
            PlacementChanged?.Invoke();
        }
        if (message == Win32.WmCaptureChanged && Mouse.LeftButton != MouseButtonState.Pressed)
            EndOpacityInteraction();
        if (message == Win32.WmSysCommand &&
            (wParam.ToInt64() & 0xFFF0) is ScSize or ScMove or ScMaximize)
        {
            handled = true;
            return nint.Zero;
        }
        return nint.Zero;
    }

    private void BeginOpacityInteraction()
    {
        if (!_clickThrough) UpdateOpacityState(interacting: true);
    }

    private void EndOpacityInteraction()
    {
        // Interaction ending re-reads the actual cursor so emphasis stays on if the pointer is
        // still over the panel.
        UpdateOpacityState(pointerInside: PointerIsInside(), interacting: false);
    }

    private void RefreshPointerEmphasis()
    {
        UpdateOpacityState(pointerInside: PointerIsInside());
    }

    /// <summary>Use the real cursor because a lowered panel may not reliably receive mouse messages.</summary>
    private bool PointerIsInside()
    {
        // False whenever the window cannot take input or no cursor is available. Bounds are
        // half-open, so the right and bottom pixel rows count as outside.
        if (_clickThrough || !IsVisible || Handle == nint.Zero || !Win32.GetCursorPos(out var point)) return false;
        try
        {
            var bounds = Win32.Bounds(Handle);
            return point.X >= bounds.Left
                && point.X < bounds.Right
                && point.Y >= bounds.Top
                && point.Y < bounds.Bottom;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private void ResetTransientOpacity()
    {
        _opacityState.FlashMultiplier = 1;
        UpdateOpacityState(pointerInside: false, interacting: false);
    }

    /// <summary>
    /// A null argument leaves that flag unchanged. Emphasis is read before the update so
    /// OpacityEmphasisBegan fires only on a rising edge.
    /// </summary>
    private void UpdateOpacityState(bool? pointerInside = null, bool? interacting = null)
    {
        var previous = _opacityState.IsEmphasized;
        if (pointerInside is { } inside) _opacityState.PointerInside = inside;
        if (interacting is { } drag)
        {
            _opacityState.IsInteracting = drag;
            if (drag) _interactionWatch.Start();
            else _interactionWatch.Stop();
        }
        if (!previous && _opacityState.IsEmphasized) OpacityEmphasisBegan?.Invoke();
        ApplyOpacity();
    }

    private void ApplyOpacity()
    {
        var effective = _opacityState.EffectiveOpacity;
        // The tolerance avoids reassigning Opacity when the value has not really changed.
        if (Math.Abs(Opacity - effective) > 1e-6) Opacity = effective;
    }

    /// <summary>
    /// Works in DIPs. Edge bands are 14 wide, widened to 24 when the point is within 24 of both an
    /// x and a y edge, which makes corners easier to hit. In a 300×200 window, (20,100) gives
    /// HtNone, but (20,10) gives HtTopLeft.
    /// </summary>
    internal static int ResizeHit(double x, double y, double width, double height)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return HtNone;
        var side = (x < 24 || x > width - 24) && (y < 24 || y > height - 24) ? 24 : 14;
        var left = x < side;
        var right = x > width - side;
        var top = y < side;
        var bottom = y > height - side;
        if (top)
        {
            if (left) return Win32.HtTopLeft;
            if (right) return Win32.HtTopRight;
            return Win32.HtTop;
        }
        if (bottom)
        {
            if (left) return Win32.HtBottomLeft;
            if (right) return Win32.HtBottomRight;
            return Win32.HtBottom;
        }
        if (left) return Win32.HtLeft;
        if (right) return Win32.HtRight;
        return HtNone;
    }
}
