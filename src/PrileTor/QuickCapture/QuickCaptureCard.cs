/*
 * Shows a small borderless, topmost popup near the pointer that previews captured text and offers
 * collect, screenshot, settings and close actions. The callbacks are supplied per selection
 * through SetSelection. Every button, Escape, losing activation and closing the window all go
 * through Dismiss. Dismiss hides the window, clears the selection and raises Dismissed, so one
 * instance can be shown again with Open. Only Dispose really closes it, which lets OnClosing stop
 * cancelling. Open sizes the window in physical pixels for the target monitor's DPI and keeps it
 * inside that monitor's working area.
 */
using System.Windows;
using WELVORO.Windows.Native;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace WELVORO.Windows.QuickCapture;

internal sealed class QuickCaptureCard : Window, IDisposable
{
    private static readonly SolidColorBrush Surface =
        new(Color.FromRgb(238, 243, 239));
    private static readonly SolidColorBrush GroupSurface =
        new(Color.FromRgb(226, 235, 229));
    private static readonly SolidColorBrush Ink =
        new(Color.FromRgb(29, 78, 62));
    private static readonly SolidColorBrush MutedInk =
        new(Color.FromRgb(88, 109, 98));
    private static readonly SolidColorBrush PlaceholderInk =
        new(Color.FromRgb(145, 153, 148));
    private static readonly SolidColorBrush Outline =
        new(Color.FromRgb(188, 207, 195));
    private static readonly SolidColorBrush ActionSurface =
        new(Color.FromRgb(210, 229, 218));

    /// <summary>
    /// _destroying marks a real close in progress, and _hiding guards Dismiss against re-entry
    /// while it hides the window.
    /// </summary>
    private bool _destroying;
    private bool _hiding;
    private readonly TextBlock _preview;
    private readonly Border _previewBorder;
    private readonly Button _add;
    private readonly Button _shot;
    private Action? _collect;
    private Action? _screenshot;
    /// <summary>
    /// Raised once each time a visible card is hidden by Dismiss.
    /// </summary>
    internal event Action? Dismissed;

    public QuickCaptureCard(TextSelection selection, Action collect,
        Action screenshot, Action settings)
    {
        Title = "鼠标划圈取词";
        Width = 280;
        Height = 176;
        SizeToContent = SizeToContent.Manual;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = true;
        Background = Brushes.Transparent;
        AllowsTransparency = true;

        var stack = new StackPanel { Margin = new(12, 2, 12, 12) };
        var header = new DockPanel
        {
            LastChildFill = false,
            Margin = new(0, 0, 0, 4),
        };
        // The close button's local Background outranks the style's hover and pressed triggers, so
        // it stays transparent. The same holds for the settings button.
        var close = CreateButton("×", Dismiss);
        close.Width = 52;
        close.MinHeight = 0;
        close.Height = 32;
        close.FontSize = 24;
        close.Padding = new(0);
        close.HorizontalContentAlignment = HorizontalAlignment.Center;
        close.Foreground = MutedInk;
        close.Background = Brushes.Transparent;
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = "鼠标划圈取词",
            FontSize = 14,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var settingsButton = CreateButton("设置", () =>
        {
            Dismiss();
            settings();
        });
        settingsButton.FontSize = 11;
        settingsButton.Foreground = MutedInk;
        settingsButton.Background = Brushes.Transparent;
        header.Children.Add(settingsButton);
        stack.Children.Add(header);

        var text = new StackPanel();
        _preview = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Height = 38,
            MaxHeight = 38,
            Margin = new(8, 0, 0, 0),
        };
        _previewBorder = new Border
        {
            BorderBrush = Outline,
            Child = _preview,
            Margin = new(0, 0, 0, 6),
        };
        text.Children.Add(_previewBorder);
        // The callback is read before Dismiss, because Dismiss clears _collect through
        // SetSelection. The same ordering is used for the screenshot button.
        _add = CreateButton("加入收集本  ›", () =>
        {
            var action = _collect;
            Dismiss();
            action?.Invoke();
        });
        text.Children.Add(_add);
        stack.Children.Add(new Border
        {
            CornerRadius = new(8),
            Padding = new(8),
            Background = GroupSurface,
            Child = text,
        });
        _shot = CreateButton("截图并收集  ›", () =>
        {
            var action = _screenshot;
            Dismiss();
            action?.Invoke();
        });
        _shot.Margin = new(0, 8, 0, 0);
        stack.Children.Add(_shot);
        Content = new Border
        {
            Background = Surface,
            BorderBrush = Outline,
            BorderThickness = new(1),
            CornerRadius = new(12),
            Child = stack,
        };

        SetSelection(selection, collect, screenshot);
        // Clicking anywhere outside the card deactivates it and so dismisses it.
        Deactivated += (_, _) => Dismiss();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Dismiss();
            e.Handled = true;
        };
    }
    /// <summary>
    /// Replaces the callbacks and preview text. A null Text shows a placeholder, removes the left
    /// accent border and disables the collect button.
    /// </summary>
    internal void SetSelection(TextSelection selection,
        Action? collect, Action? screenshot)
    {
        _collect = collect;
        _screenshot = screenshot;
        // The preview is cut to 160 runes so surrogate pairs are never split. Line breaks become
        // spaces to fit the two-line box.
        _preview.Text = selection.Text is { } text
            ? string.Concat(text.EnumerateRunes().Take(160)
                .Select(r => r.ToString())).ReplaceLineEndings(" ")
            : "没有获得文字内容";
        _preview.Foreground = selection.Text is null ? PlaceholderInk : Ink;
        _previewBorder.BorderThickness = new(selection.Text is null ? 0 : 3, 0, 0, 0);
        _add.IsEnabled = selection.Text is not null;
    }

    /// <summary>
    /// Creates the native handle and lays content out at the fixed size, so a later Open can
    /// position and show the window without a first-layout pass.
    /// </summary>
    internal void Prepare()
    {
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        PrepareLayout();
    }

    private void PrepareLayout()
    {
        var content = (UIElement)Content!;
        content.Measure(new(Width, Height));
        content.Arrange(new(0, 0, Width, Height));
    }

    internal void Dismiss()
    {
        // No-op when already hidden, so Dismissed is not raised twice for one showing.
        if (_destroying || _hiding || !IsVisible) return;
        _hiding = true;
        try
        {
            // Hide can raise Deactivated, which calls Dismiss again. The _hiding flag makes that
            // nested call return early.
            Hide();
            SetSelection(new(null), null, null);
            Dismissed?.Invoke();
        }
        finally
        {
            _hiding = false;
        }
    }

    /// <summary>
    /// Closing requests other than one started by Dispose are cancelled and become a hide, keeping
    /// the window reusable.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_destroying) return;
        e.Cancel = true;
        Dismiss();
    }

    /// <summary>
    /// Setting _destroying first lets OnClosing allow the close, and dropped callbacks can no
    /// longer run.
    /// </summary>
    public void Dispose()
    {
        if (_destroying) return;
        _destroying = true;
        _collect = _screenshot = null;
        Close();
    }

    /// <summary>
    /// Each button gets its own Style instance. The click runs the given action directly.
    /// </summary>
    private static Button CreateButton(string text, Action action)
    {
        var button = new Button { Content = text, Style = ActionStyle() };
        button.BorderThickness = new(0);
        button.Padding = new(8, 5, 8, 5);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.MinHeight = 28;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The template replaces the default button chrome with a Border and ContentPresenter bound to
    /// the button's Background, Padding, Content and HorizontalContentAlignment. Hover, pressed and
    /// disabled triggers can then recolor it.
    /// </summary>
    private static Style ActionStyle()
    {
        var presenter = new System.Windows.FrameworkElementFactory(
            typeof(Border));
        presenter.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(Border.PaddingProperty,
            new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var content = new System.Windows.FrameworkElementFactory(
            typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty,
            new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
        content.SetBinding(ContentPresenter.HorizontalAlignmentProperty,
            new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.AppendChild(content);
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, ActionSurface));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        style.Setters.Add(new Setter(Control.TemplateProperty,
            new ControlTemplate(typeof(Button)) { VisualTree = presenter }));
        var hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(194, 220, 204))));
        style.Triggers.Add(hover);
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Control.BackgroundProperty, Outline));
        style.Triggers.Add(pressed);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.BackgroundProperty, GroupSurface));
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, MutedInk));
        style.Triggers.Add(disabled);
        return style;
    }

    /// <summary>
    /// The point is in screen pixels. It is converted to window coordinates, and anything outside
    /// the half-open client rectangle dismisses the card.
    /// </summary>
    internal void DismissIfOutside(CaptureNative.Point point)
    {
        if (_destroying || _hiding || !IsVisible) return;
        var position = PointFromScreen(new(point.X, point.Y));
        if (position.X < 0 || position.Y < 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
            Dismiss();
    }

    public void Open(CaptureNative.Point point)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // Moves the window onto the target monitor first (no size, no activate; -1 =
        // topmost) so GetDpiForWindow reports that monitor's DPI.
        CaptureNative.SetWindowPos(handle, new(-1), point.X, point.Y, 0, 0, Win32.NoSize | Win32.NoActivatePosition);
        // WPF sizes are in 96-DPI units. At 144 DPI the scale is 1.5, so 280×176 becomes 420×264
        // pixels.
        var scale = Win32.GetDpiForWindow(handle) / 96.0;
        var area = System.Windows.Forms.Screen.FromPoint(new(point.X, point.Y)).WorkingArea;
        var width = (int)Math.Ceiling(Width * scale);
        var height = (int)Math.Ceiling(Height * scale);
        // The card is placed 18 pixels right of and below the pointer. If that overflows, it goes
        // to the left or above. With the pointer at x = 1800, a working area ending at 1920 and a
        // width of 420, x becomes 1800 − 420 − 18 = 1362.
        var x = point.X + 18;
        var y = point.Y + 18;
        if (x + width > area.Right) x = point.X - width - 18;
        if (y + height > area.Bottom) y = point.Y - height - 18;
        // The final clamp keeps the card inside the working area. Math.Max pins it to the left or
        // top edge when the card is larger than the area.
        CaptureNative.SetWindowPos(handle, new(-1),
            Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - height)),
            width, height, Win32.NoActivatePosition);
        Show();
        // Focus goes to the collect button when there is text, otherwise to the screenshot button.
        Activate();
        (_add.IsEnabled ? _add : _shot).Focus();
    }
}
