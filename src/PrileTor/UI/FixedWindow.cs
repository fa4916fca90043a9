using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DrawingColor = System.Drawing.Color;
using DrawingFontFamily = System.Drawing.FontFamily;
using Forms = System.Windows.Forms;

namespace WELVORO.Windows.UI;
internal sealed class FixedWindow : Native.PassiveWindow
{
    internal const double CompactWidth = 178;
    private readonly Border _surface; private readonly Grid _layout; private readonly StackPanel _bar; private readonly Border _dragStrip; private readonly Grid _reading;
    private readonly ScrollViewer _scroll; private readonly ScrollBar _scrollBar; private readonly TextBlock _word, _phonetic, _meaning, _paused; private readonly DegreePie _degree; private readonly Button _previous, _pause, _next, _visibility, _speak, _lookup, _dragLookup;
    private bool? _expanded; private string _lastContent = ""; private Point? _dragStart;
    private LocalState? _lastState; private WordDisplay? _lastWord;
    public FixedWindow(PlaybackActions actions)
    {
        _scrollBar = new ScrollBar { Orientation = Orientation.Vertical, Width = 6, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 3, 4), Visibility = Visibility.Hidden };
        Title = "如影随形背单词悬浮窗"; ResizeExclusions.Add(_scrollBar);
        // The root shape has no painted pixels where the system shadow begins, so its engine drag
        // fallback cannot move the borderless window. Input remains strictly local to this window.
        _surface = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = Presentation.Brush("#FFFFFF", 0.16) };
        _layout = new(); _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); _layout.RowDefinitions.Add(new());
        _bar = new StackPanel { Orientation = Orientation.Horizontal, Height = 32, HorizontalAlignment = HorizontalAlignment.Left };
        _bar.Children.Add(new Border { Width = 14, Height = 28, Background = System.Windows.Media.Brushes.Transparent, Child = Presentation.DragHandle() });
        _bar.Children.Add(Presentation.ActionButton(Presentation.WindowIcon(), "打开主界面", actions.Open));
        _previous = Presentation.NavigationButton(true, "上一个", actions.Previous); _bar.Children.Add(_previous);
        _pause = Presentation.ActionButton(Presentation.PlaybackIcon(false), "暂停轮换", actions.Pause); _bar.Children.Add(_pause);
        _next = Presentation.NavigationButton(false, "下一个", actions.Next); _bar.Children.Add(_next);
        _visibility = Presentation.ActionButton(Presentation.FollowVisibilityIcon(true), "隐藏跟随窗", actions.ToggleVisible); _bar.Children.Add(_visibility);
        _lookup = Presentation.ActionButton(Presentation.LookupIcon(), "查询当前单词或词组", () => actions.Lookup?.Invoke());
        _bar.Children.Add(_lookup);
        _dragLookup = Presentation.ActionButton(Presentation.LookupIcon(), "查询当前单词或词组", () => actions.Lookup?.Invoke());
        _dragLookup.Height = 20; _dragLookup.HorizontalAlignment = HorizontalAlignment.Right;
        ResizeExclusions.Add(_lookup); ResizeExclusions.Add(_dragLookup);
        var handle = Presentation.DragHandle(); handle.HorizontalAlignment = HorizontalAlignment.Left;
        _dragStrip = new Border
        {
            Height = 24, Padding = new Thickness(8, 0, 4, 0), Background = System.Windows.Media.Brushes.Transparent,
            Child = new Grid { Children = { handle, _dragLookup } }
        };
        _layout.Children.Add(_bar); _layout.Children.Add(_dragStrip);
        _word = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _phonetic = new() { Margin = new Thickness(8,0,0,0), MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis };
        _degree = new DegreePie { Margin = new Thickness(8,0,0,0), VerticalAlignment = VerticalAlignment.Center };
        _meaning = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
        _paused = new() { Text = "已暂停 · 可手动切换下一项", FontSize = 12, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0,8,0,0) };
        var heading = new Grid(); for (int i=0;i<4;i++) heading.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        heading.Children.Add(_word); Grid.SetColumn(_phonetic,1); heading.Children.Add(_phonetic); Grid.SetColumn(_degree,2); heading.Children.Add(_degree);
        _speak = Presentation.ActionButton(Presentation.SpeakerIcon(), "系统发音", actions.Speak); Grid.SetColumn(_speak,3); heading.Children.Add(_speak);
        var stack = new StackPanel { Margin = new Thickness(12,10,14,12) }; stack.Children.Add(heading); stack.Children.Add(_meaning); stack.Children.Add(_paused);
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false, Content = stack };
        _scrollBar.Template = (System.Windows.Controls.ControlTemplate)Application.Current.FindResource("WELVOROScrollBarTemplate");
        _reading = new Grid(); _reading.Children.Add(_scroll); _reading.Children.Add(_scrollBar); Grid.SetRow(_reading, 1); _layout.Children.Add(_reading);
        // Overlay the standard bar without changing the pixel bounds of the expanded maximum.
        _scrollBar.ValueChanged += (_, _) => _scroll.ScrollToVerticalOffset(_scrollBar.Value);
        _scroll.ScrollChanged += (_, _) => RefreshScrollBar();
        _reading.MouseEnter += (_, _) => RefreshScrollBar();
        _reading.MouseLeave += (_, _) => RefreshScrollBar();
        _surface.Child = _layout; Content = _surface;
        // A drag is armed only when the press lands inside the window and outside the visible
        // overlay scroll bar, so dragging the scroll thumb never moves the window.
        PreviewMouseLeftButtonDown += (_, e) => _dragStart = IsDragSurface(e.GetPosition(this)) ? e.GetPosition(this) : null;
        PreviewMouseLeftButtonUp += (_, _) => _dragStart = null;
        // A pending drag survives leaving the window only while something holds mouse capture;
        // otherwise a later move with the button down could start a stale drag.
        MouseLeave += (_, _) => { if (Mouse.Captured == null) _dragStart = null; };
        PreviewMouseMove += (_, e) =>
        {
            if (IsManualPlacementActive) { _dragStart = null; return; }
            if (e.LeftButton != MouseButtonState.Pressed) { _dragStart = null; return; }
            // The window moves only after the pointer passes the system drag distance, so an
            // ordinary click on a button still reaches the button.
            if (_dragStart is not Point start || !PastDragThreshold(e.GetPosition(this) - start)) return;
            // The move marks the event handled and releases capture before the window drag starts,
            // so the pressed button does not also receive the gesture as a click.
            _dragStart = null; e.Handled = true; Mouse.Capture(null); DragWindow();
        };
    }
    public bool IsExpanded => _expanded == true;
    internal bool IsDragSurface(Point point) =>
        new Rect(RenderSize).Contains(point) &&
        (!_scrollBar.IsVisible || !new Rect(_scrollBar.TranslatePoint(new Point(), this), _scrollBar.RenderSize).Contains(point));
    internal static bool PastDragThreshold(Vector delta) =>
        Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance ||
        Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance;
    public void RefreshSizeLimits()
    {
        // Limits are computed only for an expanded window that already has a native handle;
        // compact mode keeps its fixed size.
        if (Handle == IntPtr.Zero || !IsExpanded) return;
        var bounds = Native.Win32.Bounds(Handle);
        var work = Native.Win32.WorkArea(new Native.Win32.Point { X = bounds.Left, Y = bounds.Top });
        // DPI is floored at 96 so the scale never drops below 1; for example 144 DPI gives 1.5,
        // and a 1920-pixel work area allows 1280 device-independent units.
        double scale = Math.Max(96u, Native.Win32.GetDpiForWindow(Handle)) / 96.0;
        MaxWidth = Math.Max(MinWidth, (work.Right - work.Left) / scale);
        MaxHeight = Math.Max(MinHeight, (work.Bottom - work.Top) / scale);
    }
    public void RestoreSize(LocalState state)
    {
        if (!IsExpanded) return;
        Width = state.ExpandedWidth;
        Height = state.ExpandedHeight;
    }
    public void Apply(LocalState state, WordDisplay word, bool canNavigate, bool canLookup = false)
    {
        _previous.IsEnabled = _next.IsEnabled = canNavigate; _dragLookup.IsEnabled = _lookup.IsEnabled = canLookup && !string.IsNullOrWhiteSpace(word.Word);
        // Button enablement is set before this early return because canNavigate and canLookup are
        // not part of the cached state and word, so they must update even when nothing else
        // changed.
        if (_lastState == state && _lastWord == word) return;
        var settings = state.Settings;
        // Each visual group is rebuilt only when its own input differs from the last applied
        // state, so a repeated Apply with equal settings costs no brush or font allocation.
        if (!Equals(_lastState?.FontFamily, state.FontFamily))
            FontFamily = state.FontFamily == ".AppleSystemUIFont" ? System.Windows.SystemFonts.MessageFontFamily : new System.Windows.Media.FontFamily(state.FontFamily);
        if (!Equals(_lastState?.Settings, settings))
        {
            SetTransparencyPercent(settings.FloatingWindowTransparency);
            _degree.Visibility = ClientEnvironment.IsIndependent ? Visibility.Collapsed : Visibility.Visible;
            _word.FontSize = settings.FontSize;
            _word.Foreground = Presentation.Brush(settings.MeaningColor); _phonetic.FontSize = Math.Max(8, settings.FontSize - 3);
            _phonetic.Foreground = Presentation.PhoneticBrush(settings.PhoneticColor, settings.BackgroundColor);
            _meaning.FontSize = settings.MeaningFontSize; _meaning.Foreground = Presentation.Brush(settings.MeaningColor);
            _surface.Background = Presentation.Brush(settings.BackgroundColor);
            Foreground = Presentation.ControlForeground(settings.MeaningColor, settings.BackgroundColor);
            // This cast holds only if ControlForeground returns a SolidColorBrush; the border and
            // button tints are derived from that single color at 16% and 8% opacity.
            var foreground = ((System.Windows.Media.SolidColorBrush)Foreground).Color;
            _surface.BorderBrush = new System.Windows.Media.SolidColorBrush(foreground) { Opacity = 0.16 };
            foreach (var control in _bar.Children.OfType<Button>().Append(_speak).Append(_dragLookup))
            {
                control.Foreground = Foreground;
                control.Background = new System.Windows.Media.SolidColorBrush(foreground) { Opacity = 0.08 };
            }
        }
        var expanded = settings.DisplayMode == "split" && state.FloatingWindowEnabled;
        if (_expanded != expanded)
        {
            _dragStart = null;
            // Switching mode resets every size bound: MaxWidth and MaxHeight return to infinity so
            // the new Width and Height are not clamped by limits from the previous mode;
            // RefreshSizeLimits narrows them again only while expanded.
            _expanded = expanded; CanUserResize = expanded; ResizeMode = ResizeMode.NoResize;
            MinWidth = CompactWidth; MinHeight = expanded ? 112 : 32;
            MaxWidth = MaxHeight = double.PositiveInfinity;
            Width = expanded ? state.ExpandedWidth : CompactWidth;
            Height = expanded ? state.ExpandedHeight : 32;
        }
        _bar.Visibility = settings.PlaybackControlsVisible ? Visibility.Visible : Visibility.Collapsed;
        // The drag strip replaces the hidden control bar only in expanded mode, so an expanded
        // window with hidden controls still has a handle and a lookup button; compact mode with
        // hidden controls shows neither.
        _dragStrip.Visibility = !settings.PlaybackControlsVisible && expanded ? Visibility.Visible : Visibility.Collapsed;
        _reading.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (_lastState?.Paused != state.Paused) _pause.Content = Presentation.PlaybackIcon(state.Paused);
        _pause.ToolTip = state.Paused ? "继续轮换" : "暂停轮换";
        if (_lastState?.FloatingWindowEnabled != state.FloatingWindowEnabled) _visibility.Content = Presentation.FollowVisibilityIcon(state.FloatingWindowEnabled);
        var followName = state.FloatingWindowEnabled ? "隐藏跟随窗" : "显示跟随窗";
        _visibility.ToolTip = followName;
        System.Windows.Automation.AutomationProperties.SetName(_visibility, followName);
        _word.Text = word.Word; _phonetic.Text = WordDisplay.BracketedPhonetic(word.Phonetic); _phonetic.Visibility = _phonetic.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _degree.Update(word.Degree, settings.FontSize, settings.DegreeColor);
        _speak.Visibility = word.CanPronounce ? Visibility.Visible : Visibility.Collapsed;
        _meaning.Text = string.IsNullOrEmpty(word.DetailText) ? "暂无正文" : word.DetailText; _paused.Visibility = state.Paused ? Visibility.Visible : Visibility.Collapsed;
        // Scrolling resets to the top only when the word or its detail text changes, not on
        // settings-only updates, so a reader keeps their place while colors or fonts change.
        var content = word.Word + "\n" + word.DetailText;
        if (_lastContent != content) { _lastContent = content; _scroll.ScrollToTop(); }
        RefreshScrollBar();
        _lastState = state; _lastWord = word;
    }
    //只有鼠标位于阅读区且内容确实可滚动时才显示外置滚动条。
    private void RefreshScrollBar()
    {
        _scrollBar.Maximum = _scroll.ScrollableHeight;
        _scrollBar.ViewportSize = _scroll.ViewportHeight;
        _scrollBar.Value = _scroll.VerticalOffset;
        // The threshold of 1 keeps the bar hidden when rounding leaves a fraction of a unit to
        // scroll.
        _scrollBar.Visibility = _reading.IsMouseOver && _scroll.ScrollableHeight > 1 ? Visibility.Visible : Visibility.Hidden;
    }
}
